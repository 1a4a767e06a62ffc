/*
 * Reads work orders and their formula details for a machine, and sets an order's State. Queries
 * return raw DataTables, and UpdateState returns the number of rows changed.
 */
using System.Data;

namespace ControllerDAL
{
    /// <summary>
    /// 工单与配方明细（State：0 新建, 1 可下发, 2 生产中, 3 完成）
    /// </summary>
    public class WorkOrder : DBHelper
    {
        public WorkOrder(string connectionString) : base(connectionString) { }
        public WorkOrder() : base(DefaultConnectionString) { }

        //本机台本线下一张可下发的工单
        public DataTable GetNextWorkOrder(int machineId, string lineNo)
        {
            // LIMIT 1 gives at most one row, and an empty table when no order is in state 1. Sort
            // decides first, with WorkOrderNo breaking ties.
            return Query("SELECT * FROM WorkOrder WHERE MachineID = @p0 AND LineNo = @p1 AND State = 1 ORDER BY Sort, WorkOrderNo LIMIT 1", machineId, lineNo);
        }

        public DataTable GetFormulaDetail(string workOrderNo)
        {
            // Rows come grouped by Section, then ScaleType, and then in Id order within each
            // group.
            return Query("SELECT * FROM FormulaDetail WHERE WorkOrderNo = @p0 ORDER BY Section, ScaleType, Id", workOrderNo);
        }

        //工单队列：可下发与生产中
        public DataTable GetSchedule(int machineId)
        {
            // Only states 1 and 2 are included. New (0) and finished (3) orders are left out.
            return Query("SELECT * FROM WorkOrder WHERE MachineID = @p0 AND State IN (1, 2) ORDER BY Sort, WorkOrderNo", machineId);
        }

        public int UpdateState(string workOrderNo, int state)
        {
            // There is no check on the transition, so any state value can be written. An unknown
            // order number changes 0 rows.
            return Execute("UPDATE WorkOrder SET State = @p1 WHERE WorkOrderNo = @p0", workOrderNo, state);
        }
    }
}
