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
                if (dt == null) return list;
                PropertyInfo[] pros = typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance);
                foreach (DataRow row in dt.Rows)
                {
                    T model = new T();
                    foreach (PropertyInfo pro in pros)
                    {
                        if (pro.GetSetMethod() == null || pro.GetIndexParameters().Length > 0) continue;
                        if (!dt.Columns.Contains(pro.Name)) continue;   //没有此列不赋值
                        object value = row[pro.Name];
                        if (value == null || value == DBNull.Value) continue;   //空值保持原值
                        pro.SetValue(model, ChangeType(value, pro.PropertyType), null);
                    }
                    list.Add(model);
                }
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Error);
            }
            return list;
        }

        private static object ChangeType(object value, Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (type == typeof(string)) return Convert.ToString(value, CultureInfo.InvariantCulture);
            if (type.IsEnum)
            {
                //枚举：数字或名称
                if (value is string s) return Enum.Parse(type, s.Trim(), true);
                return Enum.ToObject(type, Convert.ToInt64(value));
            }
            if (type == typeof(bool) && value is string b)
            {
                b = b.Trim();
                return b == "1" || b.Equals("true", StringComparison.OrdinalIgnoreCase);
            }
            return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }
    }
}
