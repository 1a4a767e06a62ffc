/*
 * Loads a JSON station file into five configuration sections. CreateMachine then copies the
 * MachineAttribute and MQTTSetting objects, by reflection, into static properties of the library
 * types with the same names. It does this before it constructs the StationMachine from the other
 * sections, so those static values are already set when the constructor runs.
 */
using Common;
using ControllerLib.Business.Component;
using ControllerLib.Business.Model;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Opc.Ua.Reference.Client.Device;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace Station
{
    /// <summary>
    /// 站点配置文件：系统配置、OPC 设备、报警库、MachineAttribute 与 MQTTSetting 的值
    /// </summary>
    public class StationConfig
    {
        public Dictionary<string, string> SystemConfig { get; set; }
        public List<Server> OpcServers { get; set; }
        public Dictionary<int, Dictionary<string, string>> AlarmLanguage { get; set; }
        public JObject MachineAttribute { get; set; }
        public JObject MQTTSetting { get; set; }

        public static StationConfig Load(string path)
        {
            // Json.NET fills the five properties from the top-level JSON keys. A section missing
            // from the file stays null, and a missing file throws from File.ReadAllText to the
            // caller.
            return JsonConvert.DeserializeObject<StationConfig>(File.ReadAllText(path));
        }

        /// <summary>
        /// 设置系统参数，创建机台
        /// </summary>
        public StationMachine CreateMachine()
        {
            // A null MachineAttribute or MQTTSetting section makes SetStatic throw on
            // values.Properties(), and then no machine is created.
            SetStatic(typeof(ControllerLib.Business.Component.MachineAttribute), MachineAttribute);
            SetStatic(typeof(ControllerLib.Business.Model.MQTTSetting), MQTTSetting);
            // The file has no language-dictionary section, so the machine always gets a new, empty
            // one.
            return new StationMachine(SystemConfig, OpcServers, AlarmLanguage, new Dictionary<string, Hashtable>());
        }

        private static void SetStatic(Type type, JObject values)
        {
            foreach (JProperty p in values.Properties())
            {
                // Each JSON key must be the exact name of a public static property. GetProperty
                // returns null for any other name, the SetValue call then throws, and the keys
                // after it are not applied. ToObject converts the JSON value to the property's
                // type, for example a JSON number into an int property.
                var prop = type.GetProperty(p.Name);
                prop.SetValue(null, p.Value.ToObject(prop.PropertyType));
            }
        }
    }

    /// <summary>
    /// 机台，Orders 为最近运行的工单队列（操作界面显示与修改目标批次用）
    /// </summary>
    public class StationMachine : CustomMachine
    {
        public StationMachine(Dictionary<string, string> systemConfig, List<Server> OpcServers, Dictionary<int, Dictionary<string, string>> AlarmLanguage, Dictionary<string, Hashtable> LanguageDic)
            : base(systemConfig, OpcServers, AlarmLanguage, LanguageDic)
        {
        }

        /// <summary>
        /// Returns the base class's list object itself, not a copy, so adding or removing through
        /// Orders changes the machine's own queue and raises that list's events.
        /// </summary>
        public PList<WorkOrderModel> Orders => listWorkOrders;
    }
}
