using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.IO;
using System.Linq;
using TelteBex.Base;
using TelteBex.DAL;
using TelteBex.Model;
using TelteBex.Util;

namespace WinFormTelteBex
{
    public partial class ClientBridge
    {
        /// <summary>
        /// 打包分析过的任务：场景及分析中找到的文件压缩成 7z 包，放在分析保存目录旁边（&lt;TaskId&gt;.7z）。
        /// 参数：TaskInfo 的 JSON（TaskId；TaskConfig，网页按分析结果生成、用户确认过的任务配置，随任务入库；
        /// Maya 另需 ProjectPath）；返回 ResultModel 的 JSON，
        /// 其 TaskInfo.TaskClientSavePath 为压缩包路径。
        /// </summary>
        public string CompressTask(string taskJson)
        {
            TaskInfo page = JsonConvert.DeserializeObject<TaskInfo>(taskJson);
            // The stored task supplies the file type and paths. Only ProjectPath and TaskConfig
            // come from the page.
            TaskInfo task = TaskDAL.RetrieveTaskList(new TaskInfo { TaskId = page.TaskId }).FirstOrDefault();
            SoftWareBase softWare = task == null ? null : CreateSoftWare(task.TaskFileType);
            if (softWare == null)
            {
                return JsonConvert.SerializeObject(new ResultModel { ExecutingState = -1, ResultInfo = "没有可打包的任务" });
            }
            // 压缩时 TaskFilePath 是放 TaskFileName 的目录（分析已把场景复制到其保存目录），
            // TaskClientSavePath 是要写的压缩包，Temp 目录建在压缩包旁边
            string saveFolder = task.TaskClientSavePath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            task.TaskFilePath = saveFolder;
            // The trim makes GetDirectoryName return the parent. D:\Tasks\7\ becomes TaskFilePath
            // D:\Tasks\7 and package D:\Tasks\7.7z.
            task.TaskClientSavePath = Path.Combine(Path.GetDirectoryName(saveFolder), task.TaskId + ".7z");
            task.ProjectPath = page.ProjectPath;
            task.TaskConfig = page.TaskConfig;
            ResultModel rm = softWare.ExecuteCompress(task);
            rm.TaskInfo = task;
            // The confirmed TaskConfig is saved with the task whatever the compression outcome.
            TaskDAL.UpdateTask(new TaskInfo { TaskId = task.TaskId, TaskMsgInfo = rm.ResultInfo, TaskConfig = page.TaskConfig });
            return JsonConvert.SerializeObject(rm);
        }

        /// <summary>
        /// 下载软解析脚本包并解压到 GlobalProperty.ScriptPath。
        /// 参数：{"url":"Script.zip 的地址"}；返回 {"result":true/false}
        /// </summary>
        public string DownloadScript(string json)
        {
            string url = (string)JObject.Parse(json)["url"];
            // The script folder must exist before CallFileDownload, whose bool is returned as is.
            Directory.CreateDirectory(GlobalProperty.ScriptPath);
            return JsonConvert.SerializeObject(new { result = HttpHelper.CallFileDownload(url, GlobalProperty.ScriptPath) });
        }
    }
}
