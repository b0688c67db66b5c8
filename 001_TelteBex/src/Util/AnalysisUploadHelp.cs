/*
 * Uploads one large file in chunks over HTTP, then asks the server to merge them.
 * ExecuteUploadTask splits the source file into the task's upload folder only when that folder is
 * empty. It then uploads every chunk in parallel through HttpUploadAsync and deletes each chunk
 * once it has gone up, so a rerun after a partial failure sends only the chunks still on disk.
 * When all chunks are up, MergeZip posts the merge request and the folder is removed. One
 * CancellationTokenSource links CancelTask, the parallel loop and every HTTP send, and
 * UploadProgressEvent reports send progress for each chunk.
 */
using Newtonsoft.Json;
using NLog;
using TelteBex.Base;
using TelteBex.Model;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Handlers;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace TelteBex.Util
{
    public class AnalysisUploadHelp : UploadBase
    {
        private static Logger log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// 上传任务取消令牌
        /// </summary>
        public CancellationTokenSource CancellationTokenSource;

        /// <summary>
        /// Handlers receive obj as a pipe-separated string of the bytes sent for the current chunk,
        /// the whole file's size, the chunk file name up to its first '~', and the task id, along
        /// with the TaskInfo; it is raised from the HTTP send-progress callback, so it runs on
        /// whatever thread reports progress, not necessarily the caller's.
        /// </summary>
        public delegate void UploadProgressEventHandler(object obj, TaskInfo taskInfo);

        //定义一个事件,触发器
        public event UploadProgressEventHandler UploadProgressEvent;

        /// <summary>
        /// One token source per instance; once cancelled it stays cancelled, so after CancelTask or
        /// a failed chunk delete any later Parallel.For on this instance throws at once and a new
        /// instance is needed for the next upload.
        /// </summary>
        public AnalysisUploadHelp()
        {
            CancellationTokenSource = new CancellationTokenSource();
        }
        /// <summary>
        /// 取消任务
        /// </summary>
        public void CancelTask()
        {
            // Cancel(true) rethrows the first exception from a registered callback straight away;
            // only OperationCanceledException is swallowed here, anything else reaches the caller.
            // Cancelling stops Parallel.For from starting further chunks and aborts in-flight
            // SendAsync calls.
            try
            {
                CancellationTokenSource.Cancel(true);
                Trace.WriteLine("触发取消");
            }
            catch (OperationCanceledException ex)
            {
                Trace.WriteLine(ex.Message);
                //取消任务会引发操作异常，故与直接捕获他
            }
        }


        /// <summary>
        /// 执行上传任务
        /// </summary>
        /// <param name="taskInfo"></param>
        public ResultModel ExecuteUploadTask(TaskInfo taskInfo)
        {
            // Result codes used throughout: ExecutingState 1 is success, -1 failure, and a null
            // return from the cancellation catch means the user cancelled.
            ResultModel resultModel = new ResultModel();
            //1、判断源目录是否有文件  
            if (GetFolderSize(taskInfo.TaskUploadFolderPath) == 0)
            {
                // Splitting runs only when the folder holds nothing; a non-empty folder is taken
                // as chunks left from an earlier attempt and uploaded as they are.
                LogHelp.WriteLog("文件切分开始");
                var isok = SplitFile(taskInfo.TaskFilePath, taskInfo.TaskUploadFolderPath);
                if (!isok)
                {
                    //切割出错
                    LogHelp.WriteLog("文件切分失败");
                    resultModel.ExecutingState = -1;
                    resultModel.ResultInfo = "任务切分失败";
                    return resultModel;
                }

                LogHelp.WriteLog("文件切分成功");
            }


            // An OperationCanceledException from Parallel.For, raised after CancelTask or a failed
            // chunk delete, goes to the first catch; any other exception becomes a -1 result
            // carrying its message.
            try
            {
                // 2、循环文件开始上传切片文件
                long fileSize = new FileInfo(taskInfo.TaskFilePath).Length;
                //切割后要上传的文件路径列表
                var filePathArr = Directory.GetFiles(taskInfo.TaskUploadFolderPath).ToList();
                #region 并行上传切片文件，控制并行数量
                // fileSize is the original file's length, not a chunk's, and is passed to each
                // chunk upload only to be echoed in progress reports. Chunks are taken in
                // Directory.GetFiles order but run concurrently, so the server receives them in no
                // fixed order.
                ParallelOptions parallelOptions = new ParallelOptions();
                parallelOptions.CancellationToken = CancellationTokenSource.Token;//设置终止操作的取消令牌
                // Up to ProcessorCount chunks are in flight at once, e.g. 8 on an eight-core
                // machine; each loop body blocks its worker on .Result until that chunk's attempts
                // finish.
                parallelOptions.MaxDegreeOfParallelism = Environment.ProcessorCount;//设置执行时的最大并行数为当前系统的内核数,获取或设置可用来并行处理循环的处理器数。

                LogHelp.WriteLog(string.Format("开始执行分片上传共{0}片", filePathArr.Count));
                log.Info(string.Format("开始执行分片上传共{0}片", filePathArr.Count));
                // IsCompleted is true only if no body called Stop; if the token is cancelled the
                // loop throws OperationCanceledException instead of returning.
                if (Parallel.For(0, filePathArr.Count, parallelOptions, (m, loopState) =>
                {
                    LogHelp.WriteLog(string.Format("开始上传第{0}片", filePathArr[m]));
                    log.Info(string.Format("开始上传第{0}片", filePathArr[m]));
                    // HttpUploadAsync gives null when its send was cancelled, ExecutingState -1
                    // after all retries fail, and 1 on a 2xx reply.
                    ResultModel resultModelTemp = HttpUploadAsync(fileSize, filePathArr[m], CancellationTokenSource.Token, taskInfo).Result;
                    //处理每个执行的结果
                    if (resultModelTemp != null)
                    {
                        if (resultModelTemp.ExecutingState == 1)
                        {
                            LogHelp.WriteLog(string.Format("第{0}片上传成功", filePathArr[m]));
                            log.Info(string.Format("第{0}片上传成功", filePathArr[m]));
                            // 单片文件上传成功，删除文件（关键）
                            //删除文件
                            try
                            {
                                if (File.Exists(filePathArr[m]))
                                {
                                    // Deleting the uploaded chunk marks it done, so a later run
                                    // that skips splitting won't send it again.
                                    File.Delete(filePathArr[m]);
                                }
                            }
                            catch (Exception ex)
                            {
                                // A chunk that uploaded but could not be deleted fails the whole
                                // task. resultModel is set to -1 before Cancel, so when
                                // Parallel.For then throws, the cancellation catch returns this
                                // failure instead of null.
                                loopState.Stop();
                                LogHelp.WriteLog(string.Format("分片上传完成，删除异常：{0}", ex.Message), LogType.Error);
                                log.Error(string.Format("分片上传完成，删除异常：{0}", ex.Message));
                                Trace.WriteLine(string.Format("分片上传完成，删除异常：{0}", ex.Message));
                                resultModel.ExecutingState = -1;
                                resultModel.ResultInfo = "上传失败";
                                CancellationTokenSource.Cancel();
                            }
                        }
                        else
                        {
                            LogHelp.WriteLog(string.Format("第{0}片上传失败", filePathArr[m]));
                            log.Info(string.Format("第{0}片上传失败", filePathArr[m]));
                            // Stop prevents new chunks from starting, while iterations already
                            // running finish; IsCompleted then turns false and the task returns
                            // the generic upload failure.
                            loopState.Stop();
                            log.Error("未能完成全部任务，上传失败");
                            return;
                        }
                    }
                    else
                    {
                        //意外情况
                        loopState.Stop();
                    }
                }).IsCompleted)
                {
                    LogHelp.WriteLog(string.Format("全部分片上传成功,执行合包开始"));
                    log.Info("全部分片上传成功");
                    //合并Zip包
                    log.Info("执行合包开始");
                    // The merge counts as done only for the exact string "ok"; an empty string
                    // from a non-2xx merge reply, or any other text, is a merge failure, and the
                    // upload folder is not removed.
                    if (MergeZip(taskInfo) == "ok")
                    {
                        //将上传完成的文件夹删除
                        if (!RemoveFolder(taskInfo))
                        {
                            // Failing to remove the folder is only logged; the task is still
                            // reported as a success.
                            log.Info("全部上传完成并合包完成，删除文件失败");
                            LogHelp.WriteLog(string.Format("全部上传完成并合包完成，删除文件失败"));
                            Trace.WriteLine("上传完成，删除文件失败");
                        }
                        LogHelp.WriteLog("合包成功");
                        log.Info("合包成功");
                        resultModel.ExecutingState = 1;
                        resultModel.ResultInfo = "上传成功";
                        return resultModel;
                    }
                    else
                    {
                        LogHelp.WriteLog("合包失败");
                        log.Info("合包失败");
                        resultModel.ExecutingState = -1;
                        resultModel.ResultInfo = "合包失败";
                        Trace.WriteLine("合包失败");
                        return resultModel;
                    }
                    #endregion
                }
                else
                {
                    LogHelp.WriteLog("出现意外未能全部上传成功，上传失败了");
                    log.Info("出现意外未能全部上传成功，上传失败了");
                    resultModel.ExecutingState = -1;
                    resultModel.ResultInfo = "上传失败";
                    return resultModel;
                }
            }
            catch (OperationCanceledException operationCanceledEx)
            {
                //取消任务会引发操作异常，故与直接捕获他
                Trace.WriteLine(string.Format("取消任务异常，但不处理此异常{0}", operationCanceledEx.Message));
                //删除分片失败时取消的是上传失败，不是用户取消
                return resultModel.ExecutingState == -1 ? resultModel : null;
            }
            catch (Exception ex)
            {
                Trace.WriteLine(string.Format("上传异常:{0}", ex.Message));
                resultModel.ExecutingState = -1;
                resultModel.ResultInfo = string.Format("上传异常:{0}", ex.Message);
                return resultModel;
            }
        }

        /// <summary>
        /// Posts one chunk as multipart form data and retries on any non-2xx status or exception;
        /// cancellation is the only case that ends it early, and it returns null.
        /// </summary>
        public async Task<ResultModel> HttpUploadAsync(long fileSize, string filePath, CancellationToken cancelToken, TaskInfo taskInfo)
        {
            //file 要使用当前切分子文件
            //需要带参数：userId，uuid，serverSavePath（服务器存储名，可以传空串，必传）
            //返回格式：
            //----分片上传结果成功------
            //{
            //  "file_name": "hello.txt",
            //  "is_chunked": true,
            //  "file_uid": "F3e3d29e6fa3e4d99ae417d093df99d63",
            //  "chunk_size": 1048576,
            //  "chunk_index": "0"
            //}
            ResultModel resultModel = new ResultModel();
            #region 重试机制
            // RetryNumbe starts at 1 and the loop runs while it is below 10, so there are at most
            // nine attempts. The wait after a failure is 3000 × RetryNumbe ms, i.e. 3 s, 6 s, … 27
            // s, about 135 s in total before the -1 result.
            int RetryNumbe = 1;
            while (RetryNumbe < 10)
            {
                // Placeholder so the finally block always has a response to dispose, even when
                // SendAsync throws before assigning one.
                HttpResponseMessage responseMegObj = new HttpResponseMessage();
                #region 执行上传，返回执行结果
                try
                {
                    LogHelp.WriteLog(string.Format("开始上传分块{0}文件", filePath));
                    log.Info(string.Format("开始上传分块{0}文件", filePath));

                    //设置上传进度显示主键
                    var progressMessageHandler =
                    new ProgressMessageHandler(new HttpClientHandler());

                    // A new handler and client are built for each attempt. The
                    // ProgressMessageHandler must wrap the client for HttpSendProgress to see the
                    // outgoing body bytes. With the infinite timeout set below, a stalled send
                    // ends only through cancelToken.
                    using (HttpClient client = new HttpClient(progressMessageHandler))
                    {
                        //不设置超时时间
                        client.Timeout = Timeout.InfiniteTimeSpan;
                        //设置缓存请求，更新返回请求
                        client.DefaultRequestHeaders.CacheControl = CacheControlHeaderValue.Parse("no-cache");
                        string serverSaveUrl = string.Empty;
                        // "/file" is appended unless already present, e.g. "…/api" becomes
                        // "…/api/file" while "…/api/file" is kept.
                        if (taskInfo.TaskUploadUrl.EndsWith("/file"))
                        {
                            serverSaveUrl = taskInfo.TaskUploadUrl;
                        }
                        else
                        {
                            serverSaveUrl = $"{taskInfo.TaskUploadUrl}/file";
                        }
                        UriBuilder UrlBuilder = new UriBuilder(serverSaveUrl);
                        using (MultipartFormDataContent multiBody = new MultipartFormDataContent())
                        {
                            var fileName = Path.GetFileName(filePath);
                            // The file stream belongs to streamContent, which is disposed along
                            // with multiBody when its using block ends.
                            StreamContent streamContent = new StreamContent(File.OpenRead(filePath));

                            // Form fields in order: serverSavePath (empty), uuid = TaskId, userId
                            // = TaskUser, filename = chunk name, then the file part.
                            StringContent serverSavePath = new StringContent("", Encoding.UTF8);
                            serverSavePath.Headers.TryAddWithoutValidation("Content-Disposition", $"form-data; name=\"serverSavePath\"");
                            multiBody.Add(serverSavePath);

                            StringContent uuidforspan = new StringContent(taskInfo.TaskId, Encoding.UTF8);
                            uuidforspan.Headers.TryAddWithoutValidation("Content-Disposition", $"form-data; name=\"uuid\"");
                            multiBody.Add(uuidforspan);

                            StringContent userIdforspan = new StringContent(taskInfo.TaskUser, Encoding.UTF8);
                            userIdforspan.Headers.TryAddWithoutValidation("Content-Disposition", $" form-data; name=\"userId\"");
                            multiBody.Add(userIdforspan);

                            StringContent fileNameforspan = new StringContent(fileName, Encoding.UTF8);
                            fileNameforspan.Headers.TryAddWithoutValidation("Content-Disposition", $" form-data; name=\"filename\"");
                            multiBody.Add(fileNameforspan);

                            streamContent.Headers.Add("Content-Disposition", $"form-data; name=\"file\"; filename=\"{fileName}\"");
                            multiBody.Add(streamContent, "file", Path.GetFileName(filePath));


                            // executeNum holds the last reported percentage so each 10% step fires
                            // once, e.g. callbacks at 9, 10, 10, 20 raise the event for 10 and 20
                            // only; a value that never lands on a multiple of 10 is not reported.
                            int executeNum = 0;
                            // vs[0] is the chunk file name up to its first '~', or the whole name
                            // if it has none.
                            string[] vs = Path.GetFileName(filePath).Split('~');
                            progressMessageHandler.HttpSendProgress += (sender, e) =>
                            {
                                if (e.ProgressPercentage > 0 && e.ProgressPercentage % 10 == 0 && executeNum != e.ProgressPercentage)
                                {
                                    executeNum = e.ProgressPercentage;
                                    //进行UI事件
                                    if (UploadProgressEvent != null)
                                    {
                                        UploadProgressEvent(string.Concat(e.BytesTransferred, "|", fileSize, "|", vs[0], "|", taskInfo.TaskId), taskInfo);
                                    }
                                }
                            };

                            HttpRequestMessage httpRequest = new HttpRequestMessage(HttpMethod.Post, UrlBuilder.Uri)
                            { Version = HttpVersion.Version10, Content = multiBody };

                            // The same token drives Parallel.For, so CancelTask aborts an
                            // in-flight chunk here, which arrives as TaskCanceledException below.
                            responseMegObj = await client.SendAsync(httpRequest, cancelToken);

                            if (responseMegObj.IsSuccessStatusCode)
                            {
                                LogHelp.WriteLog(string.Format("分块{0}文件上传成功", filePath));
                                log.Info(string.Format("分块{0}文件上传成功", filePath));
                                resultModel.ExecutingState = 1;
                                resultModel.ResultInfo = "上传成功";
                                // The server's JSON reply is kept in ResultContext;
                                // ExecuteUploadTask itself checks only ExecutingState.
                                resultModel.ResultContext = responseMegObj.Content.ReadAsStringAsync().Result;
                                return resultModel;
                            }
                            else
                            {
                                //递增等待后重试
                                LogHelp.WriteLog(string.Format("分块{0}文件上传失败", filePath));
                                log.Info($"分块{filePath}文件上传失败");
                                Trace.WriteLine($"分块{filePath}文件上传失败");
                                LogHelp.WriteLog(string.Format("分块上传失败,返回相应状态{0},返回内容{1}", responseMegObj.StatusCode, responseMegObj.Content.ReadAsStringAsync().Result));
                                log.Info($"分块上传失败,返回相应状态{responseMegObj.StatusCode},返回内容{responseMegObj.Content.ReadAsStringAsync().Result}");
                                await Task.Delay(3000 * RetryNumbe);
                                RetryNumbe++;
                            }
                        }
                    }
                }
                catch (TaskCanceledException ex)
                {
                    // Returning null rather than retrying makes ExecuteUploadTask stop its loop.
                    Trace.WriteLine("取消异常不处理" + ex.HelpLink);
                    return null;
                }
                catch (Exception ex)
                {
                    // Any other exception, such as a network error or an unreadable chunk file,
                    // counts as one failed attempt and waits like a bad status does.
                    LogHelp.WriteLog(string.Format("上传出错，正在第{0}次重试", RetryNumbe));
                    log.Error("上传出错：" + ex.ToString());
                    log.Info(string.Format("上传出错，正在第{0}次重试", RetryNumbe));
                    await Task.Delay(3000 * RetryNumbe);
                    RetryNumbe++;
                }
                finally
                {
                    responseMegObj.Dispose();
                }
                #endregion
            }
            #endregion

            // RetryNumbe is 10 at this point, so the log shows 10.
            LogHelp.WriteLog(string.Format("上传重试{0}次失败，返回上传失败", RetryNumbe));
            log.Error(string.Format("上传重试{0}次失败，返回上传失败", RetryNumbe));
            resultModel.ExecutingState = -1;
            resultModel.ResultInfo = "上传重试10次失败，返回上传失败";
            return resultModel;
        }
        /// <summary>
        /// 合包
        /// 需要带参数：userId，uuid，serverSavePath（服务器存储名，可以传空串，必传），fileName
        /// </summary>
        public string MergeZip(TaskInfo taskInfo)
        {
            // Posts a form with userId, uuid, an empty serverSavePath and the original file's name
            // to UploadBaseUrl(TaskUploadUrl) + "/filem"; unlike the chunk uploads, this client
            // keeps HttpClient's default 100-second timeout.
            using (HttpClient client = new HttpClient())
            {
                UriBuilder UrlBuilder = new UriBuilder(UploadBaseUrl(taskInfo.TaskUploadUrl) + "/filem");

                // 添加额外的表单字段
                System.Net.Http.FormUrlEncodedContent formContent =
                    new FormUrlEncodedContent(new Dictionary<string, string>
                    {
                        { "userId", taskInfo.TaskUser },
                        { "uuid", taskInfo.TaskId },
                        { "serverSavePath", "" },
                        { "fileName", System.IO.Path.GetFileName(taskInfo.TaskFilePath) }

                    });
                LogHelp.WriteLog(string.Format("开始请求服务器执行和包,参数URL：{0},userId:{1},uuid:{2},fileName:{3}", UrlBuilder.Uri, taskInfo.TaskUser, taskInfo.TaskId, System.IO.Path.GetFileName(taskInfo.TaskFilePath)));
                log.Info(string.Format("开始请求服务器执行和包,参数URL：{0},userId:{1},uuid:{2},fileName:{3}", UrlBuilder.Uri, taskInfo.TaskUser, taskInfo.TaskId, System.IO.Path.GetFileName(taskInfo.TaskFilePath)));
                using (HttpResponseMessage response = client.PostAsync(UrlBuilder.Uri, formContent).Result)
                {
                    if (response.IsSuccessStatusCode)
                    {
                        Trace.WriteLine(string.Format("合包请求已发送成功，返回{0}", response.Content.ReadAsStringAsync().Result));
                        LogHelp.WriteLog(string.Format("合包请求已发送成功，返回{0}", response.Content.ReadAsStringAsync().Result));
                        log.Info(string.Format("合包请求已发送成功，返回{0}", response.Content.ReadAsStringAsync().Result));
                        // The 2xx body is parsed as JSON and its file_uid is passed to
                        // PostConsolidationResult, whose string becomes MergeZip's result. A body
                        // that is not JSON throws, and ExecuteUploadTask's general catch turns
                        // that into a -1 result.
                        dynamic jsonobj = JsonConvert.DeserializeObject<object>(response.Content.ReadAsStringAsync().Result);
                        string file_uid = jsonobj.file_uid;
                        return PostConsolidationResult(file_uid, taskInfo);
                    }
                    // A non-2xx reply gives an empty string, which the caller treats as a failed
                    // merge.
                    return string.Empty;
                }
            }
        }
    }
}
