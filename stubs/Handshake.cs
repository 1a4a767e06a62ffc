// Stand-in for the maker's OPC client library: PC/PLC handshakes over the in-memory PLC.
using System.Collections.Generic;
using System.Linq;
using Opc.Ua.Reference.Client.Device;
using Opc.Ua.Reference.Client.Event;

namespace Opc.Ua.Reference.Client.Handshake
{
    /// <summary>PC 请求握手</summary>
    public interface IPCRequestHandshake
    {
        event DeviceActionCompleteEventHandler DeviceActionComplete;
        void Start();
    }

    /// <summary>PC 请求握手：Start 写点位为 true，写完触发 DeviceActionComplete</summary>
    public class PCRequestHandshake : IPCRequestHandshake
    {
        private readonly IOpcuaGroup group;
        public event DeviceActionCompleteEventHandler DeviceActionComplete;

        public PCRequestHandshake(IOpcuaSession session, List<Item> items, string name)
        {
            group = session.CreateGroup(items, name);
            group.AsyncWriteComplete += (values, handle) => DeviceActionComplete?.Invoke(values.All(v => v.ResultID));
        }

        public void Start()
        {
            group.Items.ForEach(i => i.Value = true);
            group.AsyncWrite(group.Items.ToArray(), 0);
        }
    }

    /// <summary>ZJ PC 请求握手</summary>
    public class ZJPCRequestHandshake : PCRequestHandshake
    {
        public ZJPCRequestHandshake(IOpcuaSession session, List<Item> items, string name) : base(session, items, name) { }
    }

    /// <summary>PLC 请求握手</summary>
    public interface IPLCRepuestHandshake
    {
        event PLCRequestEventHandler PLCRequest;
        void Response();
    }

    /// <summary>PLC 请求握手：首点位变 true 触发 PLCRequest，Response 写次点位 true</summary>
    public class PLCRequestHandshake : IPLCRepuestHandshake
    {
        private readonly PCRequestHandshake response;
        public event PLCRequestEventHandler PLCRequest;

        public PLCRequestHandshake(IOpcuaSession session, List<Item> items, string name)
        {
            response = new PCRequestHandshake(session, items.Skip(1).Take(1).ToList(), name);
            new OpcuaSubscription(session, items.Take(1).ToList(), name, (values, handle) =>
            {
                if (values.Any(v => true.Equals(v.Value))) PLCRequest?.Invoke();
            });
        }

        public void Response() => response.Start();
    }

    /// <summary>握手值：按序号的布尔值，变化时触发 ValueChange</summary>
    public class HandshakeValue
    {
        private readonly Dictionary<int, bool> values = new Dictionary<int, bool>();
        public event HandshakeValueChangeEventHandler ValueChange;

        public void SetValue(int index, bool value)
        {
            values.TryGetValue(index, out bool old);
            if (old == value) return;
            values[index] = value;
            ValueChange?.Invoke(index, value);
        }
    }
}
