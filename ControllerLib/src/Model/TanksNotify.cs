/*
 * Stock and tank models. BucketStockModel is one stock row, TankNotify is one bucket's live state,
 * and TanksNotify holds one TankNotify for each fixed bucket.
 */
namespace ControllerLib.Business.Model
{
    /// <summary>
    /// 料桶库存
    /// </summary>
    public class BucketStockModel
    {
        public int ChannelType { get; set; }
        public int PlcBucketNo { get; set; }
        public string MaterialNo { get; set; }
        public double Qty { get; set; }
    }

    /// <summary>
    /// 单个料桶的实时状态
    /// </summary>
    public class TankNotify
    {
        public string BucketStock { get; set; }     //库存
        public bool LowLevel { get; set; }          //低液位
        public bool BucketLock { get; set; }        //桶锁定
    }

    /// <summary>
    /// 料桶实时状态，属性名 TankNotify_N + 通道 + 两位桶号
    /// </summary>
    public class TanksNotify
    {
        /// <summary>
        /// These are get-only and created up front, so their values are updated in place.
        /// BarcodeScanning finds them by reflecting on the exact property name, so renaming one
        /// makes its bucket unfindable.
        /// </summary>
        public TankNotify TankNotify_N101 { get; } = new TankNotify();
        public TankNotify TankNotify_N102 { get; } = new TankNotify();
        public TankNotify TankNotify_N103 { get; } = new TankNotify();
        public TankNotify TankNotify_N104 { get; } = new TankNotify();
        public TankNotify TankNotify_N301 { get; } = new TankNotify();
        public TankNotify TankNotify_N302 { get; } = new TankNotify();
        public TankNotify TankNotify_N303 { get; } = new TankNotify();
        public TankNotify TankNotify_N304 { get; } = new TankNotify();
    }
}
