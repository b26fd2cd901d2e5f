namespace ZALRAZO.Models.MsgRobot
{
    /// <summary>
    /// 消息类型枚举
    /// </summary>
    public enum RobotMsgType
    {
        /// <summary>
        /// 纯文本
        /// </summary>
        text = 0,
        /// <summary>
        /// link消息类型
        /// </summary>
        link = 1,
        /// <summary>
        /// markdown消息类型
        /// </summary>
        markdown = 2,
        /// <summary>
        /// para消息类型
        /// </summary>
        para = 3
    }
}
