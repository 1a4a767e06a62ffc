/*
 * Reads text lines from a TCP barcode scanner on a background thread. Each "material,quantity"
 * line is checked against the database and the live tank locks, and the quantity is added to the
 * matching bucket's stock. The constructor starts the reader thread, so handlers attached after
 * construction can miss the first scans. Every well-formed line ends in ScanBarcodeComplete with
 * pass or fail, and a passing line also raises AddBarcodeComplete after the stock write.
 */
using Common;
using ControllerDAL;
using ControllerLib.Business.Model;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;

namespace ControllerLib.Business.ScanBarcodeProofing
{
    /// <summary>
    /// 扫描完成事件：桶号，是否通过
    /// </summary>
    public delegate void ScanBarcodeCompleteEventHandler(int BucketNO, object obj);

    /// <summary>
    /// 加料完成事件：通道，桶号，数量
    /// </summary>
    public delegate void AddBarcodeCompleteEventHandler(string ChannelType, string BucketNO, object obj);

    /// <summary>
    /// 条码防错：从条码枪(TCP)读取 "物料号,数量"，校验料桶并加库存
    /// </summary>
    public class BarcodeScanning
    {
        private TanksNotify tanks;                          //料桶实时状态
        private Dictionary<string, string> systemConfig;    //系统配置
        private BucketStock dboBucketStock;                 //桶库存
        private int MachineID = 1;                          //机台号
        private bool linkDown;                              //已记录断线，避免重复写日志

        public event ScanBarcodeCompleteEventHandler ScanBarcodeComplete;
        public event AddBarcodeCompleteEventHandler AddBarcodeComplete;

        public BarcodeScanning(TanksNotify tanks, Dictionary<string, string> systemConfig)
        {
            try
            {
                this.tanks = tanks;
                this.systemConfig = systemConfig;
                int machineId;
                // MachineID stays 1 when the key is missing or is not an integer.
                if (systemConfig.ContainsKey("MachineID") && int.TryParse(systemConfig["MachineID"], out machineId)) MachineID = machineId;
                // When both keys are present, the connstring template is filled with DBIP and 15.
                // Otherwise BucketStock's parameterless constructor is used.
                dboBucketStock = systemConfig.ContainsKey("connstring") && systemConfig.ContainsKey("DBIP")
                    ? new BucketStock(string.Format(systemConfig["connstring"], systemConfig["DBIP"], 15)) : new BucketStock();
                // A background thread does not keep the process alive, and this one loops until
                // the process ends.
                new Thread(ReadThread) { IsBackground = true }.Start();
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Error);
            }
        }

        // 连接条码枪并逐行读取，断线 2 秒后重连
        private void ReadThread()
        {
            while (true)
            {
                try
                {
                    // The BarcodeScanner value is split as host:port on every attempt. A missing
                    // key or a bad port throws into the catch and is retried like a lost
                    // connection.
                    string[] arr = systemConfig["BarcodeScanner"].Split(':');
                    using (TcpClient client = new TcpClient())
                    {
                        client.Connect(arr[0], int.Parse(arr[1]));
                        // Cleared on every successful connect, so the next failure gets logged
                        // again.
                        linkDown = false;
                        WriteLog("条码枪连接成功 " + systemConfig["BarcodeScanner"]);
                        using (StreamReader reader = new StreamReader(client.GetStream(), Encoding.UTF8))
                        {
                            // Reads until the scanner closes the stream, at which point ReadLine
                            // returns null. Each line is trimmed before it is parsed.
                            string line;
                            while ((line = reader.ReadLine()) != null) ScanLine(line.Trim());
                        }
                    }
                    WriteLog("条码枪断开");
                }
                catch (Exception ex)
                {
                    // Only the first failure after a connect is logged; repeated retries stay
                    // silent.
                    if (!linkDown) Log.GetIns().WriteErrorLog(ex, Log.LogType.Connection);
                    linkDown = true;
                }
                // Runs after both a clean disconnect and an error, so there is a 2000 ms pause
                // between attempts.
                Thread.Sleep(2000);
            }
        }

        // 处理一行条码：物料号,数量
        private void ScanLine(string line)
        {
            try
            {
                if (line.Length == 0) return;
                // Example: "M01, 12.5" gives "M01" and a quantity of 12.5. The quantity is parsed
                // with the invariant culture, so "M01,12,5" splits into three parts and is
                // rejected.
                string[] parts = line.Split(',');
                double qty;
                if (parts.Length != 2 || parts[0].Trim().Length == 0
                    || !double.TryParse(parts[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out qty))
                {
                    WriteLog("条码格式错误:" + line);
                    return;
                }
                string materialNo = parts[0].Trim();
                DataTable dt = dboBucketStock.GetBucketOfMaterial(MachineID, materialNo);
                if (dt.Rows.Count == 0)
                {
                    WriteLog("未找到物料对应料桶:" + materialNo);
                    ScanBarcodeComplete?.Invoke(0, false);
                    return;
                }
                // Only the first row is used when the material sits in several buckets. If no row
                // is found, the scan fails above with bucket number 0.
                int channelType = Convert.ToInt32(dt.Rows[0]["ChannelType"]);
                int bucketNo = Convert.ToInt32(dt.Rows[0]["PlcBucketNo"]);
                TankNotify tank = GetTank(bucketNo);
                // A bucket with no matching tank property passes the lock check.
                if (tank != null && tank.BucketLock)
                {
                    WriteLog(string.Format("料桶{0}已锁定,物料{1}", bucketNo, materialNo));
                    ScanBarcodeComplete?.Invoke(bucketNo, false);
                    return;
                }
                // Pass is raised before the stock write, so if AddStock throws, listeners have
                // already seen a pass but AddBarcodeComplete is not raised.
                ScanBarcodeComplete?.Invoke(bucketNo, true);
                dboBucketStock.AddStock(MachineID, channelType, bucketNo, qty);
                WriteLog(string.Format("通道{0}桶号{1}加料{2},物料{3}", channelType, bucketNo, qty, materialNo));
                AddBarcodeComplete?.Invoke(channelType.ToString(), bucketNo.ToString(), qty);
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Error);
            }
        }

        // 料桶：TankNotify_N1xx，否则 TankNotify_N3xx
        private TankNotify GetTank(int bucketNo)
        {
            foreach (int channelNo in new int[] { 1, 3 })
            {
                // Example: bucket 3 gives TankNotify_N103, which exists, so channel 3 is never
                // tried. Bucket 12 gives N112 and then N312; neither exists, so the result is
                // null. The channel type from the database plays no part here.
                PropertyInfo pro = tanks.GetType().GetProperty(string.Format("TankNotify_N{0}{1:00}", channelNo, bucketNo));
                if (pro != null) return pro.GetValue(tanks, null) as TankNotify;
            }
            return null;
        }

        private void WriteLog(string msg)
        {
            Log.GetIns().WriteReadmeLog(new List<string>() { msg }, Log.LogType.Debug, "BarcodeScanning");
        }
    }
}
