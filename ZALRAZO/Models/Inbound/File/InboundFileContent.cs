/*
 * Carries one file's name, path, type and text, stamped with local creation time, a retry counter
 * starting at 1 and a newline row separator.
 */
using ZALRAZO.Models.Enums;
using System;

namespace ZALRAZO.Models.Inbound.File
{
    public record InboundFileContent
    {
        public string FileName { get; set; }
        public string FilePath { get; set; }
        public FileTypeEnum FileType { get; set; }
        public string Content { get; set; }
        public int RetryCount { get; set; } = 1;
        /// <summary>文件创建时间</summary>
        public DateTime CreateTime { get; set; } = DateTime.Now;
        /// <summary>行分割字符</summary>
        public char RowSplitChar { get; set; } = '\n';


    }
}
