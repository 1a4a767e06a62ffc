/*
 * Plain state holders. SystemState keeps three runtime flags, and the console's remote command
 * sets Remote. MQTTSetting holds the broker address, port, credentials and topic as process-wide
 * statics with defaults.
 */
namespace ControllerLib.Business.Model
{
    /// <summary>
    /// 系统状态
    /// </summary>
    public class SystemState
    {
        public bool Remote { get; set; }                    //远程模式
        public bool Loading { get; set; }                   //工单加载中
        public bool RemoteDatabaseConnection { get; set; }  //远程数据库报警状态
    }

    /// <summary>
    /// MQTT 设置
    /// </summary>
    public class MQTTSetting
    {
        public static string IP { get; set; } = "127.0.0.1";
        public static int port { get; set; } = 1883;
        public static string uid { get; set; } = "";
        public static string pwd { get; set; } = "";
        public static string SubTopic { get; set; } = "Station/RealTime";
    }
}
