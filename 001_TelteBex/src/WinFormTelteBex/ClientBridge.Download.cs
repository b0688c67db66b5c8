/*
 * Download entry points for the page. Each chunked download registers its helper's CancelTask
 * under TaskId before starting and removes it in finally, so CancelDownload reaches only downloads
 * that are still running. A second download with the same TaskId overwrites the entry, and
 * whichever finishes first removes it. Progress events go to the page and are also turned into a
 * stored percentage by ChunkPercent under a per-call lock. Every result passes through
 * DownloadAnswer, so a null helper result still reaches the page as -1.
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
    /// <summary>
    /// 下载：渲染结果、文件管理的文件、边渲边下载的帧，以及取消正在进行的下载
    /// </summary>
    public partial class ClientBridge
    {
        /// <summary>
        /// 正在进行的下载的取消方法，按 TaskId
        /// </summary>
        private static readonly ConcurrentDictionary<string, Action> runningDownloads = new ConcurrentDictionary<string, Action>();

        /// <summary>
        /// 下载任务的渲染结果：通知服务器切分，按块数得到块地址，下载、合并，移到下载目录的 &lt;name&gt;_&lt;TaskId&gt;.zip。
        /// 入参为任务 JSON（TaskId、TaskFileName、TaskUser、TaskDownloadUrl、TaskServerSavePath、TaskDownloadFileSize），返回 ResultModel JSON
        /// </summary>
        public string DownloadRenderResult(string taskJson)
        {
            TaskInfo taskInfo = JsonConvert.DeserializeObject<TaskInfo>(taskJson);
            var download = new RenderResultDownload();
            // Per-download tally handed to ChunkPercent. The lock stops progress events from
            // updating it and the database row at the same time.
            var chunkBytes = new Dictionary<string, long>();
            download.DownloadProgressEvent += (obj, task) =>
            {
                SendToPage("renderResultDownloadProgress", obj);
                lock (chunkBytes)
                {
                    TaskDAL.UpdateTask(new TaskInfo { TaskId = task.TaskId, TaskDownloadProgress = ChunkPercent(chunkBytes, obj) });
                }
            };
            // Registered before any network work, so a cancel can arrive while the split request
            // is still pending.
            runningDownloads[taskInfo.TaskId] = download.CancelTask;
            try
            {
                // Segment size in bytes is the chunk size in MB times 1,048,576. A 3,000 MB result
                // (at least 2048 MB, under 10240 MB) gives 10 MB, which is 10,485,760 bytes.
                // GetAwaiter().GetResult() blocks and rethrows the original exception rather than
                // an AggregateException.
                int count = download.DownloadSplitFile(taskInfo, download.GetBufferChunkSize(taskInfo.TaskDownloadFileSize) * 1048576).GetAwaiter().GetResult();
                // 服务器把块 1.gz…n.gz 切在任务输出目录（TaskServerSavePath 的第二部分）的 downSplit 下
                string chunkFolderUrl = string.Format("{0}/{1}/downSplit/", taskInfo.TaskDownloadUrl.TrimEnd('/'), download.AnalyticParameter(taskInfo.TaskServerSavePath)[1].Trim('/'));
                // For TaskServerSavePath 'a|/out/', part [1] trims to 'out'. With TaskDownloadUrl
                // 'base/', the prefix is 'base/out/downSplit/', and a count of 3 gives 1.gz, 2.gz
                // and 3.gz under it; a count of 0 gives an empty list. A path without '|' makes
                // [1] throw, and the catch reports -1.
                List<string> fileList = Enumerable.Range(1, count).Select(i => chunkFolderUrl + i + ".gz").ToList();
                return DownloadAnswer(download.ExecuteDownloadTask(fileList, taskInfo));
            }
            catch (Exception ex)
            {
                // Any exception from splitting, building URLs or downloading becomes a -1 answer
                // carrying its message.
                return DownloadAnswer(new ResultModel { ExecutingState = -1, ResultInfo = ex.Message });
            }
            finally
            {
                // Removes by key, even if another download with the same TaskId has replaced the
                // entry.
                runningDownloads.TryRemove(taskInfo.TaskId, out _);
            }
        }

        /// <summary>
        /// 下载文件管理的文件：按块地址下载，再合并为下载目录下的 TaskFileName。
        /// 入参为任务 JSON（TaskId、TaskFileName、TaskDownloadFileSize）加块地址 FileList，返回 ResultModel JSON，ResultContext 为保存路径
        /// </summary>
        public string DownloadFileManageFile(string taskJson)
        {
            // Parsed once, so the TaskInfo fields and the extra FileList array come from the same
            // JSON.
            JObject job = JObject.Parse(taskJson);
            TaskInfo taskInfo = job.ToObject<TaskInfo>();
            var download = new FileManageDownloadHelp();
            var chunkBytes = new Dictionary<string, long>();
            download.DownloadProgressEvent += (obj, task) =>
            {
                SendToPage("fileManageDownloadProgress", obj);
                lock (chunkBytes)
                {
                    // File-management progress is stored in TaskUploadProgress.
                    FileManagementDAL.UpdateFileManagement(new TaskInfo { TaskId = task.TaskId, TaskUploadProgress = ChunkPercent(chunkBytes, obj) });
                }
            };
            runningDownloads[taskInfo.TaskId] = download.CancelTask;
            try
            {
                // Unlike DownloadRenderResult, this method has no catch: exceptions reach the
                // caller after finally unregisters the cancel action.
                ResultModel result = download.ExecuteDownloadTask(job["FileList"].ToObject<List<string>>(), taskInfo);
                if (result != null && result.ExecutingState == 1)
                {
                    string downloadDirectory = GlobalProperty.GlobalSettings.DownloadDirectory;
                    // The merged file goes to DownloadDirectory\TaskFileName. MergeFiles reads
                    // chunks from DownloadTemp\TaskId under the same directory and deletes that
                    // folder on success.
                    result.ResultContext = Path.Combine(downloadDirectory, taskInfo.TaskFileName);
                    if (!download.MergeFiles(result.ResultContext, Path.Combine(downloadDirectory, "DownloadTemp", taskInfo.TaskId)))
                    {
                        // A merge failure replaces the whole result, so the saved path in
                        // ResultContext is dropped.
                        result = new ResultModel { ExecutingState = -1, ResultInfo = "合并文件失败" };
                    }
                }
                return DownloadAnswer(result);
            }
            finally
            {
                runningDownloads.TryRemove(taskInfo.TaskId, out _);
            }
        }

        /// <summary>
        /// 边渲边下载：把一帧整个取到网页给的路径（目录不存在时先建），替换本地的旧文件。
        /// 入参 {"DownloadUrl": 帧的地址, "SavePath": 本地保存路径}，返回 ResultModel JSON
        /// </summary>
        public string DownloadFrame(string frameJson)
        {
            JObject job = JObject.Parse(frameJson);
            string savePath = (string)job["SavePath"];
            // This method has no catch, so a missing SavePath, or one that is only a file name,
            // makes CreateDirectory throw to the caller.
            Directory.CreateDirectory(Path.GetDirectoryName(savePath));
            // Blocks until the single transfer ends. It is not registered in runningDownloads, so
            // CancelDownload cannot stop it.
            bool done = new RealtimeDownload().HttpDownload((string)job["DownloadUrl"], savePath).GetAwaiter().GetResult();
            return DownloadAnswer(new ResultModel { ExecutingState = done ? 1 : -1, ResultInfo = done ? "下载成功" : "边渲边下载失败", ResultContext = savePath });
        }

        /// <summary>
        /// 取消正在进行的下载。入参 {"TaskId": …}，返回 ResultModel JSON；下载本身随后以 -1 结束
        /// </summary>
        public string CancelDownload(string taskJson)
        {
            string taskId = (string)JObject.Parse(taskJson)["TaskId"];
            Action cancel;
            // A missing TaskId, or no running download under it, gives -1.
            if (taskId == null || !runningDownloads.TryGetValue(taskId, out cancel))
            {
                return DownloadAnswer(new ResultModel { ExecutingState = -1, ResultInfo = "没有正在进行的下载" });
            }
            // Only signals the helper; the download's own finally removes the entry.
            cancel();
            return DownloadAnswer(new ResultModel { ExecutingState = 1, ResultInfo = "已取消下载" });
        }

        /// <summary>
        /// 下载助手在块失败或取消时返回 null，网页仍得到 -1 的结果
        /// </summary>
        private static string DownloadAnswer(ResultModel result)
        {
            return JsonConvert.SerializeObject(result ?? new ResultModel { ExecutingState = -1, ResultInfo = "下载失败或已取消" });
        }
    }
}
