namespace ZALRAZO.Models.Enums
{
    /// <summary>
    /// 文件类型
    /// </summary>
    public enum FileTypeEnum
    {
        /// <summary>
        /// Xml
        /// </summary>
        Xml = 0,
        /// <summary>
        /// Csv
        /// </summary>
        Csv = 1,
        /// <summary>
        /// *.Xls
        /// </summary>
        Xls = 2,
        /// <summary>
        /// *.Xlsx
        /// </summary>
        Xlsx = 3,
        /// <summary>
        /// 无界符Txt
        /// </summary>
        Txt = 4,
        /// <summary>
        /// EDI X12
        /// </summary>
        Edi_X12 = 5,
        /// <summary>
        /// Json
        /// </summary>
        Json = 6
    }
}
