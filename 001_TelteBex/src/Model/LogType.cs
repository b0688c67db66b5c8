namespace TelteBex.Model
{
    /// <summary>
    /// 日志类型，LogHelp.WriteLog 的 logtype：0 信息，1 错误
    /// </summary>
    public static class LogType
    {
        public const int Info = 0;
        public const int Error = 1;
    }
}
