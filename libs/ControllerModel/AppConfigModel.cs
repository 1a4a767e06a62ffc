namespace ControllerModel
{
    /// <summary>
    /// 应用配置项（AppConfig 表一行）
    /// </summary>
    public class AppConfigModel
    {
        /// <summary>
        /// Property names must match the query's column names for ConvertHelper to fill them.
        /// </summary>
        public string ConfigKey { get; set; }     //配置键
        public string ConfigValue { get; set; }   //配置值
    }
}
