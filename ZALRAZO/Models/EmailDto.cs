using ZALRAZO.Models.Enums;
using System.Collections.Generic;

namespace ZALRAZO.Models
{
    /// <summary>
    /// 电子邮件信息Dto
    /// </summary>
    public record EmailDto
    {
        /// <summary>
        /// 发送到邮箱
        /// </summary>
        public List<string> SendToMail { get; set; }

        /// <summary>
        /// Smtp服务器
        /// </summary>
        public string FromSmtp { get; set; }

        /// <summary>
        /// 用户名
        /// </summary>
        public string FromUser { get; set; }

        /// <summary>
        /// 邮箱密码
        /// </summary>
        public string FromPwd { get; set; }

        /// <summary>
        /// 显示名称
        /// </summary>
        public string DisplayName { get; set; }

        /// <summary>
        /// 是否是Html内容
        /// </summary>
        public bool IsHtml { get; set; }

        /// <summary>
        /// 是否带附件
        /// </summary>
        public bool IsAttach { get; set; }

        /// <summary>
        /// 附件文件类型
        /// </summary>
        public FileTypeEnum AttachFileType { get; set; }

        /// <summary>
        /// 主题
        /// </summary>
        public string SubJect { get; set; }

        /// <summary>
        /// 本地文件路径
        /// </summary>
        public string AttachLoaclDir { get; set; }

        /// <summary>
        /// 附件名或文件名
        /// </summary>
        public string AttchFileName { get; set; }

        /// <summary>
        /// 端口
        /// </summary>
        public int Port { get; set; }
        /// <summary>
        /// 是否启用加密传输
        /// </summary>
        public bool SSL { get; set; }

        /// <summary>
        /// 内容模板
        /// </summary>
        public string ContentTemplate { get; set; }
    }
}
