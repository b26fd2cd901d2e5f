/*
 * Maps a file-type string to FileTypeEnum, accepting wildcard and dot prefixes and defaulting to
 * Xml.
 */
using ZALRAZO.Extensions;
using ZALRAZO.Models.Enums;

namespace ZALRAZO.Common
{
    /// <summary>
    /// 通用辅助类
    /// </summary>
    public static class Helper
    {
        /// <summary>
        /// 按枚举名称(忽略大小写,可带 *. 或 . 前缀)解析文件类型,如 "xml"、"*.Xlsx","edi"即Edi_X12;
        /// 为空或不是FileTypeEnum成员时返回Xml
        /// </summary>
        /// <param name="fileType"></param>
        /// <returns></returns>
        public static FileTypeEnum GetFileType(this string fileType)
        {
            if (fileType.IsEmptyTrim())
            {
                return FileTypeEnum.Xml;
            }
            // Trimming turns "*.Xlsx" into "Xlsx". The "edi" alias is checked before ToEnum, and
            // any name ToEnum cannot map becomes Xml.
            var name = fileType.Trim().TrimStart('*', '.');
            return name.CompareEx("edi") ? FileTypeEnum.Edi_X12 : name.ToEnum<FileTypeEnum>() ?? FileTypeEnum.Xml;
        }
    }
}
