/*
 * Downloads a render result in chunks, merges the chunks and publishes the merged archive.
 * DownloadSplitFile asks the distribution server to split the result and returns the chunk count
 * the server reports. ExecuteDownloadTask downloads every chunk URL in parallel into a temp
 * folder, with HttpDownload retrying some failures and raising DownloadProgressEvent. All workers
 * share one cancellationTokenSource that the first failing chunk cancels. Once every chunk is in,
 * MergeFiles builds the file under the Download folder, which is then moved into the global
 * download directory as <name>_<TaskId>.zip.
 */
using Newtonsoft.Json;
using NLog;
using TelteBex.Base;
using TelteBex.Model;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Handlers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

namespace TelteBex.Util
{
    public class RenderResultDownload : DownloadBase
    {
        #region 字段、属性

        private static NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Shared by the loop options and every chunk request. It is created once per instance and
        /// never replaced, so once it is cancelled, later runs on this instance start cancelled.
        /// </summary>
        public CancellationTokenSource cancellationTokenSource;


        #endregion

        #region 事件委托

        /// <summary>
        /// obj is bytes|fileLength|fileId|TaskId as one string, e.g. 524288|52428800|part_7|T42.
        /// </summary>
        public delegate void DownloadProgressEventHandler(object obj, TaskInfo taskInfo);

        public event DownloadProgressEventHandler DownloadProgressEvent;

        #endregion

        #region 构造函数

        public RenderResultDownload()
        {
            cancellationTokenSource = new CancellationTokenSource();
        }


        #endregion

        #region 取消任务

        /// <summary>
        ///取消任务
        /// </summary>
        public void CancelTask()
        {
            try
            {
                // Cancel(true) rethrows the first exception a token callback throws. Only
                // OperationCanceledException is absorbed here.
                cancellationTokenSource.Cancel(true);
                Trace.WriteLine("触发取消");

            }
            catch (OperationCanceledException e)
            {
                Trace.WriteLine(e.Message);
            }

        }


        /// <summary>
        /// Returns ExecutingState 1 only when all chunks downloaded, the merge succeeded and the
        /// archive was moved. It returns -1 on a merge failure, a move failure or an escaped worker
        /// exception. It returns null when the loop was cancelled or broken off, because merging is
        /// skipped then.
        /// </summary>
        public ResultModel ExecuteDownloadTask
                            (List<string> fileList, TaskInfo taskInfo)
        {
            ResultModel resultModel = new ResultModel();
            try
            {
                //下载目录
                string _tempFolder = GetDirSavePath(taskInfo,"DownloadTemp");
                //得到下片的下载位置
                string _downloadPath = Path.Combine(GetDirSavePath(taskInfo, "Download"), taskInfo.TaskFileName);


                // Ties the loop to the shared token and caps concurrency at the core count. Each
                // worker then blocks on .Result for its whole chunk.
                var parOpt = new ParallelOptions();
                parOpt.CancellationToken = cancellationTokenSource.Token;
                parOpt.MaxDegreeOfParallelism = Environment.ProcessorCount;//分配的核心数
                if (Parallel.For(0, fileList.Count, parOpt, (i, loopState) =>
                {
                    // Chunk id from the URL file name: .../part_7.dat gives part_7, saved as
                    // part_7.gz in the temp folder.
                    string lastFilePathName_1 = Path.GetFileNameWithoutExtension(fileList[i]);
                    //异步下载
                    ResultModel result = HttpDownload(fileList[i],
                        lastFilePathName_1,
                        taskInfo.TaskDownloadFileSize, cancellationTokenSource.Token,
                        taskInfo,
                        _tempFolder).Result;
                    // One failed chunk stops the whole task. Break keeps later indices from
                    // starting, and cancelling the shared source aborts requests still running
                    // elsewhere.
                    if (result.ExecutingState != 1)
                    {
                        loopState.Break();
                        LogHelp.WriteLog(result.ResultInfo, LogType.Error);
                        log.Error(result.ResultInfo);
                        if (!cancellationTokenSource.IsCancellationRequested)
                        {
                            //取消其他任务
                            cancellationTokenSource.Cancel();
                        }

                    }
                    Trace.WriteLine("返回结果" + resultModel.ResultInfo);

                }).IsCompleted)
                {
                    // Merging starts only when IsCompleted is true, meaning no Break occurred and
                    // no cancellation was thrown.
                    LogHelp.WriteLog(string.Format("全部下载完成开始合并文件：{0}，{1}", _downloadPath, _tempFolder), LogType.Info);

                    //合并文件
                    if (MergeFiles(_downloadPath, _tempFolder))
                    {
                        //下载完成把文件移动到下载文件夹
                        try
                        {
                            // Drops only the last extension: scene.max.rar gives scene.max, which
                            // becomes scene.max_T42.zip. A name without a dot makes LastIndexOf
                            // return -1, so Substring throws and the catch below reports a move
                            // failure.
                            string renamePath = taskInfo.TaskFileName.Substring(0, taskInfo.TaskFileName.LastIndexOf('.'));
                            string localFolderPath = GlobalProperty.GlobalSettings.DownloadDirectory;
                            if (!Directory.Exists(localFolderPath))
                            {
                                // File.Move needs the target directory to exist.
                                Directory.CreateDirectory(localFolderPath);
                            }


                            #region 下载1.3.0

                            string finalLocalFilePath = Path.Combine(localFolderPath, renamePath + "_" + taskInfo.TaskId + ".zip");
                            if (File.Exists(finalLocalFilePath))
                            {
                                // File.Move throws when the destination exists, so an earlier
                                // archive of the same task is deleted and replaced.
                                File.Delete(finalLocalFilePath);
                            }
                            File.Move(_downloadPath, Path.Combine(localFolderPath, renamePath + "_" + taskInfo.TaskId + ".zip"));
                            #endregion

                            Trace.WriteLine("所有任务完成");
                            resultModel.ResultInfo = "下载成功";
                            resultModel.ExecutingState = 1;
                            return resultModel;
                        }
                        catch (Exception e)
                        {

                            // Any error in renaming, creating the directory, deleting or moving
                            // yields -1 with the exception's message.
                            LogHelp.WriteLog(string.Format("移动下载的文件失败,原因：{0}", e.Message), LogType.Error);
                            log.Error(string.Format("移动下载的文件失败,原因：{0}", e.Message));
                            resultModel.ResultInfo = string.Format("移动下载的文件失败,原因：{0}", e.Message);
                            resultModel.ExecutingState = -1;
                            return resultModel;
                        }

                    }
                    else
                    {
                        // MergeFiles reported failure; only a generic message is returned.
                        resultModel.ResultInfo = "下载失败";
                        resultModel.ExecutingState = -1;
                        return resultModel;
                    }
                }

                // The loop stopped through Break, so nothing was merged.
                return null;
            }
            catch (OperationCanceledException ope)
            {
                // A cancelled run, whether from CancelTask or from a failed chunk, skips merging
                // and returns null.
                Trace.WriteLine(string.Format("下载取消异常，不处理：{0}", ope.Message));
                return null;
            }
            catch (Exception e)
            {
                // A worker exception comes wrapped by Parallel.For. The shared source is left
                // cancelled before the -1 result is returned.
                if (!cancellationTokenSource.IsCancellationRequested)
                {
                    //取消其他任务
                    cancellationTokenSource.Cancel();
                }
                Trace.WriteLine(string.Format("未能完成全部任务，下载失败：{0}", e.Message));
                LogHelp.WriteLog(string.Format("未能完成全部任务，下载失败：{0}", e.Message), LogType.Error);
                log.Error(string.Format("未能完成全部任务，下载失败：{0}", e.Message));
                resultModel.ResultInfo = string.Format("未能完成全部任务，下载失败：{0}", e.Message);
                resultModel.ExecutingState = -1;
                return resultModel;
            }
        }




        /// <summary>
        /// 通知分发任务服务器进行切分
        /// </summary>
        /// <returns></returns>
        public override async Task<int> DownloadSplitFile(TaskInfo taskInfo,long segmentSize)
        {
            // Posts a multipart form to TaskDownloadUrl/downfile and returns the chunk count from
            // the reply. Every failure, whether a bad status, an empty body, a reply without ':'
            // or a non-numeric count, surfaces as an AggregateException with one fixed message
            // after the real cause is logged. Nothing is retried.
            int resultcount = 0;
            // Placeholder so the finally block can dispose a response on every path.
            HttpResponseMessage responseMegObj = new HttpResponseMessage();
            try
            {


                //创建一个handler，用于跟踪http的进度
                var handler = new ProgressMessageHandler(new HttpClientHandler());
                using (HttpClient client = new HttpClient(handler))
                {
                    ////设置请求超时时间
                    client.Timeout = System.Threading.Timeout.InfiniteTimeSpan;
                    // No cancellation token is passed and the timeout is infinite, so only a
                    // server reply or a connection error ends this request.
                    UriBuilder link = new UriBuilder(taskInfo.TaskDownloadUrl + "/downfile");
                    //发送请求并获取反馈请求
                    //链接对象
                    using (var content = new MultipartFormDataContent())
                    {

                        ////渲染服务器渲染完成通知
                        var renderendwork = new StringContent("output", Encoding.UTF8);
                        // Each part's field name is set through a raw Content-Disposition header
                        // rather than through MultipartFormDataContent.Add with a name.
                        // source_from is always the literal output.
                        renderendwork.Headers.TryAddWithoutValidation("Content-Disposition", "form-data; name=\"source_from\"");
                        content.Add(renderendwork);

                        ////文件名称
                        var taskNameContent = new StringContent(taskInfo.TaskFileName
                            , Encoding.UTF8);
                        taskNameContent.Headers.TryAddWithoutValidation("Content-Disposition", "form-data; name=\"zipFileFrom\"");
                        content.Add(taskNameContent);

                        //用户名
                        var userContent = new StringContent(taskInfo.TaskUser
                            , Encoding.UTF8);
                        userContent.Headers.TryAddWithoutValidation("Content-Disposition", " form-data; name=\"userId\"");
                        content.Add(userContent);


                        ////分发服务器下载结果路径
                        var downloadDistributeContent = new StringContent
                            (string.Format("{0}/downSplit", AnalyticParameter(taskInfo.TaskServerSavePath)[1]), Encoding.UTF8);
                        // zipFileTo is the second element that AnalyticParameter returns for
                        // TaskServerSavePath, with /downSplit appended.
                        downloadDistributeContent.Headers.TryAddWithoutValidation("Content-Disposition", " form-data; name=\"zipFileTo\"");
                        content.Add(downloadDistributeContent);

                        //文件块的大小
                        var segmentSizeContent = new StringContent(segmentSize.ToString(), Encoding.UTF8);
                        // trunksize is segmentSize as decimal text, e.g. 10485760.
                        segmentSizeContent.Headers.TryAddWithoutValidation("Content-Disposition", " form-data; name=\"trunksize\"");
                        content.Add(segmentSizeContent);

                        HttpResponseMessage message = await client.PostAsync(link.Uri, content);
                        responseMegObj = message;
                        if (responseMegObj.IsSuccessStatusCode)
                        {
                            sw.Stop();
                            Trace.WriteLine("用时：" + sw.ElapsedMilliseconds);
                            // ReadAsStringAsync().Result blocks inside this async method until the
                            // body is read.
                            string str = responseMegObj.Content.ReadAsStringAsync().Result;
                            log.Info(string.Format("文件切分：{0}", str));
                            LogHelp.WriteLog(string.Format("文件切分：{0}", str), LogType.Info);
                            if (!string.IsNullOrEmpty(str))
                            {
                                // The count is the second ':'-separated field, so a reply of
                                // count:12 gives 12. A reply with no ':' throws
                                // IndexOutOfRangeException, which the catch below turns into the
                                // fixed AggregateException.
                                resultcount = Convert.ToInt32(str.Split(':')[1]);
                            }
                            else
                            {
                                resultcount = 0;
                                // Thrown inside the try, so the outer catch logs it and throws a
                                // new AggregateException with the same message.
                                throw new AggregateException("通知后台下载切分失败,可能是后台服务未开启");
                            }

                        }
                        else
                        {

                            LogHelp.WriteLog("通知后台下载切分失败,可能是后台服务未开启", LogType.Error);
                            log.Error("通知后台下载切分失败,可能是后台服务未开启");
                            Trace.WriteLine("通知后台下载切分失败，可能是后台服务未开启");
                            throw new AggregateException("通知后台下载切分失败,可能是后台服务未开启");
                        }

                    }

                }
            }
            catch (Exception e)
            {
                // Logs e.ToString() with the stack trace, because the exception thrown next
                // carries only the fixed message and no inner exception.
                LogHelp.WriteLog("通知服务器切分文件失败：" + e.ToString(), LogType.Error);
                log.Error("通知服务器切分文件失败：" + e.ToString());
                throw new AggregateException("通知后台下载切分失败,可能是后台服务未开启");
            }
            finally
            {
                responseMegObj.Dispose();
            }
            // Reached only on success, so the value returned is always the parsed count.
            return resultcount;
        }
        #endregion

        #region 下载文件块

        /// <summary>
        /// 下载文件
        /// </summary>
        /// <param name="filePath">文件下载路径</param>
        /// <param name="fileId">文件块名称</param>
        /// <param name="fileLength">文件大小</param>
        /// <param name="cancelToken">取消标记</param>
        /// <returns></returns>
        public async Task<ResultModel> HttpDownload
                                (string filePath,
                                          string fileId, long fileLength,
                                          CancellationToken cancelToken,
                                          TaskInfo taskInfo, string _tempFolder)
        {
            // Filled by exactly one branch per call and returned to ExecuteDownloadTask, which
            // treats any ExecutingState other than 1 as failure.
            ResultModel resultModel = new ResultModel();
            //创建一个计时器
            Stopwatch sw = new Stopwatch();
            sw.Restart();

            //执行任务次数，出错后重新执行任务
            int RetryNumbe = 1;
            // One attempt per pass. General exceptions come back here after 3 s; bad statuses, I/O
            // errors and cancellation leave without retrying.
            while (true)
            {
                //重试10次失败放弃
                if (RetryNumbe == 10)
                {
                    // RetryNumbe goes 1 to 10 over nine failed attempts, and this branch then
                    // gives up.
                    LogHelp.WriteLog("下载重试10次失败，返回下载失败", LogType.Error);
                    log.Error("下载重试10次失败，返回下载失败");
                    resultModel.ExecutingState = -1;
                    resultModel.ResultInfo = "下载重试10次失败，返回下载失败";
                    return resultModel;
                }

                // Placeholder disposed in finally if GetAsync never returns a real response.
                HttpResponseMessage responseMegObj = new HttpResponseMessage();
                try
                {
                    //创建一个handler，用于跟踪http的进度
                    var handler = new ProgressMessageHandler(new HttpClientHandler());
                    // A fresh handler and client per attempt. With an infinite timeout, only
                    // cancelToken can abort a hung transfer.
                    using (HttpClient client = new HttpClient(handler))
                    {
                        ///设置请求超时时间
                        client.Timeout = System.Threading.Timeout.InfiniteTimeSpan;
                        UriBuilder link = new UriBuilder(filePath);
                        int executeNum = 0;
                        handler.HttpReceiveProgress += (sender, e) =>
                        {

                            // Fires once per new multiple of ten percent, so at most ten reports
                            // per chunk: 10, 20 … 100.
                            if (e.ProgressPercentage > 0 && e.ProgressPercentage % 10 == 0 && executeNum != e.ProgressPercentage)
                            {
                                executeNum = e.ProgressPercentage;
                                // fileLength is the TaskDownloadFileSize that ExecuteDownloadTask
                                // passes for every chunk, so receivers get the task-wide size, not
                                // this chunk's.
                                DownloadProgressEvent(e.BytesTransferred + "|" + fileLength + "|" + fileId + "|" + taskInfo.TaskId, taskInfo);
                                Trace.WriteLine(e.ProgressPercentage + "||" + e.BytesTransferred + "||" + fileId);
                            }
                        };
                        //发送请求并获取反馈请求
                        //链接对象


                        HttpResponseMessage message = await client.GetAsync(link.Uri, cancelToken);
                        // The default completion option makes GetAsync buffer the full body first,
                        // so the progress reports above occur during that await.
                        responseMegObj = message;
                        ////获取响应
                        if (responseMegObj.IsSuccessStatusCode)
                        {
                            // The elapsed time covers every attempt since the first, including the
                            // 3 s pauses.
                            sw.Stop();
                            Trace.WriteLine("用时：" + sw.ElapsedMilliseconds);
                            //获取一个异步的流
                            using (Stream stream = await responseMegObj.Content.ReadAsStreamAsync())
                            {
                                ////将流写入文件
                                StreamToFile(stream, Path.Combine(_tempFolder, fileId +".gz"));
                                resultModel.ExecutingState = 1;
                                resultModel.ResultInfo = "上传成功";
                                // ResultContext holds the stream's Length as text, read after
                                // StreamToFile consumed the stream.
                                resultModel.ResultContext = stream.Length.ToString();
                                return resultModel;
                            }

                        }
                        else
                        {
                            // A non-success status fails the chunk at once and, through
                            // ExecuteDownloadTask, cancels the whole task.
                            resultModel.ExecutingState = -1;
                            resultModel.ResultInfo = string.Format("返回响应状态{0}", responseMegObj.StatusCode);
                            return resultModel;
                        }


                    }
                }
                catch (TaskCanceledException ce)
                {
                    Trace.WriteLine("取消异常不处理" + ce.HelpLink);

                    // Cancelled requests leave the loop and end in the generic -1 result below.
                    break;
                }
                catch (IOException ioe)
                {
                    // I/O errors while saving or reading fail the chunk without retrying.
                    LogHelp.WriteLog(string.Format("下载出错{0}", ioe.Message), LogType.Error);
                    log.Error(string.Format("下载出错{0}", ioe.Message));
                    resultModel.ExecutingState = -1;
                    resultModel.ResultInfo = string.Format("下载出错{0}", ioe.Message);
                    return resultModel;
                }
                catch (Exception e)
                {
                    LogHelp.WriteLog(string.Format("下载出错了{0},正在第{1}次重试", e.Message, RetryNumbe), LogType.Error);
                    log.Error("下载出错了：" + e.ToString());
                    log.Info(string.Format("下载出错，正在第{0}次重试", RetryNumbe));
                    // Blocks the Parallel.For worker thread during the pause.
                    Thread.Sleep(3000);
                    RetryNumbe++;
                    continue;
                }
                finally
                {
                    // Disposes each attempt's response after the result has been taken from it.
                    responseMegObj.Dispose();
                }

            }
            // Only the cancellation break leads here.
            resultModel.ExecutingState = -1;
            resultModel.ResultInfo = "下载未知错误";
            return resultModel;
        }
        #endregion


    }
}
