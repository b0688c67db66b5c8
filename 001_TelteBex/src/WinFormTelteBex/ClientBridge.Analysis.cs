/*
 * Part of ClientBridge that runs scene analysis. Folders are prepared and the row is inserted
 * before the handler runs. Once the insert has happened, a handler that throws still leaves the
 * row marked -1.
 */
using Newtonsoft.Json;
using System;
using System.IO;
using TelteBex.Base;
using TelteBex.DAL;
using TelteBex.Model;

namespace WinFormTelteBex
{
    public partial class ClientBridge
    {
        /// <summary>
        /// 场景分析：按 TaskFileType 取软件类执行 ExecuteScenarioAnalysis，任务入库并记录结果。
        /// 入库时状态为 1（分析中），结束后成功为 2，否则为 -1，分析结果 JSON 存于 TaskSpareJson。
        /// </summary>
        /// <param name="taskJson">TaskInfo 的 JSON</param>
        /// <returns>ResultModel 的 JSON</returns>
        public string AnalyseScene(string taskJson)
        {
            TaskInfo taskInfo = JsonConvert.DeserializeObject<TaskInfo>(taskJson);
            SoftWareBase softWare = CreateSoftWare(taskInfo.TaskFileType);
            // An unknown type returns before any folder or database row is created.
            if (softWare == null)
            {
                return JsonConvert.SerializeObject(new ResultModel { ExecutingState = -1, ResultInfo = string.Format("未知的文件类型：{0}", taskInfo.TaskFileType), TaskInfo = taskInfo });
            }

            ResultModel result;
            try
            {
                // Creates a per-user, per-task SourceData folder under the program directory. A
                // null TaskUser or TaskId makes Path.Combine throw, and the catch reports that as
                // -1.
                Directory.CreateDirectory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SourceData", taskInfo.TaskUser, taskInfo.TaskId));
                Directory.CreateDirectory(taskInfo.TaskClientSavePath);
                // Status is set before the insert, so the row reads as analysing while the handler
                // runs.
                taskInfo.TaskStatus = "1";
                TaskDAL.CreateTask(taskInfo);
                result = softWare.ExecuteScenarioAnalysis(taskInfo);
            }
            catch (Exception ex)
            {
                // 部分软件类的分析没有 try/catch，异常在这里记为失败
                result = new ResultModel { ExecutingState = -1, ResultInfo = ex.Message, TaskInfo = taskInfo };
            }

            // Only state 1 counts as success; 2 (unsupported) is recorded as -1 like any other
            // failure.
            bool success = result.ExecutingState == (int)ExecutingState.Success;
            // A sparse update keyed by TaskId. TaskErrInfo stays null on success, and the message
            // is stored in both cases.
            TaskDAL.UpdateTask(new TaskInfo
            {
                TaskId = taskInfo.TaskId,
                TaskStatus = success ? "2" : "-1",
                TaskMsgInfo = result.ResultInfo,
                TaskErrInfo = success ? null : result.ResultInfo,
                TaskSpareJson = result.ResultContext
            });
            return JsonConvert.SerializeObject(result);
        }
    }
}
