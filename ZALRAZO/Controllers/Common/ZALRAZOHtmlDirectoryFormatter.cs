using System.Text.Encodings.Web;
using System.Text.Unicode;
using Microsoft.AspNetCore.StaticFiles;

namespace ZALRAZO.Controllers.Common
{
    /// <summary>
    /// 目录浏览格式化,文件名(含中文)不转义显示
    /// </summary>
    public class ZALRAZOHtmlDirectoryFormatter : HtmlDirectoryFormatter
    {
        /// <summary>
        /// 使用全部Unicode范围的HtmlEncoder
        /// </summary>
        public ZALRAZOHtmlDirectoryFormatter() : base(HtmlEncoder.Create(UnicodeRanges.All))
        {
        }
    }
}
