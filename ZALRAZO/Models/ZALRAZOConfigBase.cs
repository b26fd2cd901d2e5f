using ZALRAZO.Models.MsgRobot;

namespace ZALRAZO.Models
{
    /// <summary>
    /// 客户端配置类，包括物流中心配置类，租户配置类，和子账号类等
    /// </summary>
    public abstract class ZALRAZOConfigBase
    {
        /// <summary>
        /// 物流中心ID或子账号ID
        /// </summary>
        public string ApiKey { get; set; }

        /// <summary>
        /// 配置缓存ID
        /// </summary>
        public abstract string CacheId { get; }

        /// <summary>
        /// 租户ID(商家ID)
        /// </summary>
        public string TTID { get; set; }

        /// <summary>
        /// 是否关闭日志
        /// </summary>
        public bool IsCloseLog { get; set; }

        /// <summary>
        /// 企业微信机器人
        /// </summary>
        public RobotMsgSetting RobotMsgSetting { get; set; }
    }
}
