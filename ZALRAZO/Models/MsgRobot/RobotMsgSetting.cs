using System;
using System.Collections.Generic;
using System.Linq;

namespace ZALRAZO.Models.MsgRobot
{
    /// <summary>
    /// 设置
    /// </summary>
    public class RobotMsgSetting
    {
        /// <summary>
        /// 是否是微信机器人
        /// </summary>
        public bool IsWeChat => WebhookUrl.StartsWith("https://qyapi.weixin.qq.com", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// 机器人WebhookUrl
        /// </summary>
        public string WebhookUrl { get; set; }

        /// <summary>
        /// 是否@所有人
        /// </summary>
        public bool IsAtAll { get; set; }

        /// <summary>
        /// 被@修者UserId
        /// </summary>
        public List<string> AtUserIds { get; set; }

        /// <summary>
        /// 被@修者手机号码列表
        /// </summary>
        public List<string> AtPhones { get; set; }

        /// <summary>
        /// @手机号码列表
        /// </summary>
        public string StrAtPhones
        {
            get
            {
                // Quotes each phone separately, so ["1","2"] gives "1","2", ready to sit inside a
                // JSON array; null or empty lists give an empty string.
                string strAtPhones = AtPhones == null || !AtPhones.Any()
                    ? string.Empty
                    : "\"" + string.Join("\",\"", AtPhones) + "\"";
                // Only WeChat Work puts "@all" into the mobile list; DingTalk signals at-all
                // through its isAtAll flag instead.
                return IsWeChat && IsAtAll ? string.IsNullOrEmpty(strAtPhones) ? "\"@all\"" : "\"@all\"," + strAtPhones
                    : strAtPhones;
            }
        }

        /// <summary>
        /// 企业微信UserId
        /// </summary>
        public string StrAtUserIds
        {
            get
            {
                // User ids are a WeChat Work feature; for any other webhook this is always empty.
                if (!IsWeChat || AtUserIds == null || !AtUserIds.Any())
                {
                    return string.Empty;
                }
                // Quotes each id separately, so ["a","b"] gives "a","b", ready to sit inside a
                // JSON array.
                string strAtUserIds = "\"" + string.Join("\",\"", AtUserIds) + "\"";
                // The list is non-empty here, so the "@all"-only branch is never reached.
                return IsAtAll ? string.IsNullOrEmpty(strAtUserIds) ? "\"@all\"" : "\"@all\"," + strAtUserIds
                    : strAtUserIds;
            }
        }

        /// <summary>
        /// 日志跳转地址
        /// </summary>
        public string LogUrl { get; set; }
    }


}
