/*
 * Prepares a local file for chunked upload and then waits for the farm to join the uploaded
 * chunks. SplitFile cuts the source into numbered chunk files in a target folder and renames each
 * one to carry its number, its MD5, the total chunk count and the source name, using
 * GetMD5HashFromFile for the hash. GetFolderSize sums the sizes of the files left in a folder.
 * PostConsolidationResult polls the farm's status endpoint, whose address comes from
 * UploadBaseUrl, until the join is reported finished. Each step logs both through LogHelp and
 * through a shared NLog logger.
 */
namespace TelteBex.Base
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Net.Http;
    using System.Security.Cryptography;
    using System.Text;
    using System.Threading;
    using NLog;
    using Newtonsoft.Json;
    using TelteBex.Model;
    using TelteBex.Util;

    public class UploadBase : Base
    {
        /// <summary>
        /// 切分文件
        /// </summary>
        /// <param name="filePath">要切分的文件路径</param>
        /// <param name="saveFilePath">切分后的文件保存路径</param>
        public bool SplitFile(string filePath, string saveFilePath)
        {
            try
            {
                LogHelp.WriteLog(string.Format("开始切分文件,filepath:{0},saveFilePath:{1}", filePath, saveFilePath), LogType.Info);
                log.Info(string.Format("开始切分文件,filepath:{0},saveFilePath:{1}", filePath, saveFilePath));

                string fileName = Path.GetFileName(filePath);
                byte[] buffer = new byte[1024];
                using (FileStream file = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    // The chunk size is GetBufferChunkSize's result in megabytes, multiplied by
                    // 1,048,576 to get bytes.
                    int bufferLength = GetBufferChunkSize(file.Length) * 1048576;
                    int cycleCount = 0;

                    // cycleCount is the total chunk count written into every chunk name. A file
                    // smaller than one chunk, including an empty file, gives 1. For example, a 250
                    // MB file with 100 MB chunks gives 262144000 / 104857600 = 2.5, and the
                    // ceiling makes that 3.
                    if (file.Length < bufferLength)
                    {
                        cycleCount = 1;
                    } 
                    else
                    {
                        cycleCount = (int)Math.Ceiling((float)file.Length / bufferLength);
                    }
                    int chunkNum = 1;

                    // Ends when the source has been read to its end. An empty file still produces
                    // its one (empty) chunk.
                    while (file.Position < file.Length || chunkNum == 1)
                    {
                        // Each chunk is first written under its bare zero-padded number, such as
                        // "0003", because its MD5 can only be computed once its content is
                        // complete.
                        string chunkFilePath = Path.Combine(saveFilePath, chunkNum.ToString().PadLeft(4, '0'));
                        using (FileStream chunkFile = new FileStream(chunkFilePath, FileMode.Create))
                        {
                            int curBufferLength = bufferLength;
                            int readedSize = 0;

                            // Copies at most bufferLength bytes in reads of up to 1024 bytes. When
                            // the source runs out, the read returns 0 and ends the last, shorter
                            // chunk early. Position then equals Length, so the outer loop stops
                            // and the number of chunks matches cycleCount.
                            while (curBufferLength > 0 && (readedSize = file.Read(buffer, 0, Math.Min(curBufferLength, 1024))) > 0)
                            {
                                chunkFile.Write(buffer, 0, readedSize);
                                curBufferLength -= readedSize;
                            }
                        }

                        // A final name looks like "0003~<32 hex digits>~3~<source file name>",
                        // with the number, the hash, the total count and the original name
                        // separated by "~".
                        string newName = string.Format("{0}~{1}~{2}~{3}", chunkNum.ToString().PadLeft(4, '0'), this.GetMD5HashFromFile(chunkFilePath), cycleCount.ToString(), fileName);
                        string chunkNewFilePath = Path.Combine(saveFilePath, newName);

                        // File.Move throws if the destination already exists, so a leftover chunk
                        // from an earlier split of the same file is deleted first.
                        if (File.Exists(chunkNewFilePath))
                        {
                            File.Delete(chunkNewFilePath);
                        }

                        File.Move(chunkFilePath, chunkNewFilePath);
                        chunkNum++;
                    }

                    LogHelp.WriteLog(string.Format("切分文件成功,共切分{0}个文件", chunkNum), LogType.Info);
                    log.Info(string.Format("切分文件成功,共切分{0}个文件", chunkNum));
                }
                return true;
            }
            catch (Exception ex)
            {
                // Any failure, including a hashing error rethrown by GetMD5HashFromFile, makes the
                // method return false. Chunk files that were already written stay in saveFilePath.
                log.Info("切分文件失败");
                LogHelp.WriteLog(string.Format("切分文件失败,原因：{0}", ex.Message), LogType.Error);
                log.Error(string.Format("切分文件失败,原因：{0}", ex.Message));
                return false;
            }
        }

        /// <summary>
        /// 获取MD5值
        /// </summary>
        private string GetMD5HashFromFile(string fileName)
        {
            try
            {
                byte[] retVal;
                // The stream covers the whole chunk file and is closed before SplitFile moves that
                // file.
                using (FileStream file = new FileStream(fileName, FileMode.Open))
                using (MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider())
                {
                    retVal = md5.ComputeHash(file);
                }

                StringBuilder enByte = new StringBuilder();
                // Each byte becomes two lowercase hex digits, so MD5's 16 bytes give a
                // 32-character string.
                for (int i = 0; i < retVal.Length; i++)
                {
                    enByte.Append(retVal[i].ToString("x2"));
                }
                return enByte.ToString();
            }
            catch (Exception ex)
            {
                // The wrapper keeps only the inner exception's message, not its type or stack
                // trace.
                throw new Exception("GetMD5HashFromFile() fail, error:" + ex.Message);
            }
        }

        /// <summary>
        /// 获取文件夹大小
        /// </summary>
        public long GetFolderSize(string dirPath)
        {
            long result = 0;
            if (!Directory.Exists(dirPath))
            {
                return 0;
            }

            // Only files directly inside dirPath are counted; subfolders are not searched.
            string[] files = Directory.GetFiles(dirPath);

            foreach (string f in files)
            {
                // If a file disappears between the listing and this check, the whole result
                // becomes 0 rather than a partial sum.
                if (!File.Exists(f))
                {
                    return 0;
                }
                FileInfo fi = new FileInfo(f);
                result += fi.Length;
            }

            System.Diagnostics.Trace.WriteLine(string.Format("获取上传文件剩余大小：{0}", result));
            return result;
        }

        /// <summary>
        /// 告诉农场云文件上传完毕
        /// </summary>
        public string PostConsolidationResult(string file_uid, TaskInfo taskInfo)
        {
            int i = 1;
            string res = string.Empty;

            // Polls until the farm reports status "finished", which gives "ok". Any other status,
            // or none, is polled again; a failure HTTP status (the farm has no joined file for
            // file_uid) ends the wait with string.Empty. Attempts that get no answer are retried
            // without an attempt limit.
            do
            {
                // The placeholder gives the catch log and the finally block an object to use even
                // when PostAsync throws before response is assigned.
                HttpResponseMessage response = new HttpResponseMessage();
                try
                {
                    using (HttpClient client = new HttpClient())
                    {
                        // The status endpoint sits next to the upload path, after UploadBaseUrl
                        // strips any trailing "/file".
                        UriBuilder builder = new UriBuilder(UploadBaseUrl(taskInfo.TaskUploadUrl) + "/filemStatus");

                        FormUrlEncodedContent content = new FormUrlEncodedContent(new Dictionary<string, string>
                        {
                            { "file_uid", file_uid }

                        });
                            
                        LogHelp.WriteLog(string.Format("开始第{0}次执行查询是否合包完成", i), LogType.Info);
                        log.Info(string.Format("开始第{0}次执行查询是否合包完成", i));

                        // Blocks on the task. Network errors arrive as an AggregateException, and
                        // the catch below retries the request.
                        response =  client.PostAsync(builder.Uri, content).Result;

                        if (response.IsSuccessStatusCode)
                        {
                            LogHelp.WriteLog(string.Format("第{0}次执行成功,返回请求状态{1}，返回HTTP状态{2},返回内容：{3}", i, response.IsSuccessStatusCode, response.StatusCode, response.Content), LogType.Info);
                            log.Info(string.Format("第{0}次执行成功,返回请求状态{1}，返回HTTP状态{2},返回内容：{3}", i, response.IsSuccessStatusCode, response.StatusCode, response.Content));

                            // A body that is not JSON throws into the catch and is retried. A body
                            // without a status field leaves res null, which keeps the loop
                            // polling.
                            dynamic retval = JsonConvert.DeserializeObject<dynamic>(response.Content.ReadAsStringAsync().Result);
                            res = retval.status;
                            // The counter only advances on successful HTTP responses. Thrown
                            // attempts are retried under the same number.
                            i = i + 1;
                        }
                        else
                        {
                            // A failure HTTP status (e.g. 404 for a file_uid the farm doesn't
                            // know) ends the wait too.
                            return string.Empty;
                        }
                    }
                    
                }
                catch (Exception ex)
                {
                    LogHelp.WriteLog(string.Format("第{0}次执行失败,返回请求状态{1}，返回HTTP状态{2},返回内容：{3},错误内容:{4}，正在重试", i, response.IsSuccessStatusCode, response.StatusCode, response.Content, ex.ToString()), LogType.Info);
                    log.Error(string.Format("第{0}次执行失败,返回请求状态{1}，返回HTTP状态{2},返回内容：{3},错误内容:{4}，正在重试", i, response.IsSuccessStatusCode, response.StatusCode, response.Content, ex.ToString()));
                }
                finally
                {
                    if (response != null)
                    {
                        response.Dispose();
                    }
                }


                // Waits 5 seconds after every attempt that did not end the wait, including the one
                // that returns "finished".
                Thread.Sleep(5000);
            }
            while (!"finished".Equals(res));

            LogHelp.WriteLog(string.Format("共执行{0}次请求,合包完成，获取完成{1}的结果", i, res), LogType.Info);
            log.Info(string.Format("共执行{0}次请求,合包完成，获取完成{1}的结果", i, res));
            // The caller gets the fixed text "ok", not the status text the farm returned.
            return "ok";
        }

        /// <summary>
        /// 上传地址去掉结尾的 /file（上传方法也接受带 /file 的地址），合包与查询接在其后
        /// </summary>
        protected static string UploadBaseUrl(string uploadUrl)
        {
            // For example, ".../upload/file" becomes ".../upload". ".../file/" and ".../files"
            // stay unchanged because the match must sit exactly at the end. A null uploadUrl
            // throws.
            return uploadUrl.EndsWith("/file") ? uploadUrl.Substring(0, uploadUrl.Length - "/file".Length) : uploadUrl;
        }

        /// <summary>
        /// One static logger is shared by all instances. It receives the same messages that are
        /// also sent to LogHelp.
        /// </summary>
        private static Logger log = LogManager.GetCurrentClassLogger();
    }
}
