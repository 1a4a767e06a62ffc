// Stand-in for the maker's OPC client library: device model and the in-memory PLC behind it.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Opc.Ua.Reference.Client.Device
{
    /// <summary>通讯类型</summary>
    public static class TCType { public const int OpcCOM = 0; }

    /// <summary>设备（OPC 服务器）</summary>
    public class Server
    {
        public int Num { get; set; }
        public int CommType { get; set; }
        public string Name { get; set; }
        public List<Group> Groups { get; set; } = new List<Group>();
    }

    /// <summary>点位组</summary>
    public class Group
    {
        public string Name { get; set; }
        public List<Item> Items { get; set; } = new List<Item>();
    }

    /// <summary>点位</summary>
    public class Item
    {
        public string Name { get; set; }
        public object Value { get; set; }
        public bool ResultID { get; set; }
        public string StatusCode { get; set; }
        public int ClientHandle { get; set; }
        public int Byte { get; set; }

        internal Item Copy() => new Item { Name = Name, ClientHandle = ClientHandle, Byte = Byte };
    }

    /// <summary>内存 PLC：启动程序与测试以此充当 PLC</summary>
    public static class Plc
    {
        private static readonly object sync = new object();
        private static readonly Dictionary<(int, string), object> values = new Dictionary<(int, string), object>();
        private static readonly List<OpcuaSubscription> subscriptions = new List<OpcuaSubscription>();

        /// <summary>PC 写入的每个点位：(设备编号, 点位名, 值)</summary>
        public static event Action<int, string, object> PCWrite;

        /// <summary>大于 0 时拒绝 PC 写入，每拒绝一次减一</summary>
        public static int RefuseWrites { get; set; }

        /// <summary>PLC 写点位，值变化时通知订阅器</summary>
        public static void Write(int serverNum, string itemName, object value)
        {
            Store(serverNum, itemName, value).ForEach(s => s.Notify(itemName, value));
        }

        // 存值，返回需通知的订阅器
        private static List<OpcuaSubscription> Store(int serverNum, string itemName, object value)
        {
            lock (sync)
            {
                values.TryGetValue((serverNum, itemName), out object old);
                if (Equals(old, value)) return new List<OpcuaSubscription>();
                values[(serverNum, itemName)] = value;
                return subscriptions.Where(s => s.ServerNum == serverNum).ToList();
            }
        }

        /// <summary>读点位，未写过为 null</summary>
        public static object Read(int serverNum, string itemName)
        {
            lock (sync)
            {
                values.TryGetValue((serverNum, itemName), out object value);
                return value;
            }
        }

        /// <summary>清空所有值与订阅</summary>
        public static void Reset()
        {
            lock (sync) { values.Clear(); subscriptions.Clear(); }
        }

        internal static void Subscribe(OpcuaSubscription subscription)
        {
            lock (sync) subscriptions.Add(subscription);
        }

        // PC 写入，返回是否被接受
        internal static bool PcWrite(int serverNum, Item[] items)
        {
            if (RefuseWrites > 0)
            {
                RefuseWrites--;
                return false;
            }
            foreach (Item item in items)
            {
                List<OpcuaSubscription> subs = Store(serverNum, item.Name, item.Value);
                PCWrite?.Invoke(serverNum, item.Name, item.Value);
                subs.ForEach(s => s.Notify(item.Name, item.Value));
            }
            return true;
        }
    }
}
