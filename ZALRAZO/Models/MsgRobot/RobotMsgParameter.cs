using System.Web;

namespace ZALRAZO.Models.MsgRobot
{
    /// <summary>
    /// 机器人参数
    /// </summary>
    public record RobotMsgParameter
    {
        #region  属性
        /// <summary>
        /// 参数设置集
        /// </summary>
        public RobotMsgSetting Setting { get; set; }
        /// <summary>
        /// 发送消息类型
        /// </summary>
        public RobotMsgType MsgType { get; set; }
        /// <summary>
        /// 标题
        /// </summary>
        public string Title { get; set; }
        /// <summary>
        /// 内容
        /// </summary>
        public string Content { get; set; }
        /// <summary>
        /// 发送的Json格式的内容
        /// </summary>
        public string JsonContent
        {
            get
            {
                // Double quotes would end the JSON string early, so they become single quotes;
                // backslashes and newlines are escaped.
                string escapedContent = HttpUtility.JavaScriptStringEncode(Content.Replace("\"", "'"));

                // WeChat Work always gets a text message, whatever MsgType is set.
                if (Setting.IsWeChat)
                {
                    return
                   "{\"msgtype\":\"text\",\"text\":{\"content\":\"" + escapedContent +
                   "\",\"mentioned_list\":[" + Setting.StrAtUserIds +
                   "],\"mentioned_mobile_list\":[" + Setting.StrAtPhones + "]}}";
                }
                else
                {
                    // Only link changes the DingTalk body; para and any other type fall through to
                    // the text message below.
                    switch (MsgType)
                    {
                        case RobotMsgType.para:
                            break;
                        case RobotMsgType.link:
                            // Title is escaped; PicUrl and MessageUrl go in as they are.
                            return
                              "{\"msgtype\":\"link\",\"link\":{\"text\":\"" + escapedContent +
                              "\",\"title\":\"" + HttpUtility.JavaScriptStringEncode(Title) + "\",\"picUrl\":\"" + PicUrl + "\",\"messageUrl\":\"" + MessageUrl +
                              "\",\"isAtAll\":\"" + Setting.IsAtAll.ToString() + "\"}}";
                        default:
                            break;
                    }
                    // isAtAll is sent as the string "True" or "False", not as a JSON boolean.
                    return
                   "{\"msgtype\":\"text\",\"text\":{\"content\":\"" + escapedContent + "\"}," +
                    "\"at\":{\"atMobiles\":[" + Setting.StrAtPhones + "],\"isAtAll\":\"" + Setting.IsAtAll.ToString() + "\"}}";
                }
            }
        }

        /// <summary>
        /// 跳转地址
        /// </summary>
        public string MessageUrl { get; set; }
        /// <summary>
        /// 图片地址
        /// </summary>
        public string PicUrl { get; set; }
        #endregion

    }
}
