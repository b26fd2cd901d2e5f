using System;

namespace ZALRAZO.Extensions
{
    /// <summary>
    /// decimal扩展函数库
    /// </summary>
    public static class DecimalExtHelper
    {
        /// <summary>
        /// 返回去掉末尾0的字符串【2.50→2.5】
        /// </summary>
        /// <param name="x"></param>
        /// <returns></returns>
        public static string ToString2(this decimal x)
        {
            // The format drops trailing zeros and keeps every digit: 2.50m gives "2.5".
            return x.ToString("0.############################");
        }
    }
}
