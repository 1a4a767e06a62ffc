/*
 * Handles the discharge phase of a batching machine and the manual checks that gate it. When the
 * first in-production work order has a discharging section whose scales all report discharge
 * complete, that section is marked complete. Control then goes either to a per-line remote
 * completion call or to a whole-order check. That check either rearms every section for the next
 * batch or ends the order. The methods share listWorkOrders, MachineAttribute.Lines, HostScales
 * and the arrLog field, which is rebuilt for each log block. WeighRun restarts measurement on the
 * scales, and SystemStart uses SystemState.Loading to avoid starting twice.
 */
using Common;
using ControllerLib.Business.Enum;
using ControllerLib.Business.Model;
using ControllerLib.Business.Scales;
using ControllerLib.MsgBox;
using System;
using System.Collections;
using System.Linq;
using System.Windows;

namespace ControllerLib.Business.Component
{
    public partial class CustomMachine
    {
        /// <summary>
        /// 料段排料完成时候调用
        /// </summary>
        private void HostScaleSectionDischargeCompleteJudge()
        {
            try
            {
                // Only the first order in InProduction state is judged. With no such order, or one
                // without a section list, the method does nothing beyond its try block.
                WorkOrderModel workOrderModel = listWorkOrders.Where(wps => wps.WorkOrderProductionEnum == WorkOrderProductionEnum.InProduction).FirstOrDefault();
                if (workOrderModel != null && workOrderModel.SectionDischarges != null)
                {
                    // arrLog is a shared field, so a fresh list is built for each block. Otherwise
                    // earlier entries would be written again with this one.
                    arrLog = new ArrayList();
                    arrLog.Add("所有排料段状态_Start");
                    // The state of every section is logged before judging, so the log shows what
                    // the decision below was based on.
                    foreach (var item in workOrderModel.SectionDischarges)
                    {
                        arrLog.Add($"工单号{item.WorkOrderNo},批次{item.CurrentBatch}，当前排料段{item.Section}");
                        arrLog.Add($"段排料状态{item.SectionDischargeStatus.ToString()}");

                        arrLog.Add($"磅秤{string.Join(",", item.ScaleDischarges.Select(sn => sn.ScaleType.ToString()))}");
                        arrLog.Add($"备妥{string.Join(",", item.ScaleDischarges.Select(sn => sn.KeepReady))}");
                        arrLog.Add($"排料{string.Join(",", item.ScaleDischarges.Select(sn => sn.DischargeComplete))}");
                    }
                    Log.GetIns().WriteReadmeLog(arrLog, Log.LogType.PRODUCE, "Station");

                    // Only the first section in Discharging state is judged. Any other sections
                    // keep their state until their own turn.
                    SectionDischargeModel sectionDischargeModel = workOrderModel.SectionDischarges.Where(s => s.SectionDischargeStatus == SectionDischargeEnum.Discharging).FirstOrDefault();
                    if (sectionDischargeModel != null && sectionDischargeModel.ScaleDischarges != null)
                    {
                        arrLog = new ArrayList();
                        arrLog.Add("段排料完成判断");
                        arrLog.Add($"工单号{sectionDischargeModel.WorkOrderNo},批次{sectionDischargeModel.CurrentBatch}，当前排料段{sectionDischargeModel.Section}");
                        arrLog.Add($"段排料状态{sectionDischargeModel.SectionDischargeStatus.ToString()}");

                        arrLog.Add($"磅秤{string.Join(",", sectionDischargeModel.ScaleDischarges.Select(sn => sn.ScaleType.ToString()))}");
                        arrLog.Add($"备妥{string.Join(",", sectionDischargeModel.ScaleDischarges.Select(sn => sn.KeepReady))}");
                        arrLog.Add($"排料{string.Join(",", sectionDischargeModel.ScaleDischarges.Select(sn => sn.DischargeComplete))}");
                        Log.GetIns().WriteReadmeLog(arrLog, Log.LogType.PRODUCE, "Station");

                        // 磅秤排料完成
                        if (sectionDischargeModel.ScaleDischarges.Count(kr => kr.DischargeComplete == false) == 0)
                        {
                            // This runs when no scale entry still has DischargeComplete false. An
                            // empty ScaleDischarges list also reaches here, because the count is
                            // then zero.
                            arrLog = new ArrayList();
                            arrLog.Add("修改为排料完成");
                            Log.GetIns().WriteReadmeLog(arrLog, Log.LogType.PRODUCE, "Station");

                            // The status must change before the calls below.
                            // HostScaleALLSectionDischargeComplete counts sections still waiting
                            // or discharging, and this one must no longer be counted.
                            sectionDischargeModel.SectionDischargeStatus = SectionDischargeEnum.Complete;
                            // RemoteCall is the flag ButtonDischargeJudge stores on the section.
                            // It is cleared here so the next use of this section starts without
                            // it.
                            sectionDischargeModel.RemoteCall = false;
                            foreach (var item in sectionDischargeModel.ScaleDischarges)
                            {
                                item.Dispose();
                            }

                            // 中控判断是否排料完成
                            HostScaleReadyJudge();

                            // In remote mode only the per-line completion call is made. The
                            // whole-order step of batch switching or ending runs only in local
                            // mode.
                            if (SystemState.Remote)
                            {
                                RemoteDischargeJudge(workOrderModel);
                            }
                            else
                            {
                                #region 整机排料控制切换下一桶
                                HostScaleALLSectionDischargeComplete(workOrderModel);
                                #endregion
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.GetIns().WriteErrorLog(e, Log.LogType.ERROR);
            }
        }

        /// <summary>
        /// Maps the order's LineNo to a completion call by its position in MachineAttribute.Lines.
        /// With one line, only a match on the first entry calls A_DischargeComplete. With two or
        /// more, the first entry calls A and the second calls B. Orders on any later line, or a
        /// null Lines, lead to no call.
        /// </summary>
        private void RemoteDischargeJudge(WorkOrderModel workOrderModel)
        {
            try
            {
                if (MachineAttribute.Lines != null && MachineAttribute.Lines.Count() == 1)
                {
                    if (workOrderModel.LineNo == MachineAttribute.Lines[0])
                    {
                        A_DischargeComplete();
                    }
                }
                else if (MachineAttribute.Lines != null && MachineAttribute.Lines.Count() > 1)
                {
                    if (workOrderModel.LineNo == MachineAttribute.Lines[0])
                    {
                        A_DischargeComplete();
                    }
                    else if (workOrderModel.LineNo == MachineAttribute.Lines[1])
                    {
                        B_DischargeComplete();
                    }
                }
            }
            catch (Exception e)
            {
                Log.GetIns().WriteErrorLog(e, Log.LogType.ERROR);
            }
        }

        /// <summary>
        /// 磅秤排料完成，所有排料段完成状态 中控排料完成条件
        /// </summary>
        /// <returns></returns>
        private void HostScaleALLSectionDischargeComplete(WorkOrderModel workOrderModel)
        {
            try
            {
                // Proceeds only when no section is WaitingDischarge or Discharging, meaning every
                // section of the batch is done. An empty section list also passes, since the count
                // is zero.
                if (workOrderModel.SectionDischarges.Count(kr => kr.SectionDischargeStatus == SectionDischargeEnum.WaitingDischarge || kr.SectionDischargeStatus == SectionDischargeEnum.Discharging) == 0)
                {
                    // 所谓备妥全部完成，系统进入等待排料
                    if (MachineAttribute.Lines.Count() > 1)
                    {
                        // On a machine with more than one line, the finished order is parked in
                        // WaitProduction and its Call flag is cleared. The waiting-order pick at
                        // the end of this method then cannot choose it again.
                        workOrderModel.Call = false;
                        workOrderModel.WorkOrderProductionEnum = WorkOrderProductionEnum.WaitProduction;
                        CurrentWorkOrder.Dispose();
                    }

                    // CurrentBatch is compared before it is incremented. For example, with
                    // CurrentBatch 2 and TargetBatch 3, the sections are rearmed and CurrentBatch
                    // becomes 3. On the next completion, 3 < 3 fails and the order ends.
                    if (workOrderModel.CurrentBatch < workOrderModel.TargetBatch)
                    {
                        #region 所有排料段完成
                        arrLog = new ArrayList();
                        arrLog.Add("初始化所有排料段为等待排料");
                        // Every section goes back to WaitingDischarge and its scale entries are
                        // disposed. The log lines therefore record the state after this reset, not
                        // before it.
                        foreach (var sc in workOrderModel.SectionDischarges)
                        {
                            sc.SectionDischargeStatus = SectionDischargeEnum.WaitingDischarge;
                            foreach (var scc in sc.ScaleDischarges)
                            {
                                scc.Dispose();
                            }

                            arrLog.Add($"工单号{sc.WorkOrderNo},批次{sc.CurrentBatch}，当前排料段{sc.Section}");
                            arrLog.Add($"段排料状态{sc.SectionDischargeStatus.ToString()}");

                            arrLog.Add($"磅秤{string.Join(",", sc.ScaleDischarges.Select(sn => sn.ScaleType.ToString()))}");
                            arrLog.Add($"备妥{string.Join(",", sc.ScaleDischarges.Select(sn => sn.KeepReady))}");
                            arrLog.Add($"排料{string.Join(",", sc.ScaleDischarges.Select(sn => sn.DischargeComplete))}");
                        }
                        Log.GetIns().WriteReadmeLog(arrLog, Log.LogType.PRODUCE, "Station");
                        #endregion
                        // The order's batch moves forward only after the sections are rearmed. The
                        // formula copies below read this new value.
                        workOrderModel.CurrentBatch++;

                        #region 生产切换下一桶	
                        // With several lines, the new batch numbers are only copied into the
                        // formulas here. Measurement restarts at the end of this method, and only
                        // when another order with Call set is found.
                        if (MachineAttribute.Lines.Count() > 1)
                        {
                            // Scales of type None are skipped, and the section formulas copy Batch
                            // and CurrentBatch from their scale formula, so the scale formula
                            // takes the order's new batch first.
                            foreach (ScaleFormulaModel scaleFormulaModel in workOrderModel.ScaleFormulaModels.Where(st => st.ScaleType != ScaleTypeEnum.None))
                            {
                                scaleFormulaModel.CurrentBatch = workOrderModel.CurrentBatch;
                                scaleFormulaModel.Batch = workOrderModel.TargetBatch;
                                if (scaleFormulaModel.SectionFormulaModels != null)
                                {
                                    foreach (SectionFormulaModel sectionFormulaModel in scaleFormulaModel.SectionFormulaModels)
                                    {
                                        // 当前批次当前值油搅拌双号线切换
                                        sectionFormulaModel.Batch = scaleFormulaModel.Batch;
                                        sectionFormulaModel.CurrentBatch = scaleFormulaModel.CurrentBatch;

                                        sectionFormulaModel.SectionProductionEnum = SectionProductionEnum.WaitingMeasuring;
                                    }
                                }
                            }
                        }
                        else
                        {
                            // On a single line, the batch formula is refreshed first. Formula
                            // sections are reset and measurement restarted only when the machine
                            // is not in continuous-batch mode; in that mode nothing more is done
                            // here.
                            RefreshCurrentBatchFormula();

                            if (!MachineAttribute.IsContinuousBatch)
                            {
                                foreach (ScaleFormulaModel scaleFormulaModel in workOrderModel.ScaleFormulaModels.Where(st => st.ScaleType != ScaleTypeEnum.None))
                                {
                                    if (scaleFormulaModel.SectionFormulaModels != null)
                                    {
                                        foreach (SectionFormulaModel sectionFormulaModel in scaleFormulaModel.SectionFormulaModels)
                                        {
                                            // Each section formula takes Batch and CurrentBatch
                                            // from its scale formula and returns to
                                            // WaitingMeasuring before WeighRun starts measuring
                                            // again.
                                            sectionFormulaModel.Batch = scaleFormulaModel.Batch;
                                            sectionFormulaModel.CurrentBatch = scaleFormulaModel.CurrentBatch;

                                            sectionFormulaModel.SectionProductionEnum = SectionProductionEnum.WaitingMeasuring;
                                        }
                                    }
                                }
                                // WeighRun writes the order's CurrentBatch and TargetBatch onto
                                // each scale formula and then starts each matching scale.
                                WeighRun();
                            }
                        }

                        #endregion
                    }
                    else
                    {
                        // This branch is reached when CurrentBatch is already at least
                        // TargetBatch. The formula details of the current order are cleared before
                        // the order is removed.
                        CurrentWorkOrder.FormulaDetailModels.Clear();
                        // The state value is 1 when TargetBatch is below the order's Batch and 3
                        // otherwise. For example, Batch 10 with TargetBatch 4 sends 1, and Batch 4
                        // with TargetBatch 4 sends 3.
                        if (workOrderModel.CurrentBatch >= workOrderModel.TargetBatch)
                        {
                            OnUpdateWorkOrderState(workOrderModel.WorkOrderNo, workOrderModel.TargetBatch < workOrderModel.Batch ? 1 : 3);
                        }
                        // 工单完成
                        WorkOrderEnd(true, workOrderModel.WorkOrderNo);
                    }

                    // After either branch, a multi-line machine looks for the first order whose
                    // Call flag is set. It marks that order in production, refreshes its formula
                    // and restarts measurement, so the next line's order continues.
                    if (MachineAttribute.Lines.Count() > 1)
                    {
                        // 其次，如果有就开始生产等待的工单
                        WorkOrderModel workOrderModelWait = listWorkOrders.Where(wc => wc.Call).FirstOrDefault();
                        if (workOrderModelWait != null)
                        {
                            workOrderModelWait.WorkOrderProductionEnum = WorkOrderProductionEnum.InProduction;
                            RefreshCurrentBatchFormula();
                            WeighRun();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.GetIns().WriteErrorLog(e, Log.LogType.ERROR);
            }
        }

        /// <summary>
        /// 中控手动生产排料间隔时间判断
        /// </summary>
        /// <returns></returns>
        protected bool ButtonDischargeTimeJudge()
        {
            // Returns true only when the current time has reached DischargeNextTime. Any exception
            // returns false, so a failure never permits a discharge.
            try
            {
                arrLog = new ArrayList();
                arrLog.Add("排料间隔时间执行判断");
                Log.GetIns().WriteReadmeLog(arrLog, Log.LogType.PRODUCE, "Station");

                bool flag = false;
                DateTime dtNow = DateTime.Now;
                // The comparison is inclusive, so a press exactly at DischargeNextTime is
                // accepted.
                if (dtNow >= DischargeNextTime)
                {
                    arrLog = new ArrayList();
                    arrLog.Add("排料间隔时间到，可以排料");
                    Log.GetIns().WriteReadmeLog(arrLog, Log.LogType.PRODUCE, "Station");
                    flag = true;
                }
                else
                {
                    // Dispatcher.Invoke is synchronous and ShowDialog is modal. The calling thread
                    // therefore waits until the operator closes the alarm, and only then is the
                    // refusal logged and false returned.
                    Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        try
                        {
                            WMsgBox desktopWindow = new WMsgBox("ALARM", "排料间隔时间未到，不可以排料");
                            desktopWindow.ShowDialog();
                        }
                        catch (Exception e)
                        {
                            Log.GetIns().WriteErrorLog(e, Log.LogType.ERROR);
                        }
                    }));

                    arrLog = new ArrayList();
                    arrLog.Add("排料间隔时间未到，不可以排料");
                    Log.GetIns().WriteReadmeLog(arrLog, Log.LogType.PRODUCE, "Station");
                    flag = false;
                }
                return flag;
            }
            catch (Exception e)
            {
                Log.GetIns().WriteErrorLog(e, Log.LogType.ERROR);
                return false;
            }
        }

        /// <summary>
        /// 中控手动生产排料条件判断
        /// </summary>
        /// <returns></returns>
        protected bool ButtonDischargeJudge(string LineNo, bool IsDischarge = true, bool RemoteCall = false)
        {
            try
            {
                bool flag = false;
                // The order is chosen by LineNo, and the first match is used. It must also be in
                // production and have sections, or the method returns false.
                WorkOrderModel workOrderModelDischarge = listWorkOrders.Where(wps => wps.LineNo == LineNo).FirstOrDefault();
                if (workOrderModelDischarge != null && workOrderModelDischarge.WorkOrderProductionEnum == WorkOrderProductionEnum.InProduction && workOrderModelDischarge.SectionDischarges != null)
                {
                    // With IsDischarge true, this is the actual discharge request. It logs, calls
                    // HostReadyDischargeJudge and may store the remote flag. With IsDischarge
                    // false, only readiness is checked and nothing changes.
                    if (IsDischarge)
                    {
                        // Only one section of an order may discharge at a time. A request while
                        // any section is Discharging is refused at once.
                        if (workOrderModelDischarge.SectionDischarges.Count(s => s.SectionDischargeStatus == SectionDischargeEnum.Discharging) > 0)
                        {
                            return false;
                        }

                        // The first section still waiting is the next one to discharge, in list
                        // order.
                        SectionDischargeModel sectionDischargeModel = workOrderModelDischarge.SectionDischarges.Where(s => s.SectionDischargeStatus == SectionDischargeEnum.WaitingDischarge).FirstOrDefault();
                        if (sectionDischargeModel != null && sectionDischargeModel.ScaleDischarges != null)
                        {
                            // Every scale entry of that section must report KeepReady. An empty
                            // scale list also counts as ready, because the count of not-ready
                            // entries is zero.
                            if (sectionDischargeModel.ScaleDischarges.Count(kr => kr.KeepReady == false) == 0)
                            {
                                arrLog = new ArrayList();
                                arrLog.Add("执行备妥判断");
                                arrLog.Add($"工单号{sectionDischargeModel.WorkOrderNo},批次{sectionDischargeModel.CurrentBatch}，段{sectionDischargeModel.Section}备妥");
                                arrLog.Add($"排料磅秤{string.Join(",", sectionDischargeModel.ScaleDischarges.Select(sn => sn.ScaleType.ToString() + sn.KeepReady.ToString()))}");
                                Log.GetIns().WriteReadmeLog(arrLog, Log.LogType.PRODUCE, "Station");

                                // 放行两桶，段备妥完成一桶排料，中控机排料使用,远程排料使用
                                // 手动线远程发下来调用执行磅秤画面不联动这里还是执行的，远程段备妥1，用来控制磅秤，远程调用不调整用来判断中控排料
                                flag = HostReadyDischargeJudge(sectionDischargeModel.RemoteCall, RemoteCall);
                            }
                            // The remote flag is stored even when the section is not yet fully
                            // ready. A later call then passes it to HostReadyDischargeJudge as the
                            // section's RemoteCall, until the section completes and the flag is
                            // cleared.
                            if (RemoteCall)
                            {
                                sectionDischargeModel.RemoteCall = RemoteCall;
                            }
                        }
                        else
                        {
                            return false;
                        }
                    }
                    else
                    {
                        // 段排料发起
                        SectionDischargeModel sectionDischargeModel = workOrderModelDischarge.SectionDischarges.Where(s => s.SectionDischargeStatus == SectionDischargeEnum.WaitingDischarge).FirstOrDefault();
                        // This readiness-only path uses the same next-waiting-section and
                        // all-KeepReady rules as above. It writes no log and does not touch the
                        // section.
                        if (sectionDischargeModel != null && sectionDischargeModel.ScaleDischarges != null)
                        {
                            if (sectionDischargeModel.ScaleDischarges.Count(kr => kr.KeepReady == false) == 0)
                            {
                                flag = true;
                            }
                        }
                        else
                        {
                            return false;
                        }
                    }
                }
                else
                {
                    return flag;
                }

                return flag;
            }
            catch (Exception e)
            {
                Log.GetIns().WriteErrorLog(e, Log.LogType.ERROR);
                return false;
            }
        }

        /// <summary>
        /// 计量判断
        /// </summary>
        /// <returns></returns>
        private bool MeteringJudge()
        {
            try
            {
                // Returns true when at least one host scale has any conduit state value set. A
                // null HostScales, or no value set, gives false.
                if (HostScales != null)
                {
                    if (HostScales.Count(se => se.ConduitStateValues.Any(v => v.Value)) > 0)
                    {
                        return true;
                    }

                    return false;

                }
                return false;
            }
            catch (Exception e)
            {
                Log.GetIns().WriteErrorLog(e, Log.LogType.ERROR);
                return false;
            }
        }

        /// <summary>
        /// 排料执行判断
        /// </summary>
        /// <returns></returns>
        private bool DischargingJudge(string LineNo)
        {
            try
            {
                bool flag = false;
                // Same order lookup as the manual discharge check: first order on the line, and it
                // must be in production with sections.
                WorkOrderModel workOrderModelDischarge = listWorkOrders.Where(wps => wps.LineNo == LineNo).FirstOrDefault();
                if (workOrderModelDischarge != null && workOrderModelDischarge.WorkOrderProductionEnum == WorkOrderProductionEnum.InProduction && workOrderModelDischarge.SectionDischarges != null)
                {
                    // True means at least one section of that order is currently discharging.
                    var count = workOrderModelDischarge.SectionDischarges.Count(s => s.SectionDischargeStatus == SectionDischargeEnum.Discharging);
                    if (count > 0)
                    {
                        flag = true;
                    }
                    else
                    {
                        flag = false;
                    }
                }
                else
                {
                    return flag;
                }

                return flag;
            }
            catch (Exception e)
            {
                Log.GetIns().WriteErrorLog(e, Log.LogType.ERROR);
                return false;
            }
        }

        /// <summary>
        /// 重新开始计量
        /// </summary>
        private void WeighRun()
        {
            try
            {
                // The first in-production order supplies the numbers. On a multi-line machine the
                // finished order was set to WaitProduction beforehand, so the newly started order
                // is the one found.
                WorkOrderModel workOrderModel = listWorkOrders.Where(wps => wps.WorkOrderProductionEnum == WorkOrderProductionEnum.InProduction).FirstOrDefault();
                if (workOrderModel != null && workOrderModel.ScaleFormulaModels != null)
                {
                    // Only scales of a type above None are restarted; the numbers are taken from
                    // the in-production order so that each scale's formula shows the order's batch
                    // and target.
                    foreach (var scaleFormulaModel in workOrderModel.ScaleFormulaModels.Where(s => s.ScaleType > ScaleTypeEnum.None))
                    {
                        scaleFormulaModel.CurrentBatch = workOrderModel.CurrentBatch;
                        scaleFormulaModel.Batch = workOrderModel.TargetBatch;

                        // Each formula is matched to a host scale by ScaleType. A formula with no
                        // matching scale is skipped without error.
                        ScaleEx scaleEx = HostScales.Where(sp => sp.ScaleProperty.ScaleType == scaleFormulaModel.ScaleType).FirstOrDefault();
                        if (scaleEx != null)
                        {
                            scaleEx.MeasurementStart(1);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.GetIns().WriteErrorLog(e, Log.LogType.ERROR);
            }
        }

        /// <summary>
        /// 工单结束
        /// </summary>
        /// <param name="HostScale">是否是中控调用</param>
        /// <param name="WorkOrderNo">工单号</param>
        public virtual void WorkOrderEnd(bool HostScale, string WorkOrderNo)
        {
            try
            {
                // Every order with this number is removed from the list. A batch change is then
                // raised with an empty order number and batch 0.
                listWorkOrders.RemoveAll(w => w.WorkOrderNo == WorkOrderNo);
                OnWorkOrderBatchChange("", 0, true);
            }
            catch (Exception e)
            {
                Log.GetIns().WriteErrorLog(e, Log.LogType.ERROR);
            }
        }

        protected virtual void OnWorkOrderBatchChange(string WorkOrderNo, int Batch, bool IsHost = true)
        {
            try
            {
                // Subscribers receive only the order number and batch. With no subscriber, nothing
                // is invoked.
                WorkOrderBatchChange?.Invoke(WorkOrderNo, Batch);
            }
            catch (Exception e)
            {
                Log.GetIns().WriteErrorLog(e, Log.LogType.ERROR);
            }
        }

        /// <summary>
        /// 系统启动
        /// </summary>
        public void SystemStart()
        {
            try
            {
                arrLog = new ArrayList();
                arrLog.Add("执行系统启动前");
                Log.GetIns().WriteReadmeLog(arrLog, Log.LogType.PRODUCE, "Stations");

                // SystemState.Loading guards against a second start while one is in progress or
                // has succeeded. It is set before the work orders are fetched.
                if (!SystemState.Loading)
                {
                    arrLog = new ArrayList();
                    arrLog.Add("执行系统启动");
                    Log.GetIns().WriteReadmeLog(arrLog, Log.LogType.PRODUCE, "Stations");

                    SystemState.Loading = true;
                    // GetWorkOrder is asked for all configured lines. Ready(true) runs only when
                    // it succeeds.
                    if (GetWorkOrder(MachineAttribute.Lines, true))
                    {
                        arrLog = new ArrayList();
                        arrLog.Add("Ready方法执行前");
                        Log.GetIns().WriteReadmeLog(arrLog, Log.LogType.PRODUCE, "Stations");

                        Ready(true);

                        arrLog = new ArrayList();
                        arrLog.Add("Ready方法执行后");
                        Log.GetIns().WriteReadmeLog(arrLog, Log.LogType.PRODUCE, "Stations");
                    }
                    else
                    {
                        arrLog = new ArrayList();
                        arrLog.Add("系统启动失败");
                        Log.GetIns().WriteReadmeLog(arrLog, Log.LogType.PRODUCE, "Stations");

                        // Loading is reset only on failure, so a later start can be attempted.
                        // After a success it stays set.
                        SystemState.Loading = false;
                    }
                }
                else
                {
                    arrLog = new ArrayList();
                    arrLog.Add("未执行系统启动");
                    Log.GetIns().WriteReadmeLog(arrLog, Log.LogType.PRODUCE, "Stations");
                }
            }
            catch (Exception e)
            {
                Log.GetIns().WriteErrorLog(e, Log.LogType.ERROR);
            }
        }

        /// <summary>
        /// 切换语言
        /// </summary>
        public virtual void ChangeLanguage()
        {
            try
            {
                // 刷新报警
                if (AlarmMsg != null)
                {
                    // Alarm texts are refreshed only when an alarm message object exists.
                    AlarmMsg.ChangeLanguage();
                }
            }
            catch (Exception e)
            {
                Log.GetIns().WriteErrorLog(e, Log.LogType.ERROR);
            }
        }
    }
}
