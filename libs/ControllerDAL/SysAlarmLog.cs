/*
 * Two data-access classes that add only constructors to DBHelper, using either a given connection
 * string or the local default.
 */
namespace ControllerDAL
{
    /// <summary>
    /// 报警日志
    /// </summary>
    public class SysAlarmLog : DBHelper
    {
        public SysAlarmLog(string connectionString) : base(connectionString) { }
        public SysAlarmLog() : base(DefaultConnectionString) { }
    }

    /// <summary>
    /// 公共数据访问
    /// </summary>
    public class D_Common : DBHelper
    {
        public D_Common(string connectionString) : base(connectionString) { }
        public D_Common() : base(DefaultConnectionString) { }
    }
}
