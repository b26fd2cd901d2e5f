namespace ZALRAZO.Models.Enums
{
    /// <summary>
    /// EDI报文结构
    /// </summary>
    public enum EdiMessageStructure
    {
        /// <summary>
        /// 仅含报文头
        /// </summary>
        OnlyHeader = 0,
        /// <summary>
        /// 含报文头、详情
        /// </summary>
        IncludeDetail = 1,
        /// <summary>
        /// 按TDT段落分组
        /// </summary>
        TDT = 2
    }
}
