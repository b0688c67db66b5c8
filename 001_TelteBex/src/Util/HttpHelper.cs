/*
 * Static HTTP helpers, each creating a new HttpClient and blocking on .Result. One downloads and
 * unpacks a script zip, two POST helpers return the response body or an empty string, and CallApi
 * calls the configured API base URL with token and user headers, retrying only when an exception
 * is thrown.
 */
using NLog;
using TelteBex.Model;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;

namespace TelteBex.Util
{
    public class HttpHelper
    {
        /// <summary>
        /// 日志
        /// </summary>
        private static Logger log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// 文件下载
        /// </summary>
        /// <param name="requestUrl"></param>
        /// <param name="saveFilePath"></param>
        /// <returns></returns>
        public static bool CallFileDownload(string requestUrl, string saveFilePath)
        {
            // Downloads requestUrl to saveFilePath\Script.zip, overwriting any existing file, then
            // extracts it into the same folder; any exception during download, write or extraction
            // is logged and gives false.
            try
            {
                string saveFileFullPath = Path.Combine(saveFilePath, "Script.zip");
                using (HttpClient client = new HttpClient())
                {
                    UriBuilder urlBuilder = new UriBuilder(requestUrl);
                    var resultByte = client.GetByteArrayAsync(urlBuilder.Uri).Result;
                    File.WriteAllBytes(saveFileFullPath, resultByte);

                    SevenZipHelp.UnCompressDirectory(saveFileFullPath, saveFilePath);
                    return true;
                }
            }
            catch (Exception ex)
            {
                LogHelp.WriteLog(string.Format("场景分析软解析脚本下载失败:{0}", ex.Message), LogType.Error);
                log.Error(string.Format("场景分析软解析脚本下载失败:{0}", ex.Message));
                return false;
            }
        }

        /// <summary>
        /// 字符串post请求上传
        /// </summary>
        /// <param name="url"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        public static string PostHttp(string url, string data)
        {
            // Sends data as a JSON body. A non-2xx status and an exception both give an empty
            // string, so callers cannot tell them apart or see the status.
            try
            {
                UriBuilder uriBuilder = new UriBuilder(url);
                var content = new StringContent(data, Encoding.UTF8, "application/json");
                using (var httpclient = new HttpClient())
                {
                    var responseMessage = httpclient.PostAsync(uriBuilder.Uri, content).Result;
                    if (responseMessage.IsSuccessStatusCode)
                    {
                        return responseMessage.Content.ReadAsStringAsync().Result;
                    }

                    return string.Empty;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                return string.Empty;
            }
        }

        /// <summary>
        /// 字符串post请求上传
        /// </summary>
        /// <param name="url"></param>
        /// <param name="userid"></param>
        /// <param name="msg"></param>
        /// <returns></returns>
        public static string PostHttp(string url, string userid, string msg)
        {
            // Same contract, with a form-url-encoded body of userid and msg. LogHelp's sender uses
            // this overload, and errors go only to the console, not back into LogHelp.
            try
            {
                UriBuilder uriBuilder = new UriBuilder(url);
                var content = new FormUrlEncodedContent(new Dictionary<string, string>
                    {
                        { "userid", userid },
                        { "msg", msg }

                    });
                using (var httpclient = new HttpClient())
                {
                    var responseMessage = httpclient.PostAsync(uriBuilder.Uri, content).Result;
                    if (responseMessage.IsSuccessStatusCode)
                    {
                        return responseMessage.Content.ReadAsStringAsync().Result;
                    }

                    return string.Empty;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                return string.Empty;
            }
        }

        /// <summary>
        /// 调用接口
        /// </summary>
        /// <param name="requestPath"></param>
        /// <param name="methodType"></param>
        /// <param name="requestData"></param>
        /// <returns></returns>
        public static ResultApiInfo CallApi(string requestPath, HttpMethod methodType, string requestData)
        {
            // Base and path are joined with one slash, e.g. base "…/api/" and path "user/list"
            // give "…/api/user/list".
            string requestUrl = $"{GlobalProperty.GlobalApiBaseUrl.TrimEnd('/')}/{requestPath}";
            ResultApiInfo resultApiInfo = new ResultApiInfo();
            //重试3次
            for (int i = 1; i <= 3; i++)
            {
                // Placeholder so the catch can log status fields and finally can dispose even when
                // no request completed.
                HttpResponseMessage response = new HttpResponseMessage();
                try
                {
                    using (HttpClient client = new HttpClient())
                    {
                        UriBuilder uriBuilder = new UriBuilder(requestUrl);
                        HttpContent requestContent = new StringContent(requestData);
                        // The token and userid headers are added only when they are non-empty.
                        if (!string.IsNullOrEmpty(GlobalProperty.Token))
                            client.DefaultRequestHeaders.TryAddWithoutValidation("token", GlobalProperty.Token);
                        if (!string.IsNullOrEmpty(GlobalProperty.UserName))
                            client.DefaultRequestHeaders.TryAddWithoutValidation("userid", GlobalProperty.UserName);

                        // Only GET and POST send a request; requestData is the POST body, with
                        // StringContent's default text/plain type.
                        if (HttpMethod.Get == methodType)
                        {
                            response = client.GetAsync(uriBuilder.Uri).Result;
                        }
                        else if (HttpMethod.Post == methodType)
                        {
                            response = client.PostAsync(uriBuilder.Uri, requestContent).Result;
                        }

                        resultApiInfo.ResponseStatus = response.StatusCode.ToString();
                        // The first attempt that gets any response ends the method, even with a
                        // 4xx or 5xx. ResponseStatus holds the status name, ResponseContent is
                        // filled only on 2xx, and ResponseMessage is set only for 400 and 401.
                        if (response.IsSuccessStatusCode)
                        {
                            resultApiInfo.ResponseContent = response.Content.ReadAsStringAsync().Result;
                        }
                        else
                        {
                            //请求的参数格式有错误
                            if (response.StatusCode == HttpStatusCode.BadRequest)
                            {
                                resultApiInfo.ResponseMessage = "请求的参数格式有错误";
                            }
                            //身份验证已过期
                            else if (response.StatusCode == HttpStatusCode.Unauthorized)
                            {
                                resultApiInfo.ResponseMessage = "身份验证已过期";
                            }
                        }
                        LogHelp.WriteLog(string.Format("请求的路径为:{0},参数为：{1},返回结果为{2}", requestUrl, requestData, response.StatusCode));
                        log.Info(string.Format("请求的路径为:{0},参数为：{1},返回结果为{2}", requestUrl, requestData, response.StatusCode));
                        return resultApiInfo;
                    }
                }
                catch (Exception ex)
                {
                    LogHelp.WriteLog(string.Format("第{0}次执行失败,请求路径：{1},返回请求状态{2}，返回HTTP状态{3},返回内容：{4},错误内容:{5}，正在重试", i, requestPath, response.IsSuccessStatusCode, response.StatusCode, response.Content, ex.ToString()), LogType.Error);
                    log.Error(string.Format("第{0}次执行失败,请求路径：{1},返回请求状态{2}，返回HTTP状态{3},返回内容：{4},错误内容:{5}，正在重试", i, requestPath, response.IsSuccessStatusCode, response.StatusCode, response.Content, ex.ToString()));
                    // Only exceptions lead to a retry, waiting 1 s, then 2 s. After the third
                    // failure it also sleeps 3 s, stores the response's text in ResponseMessage
                    // and returns whatever the attempts left in resultApiInfo.
                    System.Threading.Thread.Sleep(1000 * i);
                    if (i == 3)
                    {
                        resultApiInfo.ResponseMessage = response.ToString();
                    }
                }
                finally
                {
                    if (response != null)
                        response.Dispose();
                }
            }
            return resultApiInfo;
        }
    }
}
