/*
 * Rewrites field values in the inbound record list by running the configured mappings one after
 * another through InboundHelper.FieldMapping, each one taking the list the previous one returned.
 * Outcomes come back as ApiResultDto values rather than exceptions, and the start and end of the
 * step are logged on every path, early returns included.
 */
using ZALRAZO.Common;
using ZALRAZO.Extensions;
using ZALRAZO.Middleware.Interface.Inbound;
using ZALRAZO.Models;
using ZALRAZO.Models.Inbound;
using System;
using System.Collections.Generic;

namespace ZALRAZO.Middleware.Inbound
{
    /// <summary>
    /// 字段映射:按配置的PName和Category,用Mapping.xml(已由InboundConfigHelper加载到Redis)中的映射表替换Dto的字段值
    /// </summary>
    public class FieldMappingMiddleware : IFieldMappingMiddleware
    {
        /// <summary>
        /// Applies every configured mapping item in turn through InboundHelper.FieldMapping. The
        /// first item that fails ends the step with its message; with no items the data passes
        /// through unchanged.
        /// </summary>
        public ApiResultDto<List<object>> Change(InboundFieldMappingMiddlewareDto dto, string ttid, string apiKey, List<object> data, LoggerEx logger, params object[] args)
        {
            try
            {
                logger.Info("开始执行FieldMapping");
                if (dto?.Mappings == null || dto.Mappings.IsEmpty())
                {
                    return ApiResultDto<List<object>>.CreateSuccessResult(data);
                }
                foreach (var item in dto.Mappings)
                {
                    var result = InboundHelper.FieldMapping(item, data, ttid);
                    if (!result.Success)
                    {
                        logger.Error($"FieldMapping失败:{result.Msg}");
                        // The helper's failed result goes back unchanged, so its message reaches
                        // the caller and no later mapping runs on a partly mapped list.
                        return result;
                    }
                    // Later mappings see the output of earlier ones, so reordering dto.Mappings
                    // can change the result.
                    data = result.Result;
                }
                return ApiResultDto<List<object>>.CreateSuccessResult(data);
            }
            catch (Exception ex)
            {
                logger.Error(ex, "执行FieldMapping时发生错误");
                // A thrown exception becomes a failed result here, so callers check Success
                // instead of catching.
                return ApiResultDto<List<object>>.CreateFailResult(ex);
            }
            finally
            {
                logger.Info("结束执行FieldMapping");
            }
        }
    }
}
