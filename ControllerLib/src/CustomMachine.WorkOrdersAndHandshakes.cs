/*
 * Manages the per-line work-order queue of a weighing machine and the PLC and PC handshakes around
 * it. GetWorkOrder loads the next dispatchable order for each idle line from the database and
 * builds per-scale formulas and a per-section discharge plan from the formula rows.
 * RefreshCurrentBatchFormula copies the first InProduction order into CurrentWorkOrder. PLC call
 * requests from lines A and B go through LineCall, which either starts a waiting order or opens
 * the line's next waiting section for discharge. Scale events then mark scales ready, record
 * finished discharges and start metering for each scale's next section. All of this shares
 * listWorkOrders, and GetWorkOrder and LineCall only promote an order to InProduction when no
 * order is InProduction, so the active order is the single InProduction entry.
 */
using Common;
using CommonControl;
using ControllerLib.Business.Enum;
using ControllerLib.Business.Model;
using ControllerLib.Business.Scales;
using Opc.Ua.Reference.Client;
using Opc.Ua.Reference.Client.Device;
using Opc.Ua.Reference.Client.Event;
using Opc.Ua.Reference.Client.Handshake;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;

namespace ControllerLib.Business.Component
{
    public partial class CustomMachine
    {
        #region 工单

        /// <summary>
        /// Handler for an insert into the work-order list: the refresh runs first, so
        /// RefreshWorkOrder subscribers receive a CurrentWorkOrder that already reflects the
        /// in-production order.
        /// </summary>
        private void ListWorkOrders_OnInsert(object sender, EventArgs e)
        {
            try
            {
                RefreshCurrentBatchFormula();
                RefreshWorkOrder?.Invoke(CurrentWorkOrder);
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Error);
            }
        }

        /// <summary>
        /// 工单全部结束后清除当前工单，允许再次启动
        /// </summary>
        private void ListWorkOrders_OnDeleteALL(object sender, EventArgs e)
        {
            try
            {
                // The current order is cleared only once the list is empty; a delete event that
                // leaves orders behind just re-raises RefreshWorkOrder with the unchanged state.
                if (listWorkOrders.Count == 0)
                {
                    CurrentWorkOrder.Dispose();
                    SystemState.Loading = false;
                }
                RefreshWorkOrder?.Invoke(CurrentWorkOrder);
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Error);
            }
        }

        /// <summary>
        /// 为没有工单的线加载下一个可派工工单（状态1），第一个为正在生产
        /// </summary>
        /// <returns>有正在生产的工单</returns>
        protected bool GetWorkOrder(string[] Lines, bool UpdateState)
        {
            try
            {
                foreach (string lineNo in Lines)
                {
                    // Any line that already holds an order, waiting or running, is skipped, so
                    // this method adds at most one order per line.
                    if (listWorkOrders.Any(w => w.LineNo == lineNo)) continue;
                    DataTable dt = dboWorkOrder.GetNextWorkOrder(MachineAttribute.MachineID, lineNo);
                    // No dispatchable order for this line: nothing is added and the line stays
                    // idle until the next call.
                    if (dt.Rows.Count == 0) continue;
                    WorkOrderModel workOrderModel = new WorkOrderModel()
                    {
                        WorkOrderNo = dt.Rows[0]["WorkOrderNo"].ToString(),
                        LineNo = lineNo,
                        Batch = Convert.ToInt32(dt.Rows[0]["Batch"]),
                        CurrentBatch = 1,
                        FormulaDetailModels = new AsyncObservableCollection<FormulaDetailModel>()
                    };
                    // TargetBatch starts equal to the planned Batch and CurrentBatch starts at 1,
                    // and the scale and section models built below copy these starting values.
                    workOrderModel.TargetBatch = workOrderModel.Batch;
                    List<FormulaDetailModel> details = chFormulaDetailModel.ConvertToModel(dboWorkOrder.GetFormulaDetail(workOrderModel.WorkOrderNo));
                    // The same detail rows feed both structures below. ScaleFormulaModels groups
                    // rows by ScaleType, with one SectionFormulaModel per row. SectionDischarges
                    // groups rows by ascending Section and lists each distinct ScaleType in that
                    // section. Example: rows (S1, section 1), (S2, section 1) and (S1, section 2)
                    // give S1 two section formulas and S2 one, plus section 1 with scales {S1, S2}
                    // and section 2 with {S1}.
                    details.ForEach(d => workOrderModel.FormulaDetailModels.Add(d));
                    // 秤配方：每台秤的料段
                    workOrderModel.ScaleFormulaModels = details.Select(d => d.ScaleType).Distinct().Select(st => new ScaleFormulaModel()
                    {
                        ScaleType = st,
                        Batch = workOrderModel.TargetBatch,
                        CurrentBatch = 1,
                        SectionFormulaModels = details.Where(d => d.ScaleType == st).Select(d => new SectionFormulaModel() { Batch = workOrderModel.TargetBatch, CurrentBatch = 1 }).ToList()
                    }).ToList();
                    // 料段排料：每个料段与其中的秤
                    workOrderModel.SectionDischarges = details.Select(d => d.Section).Distinct().OrderBy(s => s).Select(s => new SectionDischargeModel()
                    {
                        WorkOrderNo = workOrderModel.WorkOrderNo,
                        CurrentBatch = 1,
                        Section = s,
                        ScaleDischarges = details.Where(d => d.Section == s).Select(d => d.ScaleType).Distinct().Select(st => new ScaleDischargeModel() { ScaleType = st }).ToList()
                    }).ToList();
                    // An order becomes InProduction only if nothing in the list is running;
                    // otherwise it waits. Example: lines A and B are both idle and nothing is
                    // running, so A's order becomes InProduction and B's, added after it, becomes
                    // WaitProduction.
                    workOrderModel.WorkOrderProductionEnum = listWorkOrders.Any(w => w.WorkOrderProductionEnum == WorkOrderProductionEnum.InProduction) ? WorkOrderProductionEnum.WaitProduction : WorkOrderProductionEnum.InProduction;
                    listWorkOrders.Add(workOrderModel);
                    if (UpdateState)
                    {
                        // Each order loaded here is marked state 2 in the database when
                        // UpdateState is set, whether it became InProduction or WaitProduction.
                        OnUpdateWorkOrderState(workOrderModel.WorkOrderNo, 2);
                    }
                }
                // The result describes the whole list, so it is true even when this call loaded
                // nothing but an order was already running. Exceptions are logged and reported as
                // false.
                return listWorkOrders.Any(w => w.WorkOrderProductionEnum == WorkOrderProductionEnum.InProduction);
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Error);
                return false;
            }
        }

        /// <summary>
        /// 就绪
        /// </summary>
        public void Ready(bool Value)
        {
            try
            {
                // Every item in the Ready group gets the same value, and all are sent in one
                // asynchronous write; OpcGroupReady_AsyncWriteComplete only logs whether every
                // item succeeded.
                OpcGroupReady.Items.ForEach(v => v.Value = Value);
                OpcGroupReady.AsyncWrite(OpcGroupReady.Items.ToArray(), 0);
                // Only true refreshes the active formula and starts weighing; false just writes
                // the signal.
                if (Value)
                {
                    RefreshCurrentBatchFormula();
                    WeighRun();
                }
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Error);
            }
        }

        /// <summary>
        /// 正在生产的工单写入秤配方批次和当前工单
        /// </summary>
        private void RefreshCurrentBatchFormula()
        {
            try
            {
                // The active order is the first InProduction one. With none, CurrentWorkOrder
                // keeps whatever it held before.
                WorkOrderModel workOrderModel = listWorkOrders.Where(wps => wps.WorkOrderProductionEnum == WorkOrderProductionEnum.InProduction).FirstOrDefault();
                if (workOrderModel == null) return;
                foreach (ScaleFormulaModel scaleFormulaModel in workOrderModel.ScaleFormulaModels)
                {
                    // Each scale formula takes the order's current batch and target batch, so a
                    // later change to the order's counters reaches the scale formulas only through
                    // another call here.
                    scaleFormulaModel.CurrentBatch = workOrderModel.CurrentBatch;
                    scaleFormulaModel.Batch = workOrderModel.TargetBatch;
                }
                CurrentWorkOrder.WorkOrderNo = workOrderModel.WorkOrderNo;
                CurrentWorkOrder.LineNo = workOrderModel.LineNo;
                CurrentWorkOrder.Batch = workOrderModel.Batch;
                CurrentWorkOrder.TargetBatch = workOrderModel.TargetBatch;
                CurrentWorkOrder.CurrentBatch = workOrderModel.CurrentBatch;
                CurrentWorkOrder.Call = workOrderModel.Call;
                CurrentWorkOrder.WorkOrderProductionEnum = workOrderModel.WorkOrderProductionEnum;
                // These two lists are assigned by reference, so CurrentWorkOrder and the list
                // entry share the same section and scale models. FormulaDetailModels is instead
                // cleared and refilled inside CurrentWorkOrder's own collection.
                CurrentWorkOrder.ScaleFormulaModels = workOrderModel.ScaleFormulaModels;
                CurrentWorkOrder.SectionDischarges = workOrderModel.SectionDischarges;
                CurrentWorkOrder.FormulaDetailModels.Clear();
                foreach (FormulaDetailModel formulaDetailModel in workOrderModel.FormulaDetailModels)
                {
                    CurrentWorkOrder.FormulaDetailModels.Add(formulaDetailModel);
                }
                // The batch-change notification is raised only after CurrentWorkOrder has been
                // fully updated.
                OnWorkOrderBatchChange(workOrderModel.WorkOrderNo, workOrderModel.CurrentBatch);
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Error);
            }
        }

        /// <summary>
        /// 修改工单状态 0未配置 1可派工 2正在运行 3完成
        /// </summary>
        protected virtual void OnUpdateWorkOrderState(string WorkOrderNo, int State)
        {
            try
            {
                // Every state change is followed by reloading the schedule from the database, so
                // ScheduleModels shows the new state.
                dboWorkOrder.UpdateState(WorkOrderNo, State);
                UpdateWorkOrderSchedule();
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Error);
            }
        }

        /// <summary>
        /// 更新工单队列
        /// </summary>
        public void UpdateWorkOrderSchedule()
        {
            try
            {
                List<WorkOrderModel> list = new ConvertHelper<WorkOrderModel>().ConvertToModel(dboWorkOrder.GetSchedule(MachineAttribute.MachineID));
                // The collection is cleared and refilled in place rather than replaced. If loading
                // throws before this point, the old contents remain.
                ScheduleModels.Clear();
                list.ForEach(w => ScheduleModels.Add(w));
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Error);
            }
        }

        /// <summary>
        /// 更新桶列表
        /// </summary>
        public void UpdateBucketStockList()
        {
            try
            {
                List<BucketStockModel> list = new ConvertHelper<BucketStockModel>().ConvertToModel(dboBucketStock.GetBucketStockList(MachineAttribute.MachineID));
                // This uses the same clear-and-refill pattern as the schedule, keeping the
                // BucketStockModels collection instance.
                BucketStockModels.Clear();
                list.ForEach(b => BucketStockModels.Add(b));
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Error);
            }
        }

        /// <summary>
        /// 加载常规配置
        /// </summary>
        public void GetAppConfigList()
        {
            try
            {
                MachineAttribute.AppConfigList = dboAppConfig.GetAppConfigList();
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Error);
            }
        }

        #endregion

        #region 叫料与排料

        private void InitLoadHandshakeA_Call()
        {
            try
            {
                // The group is looked up by the name A_Call. If it is absent, FirstOrDefault
                // yields null and reading Items throws; the exception is logged and no handler is
                // attached.
                PLCRequestHandshakeA_Call = new PLCRequestHandshake(MachineOpcuaSession, MachineOpcServer.Groups.Where(g => g.Name == "A_Call").FirstOrDefault().Items, "A_Call");
                PLCRequestHandshakeA_Call.PLCRequest += PLCRequestHandshakeA_Call_PLCRequest;
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Error);
            }
        }

        private void InitLoadHandshakeB_Call()
        {
            try
            {
                PLCRequestHandshakeB_Call = new PLCRequestHandshake(MachineOpcuaSession, MachineOpcServer.Groups.Where(g => g.Name == "B_Call").FirstOrDefault().Items, "B_Call");
                PLCRequestHandshakeB_Call.PLCRequest += PLCRequestHandshakeB_Call_PLCRequest;
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Error);
            }
        }

        /// <summary>
        /// Line A is index 0 of MachineAttribute.Lines and line B is index 1. The handshake that
        /// raised the request is passed along so LineCall can answer it.
        /// </summary>
        private void PLCRequestHandshakeA_Call_PLCRequest()
        {
            LineCall(0, PLCRequestHandshakeA_Call);
        }

        private void PLCRequestHandshakeB_Call_PLCRequest()
        {
            LineCall(1, PLCRequestHandshakeB_Call);
        }

        /// <summary>
        /// PLC叫料：等待中的工单标记叫料，没有正在生产的工单时开始生产；否则远程排料判断；最后应答PLC
        /// </summary>
        private void LineCall(int LineIndex, IPLCRepuestHandshake Handshake)
        {
            try
            {
                string LineNo = MachineAttribute.Lines[LineIndex];
                arrLog = new ArrayList();
                arrLog.Add($"{LineNo}线叫料");
                Log.GetIns().WriteReadmeLog(arrLog, Log.LogType.PRODUCE, "Station");
                // Only a WaitProduction order on this line is looked for. A line whose order is
                // already running falls through to the discharge branch.
                WorkOrderModel workOrderModelWait = listWorkOrders.Where(w => w.LineNo == LineNo && w.WorkOrderProductionEnum == WorkOrderProductionEnum.WaitProduction).FirstOrDefault();
                if (workOrderModelWait != null)
                {
                    workOrderModelWait.Call = true;
                    // The waiting order starts only if no order on any line is running; otherwise
                    // only its Call flag is set.
                    if (!listWorkOrders.Any(w => w.WorkOrderProductionEnum == WorkOrderProductionEnum.InProduction))
                    {
                        workOrderModelWait.WorkOrderProductionEnum = WorkOrderProductionEnum.InProduction;
                        RefreshCurrentBatchFormula();
                        WeighRun();
                    }
                }
                else if (ButtonDischargeJudge(LineNo, true, true))
                {
                    // When ButtonDischargeJudge allows it, the first waiting section of this
                    // line's order starts discharging immediately.
                    SectionDischarge(LineNo);
                }
                // The PLC is answered in both branches, including when nothing was started, but
                // not when an exception is thrown above.
                Handshake.Response();
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Error);
            }
        }

        /// <summary>
        /// 段排料：第一个等待排料的料段开始排料
        /// </summary>
        private void SectionDischarge(string LineNo)
        {
            // This takes the first order on the line regardless of its production state. A missing
            // order or one with no WaitingDischarge section ends quietly.
            WorkOrderModel workOrderModel = listWorkOrders.Where(w => w.LineNo == LineNo).FirstOrDefault();
            SectionDischargeModel sectionDischargeModel = workOrderModel?.SectionDischarges.Where(s => s.SectionDischargeStatus == SectionDischargeEnum.WaitingDischarge).FirstOrDefault();
            if (sectionDischargeModel == null) return;
            // The section is marked Discharging before any scale is told to discharge, so
            // ScaleDischargeComplete can find it when the scales report back.
            sectionDischargeModel.SectionDischargeStatus = SectionDischargeEnum.Discharging;
            // The next discharge time is now plus DischargeTime seconds; for example, a value of
            // 30 sets it 30 s ahead.
            DischargeNextTime = DateTime.Now.AddSeconds(MachineAttribute.DischargeTime);
            arrLog = new ArrayList();
            arrLog.Add($"工单号{sectionDischargeModel.WorkOrderNo},批次{workOrderModel.CurrentBatch}，段{sectionDischargeModel.Section}开始排料");
            Log.GetIns().WriteReadmeLog(arrLog, Log.LogType.PRODUCE, "Station");
            foreach (ScaleDischargeModel scaleDischargeModel in sectionDischargeModel.ScaleDischarges)
            {
                // Each scale type in the section is told to discharge; a type with no matching
                // host scale is skipped without error.
                HostScales.Where(h => h != null && h.ScaleProperty.ScaleType == scaleDischargeModel.ScaleType).FirstOrDefault()?.Discharge();
            }
        }

        /// <summary>
        /// 远程叫料（当前或已记录在料段上）直接放行，否则判断排料间隔时间
        /// </summary>
        protected bool HostReadyDischargeJudge(bool SectionRemoteCall, bool RemoteCall)
        {
            try
            {
                // A remote call recorded on the section, or one made now, skips the interval check
                // entirely.
                if (SectionRemoteCall || RemoteCall)
                {
                    return true;
                }
                return ButtonDischargeTimeJudge();
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Error);
                return false;
            }
        }

        /// <summary>
        /// 已记录远程叫料的料段全部备妥后排料
        /// </summary>
        private void HostScaleReadyJudge()
        {
            try
            {
                // Only the first WaitingDischarge section of each running order is checked. It
                // discharges only if it recorded a remote call and every one of its scales has
                // reported KeepReady, so an earlier section blocks later ones.
                foreach (WorkOrderModel workOrderModel in listWorkOrders.Where(w => w.WorkOrderProductionEnum == WorkOrderProductionEnum.InProduction).ToList())
                {
                    SectionDischargeModel sectionDischargeModel = workOrderModel.SectionDischarges?.Where(s => s.SectionDischargeStatus == SectionDischargeEnum.WaitingDischarge).FirstOrDefault();
                    if (sectionDischargeModel != null && sectionDischargeModel.RemoteCall && sectionDischargeModel.ScaleDischarges.All(k => k.KeepReady))
                    {
                        // Here ButtonDischargeJudge receives only the line number, unlike the call
                        // in LineCall, which also passes two true flags.
                        if (ButtonDischargeJudge(workOrderModel.LineNo))
                        {
                            SectionDischarge(workOrderModel.LineNo);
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
        /// 秤备妥
        /// </summary>
        private void CustomMachine_OnDischargeFlagComplete(ScaleAttribute ScaleProperty)
        {
            try
            {
                // Only the running order's waiting sections are searched, in ascending section
                // order. The first not-yet-ready entry for this scale type is marked, so a scale
                // used in several sections readies them one event at a time.
                WorkOrderModel workOrderModel = listWorkOrders.Where(wps => wps.WorkOrderProductionEnum == WorkOrderProductionEnum.InProduction).FirstOrDefault();
                if (workOrderModel == null) return;
                ScaleDischargeModel scaleDischargeModel = workOrderModel.SectionDischarges.Where(s => s.SectionDischargeStatus == SectionDischargeEnum.WaitingDischarge)
                    .SelectMany(s => s.ScaleDischarges).Where(k => k.ScaleType == ScaleProperty.ScaleType && !k.KeepReady).FirstOrDefault();
                if (scaleDischargeModel != null)
                {
                    scaleDischargeModel.KeepReady = true;
                }
                // The readiness check runs on every ready event, even when no entry was marked.
                HostScaleReadyJudge();
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Error);
            }
        }

        /// <summary>
        /// Full discharge completion and middle discharge completion (below) are handled
        /// identically.
        /// </summary>
        private void Scale_OnDischargeComplete(ScaleAttribute ScaleProperty)
        {
            try
            {
                ScaleDischargeComplete(ScaleProperty);
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Error);
            }
        }

        private void Scale_OnMiddleDischargeComplete(ScaleAttribute ScaleProperty)
        {
            try
            {
                ScaleDischargeComplete(ScaleProperty);
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Error);
            }
        }

        /// <summary>
        /// 秤排料完成：记录到正在排料的料段，判断段排料完成，再开始本秤下一料段的计量
        /// </summary>
        private void ScaleDischargeComplete(ScaleAttribute ScaleProperty)
        {
            // This looks for the scale in the running order's Discharging section; if no order,
            // section or scale entry matches, the event is ignored.
            WorkOrderModel workOrderModel = listWorkOrders.Where(wps => wps.WorkOrderProductionEnum == WorkOrderProductionEnum.InProduction).FirstOrDefault();
            SectionDischargeModel sectionDischargeModel = workOrderModel?.SectionDischarges.Where(s => s.SectionDischargeStatus == SectionDischargeEnum.Discharging).FirstOrDefault();
            ScaleDischargeModel scaleDischargeModel = sectionDischargeModel?.ScaleDischarges.Where(k => k.ScaleType == ScaleProperty.ScaleType).FirstOrDefault();
            if (scaleDischargeModel == null) return;
            scaleDischargeModel.DischargeComplete = true;
            // Completion of the whole section is checked first; only afterwards may this scale
            // start metering its next section.
            HostScaleSectionDischargeCompleteJudge();
            // The next section is the lowest section number above the one just discharged that
            // uses this scale. Example: a scale with rows in sections 1, 3 and 4 starts section 3
            // after section 1 discharges, and starts nothing after section 4.
            FormulaDetailModel nextFormula = workOrderModel.FormulaDetailModels.Where(f => f.ScaleType == ScaleProperty.ScaleType && f.Section > sectionDischargeModel.Section).OrderBy(f => f.Section).FirstOrDefault();
            if (nextFormula != null)
            {
                HostScales.Where(h => h != null && h.ScaleProperty.ScaleType == ScaleProperty.ScaleType).FirstOrDefault()?.MeasurementStart(nextFormula.Section);
            }
        }

        /// <summary>
        /// 称量完成写入称量记录
        /// </summary>
        private void CustomMachine_OnCheckComplete(ScaleAttribute ScaleProperty)
        {
            try
            {
                // The record takes the order number and batch from CurrentWorkOrder, as last
                // copied by RefreshCurrentBatchFormula, together with the scale's material, set
                // value and measured value.
                dboWeighingRecord.Insert(CurrentWorkOrder.WorkOrderNo, CurrentWorkOrder.CurrentBatch, (int)ScaleProperty.ScaleType, ScaleProperty.MaterialNo, ScaleProperty.SetValue, ScaleProperty.ScaleValue);
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Error);
            }
        }

        private void Scale_OnSendFormula(ScaleAttribute ScaleProperty)
        {
            WriteScaleLog("配方下发", ScaleProperty);
        }

        private void Scale_OnReceiveData(ScaleAttribute ScaleProperty)
        {
            WriteScaleLog("称量值", ScaleProperty);
        }

        private void WriteScaleLog(string Title, ScaleAttribute ScaleProperty)
        {
            try
            {
                arrLog = new ArrayList();
                // The log line includes scale type, material, tank, set value and measured value
                // under the given title, in the Debug log for Scale.
                arrLog.Add($"{Title} {ScaleProperty.ScaleType} 物料{ScaleProperty.MaterialNo} 罐{ScaleProperty.TankNo} 设定值{ScaleProperty.SetValue} 称量值{ScaleProperty.ScaleValue}");
                Log.GetIns().WriteReadmeLog(arrLog, Log.LogType.Debug, "Scale");
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Error);
            }
        }

        #endregion

        #region PC握手

        public void A_DischargeComplete()
        {
            try
            {
                // This only starts the handshake and returns; the order is not changed here.
                PCRequestHandshakeA_DischargeComplete.Start();
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Error);
            }
        }

        public void B_DischargeComplete()
        {
            try
            {
                PCRequestHandshakeB_DischargeComplete.Start();
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Error);
            }
        }

        private void PCRequestHandshakeA_DischargeComplete_DeviceActionComplete(bool Status)
        {
            LineDischargeComplete(Status, 0);
        }

        private void PCRequestHandshakeB_DischargeComplete_DeviceActionComplete(bool Status)
        {
            LineDischargeComplete(Status, 1);
        }

        /// <summary>
        /// 远程排料完成握手结束后切换该线工单的下一桶
        /// </summary>
        private void LineDischargeComplete(bool Status, int LineIndex)
        {
            try
            {
                // This takes the first order on the line regardless of state. A failed handshake
                // (Status false) or a line without an order changes nothing.
                WorkOrderModel workOrderModel = listWorkOrders.Where(w => w.LineNo == MachineAttribute.Lines[LineIndex]).FirstOrDefault();
                if (Status && workOrderModel != null)
                {
                    HostScaleALLSectionDischargeComplete(workOrderModel);
                }
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Error);
            }
        }

        private void PCRequestHandshakeRestart_DeviceActionComplete(bool Status)
        {
            // Only a successful handshake changes the run state; a failure leaves it as it was.
            if (Status) MachineAttribute.SystemButtonRun = SRunEnum.Run;
        }

        private void PCRequestHandshakeStop_DeviceActionComplete(bool Status)
        {
            if (Status) MachineAttribute.SystemButtonRun = SRunEnum.Pause;
        }

        private void OpcGroupPause_AsyncWriteComplete(Item[] ItemValues, object requestHandle)
        {
            WriteCompleteLog("Pause", ItemValues);
        }

        private void OpcGroupReady_AsyncWriteComplete(Item[] ItemValues, object requestHandle)
        {
            WriteCompleteLog("Ready", ItemValues);
        }

        private void OpcGroupAM_AsyncWriteComplete(Item[] ItemValues, object requestHandle)
        {
            WriteCompleteLog("AM", ItemValues);
        }

        private void OpcGroupLight_AsyncWriteComplete(Item[] ItemValues, object requestHandle)
        {
            WriteCompleteLog("Light", ItemValues);
        }

        private void OpcGroupReset_AsyncWriteComplete(Item[] ItemValues, object requestHandle)
        {
            WriteCompleteLog("Reset", ItemValues);
        }

        private void WriteCompleteLog(string GroupName, Item[] ItemValues)
        {
            try
            {
                ArrayList arrLog = new ArrayList();
                // Success requires a non-null array in which every item's ResultID is true; an
                // empty array counts as success, because All is true when there are no items.
                arrLog.Add(ItemValues != null && ItemValues.All(v => v.ResultID) ? $"写入{GroupName}成功" : $"写入{GroupName}失败");
                Log.GetIns().WriteReadmeLog(arrLog, Log.LogType.Debug, "Station");
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Error);
            }
        }

        #endregion

        #region 订阅

        /// <summary>
        /// 按主机设备的通讯类型创建订阅
        /// </summary>
        private IOpcuaSubscription CreateSubscription(IOpcuaSession Session, List<Item> Items, string Name, DataChangeEventHandler Handler)
        {
            // Servers with comm type OpcCOM get a ZJSubscription and all others an
            // OpcuaSubscription, each built with the same session, items, name and handler.
            if (Session.Server.CommType == TCType.OpcCOM)
            {
                return new ZJSubscription(Session, Items, Name, Handler);
            }
            return new OpcuaSubscription(Session, Items, Name, Handler);
        }

        /// <summary>
        /// 设备运行握手信号订阅
        /// </summary>
        private void InitHandshakeSubscription()
        {
            try
            {
                var items = MachineOpcServer.Groups.Where(g => g.Name == "Handshake").FirstOrDefault().Items;
                OpcuaHandshakeScalesSubscription = CreateSubscription(MachineOpcuaSession, items, "Handshake", HandshakeDataChange);
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Error);
            }
        }

        private void HandshakeDataChange(Item[] values, object requestHandle)
        {
            try
            {
                // Only items named Running with a true ResultID are applied. Each one sets element
                // 0 of RunningHandshakeValue, so the last such item in a batch wins.
                foreach (Item item in values.Where(v => v.ResultID && v.Name == "Running"))
                {
                    RunningHandshakeValue.SetValue(0, Convert.ToBoolean(item.Value));
                }
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Error);
            }
        }

        /// <summary>
        /// 系统运行中
        /// </summary>
        private void SystemRunning()
        {
            MachineAttribute.SystemButtonRun = SRunEnum.Run;
        }

        /// <summary>
        /// 秤报警订阅（ScaleAlarm1..n 组）
        /// </summary>
        private void InitAlarmSubscription()
        {
            try
            {
                // One subscription is created for each group whose name starts with ScaleAlarm,
                // all sharing AlarmMsg.AlarmDataChange; if no groups match, the array is empty.
                OpcuaAlarmScalesSubscription = MachineOpcServer.Groups.Where(g => g.Name.StartsWith("ScaleAlarm"))
                    .Select(g => CreateSubscription(MachineOpcuaSession, g.Items, g.Name, AlarmMsg.AlarmDataChange)).ToArray();
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Error);
            }
        }

        /// <summary>
        /// 中控系统报警订阅与中控报警写入组
        /// </summary>
        private void InitPCAlarmSubscription()
        {
            try
            {
                var items = MachineZJServer.Groups.Where(g => g.Name == "PCAlarm").FirstOrDefault().Items;
                // PCAlarm is always subscribed through ZJSubscription on the system session,
                // without CreateSubscription's comm-type choice. ZJAlarm becomes a writable group
                // on the same session.
                PCAlarmScalesSubscription = new ZJSubscription(MachineSystemSession, items, "PCAlarm", AlarmMsg.AlarmDataChange);
                ZJGroupAlarm = MachineSystemSession.CreateGroup(MachineZJServer.Groups.Where(g => g.Name == "ZJAlarm").FirstOrDefault());
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Error);
            }
        }

        #endregion

        /// <summary>
        /// 每秒检测数据库连接，并按计量、排料状态写指示灯（状态变化时才写）
        /// </summary>
        private void WriteLight()
        {
            // 后台线程，程序退出时不等待
            Thread.CurrentThread.IsBackground = true;
            // Starting both values as null makes the first pass differ, so the lights are written
            // once at start-up.
            bool? lastMetering = null;
            bool? lastDischarging = null;
            while (true)
            {
                try
                {
                    TestDBConn();
                    bool metering = MeteringJudge();
                    // Discharging is on if any line reports discharging.
                    bool discharging = MachineAttribute.Lines.Any(l => DischargingJudge(l));
                    if (metering != lastMetering || discharging != lastDischarging)
                    {
                        foreach (Item item in OpcGroupLight.Items)
                        {
                            // Other items in the Light group keep their current values but are
                            // still sent in the same write.
                            if (item.Name == "Metering") item.Value = metering;
                            else if (item.Name == "Discharging") item.Value = discharging;
                        }
                        OpcGroupLight.AsyncWrite(OpcGroupLight.Items.ToArray(), 0);
                        // The last values are updated as soon as the write is issued; the outcome
                        // is only logged by OpcGroupLight_AsyncWriteComplete.
                        lastMetering = metering;
                        lastDischarging = discharging;
                    }
                }
                catch (Exception ex)
                {
                    Log.GetIns().WriteErrorLog(ex, Log.LogType.Error);
                }
                // The sleep also runs after an exception, so the check repeats once a second
                // regardless.
                Thread.Sleep(1000);
            }
        }
    }
}
