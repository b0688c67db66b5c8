/*
 * Downloads one URL into one local file and retries failed attempts. Before each attempt it sends
 * a custom start header holding the current size of the local file, or 0 if the file is absent. It
 * then reads the whole response into memory and writes it with FileMode.Create, which replaces
 * what the file held. A non-success status is thrown, so it is retried like any other general
 * error, and the caller only learns true or false.
 */
using Newtonsoft.Json;
using NLog;
using TelteBex.Base;
using TelteBex.Model;
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Handlers;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

namespace TelteBex.Util
{
    /// <summary>
    /// Has no cancellation token and no progress event; its only state is the static logger.
    /// </summary>
    public class RealtimeDownload
    {

        #region 字段、属性

        private static NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();
        #endregion

        #region 下载文件块


        /// <summary>
        /// 下载文件
        /// </summary>
        /// <param name="downloadUrlPath">文件下载路径</param>
        /// <param name="savefilepath">本地保存路径</param>
        /// <returns></returns>
        public async Task<bool> HttpDownload
                                (string downloadUrlPath, string savefilepath)
        {
            //创建一个计时器
            Stopwatch sw = new Stopwatch();
            sw.Restart();

            //执行任务次数，出错后重新执行任务
            int RetryNumbe = 1;
            // RetryNumbe starts at 1 and rises on each general exception, so the ninth failure
            // brings it to 10 and the method returns false after nine attempts.
            while (true)
            {
                //重试10次失败放弃
                if (RetryNumbe == 10)
                {
                    LogHelp.WriteLog("边渲边下载重试10次失败，返回下载失败", LogType.Error);
                    log.Error("边渲边下载重试10次失败，返回下载失败");
                    return false;
                }

                HttpResponseMessage responseMegObj = new HttpResponseMessage();
                try
                {

                    using (HttpClient client = new HttpClient())
                    {

                        // The header value is the existing length as decimal text, so a 2048-byte
                        // local file sends start: 2048. No Range header is sent.
                        if (File.Exists(savefilepath))
                        {
                            string length = new FileInfo(savefilepath).Length.ToString();
                            log.Info("边渲边下载的文件存在，文件大小" + length);
                            client.DefaultRequestHeaders.TryAddWithoutValidation("start", length);
                        }
                        else
                        {
                            client.DefaultRequestHeaders.TryAddWithoutValidation("start", "0");
                        }


                        #region  下载文件


                        ///设置请求超时时间
                        client.Timeout = System.Threading.Timeout.InfiniteTimeSpan;
                        UriBuilder link = new UriBuilder(downloadUrlPath);
                        //发送请求并获取反馈请求
                        HttpResponseMessage message = await client.GetAsync(link.Uri);
                        responseMegObj = message;
                        //获取响应
                        if (responseMegObj.IsSuccessStatusCode)
                        {
                            sw.Stop();
                            Trace.WriteLine("用时：" + sw.ElapsedMilliseconds);
                            //获取响应的流
                            using (Stream stream = responseMegObj.Content.ReadAsStreamAsync().Result)
                            {

                                // The buffer is sized from stream.Length, so the whole body is
                                // held in memory. A single Read call copies into it, and the Seek
                                // returns the stream to its start.
                                byte[] byteArray = new byte[stream.Length];
                                stream.Read(byteArray, 0, byteArray.Length);
                                stream.Seek(0, System.IO.SeekOrigin.Begin);
                                /////把byte数组写入文件   
                                using (FileStream fstream = new FileStream(savefilepath, FileMode.Create))
                                using (BinaryWriter write = new BinaryWriter(fstream))
                                {
                                    write.Write(byteArray);
                                }
                                return true;
                            }
                        }
                        else
                        {

                            log.Error(string.Format("边渲边下返回响应状态{0}", responseMegObj.StatusCode));
                            LogHelp.WriteLog(string.Format("边渲边下返回响应状态{0}", responseMegObj.StatusCode), LogType.Info);
                            // Throwing sends a bad status into the general catch below, where it
                            // is retried after 3 s.
                            throw new Exception(string.Format("边渲边下返回响应状态{0}", responseMegObj.StatusCode));
                        }
                        #endregion

                    }
                }
                catch (TaskCanceledException ce)
                {
                    Trace.WriteLine("取消异常不处理" + ce.HelpLink);

                    // Cancellation ends the loop and the method returns false.
                    break;
                }
                catch (IOException ioe)
                {
                    LogHelp.WriteLog(string.Format("下载出错{0}", ioe.Message), LogType.Error);
                    log.Error(string.Format("下载出错{0}", ioe.Message));
                    // I/O errors are not retried.
                    return false;
                }
                catch (Exception e)
                {
                    LogHelp.WriteLog(string.Format("下载出错了{0},正在第{1}次重试", e.Message, RetryNumbe), LogType.Error);
                    log.Error("下载出错了：" + e.ToString());
                    log.Info(string.Format("下载出错，正在第{0}次重试", RetryNumbe));
                    // The 3 s pause blocks the calling thread.
                    Thread.Sleep(3000);
                    RetryNumbe++;
                    continue;
                }
                finally
                {
                    // Disposes this attempt's response, or the placeholder if the request never
                    // returned.
                    responseMegObj.Dispose();
                }

            }
            return false;
        }
        #endregion


    }
}
