/*
 * Uploads a packed scene or a file-management file as a task keyed by TaskId, for the page.
 * UploadScene and UploadFile fill in missing folder and size values, route the helper's progress
 * event through UploadProgress, and run the helper's upload through RunUpload. UploadProgress
 * folds per-chunk byte counts into a percentage, saves it to the task or file record and sends it
 * to the page. RunUpload keeps the helper's cancel action in runningUploads while the upload runs,
 * which is how CancelUpload, called separately, reaches it. UploadFile also writes the record's
 * status before the upload and again after it.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TelteBex.DAL;
using TelteBex.Model;
using TelteBex.Util;

namespace WinFormTelteBex
{
    public partial class ClientBridge
    {
        /// <summary>
        /// 文件管理记录的状态：上传中（重启时变为 6）
        /// </summary>
        private const string FileUploading = "4";

        /// <summary>
        /// 文件管理记录的状态：上传完成
        /// </summary>
        private const string FileUploaded = "5";

        /// <summary>
        /// 文件管理记录的状态：未完成（取消或失败，未发送的切片留在原处，可再次上传）
        /// </summary>
        private const string FileStopped = "6";

        /// <summary>
        /// 正在上传的任务的取消方法，按 TaskId
        /// </summary>
        private readonly ConcurrentDictionary<string, Action> runningUploads = new ConcurrentDictionary<string, Action>();

        /// <summary>
        /// 上传打包好的场景：TaskInfo 的 JSON（TaskId、TaskUser、TaskFilePath、TaskUploadUrl，
        /// TaskUploadFolderPath 不给时为场景所在文件夹下的 Upload）。切片、上传、合包，
        /// 进度交给网页的 uploadProgress 并写入任务记录，返回 ResultModel 的 JSON。
        /// </summary>
        public string UploadScene(string taskJson)
        {
            TaskInfo taskInfo = JsonConvert.DeserializeObject<TaskInfo>(taskJson);
            if (string.IsNullOrEmpty(taskInfo.TaskUploadFolderPath))
            {
                // The default chunk folder sits beside the scene, so a scene at D:\scenes\a.mb
                // chunks into D:\scenes\Upload.
                taskInfo.TaskUploadFolderPath = Path.Combine(Path.GetDirectoryName(taskInfo.TaskFilePath), "Upload");
            }
            // CreateDirectory does nothing when the folder exists, so repeated uploads of the same
            // scene reuse it.
            Directory.CreateDirectory(taskInfo.TaskUploadFolderPath);

            var helper = new AnalysisUploadHelp();
            // Each call builds its own progress closure with a fresh chunk map, so counting
            // restarts at zero. The save writes only TaskId and the percentage into the task
            // record.
            Action<object> progress = UploadProgress(taskInfo.TaskId, p => TaskDAL.UpdateTask(new TaskInfo { TaskId = taskInfo.TaskId, TaskUploadProgress = p }));
            // The event's task argument is ignored; only the message string reaches ChunkPercent.
            helper.UploadProgressEvent += (message, task) => progress(message);
            return JsonConvert.SerializeObject(RunUpload(taskInfo.TaskId, helper.CancelTask, () => helper.ExecuteUploadTask(taskInfo)));
        }

        /// <summary>
        /// 文件管理上传：TaskInfo 的 JSON 加 IsSingleUpload（true 整个文件发到
        /// TaskServerSavePath/TaskFileName，否则切片后合包；切片文件夹不给时为
        /// UploadTemp/&lt;TaskId&gt;）。记入 FileManagement（TaskFileSize 不给时取文件大小），
        /// 状态与进度随上传更新，返回 ResultModel 的 JSON。
        /// </summary>
        public string UploadFile(string fileJson)
        {
            JObject argument = JObject.Parse(fileJson);
            TaskInfo taskInfo = argument.ToObject<TaskInfo>();
            // A missing or null IsSingleUpload counts as false, which means chunked upload.
            var helper = new FileManageUploadHelp { IsSingleUpload = (bool?)argument["IsSingleUpload"] ?? false };
            if (!helper.IsSingleUpload)
            {
                if (string.IsNullOrEmpty(taskInfo.TaskUploadFolderPath))
                {
                    // The folder is per task under the program folder, so uploading the same
                    // TaskId again finds the chunks left there.
                    taskInfo.TaskUploadFolderPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UploadTemp", taskInfo.TaskId);
                }
                Directory.CreateDirectory(taskInfo.TaskUploadFolderPath);
            }
            // The size is filled only when none was given and the file exists; otherwise it stays
            // empty.
            if (string.IsNullOrEmpty(taskInfo.TaskFileSize) && File.Exists(taskInfo.TaskFilePath))
            {
                taskInfo.TaskFileSize = new FileInfo(taskInfo.TaskFilePath).Length.ToString();
            }
            taskInfo.TaskStatus = FileUploading;
            taskInfo.TaskUploadProgress = "0";
            // 已有记录（再次上传未完成的文件）时改为更新
            if (!FileManagementDAL.CreateFileManagement(taskInfo))
            {
                // CreateFileManagement returning false is taken to mean the record exists, so the
                // same fields overwrite it.
                FileManagementDAL.UpdateFileManagement(taskInfo);
            }

            Action<object> progress = UploadProgress(taskInfo.TaskId, p => FileManagementDAL.UpdateFileManagement(new TaskInfo { TaskId = taskInfo.TaskId, TaskUploadProgress = p }));
            helper.UploadProgressEvent += (message, task) => progress(message);
            ResultModel result = RunUpload(taskInfo.TaskId, helper.CancelTask, () => helper.ExecuteUploadTask(taskInfo));
            // Only ExecutingState 1 gives status 5. A cancelled upload (null turned into -1 by
            // RunUpload) or a failed one gives 6. This runs after RunUpload has removed the cancel
            // entry.
            FileManagementDAL.UpdateFileManagement(new TaskInfo { TaskId = taskInfo.TaskId, TaskStatus = result.ExecutingState == 1 ? FileUploaded : FileStopped });
            return JsonConvert.SerializeObject(result);
        }

        /// <summary>
        /// 取消正在上传的任务：{"TaskId":…}。找到时 1，否则 -1；被取消的上传自行返回其结果。
        /// </summary>
        public string CancelUpload(string taskJson)
        {
            TaskInfo taskInfo = JsonConvert.DeserializeObject<TaskInfo>(taskJson);
            Action cancel;
            // A null TaskId is looked up as an empty string because ConcurrentDictionary rejects
            // null keys.
            if (!runningUploads.TryGetValue(taskInfo.TaskId ?? string.Empty, out cancel))
            {
                return JsonConvert.SerializeObject(new ResultModel { ExecutingState = -1, ResultInfo = "没有正在上传的任务" });
            }
            // This answers 1 as soon as the cancel action returns; the upload's own call still
            // returns its result separately.
            cancel();
            return JsonConvert.SerializeObject(new ResultModel { ExecutingState = 1, ResultInfo = "已取消" });
        }

        /// <summary>
        /// 登记取消方法后执行上传，结束时注销。助手在取消时返回 null，答“上传未完成”。
        /// </summary>
        private ResultModel RunUpload(string taskId, Action cancel, Func<ResultModel> upload)
        {
            // The entry is set before upload() starts, so a cancel arriving at any point during
            // the upload can find it.
            runningUploads[taskId] = cancel;
            try
            {
                return upload() ?? new ResultModel { ExecutingState = -1, ResultInfo = "上传未完成" };
            }
            finally
            {
                // The finally block removes the entry even when upload() throws; the exception
                // still reaches the caller.
                runningUploads.TryRemove(taskId, out _);
            }
        }

        /// <summary>
        /// 助手的进度按片累计成整个文件的百分比，交给 save 写入记录，
        /// 并发给网页 uploadProgress({TaskId, TaskUploadProgress})。
        /// </summary>
        private Action<object> UploadProgress(string taskId, Func<string, bool> save)
        {
            // There is one chunk map per upload. The lock makes the map update, the save and the
            // page message happen one message at a time, so percentages are sent in the order they
            // are computed.
            var sent = new Dictionary<string, long>();
            return message =>
            {
                lock (sent)
                {
                    string percent = ChunkPercent(sent, message);
                    save(percent);
                    SendToPage("uploadProgress", new { TaskId = taskId, TaskUploadProgress = percent });
                }
            };
        }
    }
}
