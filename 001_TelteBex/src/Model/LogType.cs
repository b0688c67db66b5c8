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

    public static class WriteLogType
    {
        public const int Info = 0;
        public const int Error = 1;
    }
}

namespace TelteBex.Model.Enum
{
    public enum LogType
    {
        Info = 0,
        Error = 1
    }
}

namespace TelteBex.Enums
{
    public static class LogLevel
    {
        public const int ERROR = 1;
    }
}

namespace TelteBex
{
    public static class LogLevel
    {
        public const int Normal = 0;
        public const int Error = 1;
    }
}
