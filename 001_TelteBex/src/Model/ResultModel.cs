/*
 * Data shapes exchanged with the web page as JSON. ResultModel carries a state code, a message, a
 * payload string and a task. ResultApiInfo holds an API response, AnalysisJsonObj mirrors
 * snake_case analysis fields, and the enums name the state and software codes.
 */
namespace TelteBex.Model
{
    /// <summary>
    /// 执行结果：1 成功，2 不支持的版本，-1 失败
    /// </summary>
    public class ResultModel
    {
        /// <summary>
        /// An int rather than the enum, so -1 for failure, which the enum lacks, can be stored.
        /// Callers compare it with (int)ExecutingState.Success.
        /// </summary>
        public int ExecutingState { get; set; }
        public string ResultInfo { get; set; }
        /// <summary>
        /// Payload text, often JSON itself: record arrays, analysis output or a saved path.
        /// </summary>
        public string ResultContext { get; set; }
        public TaskInfo TaskInfo { get; set; }
    }

    /// <summary>
    /// 接口调用结果
    /// </summary>
    public class ResultApiInfo
    {
        public string ResponseStatus { get; set; }
        public string ResponseContent { get; set; }
        public string ResponseMessage { get; set; }
    }

    /// <summary>
    /// 场景分析结果
    /// </summary>
    public class AnalysisJsonObj
    {
        public string analysis_log { get; set; }
        public string applications { get; set; }
        public string analysis_file { get; set; }
        /// <summary>
        /// Typed as object, so Json.NET keeps arbitrary JSON here as a JToken.
        /// </summary>
        public object applications_uc { get; set; }
        public string settings { get; set; }
        public object settings_uc { get; set; }
        public int slaves_uc { get; set; }
    }

    /// <summary>
    /// Has no member for -1; failures use the raw number.
    /// </summary>
    public enum ExecutingState
    {
        Success = 1,
        UnSupport = 2
    }

    /// <summary>
    /// 软件类型，与 SoftWareModel.SoftWareType 及 TaskFileType 对应
    /// </summary>
    public enum SoftWareType
    {
        Maya = 0,
        Max = 1,
        Blend = 2,
        C4d = 3,
        Nuke = 4,
        Houdini = 5,
        AfterEffects = 6,
        Premiere = 7
    }
}
