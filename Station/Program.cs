/*
 * Console host for a station. Main loads the station config, creates the machine, prints PLC
 * writes and work order events, then reads commands from standard input until end of input or
 * quit. Command dispatches on the first word to machine operations, the shared config, the menu
 * dialog or a direct PLC write. Show dumps orders, schedules, stock and tank states. Any exception
 * from a command is printed and the loop continues.
 */
using ControllerLib.Business.Component;
using ControllerLib.Business.Model;
using MenuRole.Forms;
using MenuRole.Menu;
using Opc.Ua.Reference.Client.Device;
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace Station
{
    /// <summary>
    /// 站点程序：按配置文件创建机台，从标准输入逐行读取操作命令
    /// </summary>
    public class Program
    {
        static void Main(string[] args)
        {
            // The first argument, or station.json, is resolved under the program directory. A
            // rooted path argument replaces that directory, because Path.Combine keeps a rooted
            // second part.
            StationConfig config = StationConfig.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, args.Length > 0 ? args[0] : "station.json"));
            // Hooked before the machine is created, so any PLC write made during creation is
            // printed too.
            Plc.PCWrite += (num, name, value) => Console.WriteLine($"PC->PLC {num} {name}={value}");
            StationMachine machine = config.CreateMachine();
            machine.WorkOrderBatchChange += (no, batch) => Console.WriteLine($"batch change {no} {batch}");
            machine.RefreshWorkOrder += wo => Console.WriteLine($"current order {wo.WorkOrderNo} line {wo.LineNo} batch {wo.CurrentBatch}/{wo.TargetBatch}");
            Console.WriteLine("station ready");
            string line;
            // A blank line reaches Command as an empty array and does nothing.
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                try
                {
                    Command(machine, config, line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                }
            }
            // Exit ends the process even if foreground threads are still running.
            Environment.Exit(0);
        }

        static void Command(StationMachine machine, StationConfig config, string[] a)
        {
            switch (a.FirstOrDefault())
            {
                case null: break;
                case "start": machine.SystemStart(); break;
                // A missing argument throws IndexOutOfRangeException, which Main prints.
                case "end": machine.WorkOrderEnd(false, a[1]); break;
                // First throws when no loaded order has that number; Main prints that error as
                // well.
                case "target": machine.Orders.First(o => o.WorkOrderNo == a[1]).TargetBatch = int.Parse(a[2]); break;
                // The Language entry is updated first, then ChangeLanguage is called.
                case "lang": config.SystemConfig["Language"] = a[1]; machine.ChangeLanguage(); break;
                case "stock": machine.GetMaterialBucketsStock(); break;
                // Any word other than ok counts as a failed scan.
                case "scan": machine.MScanBarcodeComplete(int.Parse(a[1]), a[2] == "ok"); break;
                case "restart": machine.PCRequestHandshakeRestart.Start(); break;
                case "stop": machine.PCRequestHandshakeStop.Start(); break;
                // Any value other than on switches remote mode off.
                case "remote": machine.SystemState.Remote = a[1] == "on"; break;
                case "sql": machine.SQLServerStart(); break;
                case "show": Show(machine); break;
                case "menu": Menu(a[1], a[2]); break;
                case "plc": Plc.Write(int.Parse(a[1]), a[2], Value(a[3])); break;
                default: Console.WriteLine("start | end NO | target NO BATCH | lang CN|EN | stock | scan BUCKET ok|ng | restart | stop | remote on|off | sql | show | menu add|edit NO | plc SERVER ITEM VALUE | quit"); break;
            }
        }

        static object Value(string text)
        {
            // Types are tried in the order bool, int, double, string. For example, "true" gives a
            // bool, "5" an int, and "5.5" a double under the current culture; anything else stays
            // text.
            if (bool.TryParse(text, out bool b)) return b;
            if (int.TryParse(text, out int i)) return i;
            if (double.TryParse(text, out double d)) return d;
            return text;
        }

        static void Show(StationMachine machine)
        {
            Console.WriteLine($"run {MachineAttribute.SystemButtonRun}, remote {machine.SystemState.Remote}");
            foreach (WorkOrderModel wo in machine.Orders)
            {
                Console.WriteLine($"order {wo.WorkOrderNo} line {wo.LineNo} {wo.WorkOrderProductionEnum} batch {wo.CurrentBatch}/{wo.TargetBatch} call {wo.Call}");
                foreach (SectionDischargeModel s in wo.SectionDischarges)
                {
                    Console.WriteLine($"  section {s.Section} {s.SectionDischargeStatus} remote call {s.RemoteCall} " + string.Join(" ", s.ScaleDischarges.Select(k => $"{k.ScaleType}(ready {k.KeepReady}, discharged {k.DischargeComplete})")));
                }
            }
            foreach (WorkOrderModel wo in machine.ScheduleModels)
            {
                Console.WriteLine($"schedule {wo.WorkOrderNo} line {wo.LineNo} batch {wo.Batch}");
            }
            foreach (BucketStockModel b in machine.BucketStockModels)
            {
                Console.WriteLine($"bucket {b.ChannelType}-{b.PlcBucketNo} {b.MaterialNo} {b.Qty}");
            }
            // Reflects over every TanksNotify property, so each fixed bucket is listed without
            // naming it here.
            foreach (var p in typeof(TanksNotify).GetProperties())
            {
                TankNotify tank = (TankNotify)p.GetValue(machine.TanksRealTime);
                Console.WriteLine($"{p.Name} stock {tank.BucketStock} low {tank.LowLevel} lock {tank.BucketLock}");
            }
        }

        /// <summary>
        /// 打开菜单数据窗口，确定后打印菜单文件
        /// </summary>
        static void Menu(string actType, string menuNo)
        {
            MenuFile menuFile = new MenuFile(MenuCommon.xmlFilePathMenu);
            // Find returns null when the menu number is absent, and that null is passed on to the
            // form.
            using (frm_MenuAMenu form = new frm_MenuAMenu(menuFile.MenuList, menuFile.Find(menuNo), actType))
            {
                if (form.ShowDialog() == DialogResult.OK)
                {
                    // The file is printed only after OK, read back from disk.
                    Console.WriteLine(File.ReadAllText(MenuCommon.xmlFilePathMenu));
                }
            }
        }
    }
}
