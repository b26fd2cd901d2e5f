using ZALRAZO.Extensions;
using ZALRAZO.Models;
using ZALRAZO.Models.Enums;
using System;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Text;

namespace ZALRAZO.Common
{
    /// <summary>
    /// 邮件发送帮助类(SMTP)。
    /// </summary>
    public static class EmailHelper
    {
        /// <summary>
        /// 发送邮件。Logs in only when FromUser is set and uses TLS only when SSL is set. With
        /// IsAttach the file AttchFileName under AttachLoaclDir is attached as AttachFileType.
        /// Failures are thrown to the caller.
        /// </summary>
        public static void SendMail(EmailDto email, string body)
        {
            if (email == null || email.FromSmtp.IsEmptyTrim())
            {
                throw new ArgumentException("邮件配置不正确:Smtp服务器不能为空!");
            }
            var sendTo = email.SendToMail?.Where(m => m.IsNotEmptyTrim()).Select(m => m.Trim()).ToList();
            if (sendTo == null || sendTo.Count == 0)
            {
                throw new ArgumentException("邮件配置不正确:收件人不能为空!");
            }
            // The sender is FromUser when it is an address; a bare login name or no user gets
            // the SMTP host as its domain, e.g. "noreply@127.0.0.1".
            var from = email.FromUser.IsNotEmptyTrim() && email.FromUser.Contains("@")
                ? email.FromUser.Trim()
                : $"{(email.FromUser.IsNotEmptyTrim() ? email.FromUser.Trim() : "noreply")}@{email.FromSmtp.Trim()}";
            using var message = new MailMessage
            {
                From = new MailAddress(from, email.DisplayName ?? string.Empty, Encoding.UTF8),
                Subject = email.SubJect ?? string.Empty,
                SubjectEncoding = Encoding.UTF8,
                Body = body ?? string.Empty,
                BodyEncoding = Encoding.UTF8,
                IsBodyHtml = email.IsHtml
            };
            sendTo.ForEach(m => message.To.Add(m));
            if (email.IsAttach)
            {
                var path = FileHelper.CombineRuntimePath(email.AttachLoaclDir ?? string.Empty, email.AttchFileName ?? string.Empty);
                if (email.AttchFileName.IsEmptyTrim() || !System.IO.File.Exists(path))
                {
                    throw new Exception($"邮件附件[{path}]不存在!");
                }
                message.Attachments.Add(new Attachment(path, GetContentType(email.AttachFileType)));
            }
            using var client = new SmtpClient(email.FromSmtp.Trim(), email.Port > 0 ? email.Port : 25)
            {
                EnableSsl = email.SSL,
                DeliveryMethod = SmtpDeliveryMethod.Network,
                UseDefaultCredentials = false
            };
            if (email.FromUser.IsNotEmptyTrim())
            {
                client.Credentials = new NetworkCredential(email.FromUser.Trim(), email.FromPwd ?? string.Empty);
            }
            client.Send(message);
        }

        /// <summary>
        /// MIME type of an attachment by its file type.
        /// </summary>
        private static string GetContentType(FileTypeEnum fileType)
        {
            switch (fileType)
            {
                case FileTypeEnum.Xml:
                    return "application/xml";
                case FileTypeEnum.Csv:
                    return "text/csv";
                case FileTypeEnum.Xls:
                    return "application/vnd.ms-excel";
                case FileTypeEnum.Xlsx:
                    return "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";
                case FileTypeEnum.Txt:
                    return "text/plain";
                case FileTypeEnum.Edi_X12:
                    return "application/EDI-X12";
                case FileTypeEnum.Json:
                    return "application/json";
                default:
                    return "application/octet-stream";
            }
        }
    }
}
