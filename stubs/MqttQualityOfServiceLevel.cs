// Stand-in for the MQTT library's quality-of-service enum (only the enum is used here).
namespace MQTTnet.Protocol
{
    /// <summary>MQTT 服务质量等级</summary>
    public enum MqttQualityOfServiceLevel
    {
        AtMostOnce = 0,
        AtLeastOnce = 1,
        ExactlyOnce = 2
    }
}
