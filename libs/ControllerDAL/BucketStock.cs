/*
 * Reads and updates BucketStock rows, which are keyed by machine, channel number and PLC bucket
 * number, through DBHelper's positional parameters. Every read is ordered by channel and then by
 * bucket number.
 */
using System.Data;

namespace ControllerDAL
{
    /// <summary>
    /// 料桶库存
    /// </summary>
    public class BucketStock : DBHelper
    {
        public BucketStock(string connectionString) : base(connectionString) { }
        /// <summary>
        /// Uses the default local connection string from DBHelper.
        /// </summary>
        public BucketStock() : base(DefaultConnectionString) { }

        //各秤（通道 1..scaleCount）的桶号与库存
        public DataTable GetTanksAndQty(int machineId, int scaleCount)
        {
            // BETWEEN includes both ends: scaleCount 3 selects channels 1, 2 and 3. A scaleCount
            // below 1 returns an empty table.
            return Query("SELECT ChannelType, PlcBucketNo, Qty FROM BucketStock WHERE MachineID = @p0 AND ChannelType BETWEEN 1 AND @p1 ORDER BY ChannelType, PlcBucketNo", machineId, scaleCount);
        }

        public DataTable GetBucketStockList(int machineId)
        {
            return Query("SELECT * FROM BucketStock WHERE MachineID = @p0 ORDER BY ChannelType, PlcBucketNo", machineId);
        }

        //存放该物料的桶
        public DataTable GetBucketOfMaterial(int machineId, string materialNo)
        {
            // The material number must match exactly. Several buckets can hold the same material.
            return Query("SELECT ChannelType, PlcBucketNo, Qty FROM BucketStock WHERE MachineID = @p0 AND MaterialNo = @p1 ORDER BY ChannelType, PlcBucketNo", machineId, materialNo);
        }

        //库存增减（qty 为负即扣减）
        public int AddStock(int machineId, int channelType, int plcBucketNo, double qty)
        {
            // COALESCE treats a null Qty as 0, so null plus -2.5 stores -2.5. Nothing stops stock
            // going below zero. The result is the number of rows updated: 0 means no such bucket,
            // and no row is inserted.
            return Execute("UPDATE BucketStock SET Qty = COALESCE(Qty, 0) + @p3 WHERE MachineID = @p0 AND ChannelType = @p1 AND PlcBucketNo = @p2", machineId, channelType, plcBucketNo, qty);
        }
    }
}
