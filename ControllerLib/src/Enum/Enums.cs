namespace ControllerLib.Business.Enum
{
    /// <summary>
    /// 工单生产状态
    /// </summary>
    public enum WorkOrderProductionEnum
    {
        WaitProduction = 0,     //等待生产
        InProduction = 1        //正在生产
    }

    /// <summary>
    /// 料段排料状态
    /// </summary>
    public enum SectionDischargeEnum
    {
        WaitingDischarge = 0,   //等待排料
        Discharging = 1,        //正在排料
        Complete = 2            //排料完成
    }

    /// <summary>
    /// 料段计量状态
    /// </summary>
    public enum SectionProductionEnum
    {
        WaitingMeasuring = 0    //等待计量
    }

    /// <summary>
    /// 秤类型，主机秤 i 为 (ScaleTypeEnum)(i + 1)
    /// </summary>
    public enum ScaleTypeEnum
    {
        None = 0,
        HostScale1 = 1,
        HostScale2 = 2,
        HostScale3 = 3,
        HostScale4 = 4
    }
}
