/*
 * Plain holder of three settable strings: Key, Value and Contrast, unvalidated.
 */
namespace ZALRAZO.Extensions
{ 
    /// <summary>
    /// 其他实体类
    /// </summary>
    public class Filter
    {
        public string Key { get; set; }
        public string Value { get; set; }
        public string Contrast { get; set; }

    }
}
