/*
 * Drives one host scale over its own OPC session. The constructor opens a ZJ or OPC UA session,
 * chosen by the server's CommType. When the session reports connect complete, the Formula and
 * Discharge groups are created for writing and the Status group's items are subscribed. Status
 * changes update ScaleProperty and ConduitStateValues and turn true signals into events.
 * MeasurementStart writes one section's recipe and Discharge sets every discharge item true. Both
 * write methods use groups that exist only after the connect callback, so calls made before it
 * throw and are only logged.
 */
using Common;
using ControllerLib.Business.Model;
using Opc.Ua.Reference.Client;
using Opc.Ua.Reference.Client.Device;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ControllerLib.Business.Scales
{
    /// <summary>
    /// 主机秤：在自己的 OPC 服务上建立会话，订阅 Status 组，写 Formula 与 Discharge 组
    /// </summary>
    public class ScaleEx
    {
        public ScaleAttribute ScaleProperty { get; }
        /// <summary>
        /// 管路状态（Conduit* 项），有任何一个为 true 表示正在计量
        /// </summary>
        public Dictionary<string, bool> ConduitStateValues { get; } = new Dictionary<string, bool>();

        public event ScaleEventHandler OnSendFormula;               //配方下发
        public event ScaleEventHandler OnReceiveData;               //称量值
        public event ScaleEventHandler OnDischargeFlagComplete;     //备妥
        public event ScaleEventHandler OnDischargeComplete;         //排料完成
        public event ScaleEventHandler OnMiddleDischargeComplete;   //中间斗排料完成
        public event ScaleEventHandler OnCheckComplete;             //称量完成
        public event ScaleEventHandler OnBucketStockChangeComplete; //桶库存变化

        /// <summary>
        /// Shared with the caller. MeasurementStart reads its FormulaDetailModels at call time, so
        /// changing those rows changes what the next section sends.
        /// </summary>
        protected WorkOrderModel CurrentWorkOrder;
        protected Server OpcServer;
        private IOpcuaSession ScaleSession;
        private IOpcuaSubscription StatusSubscription;
        private IOpcuaGroup OpcGroupFormula;
        private IOpcuaGroup OpcGroupDischarge;

        public ScaleEx(WorkOrderModel CurrentWorkOrder, Dictionary<string, string> systemConfig, ScaleAttribute ScaleProperty, IOpcuaConfig OpcuaConfig, Server OpcServer)
        {
            try
            {
                this.CurrentWorkOrder = CurrentWorkOrder;
                this.ScaleProperty = ScaleProperty;
                this.OpcServer = OpcServer;
                if (OpcServer.CommType == TCType.OpcCOM)
                {
                    ScaleSession = new ZJSession(OpcuaConfig, OpcServer);
                }
                else
                {
                    // The scale type's name is passed as an extra argument only on the OPC UA
                    // path.
                    ScaleSession = new OpcuaSession(OpcuaConfig, OpcServer, ScaleProperty.ScaleType.ToString());
                }
                // The handler is attached before Create, so a completion raised during Create is
                // not missed.
                ScaleSession.ConnectComplete += ScaleSession_ConnectComplete;
                ScaleSession.Create();
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Error);
            }
        }

        private void ScaleSession_ConnectComplete(bool Status)
        {
            try
            {
                // Runs on every ConnectComplete, whatever Status says, and rebuilds both groups
                // and the subscription each time.
                OpcGroupFormula = ScaleSession.CreateGroup(OpcServer.Groups.Where(g => g.Name == "Formula").FirstOrDefault());
                OpcGroupDischarge = ScaleSession.CreateGroup(OpcServer.Groups.Where(g => g.Name == "Discharge").FirstOrDefault());
                // If the server has no Status group, FirstOrDefault gives null and the Items
                // access throws. The subscription then stays unset after the error is logged.
                var itemStatus = OpcServer.Groups.Where(g => g.Name == "Status").FirstOrDefault().Items;
                if (OpcServer.CommType == TCType.OpcCOM)
                {
                    StatusSubscription = new ZJSubscription(ScaleSession, itemStatus, "Status", StatusDataChange);
                }
                else
                {
                    StatusSubscription = new OpcuaSubscription(ScaleSession, itemStatus, "Status", StatusDataChange);
                }
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Error);
            }
        }

        /// <summary>
        /// 秤状态变化
        /// </summary>
        private void StatusDataChange(Item[] values, object requestHandle)
        {
            try
            {
                foreach (Item item in values.Where(v => v.ResultID))
                {
                    if (item.Name == "ScaleValue")
                    {
                        // Every weight update is stored and raised; there is no change filter.
                        ScaleProperty.ScaleValue = Convert.ToDouble(item.Value);
                        OnReceiveData?.Invoke(ScaleProperty);
                    }
                    else if (item.Name.StartsWith("Conduit"))
                    {
                        // Conduit flags are only recorded and raise no event, so callers have to
                        // poll ConduitStateValues.
                        ConduitStateValues[item.Name] = Convert.ToBoolean(item.Value);
                    }
                    else if (Convert.ToBoolean(item.Value))
                    {
                        // 信号为 true 时触发
                        switch (item.Name)
                        {
                            // False values of these signals raise nothing, and a true value under
                            // any other name falls through the switch without effect.
                            case "KeepReady":
                                OnDischargeFlagComplete?.Invoke(ScaleProperty);
                                break;
                            case "DischargeComplete":
                                // A middle bucket scale reports discharge through its own event,
                                // so OnDischargeComplete handlers never see it.
                                if (ScaleProperty.IsMiddleScale)
                                {
                                    OnMiddleDischargeComplete?.Invoke(ScaleProperty);
                                }
                                else
                                {
                                    OnDischargeComplete?.Invoke(ScaleProperty);
                                }
                                break;
                            case "CheckComplete":
                                OnCheckComplete?.Invoke(ScaleProperty);
                                break;
                            case "BucketStockChange":
                                OnBucketStockChangeComplete?.Invoke(ScaleProperty);
                                break;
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
        /// 开始计量：下发当前工单中本秤该料段的配方
        /// </summary>
        public void MeasurementStart(int Section)
        {
            try
            {
                // The first row matching both this scale type and the section is used. With no
                // match the method returns without writing anything or raising OnSendFormula. For
                // example, section 2 with rows only for other scales sends nothing.
                FormulaDetailModel formula = CurrentWorkOrder.FormulaDetailModels.Where(f => f.ScaleType == ScaleProperty.ScaleType && f.Section == Section).FirstOrDefault();
                if (formula == null) return;
                ScaleProperty.MaterialNo = formula.MaterialNo;
                ScaleProperty.TankNo = formula.TankNo;
                ScaleProperty.SetValue = formula.SetValue;
                // Items are matched by name. Items with other names are still written below,
                // carrying whatever value they already hold.
                foreach (Item item in OpcGroupFormula.Items)
                {
                    switch (item.Name)
                    {
                        case "MaterialNo": item.Value = formula.MaterialNo; break;
                        case "TankNo": item.Value = formula.TankNo; break;
                        case "SetValue": item.Value = formula.SetValue; break;
                        case "Start": item.Value = true; break;
                    }
                }
                // The whole Formula group is written in one call, with Section as the second
                // argument. OnSendFormula fires as soon as that call returns.
                OpcGroupFormula.AsyncWrite(OpcGroupFormula.Items.ToArray(), Section);
                OnSendFormula?.Invoke(ScaleProperty);
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Error);
            }
        }

        /// <summary>
        /// 排料
        /// </summary>
        public void Discharge()
        {
            try
            {
                // Every item in the Discharge group is set true, whatever its name, and the group
                // is written with 0 as the second argument.
                OpcGroupDischarge.Items.ForEach(v => v.Value = true);
                OpcGroupDischarge.AsyncWrite(OpcGroupDischarge.Items.ToArray(), 0);
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Error);
            }
        }
    }
}
