/*
 * Runs external scene analysers for a task and collects what they produce. The hard parse runs one
 * of three executables from the script folder and returns the analysis.log they write into the
 * task's save folder. The soft parse decrypts a script for the task's file type and runs it inside
 * the host application: a Maya-style batch command, a generated 3ds Max batch file, or Blender in
 * background mode. When remote plugins are configured, the helpers turn the JSON plugin settings
 * into environment "set" lines and, for Max, into a temporary Plugin.UserSettings.ini. The
 * original ini is restored afterwards.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using NLog;
using Newtonsoft.Json;
using TelteBex.Model;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace TelteBex.Util
{
    /// <summary>
    /// Holds only static members; nothing here keeps per-task state between calls.
    /// </summary>
    public class SceneAnalysisHelp
    {
        private static Logger log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// 执行硬解析，与3dsmax，maya无关
        /// </summary>
        public static string ExecuteAnalysisSoftwareVersion(TaskInfo taskInfo, string isMayaOrMax)
        {
            // The selector value picks both the executable and its argument layout; only "1"
            // (analize.exe) takes an extra literal 1 before the save path.
            string analyserName = string.Empty;
            string filename = "analysis.log";
            string cmdArgs = string.Empty;
            // . \运行程序
            if (isMayaOrMax == "0")
            {
                analyserName = "getInfo.exe";
                cmdArgs = $"\"{Path.Combine(GlobalProperty.PyScriptPath, analyserName)}\" \"{taskInfo.TaskFilePath}\" \"{taskInfo.TaskClientSavePath}\"";
            }
            else if (isMayaOrMax == "1")
            {
                analyserName = "analize.exe";
                cmdArgs = $"\"{Path.Combine(GlobalProperty.PyScriptPath, analyserName)}\" \"{taskInfo.TaskFilePath}\" 1 \"{taskInfo.TaskClientSavePath}\"";
            }
            else if (isMayaOrMax == "2")
            {
                analyserName = "blenderH.exe";
                cmdArgs = $"\"{Path.Combine(GlobalProperty.PyScriptPath, analyserName)}\" \"{taskInfo.TaskFilePath}\" \"{taskInfo.TaskClientSavePath}\"";
            }

            string result = string.Empty;
            string err = string.Empty;
            log.Info(string.Format("开始执行硬解析,命令：{0}", cmdArgs));
            // On failure the method logs and returns an empty string, so callers cannot tell a
            // failed run from a missing result file except through the log.
            if (!CmdHelp.ExecuteByCmd(cmdArgs, ref result, ref err))
            {
                log.Error(string.Format("硬解析执行失败，原因：{0}", result));
                return string.Empty;
            }

            log.Info(string.Format("硬解析执行成功,返回内容：{0}", cmdArgs));
            //读取文件
            string resultPath = Path.Combine(taskInfo.TaskClientSavePath, filename);
            if (!File.Exists(resultPath))
            {
                log.Error(string.Format("未能找到硬解析的结果文件，路径{0}不存在", resultPath));
                return string.Empty;
            }

            string analysisResult = File.ReadAllText(resultPath);
            log.Info(string.Format("读取硬解析结果{0}", analysisResult));
            return analysisResult;
        }

        /// <summary>
        /// 执行软解析脚本
        /// </summary>
        public static bool ExecuteSoftAnalysisScript(dynamic application, string softPath, TaskInfo taskInfo)
        {
            // Serves two purposes. For types "0" and "2" it receives the command's error output.
            // For type "1" it holds the path of the Max plugin ini, which the finally block uses
            // to restore the user's settings.
            string softContent = "";
            try
            {
                string scriptFile = string.Empty;
                string fileName = string.Empty;
                // The task file type chooses which encrypted script is decrypted: "0" a .mel
                // script, "1" a MAXScript .ms file, "2" a Python file for Blender.
                if (taskInfo.TaskFileType == "0")
                {
                    fileName = "getFiles.mel";
                }
                else if (taskInfo.TaskFileType == "1")
                {
                    fileName = "analize.ms";
                }
                else if (taskInfo.TaskFileType == "2")
                {
                    fileName = "blenderS.py";
                }
                //解密文件
                if (!DecryptScript(fileName))
                {
                    log.Info("脚本解密失败");
                    return false;
                }

                // The decrypted copy lives in PyScriptPath and is deleted once the run completes,
                // so only the encrypted copy stays on disk.
                scriptFile = Path.Combine(GlobalProperty.PyScriptPath, fileName);
                string cmdArgs = string.Empty;
                string result = string.Empty;
                if (taskInfo.TaskFileType == "0")
                {
                    // Remote plugin mode needs all three: Plugintype 1, non-empty PluginContent
                    // JSON and at least one entry in the application's pluginconfig. Otherwise the
                    // plain local command is used.
                    if ((GlobalProperty.GlobalSettings.Plugintype == 1) && (!string.IsNullOrEmpty(GlobalProperty.GlobalSettings.PluginContent)) && (application.applications.pluginconfig.Count > 0))
                    {
                        // The "set" lines from GetRemoteScripting are prepended so the plugin
                        // environment variables come before the program invocation in the same
                        // command text.
                        cmdArgs = GetRemoteScripting(application) + "\"" + softPath + "\" " + "-batch" + " -file " + "\"" + taskInfo.TaskFilePath + "\"" + " -script " + "\"" + scriptFile + "\"" + "  1  " + "\"" + taskInfo.TaskClientSavePath + "\"";
                        log.Info(string.Format("执行远程脚本命令：{0}", cmdArgs));
                    }
                    else
                    {
                        cmdArgs = "\"" + softPath + "\" " + "-batch" + " -file " + "\"" + taskInfo.TaskFilePath + "\"" + " -script " + "\"" + scriptFile + "\"" + "  1  " + "\"" + taskInfo.TaskClientSavePath + "\"";
                        log.Info(string.Format("执行本地脚本命令：{0}", cmdArgs));
                    }
                    // The command's success flag is not checked here. The method still returns
                    // true once the later steps finish without an exception.
                    CmdHelp.ExecuteByCmd(cmdArgs, ref result, ref softContent);
                    log.Info(string.Format("执行命令返回内容：{0}", softContent));
                }
                else if (taskInfo.TaskFileType == "1")
                {
                    //创建脚本文件
                    StringBuilder sbScript = new StringBuilder();
                    string filepath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "maxSoftAnalysisScript.bat");

                    if ((GlobalProperty.GlobalSettings.Plugintype == 1) && (!string.IsNullOrEmpty(GlobalProperty.GlobalSettings.PluginContent)) && (application.applications.pluginconfig.Count > 0))
                    {
                        //设置UserSetting路径
                        softContent = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Autodesk", "3dsMax", application.applications.softwareconfig.version.ToString() + " - 64bit", "ENU", "Plugin.UserSettings.ini");
                        var PlugInsDir = Path.Combine(Path.GetDirectoryName(softPath), "PlugIns");
                        if (File.Exists(softContent))
                        {
                            // Keeps the user's own ini as "_backup" so the finally block can move
                            // it back after the analysis overwrites it.
                            File.Copy(softContent, softContent + "_backup", true);
                        }
                        StringBuilder sb = new StringBuilder();
                        sb.AppendLine("[Directories]");
                        // Points Max at the PlugIns folder beside the executable; extra key=value
                        // lines from the matched plugin entries follow in the same [Directories]
                        // section.
                        sb.AppendLine($"Additional MAX plug-ins={PlugInsDir}");
                        //解析插件
                        Dictionary<string, string> pluginconfigContent = SearchPlugInIniContent(application, GlobalProperty.GlobalSettings.PluginContent);
                        foreach (var key in pluginconfigContent.Keys)
                        {
                            sb.AppendLine($"{key}={pluginconfigContent[key]}");
                        }
                        sb.AppendLine("[Help]");
                        // Written with the gb2312 encoding rather than the default, so non-ASCII
                        // paths in the ini use that code page.
                        File.WriteAllText(softContent, sb.ToString(), Encoding.GetEncoding("gb2312"));

                        // The environment "set" lines go first in the batch file, so they are in
                        // effect when the Max command on the next line starts.
                        sbScript.AppendLine(GetRemoteScripting(application));

                        // In the batch file, each \\\" becomes \" inside the quoted -mxs argument.
                        // MAXScript then loads the scene quietly, sets the globals inputdir and
                        // inputType="Client" that the script reads, and runs it with filein.
                        sbScript.AppendLine($"\"{softPath}\" -q -mi -mxs \"loadMaxFile @\\\"{taskInfo.TaskFilePath}\\\" quiet:true;global inputdir=@\\\"{taskInfo.TaskClientSavePath}\\\";global inputType=@\\\"Client\\\";filein @\\\"{scriptFile}\\\"\"");
                    }
                    else
                    {
                        //创建脚本文件
                        sbScript.AppendLine($"\"{softPath}\" -q -mi -mxs \"loadMaxFile @\\\"{taskInfo.TaskFilePath}\\\" quiet:true;global inputdir=@\\\"{taskInfo.TaskClientSavePath}\\\";global inputType=@\\\"Client\\\";filein @\\\"{scriptFile}\\\"\"");
                    }
                    // The batch file is rewritten on every call at the application base directory,
                    // so its content always matches the current task.
                    File.WriteAllText(filepath, sbScript.ToString(), Encoding.Default);
                    Process pro = new Process();
                    ProcessStartInfo psi = new ProcessStartInfo(filepath);
                    pro.StartInfo = psi;
                    //设置隐藏命令执行框
                    pro.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    pro.StartInfo.CreateNoWindow = false;
                    //启动批处理命令
                    pro.Start();
                    // Blocks until the batch file, and the Max run it starts, exits, so the output
                    // exists before the source copy and cleanup below.
                    pro.WaitForExit();
                    pro.Dispose();
                    log.Info(string.Format("执行脚本命令：{0}", sbScript.ToString()));
                }
                else if (taskInfo.TaskFileType == "2")
                {
                    // Blender receives the scene path first, then --background and --python with
                    // the script. The literal 1 and the save path follow after the script path.
                    cmdArgs = "\"" + softPath + "\" " + "\"" + taskInfo.TaskFilePath + "\"" + " --background" + " --python " + "\"" + scriptFile + "\"" + "  1  " + "\"" + taskInfo.TaskClientSavePath + "\"";
                    log.Info(string.Format("执行本地脚本命令：{0}", cmdArgs));
                    CmdHelp.ExecuteByCmd(cmdArgs, ref result, ref softContent);
                    log.Info(string.Format("执行命令返回内容：{0}", softContent));
                }

                //复制源文件
                if (File.Exists(taskInfo.TaskFilePath))
                {
                    // Records the original scene path under SourceData\<user>\<task>.
                    // File.WriteAllText does not create folders, so that directory must already
                    // exist, or an IOException reaches the caller.
                    File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SourceData", taskInfo.TaskUser, taskInfo.TaskId, "fileSourcePath.txt"), taskInfo.TaskFilePath);
                    // Copies the scene into the save folder next to the analysis output,
                    // overwriting any earlier copy with the same file name.
                    File.Copy(taskInfo.TaskFilePath, Path.Combine(taskInfo.TaskClientSavePath, Path.GetFileName(taskInfo.TaskFilePath)), true);
                }

                //删除解析脚本
                if (File.Exists(scriptFile))
                {
                    File.Delete(scriptFile);
                }

                return true;
            }
            catch (IOException e)
            {
                // I/O failures propagate to the caller, while every other exception is logged and
                // reported as false. The finally block runs in both cases.
                throw e;
            }
            catch (Exception e)
            {
                log.Error(string.Format("软解析失败：{0}", e.ToString()));
                return false;
            }
            finally
            {
                //还原Max插件配置，备份用后即移走
                if (taskInfo.TaskFileType == "1" && File.Exists(softContent))
                {
                    File.Delete(softContent);
                    if (File.Exists(softContent + "_backup"))
                    {
                        File.Move(softContent + "_backup", softContent);
                    }
                }
            }
        }

        /// <summary>
        /// 获取远程解析脚本
        /// </summary>
        private static string GetRemoteScripting(dynamic application)
        {
            // Collects the "env" values of the matched plugin entries. Each key becomes one "set
            // KEY=VALUE" line, with forward slashes turned into backslashes, e.g. C:/plug/bin
            // becomes C:\plug\bin.
            Dictionary<string, object> pluginconfigContent = SearchPlugInContent(application, GlobalProperty.GlobalSettings.PluginContent);
            StringBuilder sb = new StringBuilder();
            if ((pluginconfigContent != null) && (pluginconfigContent.Count > 0))
            {
                foreach (var key in pluginconfigContent.Keys)
                {
                    string value = pluginconfigContent[key].ToString();
                    value = value.Replace(@"/", @"\");
                    sb.AppendLine("set " + key + "=" + value ?? "");
                }
                log.Info(sb.ToString());
            }
            // A trailing empty line is always appended, so even with no plugins the result ends in
            // a line break before the command that follows it.
            sb.AppendLine();
            return sb.ToString();
        }

        /// <summary>
        /// 解密文件
        /// </summary>
        private static bool DecryptScript(string scriptName)
        {
            try
            {
                // Reads the encrypted script from ScriptPath and writes the plain copy with the
                // same file name into PyScriptPath, which the soft parse then runs.
                string encryptedScriptFile = Path.Combine(GlobalProperty.ScriptPath, scriptName);
                string decryptedScriptFile = Path.Combine(GlobalProperty.PyScriptPath, scriptName);
                AesEncryptHelper.DecryptFile(encryptedScriptFile, decryptedScriptFile, "<SCRIPT_DECRYPTION_PASSWORD>");
                return true;
            }
            catch (Exception e)
            {
                // Never returns false: success gives true and any error is logged and rethrown, so
                // the caller's false branch is only reached through its own catch.
                log.Error(string.Format("解密文件出错,原因：{0}", e.Message));
                throw e;
            }
        }

        /// <summary>
        /// 本地搜索插件ini文件内容
        /// </summary>
        private static Dictionary<string, string> SearchPlugInIniContent(dynamic appm, string content)
        {
            // The expected JSON shape is root key, then library key, then array of entries with
            // version, appVersion and pluginIni. Each pluginIni is an array of objects whose pairs
            // become ini lines.
            Dictionary<string, string> envList = new Dictionary<string, string>();
            try
            {
                var rootList = JsonConvert.DeserializeObject<Hashtable>(content);
                foreach (string libKey in rootList.Keys)
                {
                    var libraryArray = JsonConvert.DeserializeObject<Hashtable>(rootList[libKey]?.ToString());
                    foreach (string appKey in libraryArray.Keys)
                    {
                        // The application's pluginconfig is an array of objects mapping a plugin
                        // key to its installed version; it is reparsed for every library key.
                        var libapp = JsonConvert.DeserializeObject<JArray>(appm.applications.pluginconfig.ToString());
                        foreach (var app in libapp)
                        {
                            var entityins = JsonConvert.DeserializeObject<Hashtable>(app?.ToString());
                            foreach (string pluginKey in entityins.Keys)
                            {
                                foreach (JToken envitem in JsonConvert.DeserializeObject<JArray>(libraryArray[appKey]?.ToString()))
                                {
                                    var version = envitem["version"]?.ToString();
                                    var appVersion = envitem["appVersion"]?.ToString();
                                    var pluginIni = envitem["pluginIni"];
                                    // An entry matches when its version equals the installed
                                    // plugin version and the first four characters of appVersion
                                    // equal the software version. For example, appVersion "2020.1"
                                    // matches version 2020, while an appVersion shorter than four
                                    // characters throws and is rethrown below.
                                    if (version == app[pluginKey]?.ToString() && appVersion.Substring(0, 4) == appm.applications.softwareconfig.version.ToString())
                                    {
                                        foreach (var item in JsonConvert.DeserializeObject<JArray>(pluginIni != null ? pluginIni.ToString() : null))
                                        {
                                            var hasltableItem = JsonConvert.DeserializeObject<Hashtable>(item?.ToString());
                                            foreach (var key in hasltableItem.Keys)
                                            {
                                                // A later match for the same key overwrites the
                                                // earlier value, so each ini key appears once.
                                                envList[key?.ToString()] = hasltableItem[key]?.ToString();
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
                log.Error(string.Format("搜索远程脚本失败：{0}", e.ToString()));
                throw e;
            }
            return envList;
        }


        /// <summary>
        /// Mirrors SearchPlugInIniContent but reads each matched entry's "env" array instead of
        /// "pluginIni", producing environment variables for GetRemoteScripting.
        /// </summary>
        private static Dictionary<string, object> SearchPlugInContent(dynamic appm, string content)
        {
            Dictionary<string, object> envList = new Dictionary<string, object>();
            try
            {
                var rootList = JsonConvert.DeserializeObject<Hashtable>(content);
                foreach (string libkey in rootList.Keys)
                {
                    var libraryArray = JsonConvert.DeserializeObject<Hashtable>(rootList[libkey]?.ToString());
                    foreach (string libappkey in libraryArray.Keys)
                    {
                        var libapp = JsonConvert.DeserializeObject<JArray>(appm.applications.pluginconfig.ToString());
                        foreach (var app in libapp)
                        {
                            var entityins = JsonConvert.DeserializeObject<Hashtable>(app?.ToString());
                            foreach (string pluginKey in entityins.Keys)
                            {
                                foreach (JToken envitem in JsonConvert.DeserializeObject<JArray>(libraryArray[libappkey]?.ToString()))
                                {
                                    var version = envitem["version"]?.ToString();
                                    var appVersion = envitem["appVersion"]?.ToString();
                                    var pluginIni = envitem["env"];
                                    if (version == app[pluginKey]?.ToString() && appVersion.Substring(0, 4) == appm.applications.softwareconfig.version.ToString())
                                    {
                                        foreach (var item in JsonConvert.DeserializeObject<JArray>(pluginIni != null ? pluginIni.ToString() : null))
                                        {
                                            var hasltableItem = JsonConvert.DeserializeObject<Hashtable>(item?.ToString());
                                            foreach (var key in hasltableItem.Keys)
                                            {
                                                // Repeated variables are joined with ";" instead of
                                                // being overwritten. For example, PATH "C:/a" from
                                                // one plugin and "C:/b" from another give
                                                // "C:/a;C:/b".
                                                if (envList.Keys.Contains(key))
                                                {
                                                    envList[key?.ToString()] += ";" + hasltableItem[key];
                                                }
                                                else
                                                {
                                                    envList.Add(key?.ToString(), hasltableItem[key]);
                                                }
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
                // Errors are logged and rethrown, so a malformed plugin configuration ends the
                // soft parse instead of yielding a partial environment.
                log.Error(string.Format("搜索远程脚本失败：{0}", e.ToString()));
                throw e;
            }
            return envList;
        }

    }
}
