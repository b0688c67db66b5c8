/*
 * Uploads a task's file to an HTTP endpoint, either as one multipart POST or as pieces that are
 * sent in parallel and then joined on the server. ExecuteUploadTask picks the mode from
 * IsSingleUpload. In piece mode it fills the task's upload folder through SplitFile when that
 * folder is empty, posts each piece through HttpUploadAsync, deletes each piece the server
 * accepts, and then calls MergeZip to ask the server to assemble them. All uploads share the one
 * CancellationTokenSource that CancelTask fires, and progress leaves the class only through
 * UploadProgressEvent.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net.Http;
using System.IO;
using System.Threading;
using Newtonsoft.Json;
using System.Threading.Tasks;
using System.Net.Http.Handlers;
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using TelteBex.Model;
using TelteBex.Base;

namespace TelteBex.Util
{
    public class FileManageUploadHelp : UploadBase
    {
        private static NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Created once in the constructor and never replaced, so after a cancel every later upload
        /// on this instance starts with a cancelled token. ExecuteUploadTask also cancels it itself
        /// when a piece fails, to stop the remaining pieces.
        /// </summary>
        public CancellationTokenSource CancellationTokenSource;
        /// <summary>
        /// Chooses the path in ExecuteUploadTask and changes the form that HttpUploadAsync sends.
        /// True sends TaskFilePath whole with a full serverSavePath. False sends pieces with an
        /// empty serverSavePath and progress labelled by piece.
        /// </summary>
        public bool IsSingleUpload { get; set; }

        public FileManageUploadHelp()
        {
            CancellationTokenSource = new CancellationTokenSource();
        }

        public void CancelTask()
        {
            try
            {
                if (CancellationTokenSource != null)
                {
                    // Passing true makes Cancel rethrow the first exception from a registered
                    // callback instead of collecting them. The token stops Parallel.For from
                    // starting pieces and cancels any SendAsync in flight, after which
                    // HttpUploadAsync returns null for that piece.
                    CancellationTokenSource.Cancel(true);
                    Trace.WriteLine("触发取消");
                }
            }
            catch (OperationCanceledException e)
            {
                Trace.WriteLine(e.Message);
            }
        }

        /// <summary>
        /// 资源管理执行任务
        /// </summary>
        /// <param name="taskInfo"></param>
        /// <returns></returns>
        public ResultModel ExecuteUploadTask(TaskInfo taskInfo)
        {
            // One result object serves the whole method. The piece lambdas write their failure
            // into it, and the cancel handler reads it back to tell a failed piece from a user
            // cancel.
            ResultModel result = new ResultModel();
            try
            {
                if (!IsSingleUpload)
                {
                    // Splitting happens only when the folder holds nothing, so pieces still left
                    // in it from an earlier run are sent as they are, without splitting the source
                    // again.
                    if (GetFolderSize(taskInfo.TaskUploadFolderPath) == 0)
                    {
                        if (!SplitFile(taskInfo.TaskFilePath, taskInfo.TaskUploadFolderPath))
                        {
                            result.ExecutingState = -1;
                            result.ResultInfo = "任务切分失败";
                            return result;
                        }
                    }
                    // Every file in the folder is treated as a piece. The loop index only selects
                    // a path and is never sent to the server.
                    List<string> filelists = Directory.GetFiles(taskInfo.TaskUploadFolderPath).ToList();
                    // At most four pieces upload at once. Each body blocks its worker on .Result
                    // because Parallel.For does not await async lambdas.
                    var task = Parallel.For(0, filelists.Count, new ParallelOptions
                    {
                        CancellationToken = CancellationTokenSource.Token,
                        MaxDegreeOfParallelism = 4
                    }, (i, loopState) =>
                    {
                        // HttpUploadAsync retries on its own and returns null only when it caught
                        // a cancellation. A null piece is left on disk, and the loop goes on
                        // without recording a failure.
                        ResultModel model = HttpUploadAsync(Convert.ToInt64(taskInfo.TaskFileSize), filelists[i], CancellationTokenSource.Token, taskInfo).Result;
                        if (model != null)
                        {
                            // A piece is deleted only after the server accepted it. A piece that
                            // then fails to delete ends the whole upload as failed.
                            if (model.ExecutingState == 1)
                            {
                                try
                                {
                                    if (File.Exists(filelists[i]))
                                    {
                                        File.Delete(filelists[i]);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // Break plus Cancel stops new pieces from starting, and the
                                    // token makes Parallel.For throw OperationCanceledException.
                                    // The failed result set here tells the catch below that this
                                    // is a failure, not a user cancel.
                                    loopState.Break();
                                    LogHelp.WriteLog($"分片上传完成，删除异常：{ex.Message}", LogType.Error);
                                    log.Error($"分片上传完成，删除异常：{ex.Message}");
                                    result.ExecutingState = -1;
                                    result.ResultInfo = "上传失败";
                                    CancellationTokenSource.Cancel();
                                    return;
                                }
                            }
                            else
                            {
                                // Any piece whose ExecutingState is not 1 fails the whole upload,
                                // including the failure HttpUploadAsync returns once its retries
                                // run out.
                                loopState.Break();
                                LogHelp.WriteLog($"未能完成全部任务，上传失败", LogType.Error);
                                log.Error($"未能完成全部任务，上传失败");
                                result.ExecutingState = -1;
                                result.ResultInfo = "上传失败";
                                // Another failing piece may have cancelled already, so this one
                                // only cancels when no cancel is pending.
                                if (!CancellationTokenSource.IsCancellationRequested)
                                {
                                    CancellationTokenSource.Cancel();
                                }
                                return;
                            }
                        }
                    });
                    // IsCompleted is false when any iteration called Break, and a cancel never
                    // reaches this line because Parallel.For throws instead. So merging runs only
                    // when the loop reached its end without a failed piece.
                    if (task.IsCompleted)
                    {
                        // MergeZip returns "ok" only when PostConsolidationResult does. Its empty
                        // string for a rejected merge request falls into the failure branch, and
                        // exceptions from it reach the general catch below.
                        string mergeResult = MergeZip(taskInfo);
                        if (mergeResult == "ok")
                        {
                            // Failing to remove the local folder is only traced, and the upload
                            // still counts as a success.
                            if (!RemoveFolder(taskInfo))
                            {
                                Trace.WriteLine("上传完成，删除文件失败");
                            }
                            result.ExecutingState = 1;
                            result.ResultInfo = "上传成功";
                            return result;
                        }
                        else
                        {
                            result.ExecutingState = -1;
                            result.ResultInfo = "合包失败";
                            Trace.WriteLine("合包失败");
                            return result;
                        }
                    }
                    else
                    {
                        result.ExecutingState = -1;
                        result.ResultInfo = "上传失败";
                        return result;
                    }
                }
                else
                {
                    // Single mode sends the original file directly and skips the split, folder and
                    // merge steps. A user cancel makes HttpUploadAsync return null, which becomes
                    // an ordinary failure result here rather than the null that piece mode
                    // returns.
                    ResultModel model = HttpUploadAsync(Convert.ToInt64(taskInfo.TaskFileSize), taskInfo.TaskFilePath, CancellationTokenSource.Token, taskInfo).Result;
                    if(model != null)
                    {
                        return model;
                    }
                    else
                    {
                        result.ExecutingState = -1;
                        result.ResultInfo = "上传失败";
                        return result;
                    }
                }
            }
            catch (OperationCanceledException ex)
            {
                // Parallel.For throws this once the token is cancelled, whether by CancelTask or
                // by a failed piece above.
                Trace.WriteLine($"取消任务异常，但不处理此异常{ex.Message}");
                // A piece that failed cancelled the token itself: that is a failed upload.
                return result.ExecutingState == -1 ? result : null;
            }
            catch (Exception e)
            {
                // Any other error becomes a failure whose text carries the exception message, for
                // example one thrown by SplitFile, Directory.GetFiles or MergeZip.
                Trace.WriteLine($"上传异常:{e.Message}");
                result.ExecutingState = -1;
                result.ResultInfo = $"上传异常:{e.Message}";
                return result;

            }
        }

        /// <summary>
        /// Sends one file as a multipart POST and retries until it succeeds, is cancelled, or runs
        /// out of attempts. RetryNumbe starts at 1 and the limit is checked before each try, so
        /// there are at most nine attempts. After the nth failure it waits 3 s × n, giving waits of
        /// 3, 6, … 27 s (135 s in total) before the failure result is returned.
        /// </summary>
        public async Task<ResultModel> HttpUploadAsync(long fileSize, string filePath, CancellationToken cancelToken, TaskInfo taskInfo)
        {
            ResultModel resultModel = new ResultModel();
            int RetryNumbe = 1;
            while (true)
            {
                if (RetryNumbe == 10)
                {
                    LogHelp.WriteLog($"上传重试10次失败，返回上传失败", LogType.Error);
                    log.Error($"上传重试10次失败，返回上传失败");
                    resultModel.ExecutingState = -1;
                    resultModel.ResultInfo = $"上传重试10次失败，返回上传失败";
                    return resultModel;
                }
                // An empty placeholder is made for each attempt, so the finally block has a
                // response to dispose even when the request never ran.
                HttpResponseMessage responseMegObj = new HttpResponseMessage();
                try
                {
                    // A new client and handler are built for every attempt. The progress handler
                    // raises HttpSendProgress for this request's body.
                    ProgressMessageHandler progress = new ProgressMessageHandler(new HttpClientHandler());
                    using (HttpClient client = new HttpClient(progress))
                    {
                        // There is no client timeout, so a stalled request ends only through the
                        // cancel token.
                        client.Timeout = System.Threading.Timeout.InfiniteTimeSpan;
                        client.DefaultRequestHeaders.CacheControl = CacheControlHeaderValue.Parse("no-cache");
                        string url = string.Empty;
                        // Adds the "/file" endpoint unless the URL already ends with it.
                        if (taskInfo.TaskUploadUrl.EndsWith("/file"))
                        {
                            url = taskInfo.TaskUploadUrl;
                        }
                        else
                        {
                            url = taskInfo.TaskUploadUrl + "/file";
                        }
                        var _baseAddress = new UriBuilder(url);
                        using (var content = new MultipartFormDataContent())
                        {
                            string uploadFileName = string.Empty;
                            // The multipart filename is the local file name, prefixed by the save
                            // path once its leading '/' and then its leading '\' characters are
                            // removed. For example, TaskServerSavePath "/docs" with file data.bin
                            // gives "docs/data.bin".
                            if (string.IsNullOrWhiteSpace(taskInfo.TaskServerSavePath))
                            {
                                uploadFileName = Path.GetFileName(filePath);
                            }
                            else
                            {
                                uploadFileName = taskInfo.TaskServerSavePath.TrimStart('/').TrimStart('\\') + "/" + Path.GetFileName(filePath);
                            }
                            StreamContent fileContent = new StreamContent(File.OpenRead(filePath));
                            if (IsSingleUpload)
                            {
                                // The server path uses TaskFileName, not the local name, and
                                // defaults to the root. An empty save path with TaskFileName
                                // report.pdf gives "/report.pdf", and "/docs/" gives
                                // "/docs/report.pdf". Backslashes are turned into '/' afterwards.
                                string serverFilePath = ((string.IsNullOrWhiteSpace(taskInfo.TaskServerSavePath) ? "/" : taskInfo.TaskServerSavePath).TrimEnd('/') + "/" + taskInfo.TaskFileName);
                                StringContent savePath = new StringContent(serverFilePath.Replace('\\', '/'), Encoding.UTF8);
                                Trace.WriteLine(serverFilePath.Replace('\\', '/'));
                                savePath.Headers.TryAddWithoutValidation("Content-Disposition", "form-data; name=\"serverSavePath\"");
                                content.Add(savePath);
                            }
                            else
                            {
                                // Piece uploads still send the serverSavePath field, but empty,
                                // while MergeZip later sends the save path in its own form.
                                StringContent savePath = new StringContent("", Encoding.UTF8);
                                savePath.Headers.TryAddWithoutValidation("Content-Disposition", "form-data; name=\"serverSavePath\"");
                                content.Add(savePath);
                            }

                            // TaskId goes out as uuid here and again in MergeZip's form.
                            StringContent uuid = new StringContent(taskInfo.TaskId, Encoding.UTF8);
                            uuid.Headers.TryAddWithoutValidation("Content-Disposition", "form-data; name=\"uuid\"");
                            content.Add(uuid);
                            StringContent uploadSavePath = new StringContent(taskInfo.TaskUser, Encoding.UTF8);
                            uploadSavePath.Headers.TryAddWithoutValidation("Content-Disposition", " form-data; name=\"userId\"");
                            content.Add(uploadSavePath);
                            StringContent filename = new StringContent(uploadFileName, Encoding.UTF8);
                            filename.Headers.TryAddWithoutValidation("Content-Disposition", " form-data; name=\"filename\"");
                            content.Add(filename);
                            fileContent.Headers.Add("Content-Disposition", "form-data; name=\"file\"; filename=\"" + uploadFileName + "\"");
                            content.Add(fileContent, "file", Path.GetFileName(filePath));
                            int executeNum = 0;
                            // The text before the first '~' in the file name is reported as the
                            // piece label in progress messages. A name without '~' reports the
                            // whole name.
                            string[] splitNames = Path.GetFileName(filePath).Split(new char[] { '~' });
                            progress.HttpSendProgress += (sender, e) =>
                            {
                                // Reports only when the percentage reaches a new positive multiple
                                // of 20, so there are at most five messages per request (20, 40,
                                // 60, 80, 100). executeNum holds the last value reported.
                                if (e.ProgressPercentage > 0 && e.ProgressPercentage % 20 == 0 && executeNum != e.ProgressPercentage)
                                {
                                    executeNum = e.ProgressPercentage;

                                    if (UploadProgressEvent != null)
                                    {
                                        if (IsSingleUpload)
                                        {
                                            // The message has the form "sent|total|label|TaskId".
                                            // Sent counts this request's bytes, while total is the
                                            // whole task's TaskFileSize, so in piece mode each
                                            // piece's sent value starts again from zero.
                                            UploadProgressEvent($"{e.BytesTransferred}|{fileSize}|0|{taskInfo.TaskId}", taskInfo);
                                        }
                                        else
                                        {
                                            UploadProgressEvent($"{e.BytesTransferred}|{fileSize}|{splitNames[0]}|{taskInfo.TaskId}", taskInfo);
                                        }

                                    }
                                    Trace.WriteLine($"{e.ProgressPercentage}||{e.BytesTransferred}");
                                }
                            };

                            // The request is sent as HTTP/1.0 together with the token, so a cancel
                            // stops the send.
                            HttpRequestMessage reqMessage = new HttpRequestMessage(HttpMethod.Post, _baseAddress.Uri)
                            {
                                Version = HttpVersion.Version10,
                                Content = content
                            };

                            var response = await client.SendAsync(reqMessage, cancelToken);
                            responseMegObj = response;
                            if (responseMegObj.IsSuccessStatusCode)
                            {
                                resultModel.ExecutingState = 1;
                                resultModel.ResultInfo = "上传成功";
                                // The response body is read here, before the finally block
                                // disposes the response.
                                resultModel.ResultContext = responseMegObj.Content.ReadAsStringAsync().Result;
                                return resultModel;
                            }
                            else
                            {
                                log.Error($"上传请求返回响应状态{responseMegObj.StatusCode}");
                                log.Info($"上传请求返回响应状态{responseMegObj.StatusCode}");
                                // A non-success status waits and loops to the next attempt, just
                                // like a thrown error.
                                await Task.Delay(3000 * RetryNumbe);
                                RetryNumbe++;
                            }
                        }
                    }
                }
                catch (TaskCanceledException ex)
                {
                    // A cancelled send ends the retries at once and returns null. The piece loop
                    // ignores that null, and single mode turns it into a failure.
                    Trace.WriteLine("取消异常不处理" + ex.HelpLink);
                    return null;
                }
                catch (Exception ex)
                {
                    LogHelp.WriteLog($"上传出错：{ex.ToString()},正在第{RetryNumbe}次重试", LogType.Error);
                    log.Error("上传出错：" + ex.ToString());
                    log.Info($"上传出错，正在第{RetryNumbe}次重试");
                    // The delay takes no token, so a cancel made during it is noticed only when
                    // the next send starts.
                    await Task.Delay(3000 * RetryNumbe);
                    RetryNumbe++;
                }
                finally
                {
                    responseMegObj.Dispose();
                }
            }
        }

        /// <summary>
        /// Asks the server to join the uploaded pieces. It posts a form to "/filem" under
        /// UploadBaseUrl(TaskUploadUrl), reads file_uid from the JSON reply and hands it to
        /// PostConsolidationResult, whose string becomes the result. A non-success status returns
        /// an empty string, while network or JSON errors throw to the caller. Both save-path fields
        /// carry TaskServerSavePath without its leading '/', and fileName is the local name of
        /// TaskFilePath.
        /// </summary>
        public string MergeZip(TaskInfo taskInfo)
        {
            using (HttpClient client = new HttpClient())
            {
                var _baseAddress = new UriBuilder(UploadBaseUrl(taskInfo.TaskUploadUrl) + "/filem");
                Dictionary<string, string> nameValues = new Dictionary<string, string>();
                nameValues.Add("userId", taskInfo.TaskUser);
                nameValues.Add("uuid", taskInfo.TaskId);
                nameValues.Add("serverSavePath", taskInfo.TaskServerSavePath?.TrimStart('/'));
                nameValues.Add("uploadSavePath", taskInfo.TaskServerSavePath?.TrimStart('/'));
                nameValues.Add("fileName",Path.GetFileName(taskInfo.TaskFilePath));
                var content = new FormUrlEncodedContent(nameValues);
                using (HttpResponseMessage response = client.PostAsync(_baseAddress.Uri, content).Result)
                {
                    if (response.IsSuccessStatusCode)
                    {
                        LogHelp.WriteLog($"合包请求已发送成功，返回{response.Content.ReadAsStringAsync().Result}", LogType.Info);
                        log.Info($"合包请求已发送成功，返回{response.Content.ReadAsStringAsync().Result}");
                        dynamic jsonObj = JsonConvert.DeserializeObject(response.Content.ReadAsStringAsync().Result);
                        string file_uid = jsonObj.file_uid;
                        return PostConsolidationResult(file_uid, taskInfo);
                    }
                    else
                    {
                        return string.Empty;
                    }
                }
            }
            
        }

        /// <summary>
        /// 上传文件请求委托
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="taskInfo"></param>
        public delegate void UploadProgressEventHandler(object obj, TaskInfo taskInfo);

        /// <summary>
        /// Raised from HttpSendProgress callbacks with a string as obj. With up to four pieces in
        /// flight, handlers may be called from several threads at once.
        /// </summary>
        public event UploadProgressEventHandler UploadProgressEvent;
    }
}
