/*
 * Per-scale data shared with ScaleEx: fixed settings plus the current material, tank, set value
 * and live weight. The file also declares the handler type that receives this data, and empty
 * classes for the rubber scale and the mixer.
 */
using ControllerLib.Business.Enum;

namespace ControllerLib.Business.Scales
{
    /// <summary>
    /// 秤属性
    /// </summary>
    public class ScaleAttribute
    {
        public ScaleTypeEnum ScaleType { get; set; }    //秤类型
        public bool PORL { get; set; }                  //正反托秤标记
        public int BlankingWay { get; set; }            //清废方式//1.自动清废//2人工清废
        public bool IsMiddleScale { get; set; }         //中间斗秤
        public bool SamePipeline { get; set; }          //同管路
        /// <summary>
        /// These stay empty strings until ScaleEx.MeasurementStart copies a formula row into them.
        /// </summary>
        public string MaterialNo { get; set; } = "";    //当前物料
        public string TankNo { get; set; } = "";        //当前罐号
        public double SetValue { get; set; }            //设定值
        public double ScaleValue { get; set; }          //称量值
    }

    /// <summary>
    /// ScaleEx passes its own ScaleProperty instance, so handlers see the live values and can
    /// change them.
    /// </summary>
    public delegate void ScaleEventHandler(ScaleAttribute ScaleProperty);

    /// <summary>
    /// 同管路主机秤
    /// </summary>
    public class ScaleSamePipeline : ScaleEx
    {
        /// <summary>
        /// Forwards every argument to ScaleEx unchanged and adds no behaviour of its own.
        /// </summary>
        public ScaleSamePipeline(Model.WorkOrderModel CurrentWorkOrder, System.Collections.Generic.Dictionary<string, string> systemConfig, ScaleAttribute ScaleProperty, Opc.Ua.Reference.Client.IOpcuaConfig OpcuaConfig, Opc.Ua.Reference.Client.Device.Server OpcServer)
            : base(CurrentWorkOrder, systemConfig, ScaleProperty, OpcuaConfig, OpcServer)
        {
        }
    }

    /// <summary>
    /// 胶架秤
    /// </summary>
    public class RubberScale
    {
    }

    /// <summary>
    /// 混炼机
    /// </summary>
    public class MixerEx
    {
    }
}
