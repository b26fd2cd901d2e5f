/*
 * Sends a notification mail when an earlier step has failed for the file. It does nothing and
 * reports success when there is no result, no email settings, or a successful result. Otherwise it
 * fills the configured ContentTemplate and passes it with the mail settings to
 * EmailHelper.SendMail.
 */
using ZALRAZO.Common;
using ZALRAZO.Extensions;
using ZALRAZO.Middleware.Interface.Inbound.File;
using ZALRAZO.Models;
using ZALRAZO.Models.Inbound.File;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace ZALRAZO.Middleware.Inbound.File
{
    public class SendEmailMiddleware : ISendEmailMiddleware
    {
        public ApiResultDtoStr SendEmail(InboundFileRequest request, InboundFileConfig config,
            InboundFileContent fileContent,
            List<object> data, ApiResultDtoStr apiResult,
            LoggerEx logger, params object[] args)
        {
            try
            {
                if (apiResult == null ||
                    config?.MiddlewareDto?.SendEmail == null || config.MiddlewareDto.SendEmail.IsNull ||
                    config.MiddlewareDto.SendEmail.Email == null)
                {
                    return ApiResultDtoStr.CreateSuccessResult("");
                }

                if (apiResult.Success)
                {
                    return ApiResultDtoStr.CreateSuccessResult("");
                }

                var mailInfo = config.MiddlewareDto.SendEmail.Email;
                var body = mailInfo.ContentTemplate;
                //邮件模板中可以使用特殊字符串
                if (body.Contains("@FileName@"))
                {
                    body = body.Replace("@FileName@", fileContent.FileName);
                }

                if (body.Contains("@FileContent@"))
                {
                    body = body.Replace("@FileContent@", fileContent.Content);
                }

                if (body.Contains("@Content@"))
                {
                    body = body.Replace("@Content@", JsonConvert.SerializeObject(data));
                }

                EmailHelper.SendMail(mailInfo, body);
                logger.Info($"邮件发送成功!");
                return ApiResultDtoStr.CreateSuccessResult("");
            }
            catch (Exception e)
            {
                // A failure while building or sending the mail is logged here and returned as a
                // failed result.
                logger.Error(e, "SendEmail时发生错误");
                return ApiResultDtoStr.CreateFailResult(e);
            }
        }
    }
}
