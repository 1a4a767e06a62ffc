/*
 * Holds machine settings as static properties with defaults, shared by the whole process and read
 * directly by components such as CustomMachine. For example, FoolProofing decides whether barcode
 * setup runs, and BucketLowGaugeValue sets the low-stock threshold for the tanks.
 */
using ControllerLib.Business.ORM;
using CommonControl;
using ControllerModel;
using Newtonsoft.Json;
using Opc.Ua.Reference.Client;
using System.Collections.Generic;

namespace ControllerLib.Business.Component
{
    public class MachineAttribute
    {
        #region  项目 先注释 此类似为最上级类 用于设置系统参数与初始设置

        public static string UserName { set; get; } //用户名

        /// <summary>
        /// 秤类型； 秤类型新增集合类，不定个数
        /// </summary>
        public static List<AttributeNotify.ScaleSettingType> HostScaleType { set; get; }

        /// <summary>
        /// 限制下来的复核方式
        /// </summary>
        public static string BarcodeCheckingType { set; get; }


        public static string RemoteIP { set; get; }


        /// <summary>
        /// Nothing in this class locks on this object, so it guards only the code that takes it.
        /// </summary>
        public static object ListLock = new object();

        #endregion
        #region   应用设置

        public static string[] Lines
        {
            get;
            set;
        } = new string[] { "A" };

        /// <summary>
        /// 机台名称
        /// </summary>
        public static int MachineID { get; set; } = 1;
        /// <summary>
        /// 机修阅览：2表示炼胶机
        /// </summary>
        public static int MachineType { get; set; } = 2;

        public static int CommType { get; set; } = 0;

        public static bool IsContinuousBatch { get; set; } = false;

        /// <summary>
        /// 排胶时间
        /// </summary>
        public static int DischargeTime { get; set; } = 10;

        /// <summary>
        /// Has no default, so it stays null until it is set. GetMaterialBucketsStock reads its
        /// Length and fails while it is null.
        /// </summary>
        public static string ScaleType { get; set; }

        public static string SmallType { get; set; } = "14";

        public static string CutterRubberType { get; set; } = "15";

        public static bool liquidMSection { get; set; } = false;

        /// <summary>
        /// 敷料秤
        /// </summary>
        public static bool ExistRubberScale { get; set; } = false;

        /// <summary>
        /// 敷料运输带
        /// </summary>
        public static bool ExistRubberConveyor { get; set; } = true;

        /// <summary>
        /// 启用自动控制混炼
        /// </summary>
        public static bool UseAutomaticControl { get; set; } = false;

        /// <summary>
        /// 防呆防错
        /// </summary>
        public static bool FoolProofing { get; set; } = false;

        public static bool MaterialNeedExpDate { get; set; } = false;

        /// <summary>
        /// Compared as stock below this value, so a bucket holding exactly 50 is not low.
        /// </summary>
        public static int BucketLowGaugeValue { get; set; } = 50;

        public static bool BucketLock { get; set; } = false;

        #endregion 

        /// <summary>
        /// A public field rather than a property. SendRunButton publishes its integer value as MRS
        /// every second.
        /// </summary>
        public static CommonControl.SRunEnum SystemButtonRun = SRunEnum.Reset;


        #region Online 系统功能

        public static List<AppConfigModel> AppConfigList { get; set; }

        public static int RemotePort { get; set; } = 9000;

        #endregion


        public static int XLength { get; set; } = 480;

        //Ymax1
        public static int YMax1 { get; set; } = 110;

        //Ymax2
        public static int YMax2 { get; set; } = 150;
        public static int XInterval { get; set; } = 1;
        public static int YInterval1 { get; set; } = 5;
        public static int YInterval2 { get; set; } = 5;
        public static int SaveCurveInterval { get; set; } = 10;        
    }
}
