/*
 * Splits solver-specific work (scenario analysis and compression) into abstract methods for
 * subclasses, and supplies shared helpers: decrypting a script file into the Python script folder,
 * and turning a remote plugin configuration into environment-variable lines or ini key/value
 * pairs. GetRemoteScripting passes the global plugin content to SearchPlugInContent and formats
 * each result as a "set key=value" line. SearchPlugInContent and SearchPlugInIniContent walk the
 * same nested JSON: groups, then group keys, then the application's pluginconfig array, matching
 * version entries against plugin versions and the software version. They differ only in the field
 * they read (env or pluginIni) and in how they treat repeated keys.
 */
using Microsoft.CSharp.RuntimeBinder;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using NLog;

using TelteBex.Model;
using TelteBex.Util;

using System;
using System.Collections;
using System.Linq;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;

namespace TelteBex.Base
{
    /// <summary>
    /// 封装软件基本操作的类，实现业务和求解器分开
    /// </summary>
    public abstract class SoftWareBase
    {
        /// <summary>
        /// Protected, so only subclasses can construct it, and it holds no state of its own.
        /// </summary>
        protected SoftWareBase() { }

        /// <summary>
        /// A single logger shared by every instance and subclass, named after this class.
        /// </summary>
        private static Logger log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// 情景分析
        /// </summary>
        /// <param name="taskInfo">任务详情</param>
        /// <returns>执行情景分析结果的内容</returns>
        public abstract ResultModel ExecuteScenarioAnalysis(TaskInfo taskInfo);

        /// <summary>
        /// 执行压缩
        /// </summary>
        /// <param name="taskInfo">压缩详情</param>
        /// <returns>压缩执行结果</returns>
        public abstract ResultModel ExecuteCompress(TaskInfo taskInfo);

        /// <summary>
        /// 解密脚本
        /// </summary>
        /// <param name="scriptName"></param>
        /// <returns></returns>
        public virtual bool DecryptScript(string scriptName)
        {
            // Any failure is logged and rethrown, so callers get an exception instead of false,
            // and true is returned only after decryption finishes.
            try
            {


                // 计算源文件地址与目标文件地址
                string sourceFile = System.IO.Path.Combine(GlobalProperty.ScriptPath, scriptName);
                // The same file name is used in both folders, so the decrypted copy keeps the
                // encrypted file's name under the Python script path.
                string targetFile = System.IO.Path.Combine(GlobalProperty.PyScriptPath, scriptName);
                AesEncryptHelper.DecryptFile(sourceFile, targetFile, "SCRIPT_DECRYPT_KEY_PLACEHOLDER");
                return true;
            }
            catch (Exception ec)
            {
                // Only the exception message is logged here, not the stack trace.
                log.Error(string.Format("解密文件出错,原因：{0}", ec.Message));
                throw ec;
            }
        }

        /// <summary>
        /// 解析远程脚本
        /// </summary>
        /// <param name="appStr"></param>
        /// <returns></returns>
        public virtual string GetRemoteScripting(string appStr)
        {
            // Results depend on GlobalSettings.PluginContent being loaded before this is called.
            Dictionary<string, object> dic = SearchPlugInContent(appStr, GlobalProperty.GlobalSettings.PluginContent);
            StringBuilder sb = new StringBuilder();
            // When nothing matches, the method still returns one blank line from the AppendLine
            // below.
            if (dic != null && dic.Count > 0)
            {

                foreach (KeyValuePair<string, object> item in dic)
                {
                    string key = item.Key;
                    // Forward slashes become backslashes, e.g. "C:/tools/bin" becomes
                    // "C:\tools\bin".
                    string val = item.Value.ToString().Replace("/", "\\");
                    // Each pair becomes one batch line, e.g. "set PATH=a;b".
                    sb.AppendLine("set " + key + "=" + val ?? "");
                }
                // Logged only when at least one variable was found.
                log.Info(sb.ToString());

            }
            // A trailing blank line ends the block.
            sb.AppendLine();
            return sb.ToString();
        }


        /// <summary>
        /// 解析远程Ini配置
        /// </summary>
        /// <param name="appStr"></param>
        /// <param name="content"></param>
        /// <returns></returns>
        public virtual Dictionary<string, string> SearchPlugInIniContent(string appStr, string content)
        {
            // Parsed as dynamic, so members such as applications.pluginconfig are resolved at run
            // time; this parse sits outside the try, so a bad appStr is not logged here.
            dynamic app = JsonConvert.DeserializeObject<object>(appStr);
            Dictionary<string, string> dic = new Dictionary<string, string>();
            try
            {
                // The content must be a JSON object of groups, each an object whose values are
                // arrays of version entries.
                Hashtable groups = JsonConvert.DeserializeObject<Hashtable>(content);
                foreach (string groupName in groups.Keys)
                {
                    Hashtable group = JsonConvert.DeserializeObject<Hashtable>(groups[groupName]?.ToString());
                    foreach (string key in group.Keys)
                    {
                        // pluginconfig is parsed again for every group key; each element is an
                        // object mapping plugin names to versions.
                        dynamic plugins = JsonConvert.DeserializeObject<JArray>(app.applications.pluginconfig.ToString());
                        foreach (var plugin in plugins)
                        {
                            dynamic pluginTable = JsonConvert.DeserializeObject<Hashtable>(plugin?.ToString());
                            foreach (string pluginKey in pluginTable.Keys)
                            {
                                foreach (var item in JsonConvert.DeserializeObject<JArray>(group[key]?.ToString()))
                                {
                                    string version = item["version"]?.ToString();
                                    string appVersion = item["appVersion"]?.ToString();
                                    JToken result = item["pluginIni"];

                                    // Example: an entry with version "2.1" and appVersion "2021.3"
                                    // matches plugin {"p":"2.1"} when softwareconfig.version is
                                    // "2021". An appVersion shorter than four characters makes
                                    // Substring throw, which is then logged and rethrown.
                                    if (version == plugin[pluginKey]?.ToString() && appVersion.Substring(0, 4) == app.applications.softwareconfig.version.ToString())
                                    {
                                        // pluginIni is an array of objects, and every key/value
                                        // pair in them is copied as a string.
                                        foreach (var item2 in JsonConvert.DeserializeObject<JArray>(result?.ToString()))
                                        {
                                            Hashtable result1 = JsonConvert.DeserializeObject<Hashtable>(item2?.ToString());
                                            foreach (var key1 in result1.Keys)
                                            {
                                                // Unlike the env search, a duplicate ini key from a
                                                // second matching entry replaces the first value.
                                                dic[key1?.ToString()] = result1[key1]?.ToString();
                                            }
                                        }

                                    }
                                }
                            }
                        }
                    }
                }


            }
            catch (Exception e)
            {
                // The full exception text, including the stack, is logged before it is rethrown.
                log.Error(string.Format("搜索远程脚本失败：{0}", e.ToString()));
                throw e;
            }
            // The dictionary is empty when no entry matched.
            return dic;
        }

        /// <summary>
        /// 解析远程脚本
        /// </summary>
        /// <param name="appStr"></param>
        /// <param name="content"></param>
        /// <returns></returns>
        public virtual Dictionary<string, object> SearchPlugInContent(string appStr, string content)
        {
            dynamic app = JsonConvert.DeserializeObject<object>(appStr);
            Dictionary<string, object> dic = new Dictionary<string, object>();
            try
            {
                Hashtable groups = JsonConvert.DeserializeObject<Hashtable>(content);
                foreach (string groupName in groups.Keys)
                {
                    Hashtable group = JsonConvert.DeserializeObject<Hashtable>(groups[groupName]?.ToString());
                    foreach (string key in group.Keys)
                    {
                        // Each element of the pluginconfig array maps plugin names to version
                        // strings.
                        dynamic plugins = JsonConvert.DeserializeObject<JArray>(app.applications.pluginconfig.ToString());
                        foreach (var plugin in plugins)
                        {
                            dynamic pluginTable = JsonConvert.DeserializeObject<Hashtable>(plugin?.ToString());
                            foreach (string pluginKey in pluginTable.Keys)
                            {
                                foreach (var item in JsonConvert.DeserializeObject<JArray>(group[key]?.ToString()))
                                {
                                    string version = item["version"]?.ToString();
                                    string appVersion = item["appVersion"]?.ToString();
                                    JToken result = item["env"];

                                    // This uses the same match rule as the ini search: the entry
                                    // version must equal the plugin's version, and the first four
                                    // characters of appVersion must equal the software version.
                                    if (version == plugin[pluginKey]?.ToString() && appVersion.Substring(0, 4) == app.applications.softwareconfig.version.ToString())
                                    {
                                        // env is an array of objects, and each of their keys
                                        // becomes a variable name.
                                        foreach (var item2 in JsonConvert.DeserializeObject<JArray>(result?.ToString()))
                                        {
                                            Hashtable result1 = JsonConvert.DeserializeObject<Hashtable>(item2?.ToString());
                                            foreach (var key1 in result1.Keys)
                                            {
                                                // Values for a repeated key are joined with ";",
                                                // e.g. PATH "a" and then "b" gives "a;b".
                                                if (dic.Keys.Contains(key1))
                                                {
                                                    dic[key1?.ToString()] = dic[key1?.ToString()] + ";" + result1[key1];
                                                    continue;
                                                }
                                                // The first occurrence keeps the raw JSON value
                                                // object, which GetRemoteScripting later converts to
                                                // a string.
                                                dic.Add(key1?.ToString(), result1[key1]);
                                            }
                                        }

                                    }
                                }
                            }
                        }
                    }
                }


            }
            catch (Exception e)
            {
                // The exception is logged in full and rethrown, so a malformed group or entry
                // aborts the whole search.
                log.Error(string.Format("搜索远程脚本失败：{0}", e.ToString()));
                throw e;
            }
            // Keys appear in the order they were first matched, across groups, plugins and
            // entries.
            return dic;
        }



    }
}
