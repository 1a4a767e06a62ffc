// Stand-in for the maker's OPC client library: sessions, groups, subscriptions on the in-memory PLC.
using System.Collections.Generic;
using System.Linq;
using Opc.Ua.Reference.Client.Device;
using Opc.Ua.Reference.Client.Event;

namespace Opc.Ua.Reference.Client
{
    /// <summary>连接配置</summary>
    public interface IOpcuaConfig { Server Server { get; } }

    /// <summary>连接配置</summary>
    public class OpcuaConfig : IOpcuaConfig
    {
        public Server Server { get; }
        public OpcuaConfig(Server server) { Server = server; }
    }

    /// <summary>ZJ 连接配置</summary>
    public class ZJConfig : OpcuaConfig { public ZJConfig(Server server) : base(server) { } }

    /// <summary>会话</summary>
    public interface IOpcuaSession
    {
        Server Server { get; }
        event ConnectCompleteEventHandler ConnectComplete;
        void Create();
        IOpcuaGroup CreateGroup(List<Item> items, string name);
        IOpcuaGroup CreateGroup(Group group);
    }

    /// <summary>会话：连接即成功</summary>
    public class OpcuaSession : IOpcuaSession
    {
        public Server Server { get; }
        public event ConnectCompleteEventHandler ConnectComplete;

        public OpcuaSession(IOpcuaConfig config, Server server, string name) { Server = server; }
        public void Create() => ConnectComplete?.Invoke(true);
        public IOpcuaGroup CreateGroup(List<Item> items, string name) => new OpcuaGroup(Server.Num, items, name);
        public IOpcuaGroup CreateGroup(Group group) => CreateGroup(group.Items, group.Name);
    }

    /// <summary>ZJ 会话</summary>
    public class ZJSession : OpcuaSession { public ZJSession(IOpcuaConfig config, Server server) : base(config, server, "") { } }

    /// <summary>写入组</summary>
    public interface IOpcuaGroup
    {
        string Name { get; }
        List<Item> Items { get; }
        event AsyncWriteCompleteEventHandler AsyncWriteComplete;
        void AsyncWrite(Item[] items, object requestHandle);
    }

    // 写入组：写入内存 PLC 后即回调
    internal class OpcuaGroup : IOpcuaGroup
    {
        private readonly int serverNum;
        public string Name { get; }
        public List<Item> Items { get; }
        public event AsyncWriteCompleteEventHandler AsyncWriteComplete;

        public OpcuaGroup(int serverNum, List<Item> items, string name)
        {
            this.serverNum = serverNum;
            Name = name;
            Items = items.Select(i => i.Copy()).ToList();
        }

        public void AsyncWrite(Item[] items, object requestHandle)
        {
            Item[] written = items.Where(i => i != null).ToArray();
            bool ok = Plc.PcWrite(serverNum, written);
            foreach (Item item in written)
            {
                item.ResultID = ok;
                item.StatusCode = ok ? "Good" : "Bad";
            }
            AsyncWriteComplete?.Invoke(written, requestHandle);
        }
    }

    /// <summary>订阅器</summary>
    public interface IOpcuaSubscription { }

    /// <summary>订阅器：点位值变化时回调</summary>
    public class OpcuaSubscription : IOpcuaSubscription
    {
        private readonly List<Item> items;
        private readonly DataChangeEventHandler handler;
        internal int ServerNum { get; }

        public OpcuaSubscription(IOpcuaSession session, List<Item> items, string name, DataChangeEventHandler handler)
        {
            ServerNum = session.Server.Num;
            this.items = items.Select(i => i.Copy()).ToList();
            this.handler = handler;
            Plc.Subscribe(this);
        }

        internal void Notify(string itemName, object value)
        {
            foreach (Item item in items.Where(i => i.Name == itemName))
            {
                Item changed = item.Copy();
                changed.Value = value;
                changed.ResultID = true;
                changed.StatusCode = "Good";
                handler?.Invoke(new[] { changed }, null);
            }
        }
    }

    /// <summary>ZJ 订阅器</summary>
    public class ZJSubscription : OpcuaSubscription
    {
        public ZJSubscription(IOpcuaSession session, List<Item> items, string name, DataChangeEventHandler handler)
            : base(session, items, name, handler) { }
    }
}
