/*
 * Formats notification text and posts it as JSON to a robot webhook set in RobotMsgSetting.
 * SendLinkMsg and SendTextMsg prefix the content with a fixed header, and when a logger is given
 * they add its TTID, TransactionId, Name and a log-query URL. Both then pass the message to
 * SendMsg. SendMsg does the HTTP post on a background task and returns at once, so callers never
 * see the real outcome. The extension overloads forward an ApiResultDto's Msg and return the same
 * dto for chaining.
 */
using ZALRAZO.Extensions;
using ZALRAZO.Models;
using ZALRAZO.Models.MsgRobot;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ZALRAZO.Common
{
    /// <summary>
    /// 发送钉钉或微信消息的助手类
    /// </summary>
    public static class RobotMsgHelper
    {
        /// <summary>
        /// 发送link消息
        /// 如果传了logger,消息内容将追加TTID,TransactionId,Name,并且超链接跳转到日志查询页面
        /// </summary>
        /// <param name="robotMsgSetting"></param>
        /// <param name="content"></param>
        /// <param name="logger"></param>
        public static void SendLinkMsg(RobotMsgSetting robotMsgSetting, string content, LoggerEx logger = null, string title = "")
        {
            // A null setting turns the whole call into a silent no-op.
            if (robotMsgSetting == null) return;
            RobotMsgParameter robotMsgParam = new RobotMsgParameter
            {
                Setting = robotMsgSetting,
                MsgType = RobotMsgType.link,
                Content = content,
                Title = title
            };

            if (logger != null)
            {
                // The link message always builds its log URL from TMSUrl. Unlike SendTextMsg, it
                // ignores the setting's LogUrl.
                string redirectUrl = AppSettingUtility.Instance.Urls.TMSUrl + $"/SCM.Log.WebUI/LogData/List?defaultValue={logger.TransactionId}";

                robotMsgParam.Content = $"接口平台消息通知\r\nTTID:{logger.TTID},TransactionId:{logger.TransactionId}\r\nName:{logger.Name}\r\n{robotMsgParam.Content},\r\n日志:{redirectUrl}";
                // MessageUrl is filled only when it is still empty, so a value already set is
                // kept.
                if (robotMsgParam.MessageUrl.IsEmptyTrim())
                    robotMsgParam.MessageUrl = redirectUrl;
            }
            else
            {
                robotMsgParam.Content = $"接口平台消息通知\r\n{robotMsgParam.Content}";
            }
            SendMsg(robotMsgParam, logger);
        }

        /// <summary>
        /// 发送文本消息
        /// 如果传了logger,消息内容将追加TTID,TransactionId,Name,并且超链接跳转到日志查询页面
        /// </summary>
        /// <param name="robotMsgSetting"></param>
        /// <param name="content"></param>
        /// <param name="logger"></param>
        public static void SendTextMsg(RobotMsgSetting robotMsgSetting, string content, LoggerEx logger = null, string title = "")
        {
            if (robotMsgSetting == null) return;
            RobotMsgParameter robotMsgParam = new RobotMsgParameter
            {
                Setting = robotMsgSetting,
                MsgType = RobotMsgType.text,
                Content = content,
                Title = title
            };

            if (logger != null)
            {
                // A non-empty LogUrl on the setting takes priority over the global TMSUrl.
                string domain = robotMsgSetting.LogUrl.IsNotEmptyTrim() ? robotMsgSetting.LogUrl : AppSettingUtility.Instance.Urls.TMSUrl;
                string redirectUrl = domain + $"/SCM.Log.WebUI/LogData/List?defaultValue={logger.TransactionId}";
                // Lines are joined with \n here, while SendLinkMsg and the logger-less branch use
                // \r\n.
                robotMsgParam.Content = $"接口平台消息通知\nTTID:{logger.TTID}\nTransactionId:{logger.TransactionId}\nName:{logger.Name}\n{robotMsgParam.Content}\n日志:{redirectUrl}";
                if (robotMsgParam.MessageUrl.IsEmptyTrim())
                    robotMsgParam.MessageUrl = redirectUrl;
            }
            else
            {
                robotMsgParam.Content = $"接口平台消息通知\r\n{robotMsgParam.Content}";
            }
            SendMsg(robotMsgParam, logger);
        }

        public static ApiResultDtoStr SendMsg(RobotMsgParameter msgParameter, LoggerEx logger = null)
        {
            // The task is never awaited, and its ApiResultDtoStr is discarded. Every failure path
            // below is therefore only visible in the logger.
            Task.Run(() =>
            {
                try
                {
                    if (msgParameter.Setting == null)
                        return ApiResultDtoStr.CreateFailResult($"RobotMsgSetting设置为Null!");

                    var headers = new Dictionary<string, string> { { "Content-Type", "application/json" } };

                    // The key is the content type and the value is the body, matching how
                    // GetResponseStr with IsParameterBody true adds body parameters.
                    var param = new Dictionary<string, string> { { "application/json", msgParameter.JsonContent } };

                    if (logger != null)
                    {
                        // Only the part of WebhookUrl before '?' is logged, which keeps the query
                        // string out of the log.
                        logger.Info($"发送微信或钉钉的url是{msgParameter.Setting.WebhookUrl?.Split('?')[0]}消息是{msgParameter.JsonContent}");
                    }


                    // 960000 is passed as RestSharp's millisecond timeout, which is 960 seconds.
                    var result = RestSharpHelper.GetResponseStr(msgParameter.Setting.WebhookUrl,
                                              960000,
                                              RestSharp.Method.POST,
                        param, headers,
                        true);

                    var err_result = new
                    {
                        errcode = string.Empty,
                        errmsg = string.Empty
                    };

                    // Json.NET converts a numeric errcode such as 0 into the string "0", so the
                    // comparison below works for both number and string replies.
                    err_result = JsonConvert.DeserializeAnonymousType(result, err_result);

                    // Success needs both errcode "0" and errmsg "ok". Any other reply counts as
                    // failure and includes errmsg.
                    var success = err_result.errcode == "0" && err_result.errmsg == "ok";
                    if (logger != null)
                    {
                        logger.Info($"微信或钉钉发送消息{success},返回的结果{result}");
                    }

                    if (success)
                    {
                        return ApiResultDtoStr.CreateSuccessResult(result, "消息发送成功！");
                    }
                    else
                    {
                        return ApiResultDtoStr.CreateFailResult("消息发送失败！" + err_result.errmsg);
                    }
                }
                catch (Exception ex)
                {
                    if (logger != null)
                    {
                        logger.Error(ex, $"发送微信或钉钉消息通知时发生错误!");
                    }
                    return ApiResultDtoStr.CreateFailResult(ex);
                }
            });

            // Always returns a success result with empty content before the post finishes.
            return ApiResultDtoStr.CreateSuccessResult("");
        }

        /// <summary>
        /// Sends dto.Msg as a text message and returns the same dto for chaining. When
        /// robotMsgSetting is null, nothing is sent.
        /// </summary>
        public static ApiResultDto<T> SendTextMsg<T>(this ApiResultDto<T> dto, RobotMsgSetting robotMsgSetting, LoggerEx logger)
        {
            SendTextMsg(robotMsgSetting, dto.Msg, logger);
            return dto;
        }

        public static ApiResultDtoStr SendTextMsg(this ApiResultDtoStr dto, RobotMsgSetting robotMsgSetting, LoggerEx logger)
        {
            SendTextMsg(robotMsgSetting, dto.Msg, logger);
            return dto;
        }
    }
}
