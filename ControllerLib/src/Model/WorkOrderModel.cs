/*
 * Work order data tree. A WorkOrderModel carries batch counters, formula detail rows, per-scale
 * formulas with per-section batch state, and per-section discharge records that track each scale's
 * ready and discharged flags. ScaleEx reads FormulaDetailModels to send a scale its recipe for one
 * section. The console prints the section discharges together with their scale flags.
 */
using Common;
using ControllerLib.Business.Enum;
using System.Collections.Generic;

namespace ControllerLib.Business.Model
{
    /// <summary>
    /// 工单
    /// </summary>
    public class WorkOrderModel
    {
        public string WorkOrderNo { get; set; }                 //工单号
        public string LineNo { get; set; }                      //线号
        public int Batch { get; set; }                          //工单批次
        public int TargetBatch { get; set; }                    //目标批次
        public int CurrentBatch { get; set; }                   //当前批次
        public bool Call { get; set; }                          //叫料
        public WorkOrderProductionEnum WorkOrderProductionEnum { get; set; }    //生产状态
        /// <summary>
        /// ScaleEx.MeasurementStart takes the first row that matches its scale type and section, so
        /// a later duplicate row for the same pair is never sent.
        /// </summary>
        public AsyncObservableCollection<FormulaDetailModel> FormulaDetailModels { get; set; }   //配方明细
        public List<ScaleFormulaModel> ScaleFormulaModels { get; set; }         //秤配方
        public List<SectionDischargeModel> SectionDischarges { get; set; }      //料段排料

        /// <summary>
        /// 清除工单信息
        /// </summary>
        public void Dispose()
        {
            // Only the identity and counter fields are reset; the production status and the three
            // lists keep their contents. This is a plain method, and the class does not implement
            // IDisposable.
            WorkOrderNo = "";
            LineNo = "";
            Batch = 0;
            TargetBatch = 0;
            CurrentBatch = 0;
            Call = false;
        }
    }

    /// <summary>
    /// 配方明细
    /// </summary>
    public class FormulaDetailModel
    {
        public string WorkOrderNo { get; set; }
        public ScaleTypeEnum ScaleType { get; set; }
        public int Section { get; set; }                        //料段
        public string MaterialNo { get; set; }
        public string TankNo { get; set; }
        public double SetValue { get; set; }
    }

    /// <summary>
    /// 秤配方
    /// </summary>
    public class ScaleFormulaModel
    {
        public ScaleTypeEnum ScaleType { get; set; }
        public int Batch { get; set; }                          //目标批次
        public int CurrentBatch { get; set; }
        public List<SectionFormulaModel> SectionFormulaModels { get; set; }
    }

    /// <summary>
    /// 秤的料段配方
    /// </summary>
    public class SectionFormulaModel
    {
        public int Batch { get; set; }
        public int CurrentBatch { get; set; }
        public SectionProductionEnum SectionProductionEnum { get; set; }
    }

    /// <summary>
    /// 料段排料
    /// </summary>
    public class SectionDischargeModel
    {
        public string WorkOrderNo { get; set; }
        public int CurrentBatch { get; set; }
        public int Section { get; set; }
        public SectionDischargeEnum SectionDischargeStatus { get; set; }
        public bool RemoteCall { get; set; }                    //远程叫料
        /// <summary>
        /// Holds one entry per scale in this section. Program.Show prints each entry's KeepReady
        /// and DischargeComplete flags.
        /// </summary>
        public List<ScaleDischargeModel> ScaleDischarges { get; set; }
    }

    /// <summary>
    /// 秤排料
    /// </summary>
    public class ScaleDischargeModel
    {
        public ScaleTypeEnum ScaleType { get; set; }
        public bool KeepReady { get; set; }                     //备妥
        public bool DischargeComplete { get; set; }             //排料完成

        public void Dispose()
        {
            // Clears both flags, putting the entry back into its not-ready, not-discharged state.
            KeepReady = false;
            DischargeComplete = false;
        }
    }
}
