/*
 * Pass-through data-exchange step for the outbound database flow: it changes nothing and hands
 * back the dictionary it was given as a success.
 */
namespace ZALRAZO.Middleware.Inbound.Db
{
    using ZALRAZO.Extensions;
    using ZALRAZO.Middleware.Interface.Outbound.Db;
    using ZALRAZO.Models;
    using ZALRAZO.Models.Outbound;
    using ZALRAZO.Models.Outbound.Db;
    using System.Collections.Generic;
    
    public class ExChangeDbDataMiddleware : IExChangeDbDataMiddleware
    {
        public ApiResultDto<Dictionary<string, List<OutboundSqlResultDb>>> ChangeDbData(OutboundDbRequest request, OutboundDbConfig config, Dictionary<string, List<OutboundSqlResultDb>> dicData, LoggerEx logger, params object[] args)
        {
            // The same dictionary instance is returned, null included, with an empty message.
            return ApiResultDto<Dictionary<string, List<OutboundSqlResultDb>>>.CreateSuccessResult(dicData, "");
        }
    }
}
