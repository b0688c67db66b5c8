/*
 * Fetches every chunk URL of one task concurrently and writes each response body to a .gz file in
 * the task's temp folder. ExecuteDownloadTask spreads the list over Parallel.For, capped at the
 * processor count, and blocks each worker on HttpDownload, which retries some failures and raises
 * DownloadProgressEvent at ten-percent steps. All workers share the instance's
 * cancellationTokenSource. The first chunk that fails cancels it, which stops the loop and aborts
 * requests still in flight, and CancelTask lets an outside caller do the same. Writing a stream to
 * disk is delegated to StreamToFile from DownloadBase.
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
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

namespace TelteBex.Util
{
    /// <summary>
    /// Downloads a list of chunk URLs in parallel into
    /// DownloadDirectory\DownloadTemp\&lt;taskInfo.TaskId&gt;. This class only fetches the chunks; it does
    /// not merge them.
    /// </summary>
    public class FileManageDownloadHelp : DownloadBase
    {
        #region 字段、属性

        private static NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Used by ParallelOptions and by every HttpDownload call of this instance. It is created
        /// once and never replaced, so after a cancellation any later ExecuteDownloadTask on the
        /// same instance starts with an already cancelled token.
        /// </summary>
        public CancellationTokenSource cancellationTokenSource;


        #endregion

        #region 事件委托

        /// <summary>
        /// obj is a string of the form bytes|fileLength|fileId|TaskId, e.g.
        /// 1048576|52428800|part_3|T42, sent together with the task it belongs to.
        /// </summary>
        public delegate void DownloadProgressEventHandler(object obj, TaskInfo taskInfo);

        public event DownloadProgressEventHandler DownloadProgressEvent;

        #endregion

        #region 构造函数

        public FileManageDownloadHelp()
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
                // Cancel(true) rethrows the first exception thrown by a registered token callback.
                // Only OperationCanceledException is caught here, and it is merely traced; any
                // other exception reaches the caller.
                cancellationTokenSource.Cancel(true);
                Trace.WriteLine("触发取消");

            }
            catch (OperationCanceledException e)
            {
                Trace.WriteLine(e.Message);
            }
        }

        #endregion

        #region 下载任务执行

        /// <summary>
        /// Returns ExecutingState 1 only when every index ran. It returns null when the loop was
        /// cancelled or broken off, whether by CancelTask or by a failed chunk. It returns a -1
        /// result when a worker exception escapes the loop.
        /// </summary>
        public ResultModel ExecuteDownloadTask
                            (List<string> fileList, TaskInfo taskInfo)
        {
            ResultModel resultModel = new ResultModel();
            try
            {
                //下载目录
                string _tempFolder = Path.Combine(GlobalProperty.GlobalSettings.DownloadDirectory, "DownloadTemp", taskInfo.TaskId);
                var parOpt = new ParallelOptions();
                parOpt.CancellationToken = cancellationTokenSource.Token;
                // At most one concurrent chunk download per core, e.g. 8 on an 8-core machine.
                // Each worker thread stays blocked for its whole download because of the .Result
                // below.
                parOpt.MaxDegreeOfParallelism = Environment.ProcessorCount;//分配的核心数
                if (Parallel.For(0, fileList.Count, parOpt, (i, loopState) =>
                {
                    // The URL's file name without its extension becomes the chunk id:
                    // .../part_3.dat gives part_3, which is saved as part_3.gz.
                    string lastFilePathName_1 = Path.GetFileNameWithoutExtension(fileList[i]);
                    //异步下载
                    ResultModel result = HttpDownload(fileList[i],
                        lastFilePathName_1,
                        taskInfo.TaskDownloadFileSize, cancellationTokenSource.Token,
                        taskInfo,
                        _tempFolder).Result;
                    // Any state other than 1 counts as failure. Break keeps iterations above this
                    // index from starting, and cancelling the shared source aborts requests in
                    // other workers, so one bad chunk ends the whole task.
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
                    resultModel.ResultInfo = "下载成功";
                    resultModel.ExecutingState = 1;
                    return resultModel;
                }

                // Reached when IsCompleted is false because Break was called.
                return null;
            }
            catch (OperationCanceledException ope)
            {
                Trace.WriteLine(string.Format("下载取消异常，不处理：{0}", ope.Message));
                return null;
            }
            catch (Exception e)
            {
                // A worker exception arrives here wrapped by Parallel.For in an
                // AggregateException. The shared source is left cancelled before the -1 result is
                // built.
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
            ResultModel resultModel = new ResultModel();
            //创建一个计时器
            Stopwatch sw = new Stopwatch();
            sw.Restart();

            //执行任务次数，出错后重新执行任务
            int RetryNumbe = 1;
            // Each pass is one attempt. Only exceptions other than TaskCanceledException and
            // IOException lead to another pass, after a 3 s pause. A non-success status code
            // returns -1 at once.
            while (true)
            {
                //重试10次失败放弃
                if (RetryNumbe == 10)
                {
                    // RetryNumbe starts at 1 and grows by one per failed attempt, so the ninth
                    // failure sets it to 10 and the method gives up here: nine attempts in total.
                    LogHelp.WriteLog("下载重试10次失败，返回下载失败", LogType.Error);
                    log.Error("下载重试10次失败，返回下载失败");
                    resultModel.ExecutingState = -1;
                    resultModel.ResultInfo = "下载重试10次失败，返回下载失败";
                    return resultModel;
                }


                // Placeholder so that the finally block always has a response to dispose. It is
                // replaced by the real response once GetAsync returns.
                HttpResponseMessage responseMegObj = new HttpResponseMessage();
                try
                {
                    //////创建一个handler，用于跟踪http的进度
                    var handler = new ProgressMessageHandler(new HttpClientHandler());

                    // A new handler and client are built for each attempt. The infinite timeout
                    // means only the cancellation token can end a stalled request.
                    using (HttpClient client = new HttpClient(handler))
                    {
                        ///设置请求超时时间
                        client.Timeout = System.Threading.Timeout.InfiniteTimeSpan;
                        UriBuilder link = new UriBuilder(filePath);
                        int executeNum = 0;
                        handler.HttpReceiveProgress += (sender, e) =>
                        {

                            // Reports at most once per ten-percent step. The percentage must be a
                            // positive multiple of 10 and differ from the last one reported, so
                            // 10, 20 … 100 each fire once and a repeated 20 is ignored.
                            if (e.ProgressPercentage > 0 && e.ProgressPercentage % 10 == 0 && executeNum != e.ProgressPercentage)
                            {
                                executeNum = e.ProgressPercentage;
                                // fileLength is taskInfo.TaskDownloadFileSize, the task-wide size, not
                                // this chunk's size.
                                DownloadProgressEvent(e.BytesTransferred + "|" + fileLength + "|" + fileId + "|" + taskInfo.TaskId, taskInfo);
                                Trace.WriteLine(e.ProgressPercentage + "||" + e.BytesTransferred + "||" + fileId);
                            }
                        };
                        //发送请求并获取反馈请求
                        HttpResponseMessage message = await client.GetAsync(link.Uri, cancelToken);
                        // GetAsync with its default completion option buffers the whole body
                        // before it returns, so the progress callbacks fire during that await.
                        responseMegObj = message;
                        ////获取响应
                        if (responseMegObj.IsSuccessStatusCode)
                        {
                            // The stopwatch started before the first attempt, so the traced time
                            // includes failed attempts and their 3 s pauses.
                            sw.Stop();
                            Trace.WriteLine("用时：" + sw.ElapsedMilliseconds);
                            //获取一个异步的流
                            using (Stream stream = await responseMegObj.Content.ReadAsStreamAsync())
                            {
                                ////将流写入文件
                                StreamToFile(stream, Path.Combine(_tempFolder, fileId + ".gz"));
                                resultModel.ExecutingState = 1;
                                resultModel.ResultInfo = "下载成功";
                                // Records the stream's Length as decimal text, read after
                                // StreamToFile has consumed the stream.
                                resultModel.ResultContext = stream.Length.ToString();
                                return resultModel;
                            }

                        }
                        else
                        {
                            // A bad status is not retried; the caller sees -1 with the status code
                            // in ResultInfo.
                            resultModel.ExecutingState = -1;
                            resultModel.ResultInfo = string.Format("返回响应状态{0}", responseMegObj.StatusCode);
                            return resultModel;
                        }


                    }
                }
                catch (TaskCanceledException ce)
                {
                    Trace.WriteLine("取消异常不处理" + ce.HelpLink);

                    // Cancellation leaves the loop without another attempt and falls through to
                    // the generic -1 result at the end.
                    break;
                }
                catch (IOException ioe)
                {
                    // Disk or stream I/O errors fail the chunk immediately, without retrying.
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
                    // Thread.Sleep blocks the worker thread for the pause instead of awaiting.
                    Thread.Sleep(3000);
                    RetryNumbe++;
                    continue;
                }
                finally
                {
                    // Runs on every return, break and continue, so each attempt disposes its own
                    // response after the result model has been filled.
                    responseMegObj.Dispose();
                }

            }
            // Only reached through the cancellation break.
            resultModel.ExecutingState = -1;
            resultModel.ResultInfo = "下载未知错误";
            return resultModel;
        }
        #endregion

    }
}
