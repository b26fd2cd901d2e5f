/*
 * Fills in identifier fields on item records in place. Each data element is treated as a JObject
 * whose "v" property, when it is an array, holds the records. Every record gets TTID from the
 * logger. A record that has OwnerID also gets composed GIDs and pack fields. The same list is
 * returned, and the finally block logs the end on every path.
 */
using ZALRAZO.Extensions;
using ZALRAZO.Middleware.Interface.Inbound.Http;
using ZALRAZO.Models;
using ZALRAZO.Models.Inbound.Http;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace ZALRAZO.Middleware.Inbound.Http
{
    /// <summary>
    /// item的转换数据缺失的部分
    /// </summary>
    public class ItemExChangeOtherData : IExChangeOtherDataMiddleware
    {
        public ApiResultDto<List<object>> ChangeOtherData(InboundHttpRequest request,
            InboundHttpConfig config, List<object> data, LoggerEx logger, params object[] args)
        {
            try
            {
                logger.Info("开始执行ItemExChangeOtherData");
                if (data.IsEmpty())
                {
                    return ApiResultDto<List<object>>.CreateFailResult("要转换的数据不能为空");
                }
                foreach (var item in data)
                {
                    // Elements whose "v" is missing or not an array are skipped without error; an
                    // element that is not a JObject throws, and the catch turns that into a fail
                    // result.
                    if ((item as JObject).SelectToken("v") is JArray dataArr)
                    {
                        foreach (var v in dataArr)
                        {
                            var itemId = v.SelectToken("ItemID").Value<string>();
                            v.SetChildValue("TTID", logger.TTID);
                            var ownerID = v.SelectToken("OwnerID");
                            // Records without OwnerID keep only the TTID. Example: TTID T1,
                            // OwnerID O2 and ItemID I3 give OwnerGID T1.O2, and both ItemGID and
                            // PackGID become T1.PUBLIC.O2.I3; PackID and PackName both become I3.
                            if (ownerID != null)
                            {
                                var ownerIDValue = ownerID.Value<string>();
                                v.SetChildValue("OwnerGID", $"{logger.TTID}.{ownerIDValue}");
                                v.SetChildValue("ItemGID", $"{logger.TTID}.PUBLIC.{ownerIDValue}.{itemId}");
                                v.SetChildValue("PackGID", $"{logger.TTID}.PUBLIC.{ownerIDValue}.{itemId}");
                                v.SetChildValue("PackID", itemId);
                                v.SetChildValue("PackName", itemId);
                            }
                        }
                    }
                }
                return ApiResultDto<List<object>>.CreateSuccessResult(data);
            }
            catch (Exception ex)
            {
                logger.Error(ex, "执行ItemExChangeOtherData时发生错误");
                return ApiResultDto<List<object>>.CreateFailResult(ex);
            }
            finally
            {
                logger.Info("结束执行ItemExChangeOtherData");
            }
        }
    }
}
