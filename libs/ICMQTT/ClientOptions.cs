namespace ICMQTT
{
    /// <summary>
    /// MQTT 连接参数
    /// </summary>
    public class ClientOptions
    {
        public string clientId { get; set; }   //客户端编号
        public string IP { get; set; }         //服务器地址
        public int port { get; set; }          //端口
        /// <summary>
        /// An empty uid sends no credentials, and pwd is sent only together with a uid.
        /// </summary>
        public string uid { get; set; }        //用户名
        public string pwd { get; set; }        //密码
    }

    public delegate void MqttConnectionEventHandler();
}
