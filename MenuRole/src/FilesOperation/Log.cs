namespace FilesOperation
{
    /// <summary>
    /// 日志，与 Common.Log 为同一个日志
    /// </summary>
    public class Log : Common.Log { }
}
