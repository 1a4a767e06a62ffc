namespace CommonControl
{
    /// <summary>
    /// 系统运行按钮状态
    /// </summary>
    public enum SRunEnum
    {
        /// <summary>
        /// Values are explicit, so reordering the members does not change their numbers.
        /// </summary>
        Reset = 0,   //复位
        Run = 1,     //运行
        Pause = 2    //暂停
    }
}
