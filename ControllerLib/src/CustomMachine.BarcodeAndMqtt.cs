/*
 * Runs the fool-proofing barcode workflow, bucket stock display and MQTT status publishing for the
 * machine. When fool-proofing is on, setup loads bucket stock and bucket lock signals on
 * background workers, creates the barcode write group with its two reset timers, and hooks the
 * scanner's events. A finished scan becomes an OPC write of the scan flag and bucket number. The
 * write's request handle carries a code that the completion handler reads to start reset
 * countdowns or to reissue a failed write, and the timers then write the values back to 0.
 * isBarcodeCodeScanning is cleared before each write and set true again when the write completes
 * or throws.
 */
using Common;
using CommonControl;
using ControllerDAL;
using ControllerLib.Business.Function;
using ControllerLib.Business.Model;
using ControllerLib.Business.ORM;
using ICMQTT;
using Newtonsoft.Json;
using Opc.Ua.Reference.Client;
using Opc.Ua.Reference.Client.Device;
using Opc.Ua.Reference.Client.Event;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.ServiceProcess;
using System.Threading.Tasks;
using System.Timers;
using Timer = System.Timers.Timer;

namespace ControllerLib.Business.Component
{
    public partial class CustomMachine
    {
        /// <summary>
        /// Probes the remote database endpoint named by "RemoteDBIP" (expected as "host:port") and
        /// mirrors the result into the alarm group, but only when it differs from the cached
        /// connection state. A failure is logged.
        /// </summary>
        private void TestDBConn()
        {
            try
            {
                if (systemConfig.ContainsKey("RemoteDBIP"))
                {
                    // A value without a colon takes port 80, as an empty port does.
                    string[] arr = systemConfig["RemoteDBIP"].Split(':');
                    // An empty host part, as in ":1433", falls back to 127.0.0.1.
                    string strIP = string.IsNullOrEmpty(arr[0]) ? "127.0.0.1" : arr[0];
                    string strPort = arr.Length < 2 || string.IsNullOrEmpty(arr[1]) ? "80" : arr[1];
                    // True when the endpoint does not answer within 500 ms.
                    bool DatabaseConnectionLost = !CommonFunction.TestConnection(strIP, int.Parse(strPort), 500);
                    // Writes happen only on a state change, which keeps the controller from being
                    // written to every cycle.
                    if (SystemState.RemoteDatabaseConnection != DatabaseConnectionLost)
                    {
                        // Every item in the alarm group gets the same flag, so all of them show
                        // the lost or restored state together.
                        ZJGroupAlarm.Items.ForEach(v => v.Value = DatabaseConnectionLost);
                        ZJGroupAlarm.AsyncWrite(ZJGroupAlarm.Items.ToArray(), 0);
                        // The cache is updated after the write is issued, so if AsyncWrite throws,
                        // the old state stays and the next call tries the write again.
                        SystemState.RemoteDatabaseConnection = DatabaseConnectionLost;
                    }
                }
            }
            catch (Exception ex)
            {
                // A port that is not a number makes int.Parse throw and lands here, leaving both
                // the alarm group and the cached state unchanged.
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Error);
            }
        }

        /// <summary>
        /// Runs only when FoolProofing is set. InitLoadBarcodeCodeScanning runs synchronously and
        /// creates the write group before InitBarcodeScans hooks the scanner events that write
        /// through it. The stock load and the lock subscription run on background workers and may
        /// finish later.
        /// </summary>
        private void InitLoadBarcodeScan()
        {
            try
            {
                if (MachineAttribute.FoolProofing)
                {
                    GetMaterialBucketsStock(true);
                    InitLoadMaterialBuckets();
                    InitLoadBarcodeCodeScanning();
                    InitBarcodeScans();
                }
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Error);
            }
        }

        /// <summary>
        /// Loads per-bucket quantities on a background worker and copies them into the matching
        /// TankNotify properties of TanksRealTime. The method returns before the query has run.
        /// </summary>
        public void GetMaterialBucketsStock(bool isInitLoad = false)
        {
            try
            {
                using (BackgroundWorker bw = new BackgroundWorker())
                {
                    bw.DoWork += (send, args) =>
                    {
                        // If the query fails, dt stays an empty table, so the loop below does
                        // nothing and every tank keeps its previous stock.
                        DataTable dt = new DataTable();
                        try
                        {
                            // A null ScaleType throws here and is logged under the connection log
                            // type.
                            dt = dboBucketStock.GetTanksAndQty(MachineAttribute.MachineID, MachineAttribute.ScaleType.Length);
                        }
                        catch (Exception ex)
                        {
                            Log.GetIns().WriteErrorLog(ex, Log.LogType.Connection);
                        }
                        try
                        {
                            bool lowLevel = false;
                            foreach (DataRow row in dt.Rows)
                            {
                                // Channel 1 is the default. A ChannelType 1 row checks the first
                                // host scale and a type 2 row the second; the channel becomes 3
                                // when that scale exists and its PORL is false. Any other
                                // ChannelType stays on channel 1.
                                int channelNo = 1;
                                if (Convert.ToInt32(row["ChannelType"].ToString()) == 1)
                                {
                                    if (HostScales.Count() > 0 && !HostScales[0].ScaleProperty.PORL) channelNo = 3;

                                }
                                else if (Convert.ToInt32(row["ChannelType"].ToString()) == 2)
                                {
                                    if (HostScales.Count() > 1 && !HostScales[1].ScaleProperty.PORL) channelNo = 3;
                                }
                                // The name is the channel digit followed by the bucket number
                                // padded to two digits: channel 3 with PlcBucketNo 7 gives
                                // TankNotify_N307.
                                string tankName = string.Format("TankNotify_N{0:0}{1:00}", channelNo, Convert.ToInt32(row["PlcBucketNo"].ToString()));
                                // A row with no matching property, or whose property is of another
                                // type, is skipped without logging.
                                PropertyInfo property = TanksRealTime.GetType().GetProperties().FirstOrDefault(x => x.Name == tankName);
                                if (property != null)
                                {
                                    if (property.PropertyType.Name == nameof(TankNotify))
                                    {
                                        TankNotify model = (TankNotify)property.GetValue(TanksRealTime, null);
                                        // A Qty that is not a number throws and ends the loop, so
                                        // the rows after it are not applied.
                                        model.BucketStock = double.Parse(row["Qty"].ToString()).ToString();
                                        // A bucket is low only when its stock is strictly below
                                        // the gauge. With the default of 50, a quantity of 49.9 is
                                        // low and 50 is not.
                                        model.LowLevel = MachineAttribute.BucketLowGaugeValue > double.Parse(row["Qty"].ToString());
                                        lowLevel |= model.LowLevel;
                                    }
                                }
                            }

                        }
                        catch (Exception ex)
                        {
                            Log.GetIns().WriteErrorLog(ex, Log.LogType.Error);
                        }
                    };
                    bw.RunWorkerCompleted += (send, args) =>
                    {
                        bw.Dispose();
                    };
                    bw.RunWorkerAsync();
                }
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Error);
            }
        }

        /// <summary>
        /// Subscribes on a background worker to the ProofingBucketsSignal group, so that bucket
        /// lock changes reach ProofingBucketsSignalDataChangeEventHandler. With no server, no such
        /// group or no items, no subscription is made and MaterialBucketsSubscription keeps its
        /// previous value.
        /// </summary>
        private void InitLoadMaterialBuckets()
        {
            try
            {
                using (BackgroundWorker bw = new BackgroundWorker())
                {
                    bw.DoWork += (send, args) =>
                    {
                        try
                        {
                            if (MachineOpcServer != null)
                            {
                                Group group = MachineOpcServer.Groups.Where(n => n.Name == "ProofingBucketsSignal")
                                .FirstOrDefault();
                                if (group != null)
                                {
                                    if (group.Items != null)
                                    {

                                        // OpcCOM communication uses ZJSubscription and any other
                                        // type uses OpcuaSubscription. Both get the same session,
                                        // items, group name and handler.
                                        if(MachineOpcServer.CommType == TCType.OpcCOM)
                                        {
                                            MaterialBucketsSubscription = new ZJSubscription(MachineOpcuaSession, group.Items,
                                            "ProofingBucketsSignal", ProofingBucketsSignalDataChangeEventHandler);
                                        }
                                        else
                                        {
                                            MaterialBucketsSubscription = new OpcuaSubscription(MachineOpcuaSession, group.Items,
                                            "ProofingBucketsSignal", ProofingBucketsSignalDataChangeEventHandler);
                                        }
                                         
                                    }

                                }


                            }
                        }
                        catch (Exception ex)
                        {
                            Log.GetIns().WriteErrorLog(ex, Log.LogType.Error);
                        }
                    };
                    bw.RunWorkerCompleted += (send, args) =>
                    {
                        bw.Dispose();
                    };
                    bw.RunWorkerAsync();
                }
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Error);
            }
        }

        /// <summary>
        /// Only items whose ResultID is true and whose status reads "good" in any letter case
        /// update a tank. ClientHandle is used as the tank index, so handle 307 updates
        /// TankNotify_N307.
        /// </summary>
        private void ProofingBucketsSignalDataChangeEventHandler(Item[] values, object requestHandle)
        {
            try
            {
                if (values != null)
                {
                    foreach (Item item in values)
                    {
                        if (item.ResultID && item.StatusCode.ToLower() == "good")
                        {
                            TankNotify TankObj = GetTankRealTime(Convert.ToInt32(item.ClientHandle));
                            if (TankObj != null)
                            {
                                // The cast needs a boolean value. Any other type throws, is
                                // logged, and skips the remaining items of this batch.
                                TankObj.BucketLock = (bool)item.Value;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Error);
            }
        }


        /// <summary>
        /// Builds the property name from the index without padding, so index 307 looks up
        /// TankNotify_N307. Returns null when no property matches, when its type is not TankNotify,
        /// or when reflection throws.
        /// </summary>
        protected TankNotify GetTankRealTime(int Index)
        {
            TankNotify tankModel = null;
            try
            {
                PropertyInfo property = TanksRealTime.GetType().GetProperties().FirstOrDefault(x => x.Name == string.Format("TankNotify_N{0}", Index));
                if (property != null)
                {
                    if (property.PropertyType.Name == nameof(TankNotify))
                    {
                        tankModel = (TankNotify)property.GetValue(TanksRealTime, null);
                    }
                }

            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Error);
            }
            return tankModel;
        }
        /// <summary>
        /// If MachineOpcServer is null or group creation throws, the exception is logged and the
        /// timers are never created. Both timers start disabled and run only after a countdown
        /// starts them.
        /// </summary>
        private void InitLoadBarcodeCodeScanning()
        {
            try
            {
                Group group = MachineOpcServer.Groups.Where(n => n.Name == "ScanBarcodeProofing")
                .FirstOrDefault();
                OpcGroupBarcodeScanning = MachineOpcuaSession.CreateGroup(group);
                // Through this hook, the code passed with each write comes back to
                // OpcGroupBarcodeScanning_AsyncWriteComplete.
                OpcGroupBarcodeScanning.AsyncWriteComplete += OpcGroupBarcodeScanning_AsyncWriteComplete;
                BucketNOTimer = new Timer();
                BucketNOTimer.Enabled = false;
                // This interval sets how long after a successful bucket write BucketNo is reset to
                // 0.
                BucketNOTimer.Interval = 8000;
                BucketNOTimer.Elapsed += BucketNOTimer_Elapsed;
                ScanBarcodeOKTimer = new Timer();
                ScanBarcodeOKTimer.Enabled = false;
                // This interval sets how long after a successful combined scan write
                // BarcodeScanningOK is reset to false.
                ScanBarcodeOKTimer.Interval = 2000;
                ScanBarcodeOKTimer.Elapsed += ScanBarcodeOKTimer_Elapsed;

            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Error);
            }
        }
        /// <summary>
        /// Started from the write completion handler after a combined write succeeds. Its Elapsed
        /// handler resets the scan flag.
        /// </summary>
        private void ScanBarcodeOKCountdown()
        {
            try
            {
                ArrayList arrLog = new ArrayList();
                arrLog.Add("扫描旗标倒计时开始 Scan");
                Log.GetIns().WriteReadmeLog(arrLog, Log.LogType.Debug, bsLogName);
                ScanBarcodeOKTimer.Close();
                ScanBarcodeOKTimer.Stop();
                ScanBarcodeOKTimer.Start();
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Error);
            }
        }
        /// <summary>
        /// Writes BarcodeScanningOK=0, which BarcodeCodeScanningWrite sends as false with handle
        /// code 2. If that write fails, the completion handler issues the reset again.
        /// </summary>
        private void ScanBarcodeOKTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                ScanBarcodeOKTimer.Close();
                ScanBarcodeOKTimer.Stop();
                ArrayList arrLog = new ArrayList();
                arrLog.Add("扫描旗标倒计时结束 Scan 复位==================================");
                Log.GetIns().WriteReadmeLog(arrLog, Log.LogType.Debug, bsLogName);
                Dictionary<string, int> dicValue = new Dictionary<string, int>();
                dicValue.Add("BarcodeScanningOK", 0);
                BarcodeCodeScanningWrite(dicValue);
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Error);
            }
        }
        /// <summary>
        /// Started from the write completion handler after a successful bucket-only or combined
        /// write.
        /// </summary>
        private void BucketNOTimerCountdown()
        {
            try
            {
                ArrayList arrLog = new ArrayList();
                arrLog.Add("扫描桶号倒计时开始 Bucket");
                Log.GetIns().WriteReadmeLog(arrLog, Log.LogType.Debug, bsLogName);
                BucketNOTimer.Close();
                BucketNOTimer.Stop();
                BucketNOTimer.Start();
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Error);
            }
        }
        /// <summary>
        /// Writes BucketNo=0, which is sent with handle code 1, so a failed reset is issued again
        /// by the completion handler.
        /// </summary>
        private void BucketNOTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                BucketNOTimer.Close();
                BucketNOTimer.Stop();
                ArrayList arrLog = new ArrayList();
                arrLog.Add("扫描桶号倒计时结束 Bucket 复位==================================");
                Log.GetIns().WriteReadmeLog(arrLog, Log.LogType.Debug, bsLogName);
                Dictionary<string, int> dicValue = new Dictionary<string, int>();
                dicValue.Add("BucketNo", 0);
                BarcodeCodeScanningWrite(dicValue);

            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Error);
            }
        }
        /// <summary>
        /// Builds the OPC item array and a handle code from dicValue and issues the write on a new
        /// task, so callers return before anything is sent. Each key is matched by name to an item
        /// of OpcGroupBarcodeScanning and takes its key's position in the array.
        /// </summary>
        private void BarcodeCodeScanningWrite(Dictionary<string, int> dicValue)
        {
            try
            {
                Task currentTask = new Task(() =>
                {
                    try
                    {
                        // A slot whose key matches no item name stays null in the array that is
                        // written.
                        Item[] items = new Item[dicValue.Count];
                        for (int i = 0; i < dicValue.Keys.Count; i++)
                        {
                            foreach (Item item in OpcGroupBarcodeScanning.Items)
                            {
                                if (dicValue.Keys.ElementAt(i) == item.Name)
                                {
                                    items[i] = item;

                                    // BarcodeScanningOK is boolean: 1 gives true and any other
                                    // value gives false.
                                    if (dicValue.Keys.ElementAt(i) == "BarcodeScanningOK")
                                    {
                                        if (dicValue.Values.ElementAt(i) == 1)
                                        {
                                            items[i].Value = true;
                                        }
                                        else
                                        {
                                            items[i].Value = false;
                                        }
                                    }
                                    else
                                    {
                                        // Numeric values are capped at 90 but have no lower bound,
                                        // so bucket 95 is written as 90. A 1-byte item gets a
                                        // short and a 2-byte item an int; an item of any other
                                        // width keeps whatever Value it already had.
                                        if (item.Byte == 1)
                                        {
                                            items[i].Value = (short)(dicValue.Values.ElementAt(i) > 90 ? 90 : dicValue.Values.ElementAt(i));
                                        }
                                        else if (item.Byte == 2)
                                        {
                                            items[i].Value = dicValue.Values.ElementAt(i) > 90 ? 90 : dicValue.Values.ElementAt(i);
                                        }
                                    }
                                    // Only the first item with a matching name is used.
                                    break;
                                }
                            }
                        }
                        string msg = "";
                        int writeValue = 0;
                        // Handle codes: 1 means the bucket is being reset to 0, 2 means the scan
                        // flag is being reset, -bucket means a bucket number alone is being
                        // written, and bucket+10 means flag and bucket are written together. For
                        // example, bucket 5 gives 15. The completion handler depends on this mapping.
                        if (dicValue.Count > 1)
                        {
                            msg = "Scan Bucket";
                            if (dicValue.ContainsKey("BucketNo"))
                            {
                                writeValue = dicValue["BucketNo"] + 10;
                            }
                            else
                            {
                                writeValue = 0;
                            }
                        }
                        else if (dicValue.ContainsKey("BucketNo"))
                        {
                            // Zero or a negative bucket number takes code 1, the reset code, so
                            // the negative branch is used only for bucket numbers of 1 or more.
                            if (dicValue["BucketNo"] > 0)
                            {
                                msg = "Bucket：" + dicValue["BucketNo"];
                                writeValue = -dicValue["BucketNo"];
                            }
                            else
                            {
                                msg = "Bucket 0";
                                writeValue = 1;
                            }
                        }
                        else if (dicValue.ContainsKey("BarcodeScanningOK"))
                        {
                            msg = "Scan";
                            writeValue = 2;
                        }
                        ArrayList arrLog = new ArrayList();
                        arrLog.Add(string.Format("开始写入扫描旗标{0}", msg));
                        Log.GetIns().WriteReadmeLog(arrLog, Log.LogType.Debug, bsLogName);
                        // Cleared just before the write; the completion handler or either catch
                        // sets it back to true.
                        isBarcodeCodeScanning = false;
                        // The handle code is passed as the request handle and is parsed back in
                        // OpcGroupBarcodeScanning_AsyncWriteComplete.
                        OpcGroupBarcodeScanning.AsyncWrite(items, writeValue);
                        arrLog = new ArrayList();
                        arrLog.Add(string.Format("写入扫描旗标{0}结束", msg));
                        Log.GetIns().WriteReadmeLog(arrLog, Log.LogType.Debug, bsLogName);
                    }
                    catch (Exception ex)
                    {
                        isBarcodeCodeScanning = true;
                        Log.GetIns().WriteErrorLog(ex, Log.LogType.Error);
                    }
                });
                currentTask.Start();
            }
            catch (Exception ex)
            {
                isBarcodeCodeScanning = true;
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Error);
            }
        }
        /// <summary>
        /// On success, a combined write or a bucket-only write starts the reset countdowns. On
        /// failure, the same write is issued again: codes 1 and 2 repeat their reset, a negative
        /// code is rebuilt as bucket=-code, and anything else as flag=1 and bucket=code-10.
        /// </summary>
        private void OpcGroupBarcodeScanning_AsyncWriteComplete(Item[] ItemValues, object requestHandle)
        {
            try
            {
                isBarcodeCodeScanning = true;
                int writeFlag = 0;
                // A handle that does not parse leaves writeFlag at 0 and takes the combined
                // branch; a failed write with code 0 is rebuilt as flag 1 and bucket -10. A null
                // handle throws into the catch.
                int.TryParse(requestHandle.ToString(), out writeFlag);
                // Success needs a non-null array in which every item's ResultID is true, so an
                // empty array also counts as success.
                if (ItemValues != null && ItemValues.Where(v => !v.ResultID).Count() == 0)
                {
                    ArrayList arrLog = new ArrayList();
                    arrLog.Add("写入扫描旗标成功");
                    Log.GetIns().WriteReadmeLog(arrLog, Log.LogType.Debug, bsLogName);
                    if (writeFlag == 1)
                    {
                        arrLog = new ArrayList();
                        arrLog.Add("桶号复位成功  Bucket");
                        Log.GetIns().WriteReadmeLog(arrLog, Log.LogType.Debug, bsLogName);
                    }
                    else if (writeFlag == 2)
                    {
                        arrLog = new ArrayList();
                        arrLog.Add("扫描完成旗标复位成功 Scan");
                        Log.GetIns().WriteReadmeLog(arrLog, Log.LogType.Debug, bsLogName);
                    }
                    else if (writeFlag < 0)
                    {
                        arrLog = new ArrayList();
                        arrLog.Add("桶号写入成功");
                        Log.GetIns().WriteReadmeLog(arrLog, Log.LogType.Debug, bsLogName);
                        BucketNOTimerCountdown();
                    }
                    else
                    {
                        arrLog = new ArrayList();
                        arrLog.Add("扫描成功，写入桶号和扫描完成旗标成功 Scan Bucket");
                        Log.GetIns().WriteReadmeLog(arrLog, Log.LogType.Debug, bsLogName);
                        ScanBarcodeOKCountdown();
                        BucketNOTimerCountdown();
                    }
                }
                else
                {
                    ArrayList arrLog = new ArrayList();
                    arrLog.Add("写入扫描旗标失败");
                    Log.GetIns().WriteReadmeLog(arrLog, Log.LogType.Debug, bsLogName);
                    // Each retry goes through BarcodeCodeScanningWrite again, so its result
                    // returns to this handler with the same code.
                    if (writeFlag == 1)
                    {
                        Dictionary<string, int> dicValue = new Dictionary<string, int>();
                        dicValue.Add("BucketNo", 0);
                        BarcodeCodeScanningWrite(dicValue);
                    }
                    else if (writeFlag == 2)
                    {
                        Dictionary<string, int> dicValue = new Dictionary<string, int>();
                        dicValue.Add("BarcodeScanningOK", 0);
                        BarcodeCodeScanningWrite(dicValue);
                    }
                    else if (writeFlag < 0)
                    {
                        Dictionary<string, int> dicValue = new Dictionary<string, int>();
                        dicValue.Add("BucketNo", -writeFlag);
                        BarcodeCodeScanningWrite(dicValue);
                    }
                    else
                    {
                        // For example, code 15 is rebuilt as BarcodeScanningOK 1 and BucketNo 5.
                        Dictionary<string, int> dicValue = new Dictionary<string, int>();
                        dicValue.Add("BarcodeScanningOK", 1);
                        dicValue.Add("BucketNo", writeFlag - 10);
                        BarcodeCodeScanningWrite(dicValue);
                    }
                }
            }
            catch (Exception ex)
            {
                isBarcodeCodeScanning = true;
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Error);
            }
        }
        /// <summary>
        /// Creates the scanner component on a background worker from TanksRealTime and systemConfig
        /// and hooks its two events. Until the worker has run, BarcodeScanning keeps its previous
        /// value.
        /// </summary>
        private void InitBarcodeScans()
        {
            try
            {
                using (BackgroundWorker bw = new BackgroundWorker())
                {
                    bw.DoWork += (send, args) =>
                    {
                        try
                        {
                            BarcodeScanning = new ScanBarcodeProofing.BarcodeScanning(TanksRealTime, systemConfig);
                            BarcodeScanning.ScanBarcodeComplete += BarcodeScanning_ScanBarcodeComplete;
                            BarcodeScanning.AddBarcodeComplete += BarcodeScanning_AddBarcodeComplete;
                        }
                        catch (Exception ex)
                        {
                            Log.GetIns().WriteErrorLog(ex, Log.LogType.Error);
                        }
                    };
                    bw.RunWorkerCompleted += (send, args) =>
                    {
                        bw.Dispose();
                    };
                    bw.RunWorkerAsync();
                }
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Error);
            }
        }
        /// <summary>
        /// After a barcode is added, refreshes the stock list and then reloads the bucket
        /// quantities shown on the tanks.
        /// </summary>
        private void BarcodeScanning_AddBarcodeComplete(string ChannelType, string BucketNO, object obj)
        {
            try
            {
                UpdateBucketStockList();
                GetMaterialBucketsStock();
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Error);
            }
        }
        /// <summary>
        /// obj is parsed as boolean text. Null leaves ScanOK true, and text other than "true" or
        /// "false" sets it to false.
        /// </summary>
        private void BarcodeScanning_ScanBarcodeComplete(int BucketNO, object obj)
        {
            try
            {
                bool ScanOK = true;
                if (obj != null)
                {
                    bool.TryParse(obj.ToString(), out ScanOK);
                }
                ArrayList arrLog = new ArrayList();
                arrLog.Add(string.Format("机台1->桶号{0},扫描完成信号{1}", BucketNO, ScanOK));
                Log.GetIns().WriteReadmeLog(arrLog, Log.LogType.Debug, bsLogName);
                MScanBarcodeComplete(BucketNO, ScanOK);
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Error);
            }
        }
        /// <summary>
        /// A good scan writes the flag and bucket together under handle code bucket+10, so bucket 7
        /// gives 17. A failed scan writes only the bucket, under code -bucket, or under code 1 for
        /// a bucket of 0 or less.
        /// </summary>
        public void MScanBarcodeComplete(int BucketNO, bool ScanOK)
        {
            try
            {
                Dictionary<string, int> dicValue = new Dictionary<string, int>();
                if (ScanOK)
                {
                    dicValue.Add("BarcodeScanningOK", 1);
                }
                dicValue.Add("BucketNo", BucketNO);
                ArrayList arrLog = new ArrayList();
                arrLog.Add(string.Format(" 扫描完成写入旗标和桶号{0},扫描完成旗标{1}============================================================", BucketNO, ScanOK));
                Log.GetIns().WriteReadmeLog(arrLog, Log.LogType.Debug, bsLogName);
                BarcodeCodeScanningWrite(dicValue);
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Error);
            }
        }


        /// <summary>
        /// Connection changes are only logged; nothing here reconnects or changes what is
        /// published.
        /// </summary>
        private void icmqttRealTime_Connected()
        {
            try
            {
                List<string> ListLog = new List<string>();
                ListLog.Add("MQTT连接成功");
                Log.GetIns().WriteReadmeLog(ListLog, Log.LogType.Debug);
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Error);
            }
        }

        private void icmqttRealTime_Disconnected()
        {
            try
            {
                List<string> ListLog = new List<string>();
                ListLog.Add("MQTT连接失败");
                Log.GetIns().WriteReadmeLog(ListLog, Log.LogType.Debug);
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Error);
            }
        }

        /// <summary>
        /// Starts an endless loop on a task that publishes the run state and then the first host
        /// scale's values, pausing 1000 ms between rounds. Without an MQTT client nothing starts.
        /// Each publish method catches and logs its own errors, so the loop keeps running through
        /// them.
        /// </summary>
        private void SendThread()
        {
            try
            {
                if (icmqttRealTime == null) return;
                Task currentTask = new Task(() =>
                {
                    while (true)
                    {
                        SendRunButton();
                        SendHostScale();
                        System.Threading.Thread.Sleep(1000);
                    }
                });
                currentTask.Start();
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Error);
            }
        }

        /// <summary>
        /// Publishes a JSON object with the single key MRS, whose value is the integer value of
        /// MachineAttribute.SystemButtonRun. dicRunState is replaced on each call rather than
        /// updated.
        /// </summary>
        private void SendRunButton()
        {
            try
            {
                if (icmqttRealTime == null) return;
                dicRunState = new Dictionary<string, int>();
                dicRunState.Add("MRS", (int)MachineAttribute.SystemButtonRun);

                var runState = JsonConvert.SerializeObject(dicRunState);

                // At-most-once delivery means a lost message is not resent; the next round sends a
                // fresh value a second later.
                icmqttRealTime.Publish(MQTTSetting.SubTopic, runState,
                    MQTTnet.Protocol.MqttQualityOfServiceLevel.AtMostOnce);
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Error);
            }
        }

        /// <summary>
        /// Publishes the first host scale's material, tank, set value and scale value under keys
        /// HS01 to HS04, on the same topic as the run state. With no host scales, HostScales[0]
        /// throws, and this is logged every round.
        /// </summary>
        private void SendHostScale()
        {
            try
            {
                dicSetValue = new Dictionary<string, string>();
                dicSetValue.Add("HS01", HostScales[0].ScaleProperty.MaterialNo);
                dicSetValue.Add("HS02", HostScales[0].ScaleProperty.TankNo);
                dicSetValue.Add("HS03", HostScales[0].ScaleProperty.SetValue.ToString());
                dicSetValue.Add("HS04", HostScales[0].ScaleProperty.ScaleValue.ToString());
                var setValues= JsonConvert.SerializeObject(dicSetValue);

                icmqttRealTime.Publish(MQTTSetting.SubTopic, setValues,
                    MQTTnet.Protocol.MqttQualityOfServiceLevel.AtMostOnce);

            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Error);
              }
        }

        /// <summary>
        /// 指定秤MQTT通讯显示报警
        /// </summary>
        /// <param name="dicAlarmInfo"></param>
        private void AlarmMsg_ScaleAlarmEvent(Dictionary<string, int> dicAlarmInfo)
        {
            try
            {
                // The dictionary becomes a JSON object of alarm name to code, and that same text
                // is logged after the publish.
                string strAlarm = JsonConvert.SerializeObject(dicAlarmInfo);

                icmqttRealTime.Publish(MQTTSetting.SubTopic, strAlarm,
                    MQTTnet.Protocol.MqttQualityOfServiceLevel.AtMostOnce);
                Log.GetIns().WriteReadmeLog(new List<string>() { "报警发送:" + strAlarm }, Log.LogType.Debug);
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Error);
            }
        }

        /// <summary>
        /// Restarts the local SQL Express service only when the database time query returns false.
        /// Stop is waited for, so Start follows once the service has stopped.
        /// </summary>
        public void SQLServerStart()
        {
            try
            {
                if (dboAppConfig.GetSQLDateTime()) return;
                var Service = new ServiceController("MSSQL$SQLEXPRESS");
                if (Service != null)
                {
                    if (Service.Status != ServiceControllerStatus.Stopped)
                    {
                        Service.Stop();
                        // If the service has not stopped within 30 seconds, WaitForStatus throws a
                        // timeout, so Start is skipped and the error is logged.
                        Service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                    }
                    // Refresh reloads Status, which ServiceController caches, so that the check
                    // below sees the current state.
                    Service.Refresh();
                    if (Service.Status == ServiceControllerStatus.Stopped)
                    {
                        // Start is not waited for, so the method may return while the service is
                        // still starting.
                        Service.Start();
                    }
                }
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Error);
            }
        }


        public delegate void CurrentWorkOrderChangeEventArgs(WorkOrderModel CurrentWorkOrder);
        public delegate void WorkOrderBatchEventArgs(string WorkOrderNo, int Batch);
        public delegate void ManualWinEventArgs(IOpcuaConfig OpcuaConfig);
    }
}
