// Stand-in for the maker's OPC client library: its event delegates.
using Opc.Ua.Reference.Client.Device;

namespace Opc.Ua.Reference.Client.Event
{
    /// <summary>连接完成</summary>
    public delegate void ConnectCompleteEventHandler(bool Status);
    /// <summary>异步写入完成</summary>
    public delegate void AsyncWriteCompleteEventHandler(Item[] ItemValues, object requestHandle);
    /// <summary>订阅数据变化</summary>
    public delegate void DataChangeEventHandler(Item[] values, object requestHandle);
    /// <summary>设备动作完成</summary>
    public delegate void DeviceActionCompleteEventHandler(bool Status);
    /// <summary>PLC 请求</summary>
    public delegate void PLCRequestEventHandler();
    /// <summary>握手值变化</summary>
    public delegate void HandshakeValueChangeEventHandler(int AttributeIndex, bool Value);
}
