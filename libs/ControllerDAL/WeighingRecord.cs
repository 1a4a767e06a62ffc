/*
 * Inserts one weighing result per call into WeighingRecord, binding the six arguments in order to
 * @p0 through @p5. Returns the number of inserted rows and lets database errors reach the caller.
 */
namespace ControllerDAL
{
    /// <summary>
    /// 称量记录
    /// </summary>
    public class WeighingRecord : DBHelper
    {
        public WeighingRecord(string connectionString) : base(connectionString) { }
        public WeighingRecord() : base(DefaultConnectionString) { }

        public int Insert(string workOrderNo, int batch, int scaleType, string materialNo, double setValue, double weighValue)
        {
            return Execute("INSERT INTO WeighingRecord (WorkOrderNo, Batch, ScaleType, MaterialNo, SetValue, WeighValue) VALUES (@p0, @p1, @p2, @p3, @p4, @p5)",
                workOrderNo, batch, scaleType, materialNo, setValue, weighValue);
        }
    }
}
