/*
 * Builds and wires one weighing station: the constructor reads the configuration and the OPC
 * server list, creates the host scales, the database access objects, two device sessions, and the
 * optional barcode, Modbus and MQTT links. Most of the device setup is deferred. When the main
 * device session reports its connection, its handler builds the handshake objects, the write
 * groups and the subscriptions, reloads the work order and bucket lists, and starts the light
 * control thread. When the central-control session connects, only its alarm subscription is
 * created. Each handler logs its own exceptions instead of passing them to the session that raised
 * the event.
 */
using Common;
using ControllerDAL;
using ControllerLib.Business.ScanBarcodeProofing;
using ControllerLib.Business.Enum;
using ControllerLib.Business.Join;
using ControllerLib.Business.Model;
using ControllerLib.Business.Scales;
using Opc.Ua.Reference.Client.Device;
using Opc.Ua.Reference.Client.Event;
using Opc.Ua.Reference.Client.Handshake;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Timers;
using Opc.Ua.Reference.Client;
namespace ControllerLib.Business.Component
{
    public partial class CustomMachine
    {

        #region 中控专用
        /// <summary>
        /// Client of the in-house MQTT library; its connection events are hooked and its send
        /// thread is started at the end of the constructor.
        /// </summary>
        protected ICMQTT.ICClient icmqttRealTime;  //MQTT数据库
        /// <summary>
        /// Configuration built from the server numbered 1000; always a ZJConfig, whatever that
        /// server's CommType is.
        /// </summary>
        public IOpcuaConfig SystemZJConfig;
        /// <summary>
        /// Session for the central-control server; its connection handler only sets up the alarm
        /// subscription.
        /// </summary>
        public IOpcuaSession MachineSystemSession;
        /// <summary>
        /// Entry from the server list with Num 1000, or null when the list has none; it is passed
        /// as is to ZJConfig and ZJSession.
        /// </summary>
        private Server MachineZJServer;
        /// <summary>
        /// Subscription created by InitPCAlarmSubscription once MachineSystemSession reports its
        /// connection.
        /// </summary>
        private IOpcuaSubscription PCAlarmScalesSubscription;                    //报警订阅器
        #endregion
 
        #region v5.0
        /// <summary>
        /// Either a ZJConfig or an OPC UA OpcuaConfig, chosen by the CommType of MachineOpcServer;
        /// each host scale receives this same object.
        /// </summary>
        public IOpcuaConfig OpcuaConfig;
        /// <summary>
        /// Main device session; everything built in MachineOpcuaSession_ConnectComplete reads and
        /// writes through it.
        /// </summary>
        private IOpcuaSession MachineOpcuaSession;
   
        /// <summary>
        /// Created by InitHandshakeSubscription after the write groups exist.
        /// </summary>
        private IOpcuaSubscription OpcuaHandshakeScalesSubscription;//握手订阅器
        /// <summary>
        /// 秤报警订阅（秤体报警信息）
        /// </summary>
        private IOpcuaSubscription[] OpcuaAlarmScalesSubscription;

        /// <summary>
        /// Subscription for the bucket signals of the device.
        /// </summary>
        private IOpcuaSubscription MaterialBucketsSubscription;             //桶订阅器
        /// <summary>
        /// Entry from the server list with the station CommType and Num 100; its named groups
        /// supply the item lists for the handshakes and write groups.
        /// </summary>
        private Server MachineOpcServer;                    //设备属性
        /// <summary>
        /// Loaded by InitLoadHandshakeA_Call when the main session connects; stays null until then.
        /// </summary>
        public IPLCRepuestHandshake PLCRequestHandshakeA_Call;              //PLC请求A料
        public IPLCRepuestHandshake PLCRequestHandshakeB_Call;              //PLC请求B料
        /// <summary>
        /// The four PC request handshakes are built in the connection handler, from groups with the
        /// same names as the fields' suffixes.
        /// </summary>
        public IPCRequestHandshake PCRequestHandshakeRestart;               //PC请求重启
        public IPCRequestHandshake PCRequestHandshakeStop;                  //PC请求暂停
        public IPCRequestHandshake PCRequestHandshakeA_DischargeComplete;  //PC确认A料出料结束
        public IPCRequestHandshake PCRequestHandshakeB_DischargeComplete;  //PC确认B料出料结束
        /// <summary>
        /// Replaced by a new instance on every main-session connection; only a true value reaches
        /// SystemRunning.
        /// </summary>
        public HandshakeValue RunningHandshakeValue;                        //设备运行时的握手信号
        /// <summary>
        /// The five write groups are created from server groups named Ready, Pause, Reset, AM and
        /// Light, and each reports its async writes to its own handler.
        /// </summary>
        private IOpcuaGroup OpcGroupReady;                                   //就绪组
        private IOpcuaGroup OpcGroupPause;                                   //暂停组
        private IOpcuaGroup OpcGroupReset;                                   //复位组
        private IOpcuaGroup OpcGroupAM;                                      //自动组
        private IOpcuaGroup OpcGroupLight;                                   //指示灯组
        private IOpcuaGroup ZJGroupAlarm;                                   //中控报警组
        private IOpcuaGroup OpcGroupBucketStock;                             //当前桶数组
        #endregion

        /// <summary>
        /// Passed as the log name when the barcode code writes its log entries.
        /// </summary>
        private string bsLogName = "BarcodeScanning";         //条码校验部分日志文件前缀
        private IOpcuaGroup OpcGroupBarcodeScanning;                        //条码扫描组

        protected BarcodeScanning BarcodeScanning;                          //条码扫描功能
        /// <summary>
        /// Starts true when the station is built.
        /// </summary>
        private bool isBarcodeCodeScanning = true;                  //扫描到信息对比之后关闭条码的扫描，但是余料桶存在可以打开。
        private System.Timers.Timer ScanBarcodeOKTimer;                           //扫描到条码点亮指示灯定时器
        private System.Timers.Timer BucketNOTimer;                                //桶位探测失败指示灯定时器
        protected ArrayList arrLog;                //系统日志数组
        /// <summary>
        /// Same dictionary the caller passed in; looked up for connstring, DBIP, MachineID and
        /// UseModbusInterface.
        /// </summary>
        private Dictionary<string, string> systemConfig;            //配置文件
        /// <summary>
        /// Assigned and started in MachineOpcuaSession_ConnectComplete, after the groups and
        /// subscriptions.
        /// </summary>
        private Thread threadControl;                             //中控系统控制线程
        /// <summary>
        /// The six database objects use one connection string when connstring and DBIP are
        /// configured, and their parameterless constructors otherwise.
        /// </summary>
        protected WorkOrder dboWorkOrder;                                   //数据库订单访问对象
        protected BucketStock dboBucketStock;                               //数据库桶访问对象
        protected WeighingRecord dboWeighingRecord;       //数据库称量记录对象
        protected SysAlarmLog dboSysAlarmLog;                                  //报警日志
        protected D_AppConfig dboAppConfig;               //前置数据库配置表
        protected D_Common dboCommon;                     //前置数据库配置表
        public SystemState SystemState { get; set; }                            //系统状态

        /// <summary>
        /// Its OnDeleteALL and OnInsert events are hooked in the constructor.
        /// </summary>
        protected PList<WorkOrderModel> listWorkOrders { get;  set; }               //最近运行的工单队列
        /// <summary>
        /// Converter kept for turning recipe rows into FormulaDetailModel objects.
        /// </summary>
        Common.ConvertHelper<FormulaDetailModel> chFormulaDetailModel = new ConvertHelper<FormulaDetailModel>();//工单配方单条对象转换

        public AsyncObservableCollection<WorkOrderModel> ScheduleModels { get; }           //工单队列
        public AsyncObservableCollection<BucketStockModel> BucketStockModels { get;  }      //桶列表
        /// <summary>
        /// Created empty in the constructor with an empty recipe collection, and the same instance
        /// is handed to every host scale.
        /// </summary>
        public WorkOrderModel CurrentWorkOrder { get; set; }                                //正在运行工单的信息
        protected Dictionary<int, Dictionary<string, string>> AlarmLanguage { get; set; }  //报警库
        public TanksNotify TanksRealTime { get; set; }
        /// <summary>
        /// Starts at the moment the station object is created.
        /// </summary>
        DateTime DischargeNextTime = System.DateTime.Now;                       //下一桶出料开始时间
        /// <summary>
        /// Holds the run state published as "MRS".
        /// </summary>
        Dictionary<string, int> dicRunState = new Dictionary<string, int>();    //系统运行状态

        /// <summary>
        /// Keyed by name; holds the set values of the work order being weighed.
        /// </summary>
        Dictionary<string, string> dicSetValue = new Dictionary<string, string>();//存放称量工单的设定值
        /// <summary>
        /// 报警管理器
        /// </summary>
        public AlarmNotify AlarmMsg { get; }
        /// <summary>
        /// 主机秤管理器
        /// </summary>
        public ScaleEx[] HostScales { get; }
        /// <summary>
        /// 胶架秤
        /// </summary>
        public RubberScale RubberScale { get; set; }
        /// <summary>
        /// 混炼机管理器
        /// </summary>
        public MixerEx MixerMachine { get; set; }
        /// <summary>
        /// 工单批次变更事件
        /// </summary>
        public event WorkOrderBatchEventArgs WorkOrderBatchChange;
        /// <summary>
        /// 工单变更
        /// </summary>
        public event CurrentWorkOrderChangeEventArgs RefreshWorkOrder;
        /// <summary>
        /// 报警窗口界面触发事件
        /// </summary>
        public event ManualWinEventArgs ManualWinShow;
        /// <summary>
        /// Builds the whole station in one pass. An exception is logged and thrown on, so no
        /// half-built station reaches the caller.
        /// </summary>
        public CustomMachine(Dictionary<string, string> systemConfig, List<Server> OpcServers, Dictionary<int, Dictionary<string, string>> AlarmLanguage, Dictionary<string, Hashtable> LanguageDic)
        {
            // Any failure below is logged and thrown again with throw, which keeps the original
            // stack trace.
            try
            {
                // The dictionary is stored, not copied, so the caller and this object share it.
                this.systemConfig = systemConfig;
                this.listWorkOrders = new PList<WorkOrderModel>();                  //最近运行的工单队列
                // The handlers are attached before anything is added to the list, so every insert
                // and delete-all is seen.
                listWorkOrders.OnDeleteALL += ListWorkOrders_OnDeleteALL;
                listWorkOrders.OnInsert += ListWorkOrders_OnInsert;
                CurrentWorkOrder = new WorkOrderModel();                            //正在运行工单的信息
                CurrentWorkOrder.FormulaDetailModels = new AsyncObservableCollection<FormulaDetailModel>();
                this.AlarmLanguage = AlarmLanguage;
                SystemState = new SystemState();//初始化系统状态
                // The alarm manager gets the same language table and configuration that are stored
                // on this object.
                AlarmMsg = new AlarmNotify(AlarmLanguage, systemConfig);            //加载报警库

                AlarmMsg.ScaleAlarmEvent += AlarmMsg_ScaleAlarmEvent;               //报警触发动作
                // FirstOrDefault yields null when no server is numbered 1000, and ZJConfig
                // receives that null.
                MachineZJServer = OpcServers.Where(nn => nn.Num == 1000).FirstOrDefault();  //中控默认系统编号为 1000
                SystemZJConfig = new ZJConfig(MachineZJServer);

                //加载设备配置
                MachineOpcServer = OpcServers.Where(nn => nn.CommType == MachineAttribute.CommType && nn.Num == 100).FirstOrDefault(); //主机设备的OPC设备模型
                // CommType OpcCOM selects the ZJ implementation, anything else the standard OPC UA
                // client. The same test picks the session type and the handshake classes below, so
                // all three choices must stay in step.
                if (MachineOpcServer.CommType == TCType.OpcCOM)
                {
                    // A ZJConfig here means the host scales and the main session also take the ZJ
                    // path.
                    OpcuaConfig = new ZJConfig(MachineOpcServer);
                }
                else
                {
                    OpcuaConfig = new Opc.Ua.Reference.Client.OpcuaConfig(MachineOpcServer);
                }

                ScheduleModels = new AsyncObservableCollection<WorkOrderModel>();//工单队列
                BucketStockModels = new AsyncObservableCollection<BucketStockModel>();//桶列表
                // One slot per configured host scale type, for example three slots when
                // HostScaleType holds three entries.
                HostScales = new ScaleEx[MachineAttribute.HostScaleType.Count];   //主机秤组


                // Count() on an array equals its Length, so each slot is visited once.
                for (int i = 0; i < HostScales.Count(); i++)
                {
                    // Slot i looks for server Num i + 1: with three slots, servers 1, 2 and 3. A
                    // slot without a matching server is left null.
                    Server HostScaleOpcServer = OpcServers.Where(nn => nn.CommType == MachineAttribute.CommType && nn.Num == (i + 1)).FirstOrDefault(); //主机秤设备的OPC设备模型
                    if (HostScaleOpcServer != null)
                    {
                        #region 根据设备配置判断是否是同管路
                        // SamePipeline picks the ScaleSamePipeline subclass; both branches pass
                        // the same attribute block, config and server.
                        if (MachineAttribute.HostScaleType[i].SamePipeline)
                        {
                            // ScaleType is cast from i + 1, so slot 0 becomes enum value 1, slot 1
                            // becomes value 2, and so on.
                            HostScales[i] = new ScaleSamePipeline(CurrentWorkOrder, systemConfig, new ScaleAttribute()
                            {
                                ScaleType = (ScaleTypeEnum)(i + 1),                             //秤类型
                                PORL = MachineAttribute.HostScaleType[i].PL,                    //正反托秤标记
                                BlankingWay = MachineAttribute.HostScaleType[i].BlankingWay,    //清废方式//1.自动清废//2人工清废
                                IsMiddleScale = MachineAttribute.HostScaleType[i].MiddleBucket,
                                SamePipeline = MachineAttribute.HostScaleType[i].SamePipeline
                            }, OpcuaConfig, HostScaleOpcServer);  //秤配置
                        }
                        else
                        {
                            HostScales[i] = new ScaleEx(CurrentWorkOrder, systemConfig, new ScaleAttribute()
                            {
                                ScaleType = (ScaleTypeEnum)(i + 1),                             //秤类型
                                PORL = MachineAttribute.HostScaleType[i].PL,                    //正反托秤标记
                                BlankingWay = MachineAttribute.HostScaleType[i].BlankingWay,    //清废方式//1.自动清废//2人工清废
                                IsMiddleScale = MachineAttribute.HostScaleType[i].MiddleBucket,
                                SamePipeline = MachineAttribute.HostScaleType[i].SamePipeline
                            }, OpcuaConfig, HostScaleOpcServer);  //秤配置
                        }

                        #endregion
                        // Every scale feeds the same handlers, which makes this object the single
                        // place where scale events meet.
                        HostScales[i].OnSendFormula += Scale_OnSendFormula;
                        HostScales[i].OnReceiveData += Scale_OnReceiveData;
                        HostScales[i].OnDischargeFlagComplete += CustomMachine_OnDischargeFlagComplete;
                        HostScales[i].OnDischargeComplete += Scale_OnDischargeComplete;
                        HostScales[i].OnCheckComplete += CustomMachine_OnCheckComplete;  //计算值写入数据库事件
                        HostScales[i].OnMiddleDischargeComplete += Scale_OnMiddleDischargeComplete;
                        HostScales[i].OnBucketStockChangeComplete += CustomMachine_OnBucketStockChangeComplete;
                    }
                }

                //数据库对象
                if (systemConfig.ContainsKey("connstring") && systemConfig.ContainsKey("DBIP"))
                {
                    // connstring is a format string: DBIP is placed at {0} and the number 15 at
                    // {1}.
                    dboWorkOrder = new WorkOrder(string.Format(systemConfig["connstring"], systemConfig["DBIP"], 15));
                    dboWeighingRecord = new WeighingRecord(string.Format(systemConfig["connstring"], systemConfig["DBIP"], 15));
                    dboSysAlarmLog = new SysAlarmLog(string.Format(systemConfig["connstring"], systemConfig["DBIP"], 15));
                    dboAppConfig = new D_AppConfig(string.Format(systemConfig["connstring"], systemConfig["DBIP"], 15));
                    dboCommon = new D_Common(string.Format(systemConfig["connstring"], systemConfig["DBIP"], 15));
                    dboBucketStock = new BucketStock(string.Format(systemConfig["connstring"], systemConfig["DBIP"], 15));

                }
                else
                {
                    // Used unless both connstring and DBIP are present; a single missing key is
                    // enough to pick this branch.
                    dboWorkOrder = new WorkOrder();
                    dboWeighingRecord = new WeighingRecord();
                    dboSysAlarmLog = new SysAlarmLog();
                    dboAppConfig = new D_AppConfig();
                    dboCommon = new D_Common();
                    dboBucketStock = new BucketStock();
                }

                //创建OPC主机会话
                if (MachineOpcServer.CommType == TCType.OpcCOM)
                {
                    // The same CommType test as for OpcuaConfig picks the session type, so config
                    // and session always match.
                    MachineOpcuaSession = new ZJSession(OpcuaConfig, MachineOpcServer);
                    MachineOpcuaSession.ConnectComplete += MachineOpcuaSession_ConnectComplete;
                    // Create is called after ConnectComplete is hooked, so the connection report
                    // reaches the handler.
                    MachineOpcuaSession.Create();

                }
                else
                {
                    this.MachineOpcuaSession = new OpcuaSession(OpcuaConfig, MachineOpcServer, "");
                    MachineOpcuaSession.ConnectComplete += MachineOpcuaSession_ConnectComplete;
                    MachineOpcuaSession.Create();
                }
                //创建OPC默认会话  中控系统专用
                MachineSystemSession = new ZJSession(SystemZJConfig, MachineZJServer);
                this.MachineSystemSession.ConnectComplete += MachineSystemSession_ConnectComplete;
                MachineSystemSession.Create();

                //加载常规配置
                GetAppConfigList();
                //实例化报警罐信息
                TanksRealTime = new TanksNotify();
                //条码管理
                if (systemConfig.ContainsKey("MachineID"))
                {
                    // Only the exact string "1" loads the barcode scanner; any other value, or no
                    // key, skips it.
                    if (systemConfig["MachineID"] == "1")
                    {
                        InitLoadBarcodeScan();//加载条码枪设备
                    }
                }
                //加载Modbus
                if (systemConfig.ContainsKey("UseModbusInterface"))
                {
                    // Only an exact, case-sensitive "Y" starts the Modbus TCP server.
                    if (systemConfig["UseModbusInterface"] == "Y")
                    {
                        // A local list, separate from the arrLog field, carries the one log
                        // message.
                        ArrayList arrLog = new ArrayList();
                        arrLog.Add("加载Modbus");
                        new Common.Log().WriteReadmeLog(arrLog, Common.Log.LogType.Warning, "Modbus");
                        // The handler is attached before the server starts, so the first remote
                        // dispatch request is handled.
                        ModbusServer.CustomFunCodeRefreshWOEvent += ModbusServer_CustomFunCodeRefreshWOEvent;
                        ModbusServer.StartModbusTcpServer(0);
                    }
                }
                //自己编写的mqtt
                icmqttRealTime = new ICMQTT.ICClient(new ICMQTT.ClientOptions
                {
                    clientId = "DX202204060001" + MachineAttribute.MachineID,
                    IP = MQTTSetting.IP,
                    port = MQTTSetting.port,
                    pwd = MQTTSetting.pwd,
                    uid = MQTTSetting.uid
                });
                // Both events are hooked before SendThread starts the MQTT thread.
                icmqttRealTime.Disconnected += icmqttRealTime_Disconnected;
                icmqttRealTime.Connected += icmqttRealTime_Connected;
                SendThread();//启动MQTT通讯线程
                #region 启动localDB 服务
                SQLServerStart();
                #endregion
            }
            catch (Exception eIni)
            {
                // Every error raised during construction, including a missing server numbered 100,
                // ends up here before being rethrown.
                Common.Log.GetIns().WriteErrorLog(eIni, Common.Log.LogType.Error);
                throw;
            }
        }

        /// <summary>
        /// Reached when the Modbus server receives its custom work order refresh request; it
        /// reloads the work order schedule from the database, and errors are logged and not passed
        /// back to the Modbus server.
        /// </summary>
        private void ModbusServer_CustomFunCodeRefreshWOEvent()
        {
            try
            {
                ArrayList arrLog = new ArrayList();
                arrLog.Add("远程派工");
                new Common.Log().WriteReadmeLog(arrLog, Common.Log.LogType.Warning, "Station");
                UpdateWorkOrderSchedule();//更新数据库中工单配方界面信息
            }
            catch (Exception ex)
            {
                Common.Log.GetIns().WriteErrorLog(ex, Common.Log.LogType.Error);
            }
        }

        /// <summary>
        /// Raised by any host scale whose bucket stock has changed; the whole bucket list is
        /// reloaded rather than only that scale's entries.
        /// </summary>
        private void CustomMachine_OnBucketStockChangeComplete(ScaleAttribute ScaleProperty)
        {
            try
            {
                UpdateBucketStockList();
            }
            catch (Exception ex)
            {
                Common.Log.GetIns().WriteErrorLog(ex, Common.Log.LogType.Error);
            }
        }

        /// <summary>
        /// Status is not checked, so the alarm subscription is set up whatever connection result is
        /// reported.
        /// </summary>
        private void MachineSystemSession_ConnectComplete(bool Status)
        {
            try
            {
                InitPCAlarmSubscription();//初始化中控系统报警通知订阅器
            }
            catch (Exception ex)
            {
                Common.Log.GetIns().WriteErrorLog(ex, Common.Log.LogType.Error);
            }
        }

        /// <summary>
        /// Runs after the main session reports its connection, whatever Status says. It sets up the
        /// handshakes, write groups, subscriptions and lists, then starts the control thread. A
        /// missing named group throws at its FirstOrDefault().Items, and the steps after that point
        /// are skipped; the error is only logged.
        /// </summary>
        private void MachineOpcuaSession_ConnectComplete(bool Status)
        {
            try
            {
                // A fresh handshake value, with its listener attached, is created on every
                // connection report.
                RunningHandshakeValue = new HandshakeValue();               //设备运行时的握手信号
                RunningHandshakeValue.ValueChange += RunningHandshakeValue_ValueChange;//运行握手信号监听
                InitLoadHandshakeA_Call();                                  //加载A料组
                InitLoadHandshakeB_Call();                                  //加载B料组
                //创建PC软件握手信号组
                if (MachineOpcServer.CommType == TCType.OpcCOM)
                {
                    PCRequestHandshakeRestart = new ZJPCRequestHandshake(this.MachineOpcuaSession, MachineOpcServer.Groups.Where(g => g.Name == "Restart").FirstOrDefault().Items, "Restart");
                    PCRequestHandshakeStop = new ZJPCRequestHandshake(this.MachineOpcuaSession, MachineOpcServer.Groups.Where(g => g.Name == "Stop").FirstOrDefault().Items, "Stop");
                    PCRequestHandshakeA_DischargeComplete = new ZJPCRequestHandshake(this.MachineOpcuaSession, MachineOpcServer.Groups.Where(g => g.Name == "A_DischargeComplete").FirstOrDefault().Items, "A_DischargeComplete");
                    PCRequestHandshakeB_DischargeComplete = new ZJPCRequestHandshake(this.MachineOpcuaSession, MachineOpcServer.Groups.Where(g => g.Name == "B_DischargeComplete").FirstOrDefault().Items, "B_DischargeComplete");


                }
                else
                {
                    PCRequestHandshakeRestart = new PCRequestHandshake(this.MachineOpcuaSession, MachineOpcServer.Groups.Where(g => g.Name == "Restart").FirstOrDefault().Items, "Restart");
                    PCRequestHandshakeStop = new PCRequestHandshake(this.MachineOpcuaSession, MachineOpcServer.Groups.Where(g => g.Name == "Stop").FirstOrDefault().Items, "Stop");
                    PCRequestHandshakeA_DischargeComplete = new PCRequestHandshake(this.MachineOpcuaSession, MachineOpcServer.Groups.Where(g => g.Name == "A_DischargeComplete").FirstOrDefault().Items, "A_DischargeComplete");
                    PCRequestHandshakeB_DischargeComplete = new PCRequestHandshake(this.MachineOpcuaSession, MachineOpcServer.Groups.Where(g => g.Name == "B_DischargeComplete").FirstOrDefault().Items, "B_DischargeComplete");
                }

                // The handlers can only be attached after both branches above have assigned the
                // four objects.
                this.PCRequestHandshakeRestart.DeviceActionComplete += PCRequestHandshakeRestart_DeviceActionComplete;
                this.PCRequestHandshakeStop.DeviceActionComplete += PCRequestHandshakeStop_DeviceActionComplete;
                this.PCRequestHandshakeA_DischargeComplete.DeviceActionComplete += PCRequestHandshakeA_DischargeComplete_DeviceActionComplete;
                this.PCRequestHandshakeB_DischargeComplete.DeviceActionComplete += PCRequestHandshakeB_DischargeComplete_DeviceActionComplete;

                //创建写入组
                var itemPause = MachineOpcServer.Groups.Where(g => g.Name == "Pause").FirstOrDefault().Items;//暂停组
                // Each write group is created from the items of the server group with the same
                // name, and its write-complete handler is attached right away.
                this.OpcGroupPause = this.MachineOpcuaSession.CreateGroup(itemPause, "Pause");
                this.OpcGroupPause.AsyncWriteComplete += OpcGroupPause_AsyncWriteComplete;
                //就绪组
                var itemReady = MachineOpcServer.Groups.Where(g => g.Name == "Ready").FirstOrDefault().Items;//就绪组
                this.OpcGroupReady = this.MachineOpcuaSession.CreateGroup(itemReady, "Ready");
                this.OpcGroupReady.AsyncWriteComplete += OpcGroupReady_AsyncWriteComplete;
                //自动组
                var itemAM = MachineOpcServer.Groups.Where(g => g.Name == "AM").FirstOrDefault().Items;//自动组
                this.OpcGroupAM = this.MachineOpcuaSession.CreateGroup(itemAM, "AM");
                this.OpcGroupAM.AsyncWriteComplete += OpcGroupAM_AsyncWriteComplete;
                //灯光组
                var itemLight = MachineOpcServer.Groups.Where(g => g.Name == "Light").FirstOrDefault().Items;//灯光组
                this.OpcGroupLight = this.MachineOpcuaSession.CreateGroup(itemLight, "Light");
                this.OpcGroupLight.AsyncWriteComplete += OpcGroupLight_AsyncWriteComplete;
                //复位组
                var itemReset = MachineOpcServer.Groups.Where(g => g.Name == "Reset").FirstOrDefault().Items;//复位组
                this.OpcGroupReset = this.MachineOpcuaSession.CreateGroup(itemReset, "Reset");
                this.OpcGroupReset.AsyncWriteComplete += OpcGroupReset_AsyncWriteComplete;
                //初始化握手信号订阅组
                InitHandshakeSubscription();

                InitAlarmSubscription();    //秤报警订阅
                // The work order and bucket lists are loaded only after the handshakes and
                // subscriptions are in place.
                UpdateWorkOrderSchedule();         //初始化数据库中工单配方界面信息
                UpdateBucketStockList();
                //灯光线程
                threadControl = new Thread(ControlThread);
                // Each connection report starts a new control thread.
                threadControl.Start();
            }
            catch (Exception ex)
            {
                Common.Log.GetIns().WriteErrorLog(ex, Common.Log.LogType.Error);
            }
        }

        /// <summary>
        /// AttributeIndex is ignored; any attribute turning true calls SystemRunning, and a false
        /// value does nothing.
        /// </summary>
        private void RunningHandshakeValue_ValueChange(int AttributeIndex, bool Value)
        {
            try
            {
                if (Value)
                {
                    SystemRunning();    //系统运行中
                }
            }
            catch (Exception ex)
            {
                Common.Log.GetIns().WriteErrorLog(ex, Common.Log.LogType.Error);
            }
        }
        /// <summary>
        /// 设备控制线程
        /// 监测灯光
        /// </summary>
        /// <param name="obj"></param>
        private void ControlThread(object obj)
        {
            // The thread calls WriteLight once; an exception from it is logged and the thread then
            // ends.
            try
            {
                WriteLight();//根据秤运行状态控制灯光
            }
            catch (Exception ex)
            {
                Common.Log.GetIns().WriteErrorLog(ex, Common.Log.LogType.Error);
            }
        }
    }
}
