namespace ZALRAZO.Common.Edi
{
    /// <summary>
    /// The EDIFACT service characters: release "?", segment terminator "'", element separator "+"
    /// and component separator ":".
    /// </summary>
    public class EdiSettings
    {
        /// <summary>
        /// 转义符(释放字符)
        /// </summary>
        public char EscapeCharacter { get; set; } = '?';

        /// <summary>
        /// 段结束符
        /// </summary>
        public char SegmentTerminator { get; set; } = '\'';

        /// <summary>
        /// 元素分隔符
        /// </summary>
        public char ElementSeparator { get; set; } = '+';

        /// <summary>
        /// 组件分隔符
        /// </summary>
        public char ComponentSeparator { get; set; } = ':';
    }
}
