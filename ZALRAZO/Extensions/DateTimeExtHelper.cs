using System;

namespace ZALRAZO.Extensions
{
    /// <summary>
    /// datetime扩展函数库
    /// </summary>
    public static class DateTimeExtHelper
    {
        /// <summary>
        /// 返回C#的完整时间格式【yyyy-MM-dd HH:mm:ss】
        /// </summary>
        /// <param name="dt"></param>
        /// <returns></returns>
        public static string ToFullString(this DateTime dt)
        {
            return dt.ToString("yyyy-MM-dd HH:mm:ss");
        }

        /// <summary>
        /// 返回C#日期格式【yyyy-MM-dd】
        /// </summary>
        /// <param name="dt"></param>
        /// <returns></returns>
        public static string ToDateString(this DateTime dt)
        {
            return dt.ToString("yyyy-MM-dd");
        }

        /// <summary>
        /// ToDate
        /// </summary>
        /// <param name="dt"></param>
        /// <returns></returns>
        public static DateTime ToDate(this DateTime dt)
        {
            return new DateTime(dt.Year, dt.Month, dt.Day);
        }

        /// <summary>
        /// ToDateTime【yyyy-MM-dd HH:mm:ss】
        /// </summary>
        /// <param name="dt"></param>
        /// <returns></returns>
        public static DateTime ToDateTime(this DateTime dt)
        {
            return new DateTime(dt.Year, dt.Month, dt.Day, dt.Hour, dt.Minute, dt.Second);
        }

        /// <summary>
        /// 日期转换为时间戳
        /// </summary>
        /// <param name="date"></param>
        /// <returns></returns>
        public static string ToUnixTimeStamp(this DateTime date)
        {
            // The date is taken to UTC (an unspecified-kind value counts as local time) and
            // measured from the UTC epoch 1970-01-01.
            DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            string timeStamp = date.ToUniversalTime().Subtract(epoch).Ticks.ToString();
            // Ticks are 100 ns, so dropping the last seven digits truncates to whole seconds:
            // 17000000000000000 ticks gives "1700000000".
            return timeStamp.Substring(0, timeStamp.Length - 7);
        }
    }
}
