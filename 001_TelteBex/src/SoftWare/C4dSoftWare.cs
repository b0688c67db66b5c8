/*
 * Analyzes Cinema 4D scene files and packages the files they depend on. ExecuteScenarioAnalysis
 * runs an external C4Danalize.exe to read the scene's version from analysis.log. It then picks the
 * configured C4D executable whose version is nearest at or above that version.
 * ExecuteSoftAnalysisScript decrypts a plugin script, copies it into that install's plugins folder
 * and runs C4D without a GUI, and the analysis.log it leaves is wrapped into the result. The soft
 * run also records the scene's original path in SourceData/<user>/<task>/fileSourcePath.txt, which
 * ExecuteCompress needs: ParsingC4dAnalysisJson mirrors the scene and the dependencies listed as
 * found into a Temp folder, which is then compressed. Outcomes are reported through
 * ResultModel.ExecutingState, 1 on success and -1 with a ResultInfo message on failure.
 */
using NLog;
using Newtonsoft.Json;
using TelteBex.Base;
using TelteBex.Model;
using TelteBex.Util;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace TelteBex.SoftWare
{
    /// <summary>
    /// C4D-specific implementation of the SoftWareBase hooks for scene analysis, script decryption
    /// and dependency compression.
    /// </summary>
    public class C4dSoftWare : SoftWareBase
    {
        /// <summary>
        /// Static logger shared by all instances; each message below is written both to LogHelp and
        /// to this NLog logger.
        /// </summary>
        private static Logger log = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Analysis runs in two stages: a stand-alone hard parse that only learns the scene's C4D
        /// version, then a soft parse inside the matching C4D install, whose analysis.log becomes
        /// ResultContext. A failing tool, a missing version or a missing install path returns early
        /// with -1. Exceptions from reading or deserializing the first analysis.log, or from the
        /// version parsing below, are not caught in this method.
        /// </summary>
        public override ResultModel ExecuteScenarioAnalysis(TaskInfo taskInfo)
        {
            ResultModel result = new ResultModel();
            result.TaskInfo = taskInfo;
            // Each path is wrapped in quotes so that paths with spaces reach the tool as single
            // arguments, in the order tool, scene file, output folder.
            string cmdCommand = "\"" + Path.Combine(GlobalProperty.PyScriptPath, "C4Danalize.exe") + "\" \"" + taskInfo.TaskFilePath + "\" \"" + taskInfo.TaskClientSavePath + "\"";
            string error = string.Empty;
            string output = string.Empty;
            LogHelp.WriteLog(string.Format("开始执行硬解析,命令：{0}", cmdCommand), LogType.Info);
            log.Info(string.Format("开始执行硬解析,命令：{0}", cmdCommand));
            // ExecuteByCmd reports failure through its return value and fills error by ref; output
            // is not read afterwards.
            if (!CmdHelp.ExecuteByCmd(cmdCommand, ref error, ref output))
            {
                LogHelp.WriteLog(string.Format("硬解析执行失败，原因：{0}", error), LogType.Error);
                log.Error(string.Format("硬解析执行失败，原因：{0}", error));
                result.ExecutingState = -1;
                result.ResultInfo = "硬解析失败";
                return result;
            }
            LogHelp.WriteLog(string.Format("硬解析执行成功,返回内容：{0}", cmdCommand), LogType.Info);
            log.Info(string.Format("硬解析执行成功,返回内容：{0}", cmdCommand));
            // The hard parse must leave its JSON in analysis.log inside the client save folder,
            // and the version is taken from applications.softwareconfig.version.
            string analysis_file = Path.Combine(taskInfo.TaskClientSavePath, "analysis.log");
            if (!File.Exists(analysis_file))
            {
                LogHelp.WriteLog(string.Format("未能找到硬解析的结果文件，路径{0}不存在", analysis_file), LogType.Error);
                log.Error(string.Format("未能找到硬解析的结果文件，路径{0}不存在", analysis_file));
                result.ExecutingState = -1;
                result.ResultInfo = string.Format("未能找到硬解析的结果文件，路径{0}不存在", analysis_file);
                return result;
            }
            string analysisJson = File.ReadAllText(analysis_file);
            dynamic analysisObj = JsonConvert.DeserializeObject<dynamic>(analysisJson);
            string version = null;
            // Null-conditional access on the dynamic JSON leaves version null when any level of
            // that path is missing, and the next check turns that into a failure.
            if ((analysisObj?.applications?.softwareconfig?.version)!=null)
                version= (analysisObj?.applications?.softwareconfig?.version)?.ToString();
            if (version == null)
            {
                result.ExecutingState = -1;
                result.ResultInfo = "无法解析出软件版本";
                return result;
            }
            string softpluginpath = string.Empty;
            // C4dSoftWarePath holds comma-separated entries such as "C4DR21~<exe path>"; an empty
            // setting fails the task with "invalid software address".
            if (GlobalProperty.GlobalSettings.C4dSoftWarePath != null && !string.IsNullOrEmpty(GlobalProperty.GlobalSettings.C4dSoftWarePath))
            {
                var appsettingsstr = GlobalProperty.GlobalSettings.C4dSoftWarePath;
                Dictionary<int, string> plist = new Dictionary<int, string>();
                List<int> c4dversionlist = new List<int>();
                foreach (var item in appsettingsstr.Split(','))
                {
                    // Entries with a blank or no path after '~' (a trailing comma gives an empty
                    // entry) are skipped, so a version listed without an install path is never chosen.
                    if(!string.IsNullOrWhiteSpace(item.Split('~').ElementAtOrDefault(1)))
                    {
                        // Each entry with a path must look like "C4DR<number>~<exe path>". A
                        // non-numeric version throws FormatException, and a repeated version makes
                        // Dictionary.Add throw. None of these are caught in this method.
                        var key =Convert.ToInt32(item.Split('~')[0].Replace("C4DR",""));
                        plist.Add(key, item.Split('~')[1]);
                        c4dversionlist.Add(key);
                    }

                }
                // The scene version loses its 'R' before parsing, so "R21" becomes 21; text that
                // is not an integer after that throws FormatException, which is not caught here.
                int c4dversion = Convert.ToInt32(version.Replace("R", ""));
                // List.Find returns default(int), 0, when no configured version is at or above the
                // scene's, so 0 doubles as "not found". The list is sorted first, so Find takes the
                // nearest version: with settings "C4DR21~a,C4DR19~b" a R19 scene picks R19.
                c4dversionlist.Sort();
                int recentlyversion = c4dversionlist.Find(m=>m>=c4dversion);
                if(recentlyversion==0)
                {
                    result.ExecutingState = -1;
                    result.ResultInfo = string.Format("当前文件为C4D:{0}文件,请在设置中指定C4D{1}安装路径", version,version);
                    return result;
                }
                // This is the exe path mapped to the chosen version. ExecuteSoftAnalysisScript
                // uses its folder to locate the plugins directory.
                softpluginpath = plist[recentlyversion];
            }
            else
            {
                result.ExecutingState = -1;
                result.ResultInfo = "无效的软件地址";
                return result;
            }
            // The soft parse's ResultModel replaces the one built so far, and only ExecutingState
            // 1 continues.
            result = ExecuteSoftAnalysisScript(analysisJson, softpluginpath, taskInfo);
            if (result.ExecutingState != 1)
                return result;
            // The same analysis.log is read again, now as UTF-8, after the C4D run. This time the
            // JSON must carry a non-empty analysis_log property, otherwise the plugin is taken to
            // have produced nothing.
            string analysis_log = Path.Combine(taskInfo.TaskClientSavePath, "analysis.log");
            if (!File.Exists(analysis_log))
            {
                result.ExecutingState = -1;
                result.ResultInfo = "没有找到analysis.log文件";
                return result;
            }
            Encoding encode = Encoding.UTF8;
            string jstr = File.ReadAllText(analysis_log, encode);
            if (string.IsNullOrEmpty(jstr))
            {
                result.ExecutingState = -1;
                result.ResultInfo = "分析结果为空，可能是插件加载失败导致的";
                return result;
            }
            dynamic jobj = JsonConvert.DeserializeObject<dynamic>(jstr);
            // If the file holds JSON null, jobj is null and the whole expression is null, so this
            // check fails as well.
            if (string.IsNullOrEmpty(jobj?.analysis_log?.ToString()))
            {
                result.ExecutingState = -1;
                result.ResultInfo = "分析结果为空，可能是插件加载失败导致的";
                return result;
            }
            // applications, settings and analysis_log are stored as JSON text through
            // JToken.ToString. The file name comes from the task, and the _uc fields and slaves_uc
            // get fixed values.
            AnalysisJsonObj logobj = new AnalysisJsonObj();
            logobj.analysis_log = jobj?.analysis_log?.ToString();
            logobj.applications = jobj?.applications?.ToString();
            logobj.analysis_file = taskInfo.TaskFileName;
            logobj.applications_uc = null;
            logobj.settings = jobj?.settings?.ToString();
            logobj.settings_uc = null;
            logobj.slaves_uc = 5;
            LogHelp.WriteLog("分析成功", LogType.Info);
            log.Info("分析成功");
            result.ExecutingState = 1;
            result.ResultContext = JsonConvert.SerializeObject(logobj);
            result.ResultInfo = "分析成功";
            return result;
        }

        /// <summary>
        /// 执行软解析脚本
        /// </summary>
        /// <param name="appstr"></param>
        /// <param name="softPath"></param>
        /// <param name="taskInfo"></param>
        /// <returns></returns>
        private ResultModel ExecuteSoftAnalysisScript(string appstr, string softPath, TaskInfo taskInfo)
        {
            // The method decrypts lzyrender.pyp into PyScriptPath, installs it in the plugins
            // folder beside softPath, then runs that C4D executable on the scene.
            ResultModel result = new ResultModel();

            dynamic jobj = JsonConvert.DeserializeObject<dynamic>(appstr);
            try
            {
                string scriptName = "lzyrender.pyp";
                // If decryption fails, the method returns before anything is copied. If it
                // succeeds, the script is then looked for in PyScriptPath.
                if (!DecryptScript(scriptName))
                {
                    LogHelp.WriteLog(string.Format("脚本解密失败"), LogType.Info);
                    log.Info(string.Format("脚本解密失败"));
                    result.ExecutingState = -1;
                    result.ResultInfo = "脚本解密失败";
                    return result;
                }
                string scriptpath = Path.Combine(GlobalProperty.PyScriptPath, scriptName);
                // The plugin goes to a plugins folder next to the chosen exe. File.Copy overwrites
                // an older copy but does not create the folder, so a missing folder raises an
                // IOException that is caught below.
                string loadpluginpath = Path.Combine(Path.GetDirectoryName(softPath), "plugins");

                if (!File.Exists(scriptpath))
                {
                    LogHelp.WriteLog(string.Format("找不到解密脚本"), LogType.Info);
                    log.Info(string.Format("找不到解密脚本"));
                    result.ExecutingState = -1;
                    result.ResultInfo = "找不到解密脚本";
                    return result;
                }
                //拷贝解密脚本到插件加载目录
                File.Copy(scriptpath, Path.Combine(loadpluginpath, scriptName), true);
                //组成软解析命令
                string output = string.Empty;
                string error = string.Empty;
                // The arguments after -nogui are the quoted scene path, the literal 1 and the
                // quoted output folder.
                string cmdCommand = "\"" + softPath + "\" -nogui \"" + taskInfo.TaskFilePath + "\" 1 \"" + taskInfo.TaskClientSavePath + "\"";
                LogHelp.WriteLog(string.Format("执行本地脚本命令：{0}", cmdCommand), LogType.Info);
                log.Info(string.Format("执行本地脚本命令：{0}", cmdCommand));
                // The return value is ignored, so this method reports success whenever no
                // exception occurs, and the caller judges the run by the content of analysis.log.
                CmdHelp.ExecuteByCmd(cmdCommand, ref error, ref output);
                LogHelp.WriteLog(string.Format("执行命令返回内容：{0}", output), LogType.Info);
                log.Info(string.Format("执行命令返回内容：{0}", output));
                //复制数据文件到分析结果目录
                if (File.Exists(taskInfo.TaskFilePath))
                {
                    // This records the scene's original full path for ParsingC4dAnalysisJson,
                    // which later rebuilds the folder layout from it. WriteAllText needs the
                    // SourceData/<user>/<task> folder to exist already; otherwise an IOException
                    // ends the method with -1.
                    File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SourceData", taskInfo.TaskUser, taskInfo.TaskId, "fileSourcePath.txt"), taskInfo.TaskFilePath);
                    // A copy of the scene also goes into the save folder, replacing any earlier
                    // copy.
                    File.Copy(taskInfo.TaskFilePath, Path.Combine(taskInfo.TaskClientSavePath, Path.GetFileName(taskInfo.TaskFilePath)), true);
                }
                if (File.Exists(scriptpath))
                {
                    // Only the decrypted copy in PyScriptPath is removed; the one in the plugins
                    // folder stays.
                    File.Delete(scriptpath);
                }
                result.ExecutingState = 1;
                result.ResultInfo = "软解析成功";
                return result;
            }
            catch (IOException ex)
            {
                // Both handlers return the exception message as ResultInfo; this branch covers
                // copy and write errors and missing folders.
                result.ExecutingState = -1;
                result.ResultInfo = ex.Message;
                return result;
            }
            catch (Exception ex)
            {
                result.ExecutingState = -1;
                result.ResultInfo = ex.Message;
                return result;
            }

        }
        public override bool DecryptScript(string scriptName)
        {
            return base.DecryptScript(scriptName);
        }


        /// <summary>
        /// softWare拷贝文件压缩
        /// </summary>
        /// <param name="taskInfo"></param>
        /// <returns></returns>
        public override ResultModel ExecuteCompress(TaskInfo taskInfo)
        {
            // This needs a prior soft analysis of the same task, because the mirroring step reads
            // the fileSourcePath.txt that the analysis wrote. The scene and its found dependencies
            // are gathered under Temp before compression.
            ResultModel result = new ResultModel();
            result = ParsingC4dAnalysisJson(taskInfo, taskInfo.TaskFilePath);
            if (result.ExecutingState != 1)
                return result;
            // Temp sits beside the save folder, where ParsingC4dAnalysisJson placed the mirrored
            // files. Both the Temp path and the save path are passed to the archiver helper.
            string tempPath = Path.Combine(new DirectoryInfo(taskInfo.TaskClientSavePath).Parent.FullName, "Temp");
            if (!Util.SevenZipHelp.CompressDirectory(tempPath, taskInfo.TaskClientSavePath))
            {
                result.ExecutingState = -1;
                result.ResultInfo = "压缩失败";
                return result;
            }

            result.ExecutingState = 1;
            result.ResultInfo = "压缩成功";
            return result;
        }

        /// <summary>
        /// The scene file and each dependency the task config lists as found are copied into Temp,
        /// keeping each file's original folder path without the drive colon. A listed file that no
        /// longer exists stops the copying and fails the task. IO errors and any other exception,
        /// including malformed config JSON, end in -1 with a logged message.
        /// </summary>
        private ResultModel ParsingC4dAnalysisJson(TaskInfo taskInfo, string fileSourcePath)
        {
            ResultModel result = new ResultModel();
            try
            {
                // fileSourcePath is used as a directory here; the caller passes taskInfo.TaskFilePath
                // as that directory.
                string sourceFilePath = Path.Combine(fileSourcePath, taskInfo.TaskFileName);
                string filesourcePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SourceData", taskInfo.TaskUser, taskInfo.TaskId, "fileSourcePath.txt");
                //创建临时文件夹
                string destFileParentPath = Path.Combine(Path.GetDirectoryName(taskInfo.TaskClientSavePath), "Temp");
                // Example: if fileSourcePath.txt holds D:\proj\scene\a.c4d, its folder
                // D:\proj\scene loses ':' and leading separators to become D\proj\scene, so the
                // copy lands in Temp\D\proj\scene. The stripping keeps Path.Combine from
                // discarding Temp in favour of a rooted path.
                string destFilePath= Path.Combine(destFileParentPath, Path.GetDirectoryName(File.ReadAllText(filesourcePath)).Replace(":", "").TrimStart('/', '\\'));
                if (!Directory.Exists(destFilePath))
                {
                    Directory.CreateDirectory(destFilePath);
                }
                File.Copy(sourceFilePath, Path.Combine(destFilePath, taskInfo.TaskFileName), true);
                //读取约束配置信息
                Hashtable ht = JsonConvert.DeserializeObject<Hashtable>(taskInfo.TaskConfig);
                foreach (var item in ht.Keys)
                {
                    Hashtable itemKv = JsonConvert.DeserializeObject<Hashtable>(ht[item].ToString());
                    if (!item.Equals("global"))
                    {
                        foreach (var itemKey in itemKv.Keys)
                        {
                            // Only a "files" array inside a non-global section is used, and each
                            // element needs checkResult, path and filename.
                            if (itemKey.Equals("files"))
                            {
                                //其他信息配置方式
                                var filejObj = JsonConvert.DeserializeObject<Newtonsoft.Json.Linq.JArray>(itemKv[itemKey].ToString());
                                for (int fileCount = 0; fileCount < filejObj.Count(); fileCount++)
                                {
                                    // checkResult is compared with "found" ignoring case. An
                                    // element without checkResult makes ToLower throw
                                    // NullReferenceException, which is reported by the JSON-format
                                    // catch.
                                    if ((filejObj[fileCount]["checkResult"]?.ToString()).ToLower().Equals("found"))
                                    {
                                        // A missing path or filename passes null to Path.Combine,
                                        // which throws ArgumentNullException into the same catch.
                                        string copyFilePath = Path.Combine(filejObj[fileCount]["path"]?.ToString(), filejObj[fileCount]["filename"]?.ToString());
                                        if (!File.Exists(copyFilePath))
                                        {
                                            LogHelp.WriteLog(string.Format("压缩时前解析分析结果时没有找到此路径:{0}", copyFilePath), LogType.Error);
                                            log.Error(string.Format("压缩时前解析分析结果时没有找到此路径:{0}", copyFilePath));
                                            result.ExecutingState = -1;
                                            result.ResultInfo = string.Format("压缩时前解析分析结果时没有找到此路径:{0}", copyFilePath);
                                            return result;
                                        }
                                        string copyFileName = Path.GetFileName(copyFilePath);
                                        // Dependencies follow the same layout rule as the scene:
                                        // C:\tex\wood.jpg is copied to Temp\C\tex\wood.jpg.
                                        string copyFileparentPath = Path.Combine(destFileParentPath, Path.GetDirectoryName(copyFilePath).Replace(":", "").TrimStart('/', '\\'));
                                        if (!Directory.Exists(copyFileparentPath))
                                        {
                                            Directory.CreateDirectory(copyFileparentPath);
                                        }
                                        File.Copy(copyFilePath, Path.Combine(copyFileparentPath, copyFileName), true);
                                    }
                                }
                            }
                        }
                    }
                }
                result.ExecutingState = 1;
                result.ResultInfo = "解析脚本成功";
                return result;
            }
            catch (IOException ex)
            {
                // The IOException branch covers a missing fileSourcePath.txt, a missing scene file
                // and failed copies; any other exception is logged as a JSON format problem.
                LogHelp.WriteLog(string.Format("解析脚本Copy文件失败：{0}", ex.Message), LogType.Error);
                log.Error(string.Format("解析脚本Copy文件失败：{0}", ex.Message));
                result.ExecutingState = -1;
                result.ResultInfo = ex.Message;
                return result;
            }
            catch (Exception ex)
            {
                LogHelp.WriteLog(string.Format("解析脚本json格式异常：{0}", ex.Message), LogType.Error);
                log.Error(string.Format("解析脚本json格式异常：{0}", ex.Message));
                result.ExecutingState = -1;
                result.ResultInfo = string.Format("解析脚本json格式异常：{0}", ex.Message);
                return result;
            }
        }
    }
}
