/*
 * Declares the field-mapping stage, which takes neither a file nor an HTTP request, only the
 * mapping dto, ttid, apiKey and record list, so either inbound flow can run it.
 */
using System.Collections.Generic;
using ZALRAZO.Extensions;
using ZALRAZO.Models;
using ZALRAZO.Models.Inbound;

namespace ZALRAZO.Middleware.Interface.Inbound
{
    /// <summary>
    /// 字段映射中间件
    /// </summary>
    public interface IFieldMappingMiddleware
    {
        ApiResultDto<List<object>> Change(InboundFieldMappingMiddlewareDto dto, string ttid, string apiKey, List<object> data, LoggerEx logger, params object[] args);
    }
}
