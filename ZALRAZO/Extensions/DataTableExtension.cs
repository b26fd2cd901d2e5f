/*
 * DataTable and DataSet helpers. They test for emptiness and columns, read the first cell or a
 * named cell, map rows to objects by reflection, and turn a table into XML and back. ToList fills
 * each new object's writable properties from matching columns through ChangeType.
 * SerializeDataTableXml writes the rows with WriteXml and then strips the DataSet's wrapping
 * element, so only the row elements remain.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace ZALRAZO.Extensions
{
    /// <summary>
    /// DataTableExtension
    /// </summary>
    public static class DataTableExtension
    {
        /// <summary>
        /// 判断DataTable对象是否为空
        /// </summary>
        public static bool IsEmpty(this DataTable dt)
        {
            // A table with columns but no rows counts as empty, as does a null table.
            return dt == null || dt.Rows.Count < 1;
        }

        /// <summary>
        /// 判断DataSet对象是否为空
        /// </summary>
        public static bool IsEmpty(this DataSet ds)
        {
            // A DataSet with tables that contain no rows is still counted as not empty here.
            return ds == null || ds.Tables.Count == 0;
        }

        /// <summary>
        /// 判断Type是否为Nullable
        /// </summary>
        public static bool IsNullable(this Type type)
        {
            return type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Nullable<>);
        }

        /// <summary>
        /// 判断是否包含相应列名
        /// </summary>
        public static bool IsHasColumn(this DataTable dt, params string[] colNames)
        {
            // A null or empty list of names returns false.
            if (colNames == null || !colNames.Any())
            {
                return false;
            }

            if (colNames.Length == 1)
            {
                return dt.Columns.Contains(colNames[0]);
            }

            // With several names, the result is true only when every name appears among the column
            // names. A name repeated in colNames is checked only once.
            return !colNames.Except(dt.Columns.Cast<DataColumn>().Select(col => col.ColumnName))
                .Any();
        }

        /// <summary>
        /// DataTable转换为List
        /// </summary>
        /// <typeparam name="T">实体</typeparam>
        /// <param name="dt"></param>
        /// <returns></returns>
        public static IList<T> ToList<T>(this DataTable dt) where T : class, new()
        {
            IList<T> ts = new List<T>();
            if (dt == null || dt.Rows.Count == 0)
            {
                return ts;
            }

            string tempName = "";
            foreach (DataRow dataRow in dt.Rows)
            {
                // A new T is created per row, and its properties are matched by name first. If no
                // column has the property's name, the Name from its ColumnAttribute is tried
                // instead.
                var t = new T();
                var properties = t.GetType().GetProperties();
                foreach (var pi in properties)
                {
                    tempName = pi.Name;
                    if (!dt.Columns.Contains(tempName))
                    {
                        tempName = pi.GetCustomAttributes(true).OfType<ColumnAttribute>().FirstOrDefault()?.Name;
                    }

                    if (tempName != null)
                    {
                        if (dt.Columns.Contains(tempName))
                        {
                            // 判断此属性是否有Setter  
                            if (!pi.CanWrite) continue;

                            var value = dataRow[tempName];
                            // DBNull cells are skipped, so the property keeps the value T's
                            // constructor gave it.
                            if (value != DBNull.Value)
                                pi.SetValue(t, ChangeType(value, pi.PropertyType), null);
                        }
                    }
                }

                ts.Add(t);
            }

            return ts;
        }

        private static object ChangeType(object value, Type conversionType)
        {
            if (conversionType == null)
            {
                throw new ArgumentNullException("conversionType");
            }

            // For a Nullable<X> target the value is converted to X. Convert.ChangeType throws when
            // the value cannot be converted to that type.
            if (conversionType.IsGenericType && conversionType.IsNullable())
            {
                if (value == null)
                {
                    return null;
                }

                NullableConverter nullableConverter = new NullableConverter(conversionType);
                conversionType = nullableConverter.UnderlyingType;
            }

            return Convert.ChangeType(value, conversionType);
        }

        /// <summary>
        /// 第一行第一列
        /// </summary>
        /// <param name="dt"></param>
        /// <returns></returns>
        public static object GetData(this DataTable dt)
        {
            if (dt.Columns.Count == 0 || dt.Rows.Count == 0)
            {
                // No columns or no rows returns an empty string, not null, so callers cannot tell
                // this apart from a real empty-string cell.
                return string.Empty;
            }

            return dt.Rows[0][0];
        }

        /// <summary>
        /// GetData
        /// </summary>
        /// <param name="dt"></param>
        /// <param name="columnName"></param>
        /// <returns></returns>
        public static object GetData(this DataTable dt, string columnName)
        {
            if (string.IsNullOrEmpty(columnName))
            {
                // A null or empty column name falls back to the first cell.
                return GetData(dt);
            }

            // A missing column, like an empty table, returns an empty string.
            if (dt.Columns.Count == 0 || dt.Columns.IndexOf(columnName) == -1 || dt.Rows.Count == 0)
            {
                return string.Empty;
            }

            return dt.Rows[0][columnName];
        }

        /// <summary>
        /// 将一个DataTable的数据集以XML格式返回,
        /// 用于XML WebService的返回
        /// </summary>
        /// <param name="dt">数据集合</param>
        public static string SerializeDataTableXml(this DataTable dt)
        {
            if (dt == null)
            {
                return string.Empty;
            }

            MemoryStream stream = null;
            XmlTextWriter writer = null;

            try
            {
                stream = new MemoryStream();
                writer = new XmlTextWriter(stream, Encoding.UTF8);

                if (dt.TableName.IsEmptyTrim())
                {
                    // The caller's own table is renamed here when it has no name, because WriteXml
                    // needs a table name for the row elements.
                    dt.TableName = "Table1";
                }

                // IgnoreSchema writes only the row data, with no inline schema.
                dt.WriteXml(writer, XmlWriteMode.IgnoreSchema);
                int count = (int)stream.Length;

                // The bytes written so far are read back from the start of the stream and decoded
                // as UTF-8.
                byte[] arr = new byte[count];
                stream.Seek(0, SeekOrigin.Begin);
                stream.Read(arr, 0, count);

                string result = Encoding.UTF8.GetString(arr).Trim();
                if (dt.DataSet != null)
                {
                    // When the table belongs to a DataSet, WriteXml wraps the rows in an element
                    // named after the DataSet. Removing those tags leaves just the row elements.
                    result = result.Replace("<" + dt.DataSet.DataSetName + ">", string.Empty)
                        .Replace("</" + dt.DataSet.DataSetName + ">", string.Empty);
                }

                return result;
            }
            finally
            {
                if (writer != null)
                {
                    writer.Close();
                    stream.Close();
                    stream.Dispose();
                }
            }
        }

        /// <summary>
        /// xml转换为datatable
        /// </summary>
        /// <param name="pXml"></param>
        /// <returns></returns>
        public static DataTable DeserializeDataTable(this string pXml)
        {
            XmlReader reader = XmlReader.Create(new StringReader(pXml));
            XmlSerializer serializer = new XmlSerializer(typeof(DataTable));
            // The as cast yields null when the XML does not deserialize to a DataTable.
            return serializer.Deserialize(reader) as DataTable;
        }
    }
}
