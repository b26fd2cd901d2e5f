/*
 * Holds two workflow helpers. One validates an incoming web-work request and stops at the first
 * missing field. The other reads a robot-message setting from a workflow XML node.
 */
using ZALRAZO.Extensions;
using ZALRAZO.Models;
using ZALRAZO.Models.MsgRobot;
using System;
using System.Linq;
using System.Xml;

namespace ZALRAZO.Workflow.Common
{
    public static class WorkflowHelper
    {
        /// <summary>
        /// Checks run in order: the request, then TTID, then Interface. The first failure returns
        /// its own message, so a request missing both fields reports only TTID.
        /// </summary>
        public static ApiResultDto<ApiResultSCM> CheckWebworkRequest(WebWorkRequest apiRequest)
        {
            if (apiRequest == null)
            {
                return ApiResultDto<ApiResultSCM>.CreateFailResult("请求参数不能为空!");
            }
            if (apiRequest.TTID.IsEmptyTrim())
            {
                return ApiResultDto<ApiResultSCM>.CreateFailResult("请求参数缺少TTID,请在WebWork中配置!");
            }
            if (apiRequest.Interface.IsEmptyTrim())
            {
                return ApiResultDto<ApiResultSCM>.CreateFailResult("请求参数缺少InterfaceName,请在WebWork中配置!");
            }
            return ApiResultDto<ApiResultSCM>.CreateSuccessResult("");
        }

        /// <summary>
        /// 获取工作流机器人发送消息设置
        /// </summary>
        internal static RobotMsgSetting GetMsgRobotSetting(this XmlNode node)
        {
            // A node without a RobotMsg child yields null rather than an empty setting, so callers
            // must null-check.
            XmlNode nodeMsgRobot = node.SelectSingleNodeEx("RobotMsg");
            if (nodeMsgRobot == null)
            {
                return null;
            }
            RobotMsgSetting robotMsgSetting = new RobotMsgSetting()
            {
                WebhookUrl = nodeMsgRobot.GetChildNodeOrAttrValue("WebhookUrl", true),
                AtPhones = nodeMsgRobot.GetChildNodeOrAttrValue("AtPhones", true)?.Split(',')?.Where(s => s.IsNotEmptyTrim())?.ToList(),
                IsAtAll = nodeMsgRobot.GetChildNodeOrAttrBoolValue("IsAtAll", true),
                LogUrl = nodeMsgRobot.GetChildNodeOrAttrValue("LogUrl", true)
            };
            return robotMsgSetting;
        }
    }
}
