/*
 * Reads the AppConfig key/value rows into AppConfigModel objects through ConvertHelper. Also
 * offers a connectivity check that returns false instead of throwing.
 */
using Common;
using ControllerModel;
using System;
using System.Collections.Generic;

namespace ControllerDAL
{
    /// <summary>
    /// 应用配置表
    /// </summary>
    public class D_AppConfig : DBHelper
    {
        public D_AppConfig(string connectionString) : base(connectionString) { }
        public D_AppConfig() : base(DefaultConnectionString) { }

        public List<AppConfigModel> GetAppConfigList()
        {
            // A database error from Query reaches the caller, because it happens outside
            // ConvertHelper's try. Conversion errors are only logged.
            return new ConvertHelper<AppConfigModel>().ConvertToModel(Query("SELECT ConfigKey, ConfigValue FROM AppConfig ORDER BY ConfigKey"));
        }

        //数据库能否应答
        public bool GetSQLDateTime()
        {
            try
            {
                // Any non-null answer counts as reachable. A failure is logged to
                // ErrorConnection_yyyyMMdd.txt and gives false.
                return Scalar("SELECT now()") != null;
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Connection);
                return false;
            }
        }
    }
}
