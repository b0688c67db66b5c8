/*
 * Reads a base web address from a config file beside the executable and posts JSON to paths
 * appended to it, returning the response body or an empty string. It also lists the physical
 * addresses of the machine's network interfaces.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text;

namespace UninstallQuestionnaire.Util
{
    public static class HttpHelper
    {

        /// <summary>
        /// Set on first use of the class; if the config lookup throws here, the type fails to
        /// initialize and no member can be called.
        /// </summary>
        public static string WebUrl = GetIndexConfigValue("WebApi");


        /// <summary>
        /// 获取指定配置文件的单个节点配置值
        /// </summary>
        /// <param name="key">要获取的Value值的键</param>

        public static string GetIndexConfigValue(string key)
        {
            var configFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TelteBex.exe.config");
            if (string.IsNullOrEmpty(configFile))
            {
                throw new Exception("请检查应用程序配置文件 appSettings 节点，是否存在 indexConfig 且 value 不为空的配置节！");
            }
            if (!File.Exists(configFile))
            {
                throw new Exception(string.Format("配置文件不存在：{0}", configFile));
            }
            var config = ConfigurationManager.OpenMappedExeConfiguration(new ExeConfigurationFileMap { ExeConfigFilename = configFile }, ConfigurationUserLevel.None);
            // A missing key yields a null setting, so reading Value throws.
            return config.AppSettings.Settings[key].Value;
        }

        /// <summary>
        /// 执行post的方法
        /// </summary>
        public static string PostHttp(string url, string data)
        {
            try
            {
                // Joined with no separator: a base ending in "/api" plus "/survey" gives
                // "/api/survey", so url must carry its own leading slash.
                UriBuilder q = new UriBuilder(WebUrl + url);
                using (StringContent content = new StringContent(data, Encoding.UTF8, "application/json"))
                using (HttpClient client = new HttpClient())
                using (HttpResponseMessage resultResponse = client.PostAsync(q.Uri, content).Result)
                {
                    // A non-success status and a thrown exception both give an empty string, so
                    // callers cannot tell them apart.
                    return resultResponse.IsSuccessStatusCode ? resultResponse.Content.ReadAsStringAsync().Result : string.Empty;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                return string.Empty;
            }

        }

        public static List<string> GetMacByNetworkInterface()
        {
            List<string> macs = new List<string>();
            NetworkInterface[] nis = NetworkInterface.GetAllNetworkInterfaces();
            foreach (NetworkInterface ni in nis)
            {
                // ToString gives uppercase hex digits without separators; interfaces with no
                // hardware address add an empty string.
                macs.Add(ni.GetPhysicalAddress().ToString());
            }
            return macs;
        }
    }
}
