/*
 * Provides two diagnostic endpoints, and both always answer 200 OK with no body. The first opens a
 * database connection from the TestDb configuration section and runs a fixed query. The second
 * writes two error entries to a named logger.
 */
using System;
using System.Data;
using System.Data.Common;
using ZALRAZO.Common;
using ZALRAZO.Models;
using NLog;

using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;

using ZALRAZO.Extensions;
using ZALRAZO.Models.Enums;
using ZALRAZO.Models.Workflow.Outbound.Http;
using Newtonsoft.Json;
using ZALRAZO.Workflow.Common;

namespace ZALRAZO.Controllers
{
    /// <summary>
    /// 测试接口控制器
    /// </summary>
    public class TestController : ControllerBase
    {
        private LogFactory _LF;
        private IConfiguration _Configuration;
        /// <summary>
        /// The configuration is injected only to read the TestDb settings.
        /// </summary>
        public TestController(LogFactory loggerFactory, IConfiguration configuration)
        {
            _LF = loggerFactory;
            _Configuration = configuration;
        }

        #region 测试服务

        /// <summary>
        /// 测试数据库查询
        /// </summary>
        [Route("Test/Test")]
        public IActionResult Test()
        {
            try
            {
                // Registers OracleTimeStamp in the AppDomain's DataSet allowed-types list, which
                // .NET checks when deserializing DataSet and DataTable data. The list is set only
                // when none exists, so an earlier registration is kept.
                Type[] types = new Type[] { typeof(Oracle.ManagedDataAccess.Types.OracleTimeStamp) };
                if (AppDomain.CurrentDomain.GetData("System.Data.DataSetDefaultAllowedTypes") == null)
                    AppDomain.CurrentDomain.SetData("System.Data.DataSetDefaultAllowedTypes", types);

                DbDto db = new DbDto();
                // Both values come from the TestDb configuration section. The IConfiguration
                // indexer yields null for a missing key.
                db.DbType = _Configuration["TestDb:DbType"];
                db.ConnectionString = _Configuration["TestDb:ConnectionString"];

                
                DbConnection oraConn = DbHelper.GetDbConnection(db);

                // The query takes all rows of the delivery bill table but returns only constant
                // columns: empty strings plus a fixed receipt type.
                var dt = oraConn.GetTableData(@"
select
'' as whgid,
'' as transactionId,
'' as token,
 
'' as TEMP_OWNER_ID,
'PI01' AS TEMP_RECEIPT_TYPE_SC
from srm.srm_wms_delivery_bill SDB
");
                

            }
            catch (Exception)
            {

            }

            // Reached both after success and after any caught exception.
            return Ok();
        }


        /// <summary>
        /// 测试日志
        /// </summary>
        [Route("Test/TestLog")]
        public IActionResult TestLog()
        {
            var logger = _LF.GetLoggerEx("Api.cccc", "", "", "ZALRAZO");
            for (int i = 0; i < 2; i++)
            {
                // Each iteration logs the same kind of exception with the loop index appended to
                // the message, which gives two entries.
                logger.Error(new Exception("测试测试"), "我是中国人" + i.ToString());
            }

            return Ok();
        }
        #endregion




    }
}
