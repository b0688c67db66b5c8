/*
 * Compares the local exe versions with the server's version feed and can replace the updater's
 * files from a server zip. GetUpdateVersion reads the assembly version of the chosen exe and sends
 * it with the type. It then deserializes a JSON list of package names. UpdateTelteBexAutoUpdater
 * fetches one named package from the same endpoint and extracts each entry over the program
 * directory. Both methods block on HttpClient tasks and log and swallow any error.
 */
using NLog;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Reflection;
using TelteBex.Model;
using TelteBex.Util;

namespace TelteBex.Business
{
    /// <summary>
    /// 启动时检查更新：客户端与升级程序各以程序目录中 exe 的版本为本地版本
    /// </summary>
    public class CheckUpdateAppVersion
    {
        private static Logger log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// 版本包的基地址（WebApi 下的 version）
        /// </summary>
        public static string TelteBexServerVersionPath
        {
            // A trailing '/' on the WebApi setting is removed before '/version' is appended, so no
            // double slash appears.
            get { return ConfigurationManager.AppSettings.Get("WebApi").TrimEnd('/') + "/version"; }
        }

        /// <summary>
        /// 服务器上比本地新的版本包，新的在前；没有或服务器连不上时为空
        /// </summary>
        /// <param name="type">0 客户端 TelteBex.exe，1 升级程序 TelteBexAutoUpdater.exe</param>
        public List<string> GetUpdateVersion(int type)
        {
            try
            {
                // Any type other than 1, not only 0, selects the client exe.
                var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, type == 1 ? "TelteBexAutoUpdater.exe" : "TelteBex.exe");
                // GetAssemblyName reads the version from the file. A missing exe throws, and the
                // catch turns that into an empty list.
                var version = AssemblyName.GetAssemblyName(exe).Version;
                using (var client = new HttpClient())
                {
                    // .Result blocks the calling thread until the response arrives. Network errors
                    // arrive wrapped in an AggregateException and are handled by the catch.
                    var result = client.GetStringAsync($"{TelteBexServerVersionPath}?type={type}&version={version}").Result;
                    // If the body is JSON null, list is null and list.Count throws, which the
                    // catch turns into an empty list.
                    var list = JsonConvert.DeserializeObject<List<string>>(result);
                    LogHelp.WriteLog(string.Format("检查更新：类型{0}，本地版本{1}，新版本{2}个", type, version, list.Count));
                    return list;
                }
            }
            catch (Exception ex)
            {
                LogHelp.WriteLog(string.Format("检查更新失败:{0}", ex.Message), LogType.Error);
                log.Error(string.Format("检查更新失败:{0}", ex.Message));
                return new List<string>();
            }
        }

        /// <summary>
        /// 下载升级程序的版本包，解压到程序目录（覆盖旧的升级程序）
        /// </summary>
        public void UpdateTelteBexAutoUpdater(string version)
        {
            try
            {
                // The whole package is downloaded into memory before ZipArchive reads it.
                using (var client = new HttpClient())
                using (var zip = new ZipArchive(new MemoryStream(client.GetByteArrayAsync(TelteBexServerVersionPath + "/" + version).Result)))
                {
                    foreach (var entry in zip.Entries)
                    {
                        // Each entry is written to its FullName under the program directory,
                        // replacing existing files; folders are not created. If one entry throws,
                        // entries already extracted stay on disk and the rest are skipped.
                        entry.ExtractToFile(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, entry.FullName), true);
                    }
                }
                // Logged only after every entry has been extracted.
                LogHelp.WriteLog(string.Format("升级程序已更新：{0}", version));
            }
            catch (Exception ex)
            {
                LogHelp.WriteLog(string.Format("升级程序更新失败:{0}", ex.Message), LogType.Error);
                log.Error(string.Format("升级程序更新失败:{0}", ex.Message));
            }
        }
    }
}
