/*
 * Turns each row of a DataTable into a new T by copying every column into the public property of
 * the same name, converted to that property's type. D_AppConfig uses it to turn query results into
 * model lists.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Reflection;

namespace Common
{
    /// <summary>
    /// DataTable 转实体：按列名（不区分大小写）给同名的公共属性赋值
    /// </summary>
    public class ConvertHelper<T> where T : new()
    {
        public List<T> ConvertToModel(DataTable dt)
        {
            List<T> list = new List<T>();
            try
            {
                foreach (DataRow row in dt.Rows)
                {
                    T model = new T();
                    // A property with no matching column, or whose cell is DBNull, keeps the value
                    // it has after new T().
                    foreach (PropertyInfo pro in typeof(T).GetProperties())
                    {
                        //没有此列或空值不赋值
                        if (!dt.Columns.Contains(pro.Name) || row[pro.Name] == DBNull.Value) continue;
                        object value = row[pro.Name];
                        // An enum property takes the stored integer through Enum.ToObject. Any
                        // other type goes through Convert.ChangeType with the invariant culture,
                        // so the string "1.5" becomes 1.5 for a double whatever the machine's
                        // locale. A value that cannot be converted throws.
                        pro.SetValue(model, pro.PropertyType.IsEnum ? Enum.ToObject(pro.PropertyType, value) : Convert.ChangeType(value, pro.PropertyType, CultureInfo.InvariantCulture), null);
                    }
                    list.Add(model);
                }
            }
            catch (Exception ex)
            {
                // One bad cell ends the whole conversion. The rows already added are returned, the
                // remaining rows are dropped, and the error is only logged.
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Error);
            }
            return list;
        }
    }
}
