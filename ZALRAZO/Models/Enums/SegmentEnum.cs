namespace ZALRAZO.Models.Enums
{
    /// <summary>
    /// Edi报文信号枚举
    /// </summary>
    public enum SegmentEnum
    {
        /// <summary>
        /// 默认
        /// </summary>
        DEFAULT = 0,

        /// <summary>
        /// 分割符
        /// </summary>
        UNA = 1,

        /// <summary>
        /// 报文头
        /// </summary>
        UNB = 2,

        /// <summary>
        /// 报文开关
        /// </summary>
        UNH = 3,

        /// <summary>
        /// 文件编号
        /// </summary>
        BGM = 4,

        /// <summary>
        /// 补充说明
        /// </summary>
        FTX = 5,

        /// <summary>
        /// 名称和地址
        /// </summary>
        NAD = 6,

        /// <summary>
        /// 主体
        /// </summary>
        CTA = 7,

        /// <summary>
        /// 关联引用
        /// </summary>
        RFF = 8,

        /// <summary>
        /// 地点规定
        /// </summary>
        LOC = 9,

        /// <summary>
        /// 币种信息
        /// </summary>
        CUX = 10,

        /// <summary>
        /// 行信息
        /// </summary>
        LIN = 11,

        /// <summary>
        /// 金额信息
        /// </summary>
        MOA = 12,

        /// <summary>
        /// 价格信息
        /// </summary>
        PRI = 13,

        /// <summary>
        /// 附加商品标识
        /// </summary>
        PIA = 14,

        /// <summary>
        /// 商品描述
        /// </summary>
        IMD = 15,

        /// <summary>
        /// 数量和
        /// </summary>
        QTY = 16,

        /// <summary>
        /// 节段控制
        /// </summary>
        UNS = 17,

        /// <summary>
        /// 名称描述
        /// </summary>
        CNT = 18,

        /// <summary>
        /// 报文尾
        /// </summary>
        UNT = 19,

        /// <summary>
        /// 交换尾
        /// </summary>
        UNZ = 20,

        /// <summary>
        /// 日期信息
        /// </summary>
        DTM = 21,

        /// <summary>
        /// 发票标识
        /// </summary>
        INV = 22,

        /// <summary>
        /// 通讯信息
        /// </summary>
        COM = 23,

        /// <summary>
        /// 度量信息
        /// </summary>
        MEA = 24,

        /// <summary>
        /// 分配标识
        /// </summary>
        CCI = 25,

        /// <summary>
        /// 特征值
        /// </summary>
        CAV = 26,

        /// <summary>
        /// 传送信息
        /// </summary>
        TDT = 27,

        /// <summary>
        /// 包装信息
        /// </summary>
        PGI = 28
    }
}
