/*
 * Reads typed values from DataRow columns. Every typed getter goes through GetStringValue, which
 * turns a null row, a table without rows, a missing column or DBNull into an empty string. The
 * getters then fall back to their default value for empty or unparsable text. ConvertToJson stores
 * each column of the row as a string.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Newtonsoft.Json;

namespace ZALRAZO.Extensions
{
    /// <summary>
    /// DataRow扩展类
    /// </summary>
    public static class DataRowExtension
    {
        /// <summary>
        /// 判断DataRow对象是否为空
        /// </summary>
        public static bool IsEmpty(this DataRow dr)
        {
            // A row whose ItemArray is empty, meaning its table has no columns, also counts as
            // empty.
            return dr == null || dr.ItemArray.IsEmpty();
        }

        /// <summary>
        /// 获取string
        /// </summary>
        public static string GetStringValue(this DataRow dr, string columnName, bool isTrim = true)
        {
            // The table must have at least one row and must contain the column. Otherwise, and for
            // DBNull values, the result is an empty string rather than an exception.
            if (dr == null || dr.Table.IsEmpty() || !dr.Table.IsHasColumn(columnName) || dr[columnName] == null || dr[columnName] == DBNull.Value)
            {
                return string.Empty;
            }

            if (isTrim)
            {
                return dr[columnName].ToString().Trim();
            }

            return dr[columnName].ToString();
        }

        /// <summary>
        /// GetintValue
        /// </summary>
        /// <param name="dr"></param>
        /// <param name="columnName"></param>
        /// <param name="defaultValue"></param>
        /// <returns></returns>
        public static int GetintValue(this DataRow dr, string columnName, int defaultValue = 0)
        {
            string result = GetStringValue(dr, columnName);
            // Empty text and text that fails IsInt both return the default before parsing.
            if (result.IsEmpty())
            {
                return defaultValue;
            }

            if (!result.IsInt())
            {
                return defaultValue;
            }

            int.TryParse(result, out defaultValue);
            return defaultValue;
        }

        /// <summary>
        /// GetDecimalValue
        /// </summary>
        /// <param name="dr"></param>
        /// <param name="columnName"></param>
        /// <param name="defaultValue"></param>
        /// <returns></returns>
        public static decimal GetDecimalValue(this DataRow dr, string columnName, decimal defaultValue = 0)
        {
            string result = GetStringValue(dr, columnName);
            if (result.IsEmpty())
            {
                return defaultValue;
            }

            // decimal.TryParse uses the current culture, so the decimal separator it accepts
            // depends on that culture.
            return decimal.TryParse(result, out decimal value) ? value : defaultValue;
        }

        /// <summary>
        /// 将datarow转换为json数据
        /// </summary>
        public static string ConvertToJson(this DataRow dr)
        {
            string resultStr = "";
            if (dr != null)
            {
                Dictionary<string, string> dicColVal = new Dictionary<string, string>();
                for (int i = 0; i < dr.Table.Columns.Count; i++)
                {
                    // Every value is stored as text, and DBNull becomes an empty string. A row
                    // with Id 5 gives {"Id":"5"}, so numbers end up as JSON strings.
                    dicColVal.Add(dr.Table.Columns[i].ColumnName, dr[dr.Table.Columns[i].ColumnName].ToString());
                }

                resultStr = JsonConvert.SerializeObject(dicColVal);
            }

            return resultStr;
        }

        /// <summary>
        /// 获取datetime数据为null即返回default
        /// </summary>
        public static DateTime? GetDateTimeValue(this DataRow dr, string columnName, DateTime? defaultValue = null)
        {
            // The text is trimmed before parsing. Empty text or text that DateTime.TryParse
            // rejects returns defaultValue.
            string strValue = GetStringValue(dr, columnName, true);
            if (strValue.IsEmpty())
            {
                return defaultValue;
            }

            DateTime resultTime = DateTime.Now;
            if (!DateTime.TryParse(strValue, out resultTime))
            {
                return defaultValue;
            }

            return resultTime;
        }

        /// <summary>
        /// 获取true值
        /// </summary>
        public static bool GetBoolValue(this DataRow dr, string columnName, bool defaultValue = false)
        {
            string strValue = GetStringValue(dr, columnName);
            if (strValue.IsEmpty())
            {
                return defaultValue;
            }

            // Only empty text returns defaultValue. Any non-empty text that matches none of true,
            // y or 1 (under CompareEx) returns false, including text such as "false" or "n".
            return strValue.CompareEx("true", true) || strValue.CompareEx("y", true) || strValue.CompareEx("1", true);
        }
    }
}
