using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TelteBex.Base;
using TelteBex.Model;
using TelteBex.Util;
using NLog;

namespace TelteBex.SoftWare
{
    /// <summary>
    /// Handles Maya scene files in two stages. ExecuteScenarioAnalysis reads the scene's Maya
    /// version and runs a script in a matching local Maya install. ExecuteCompress copies the
    /// dependencies found by that analysis into a Temp mirror and compresses it. ExecuteCompress
    /// relies on the fileSourcePath.txt written during analysis, so analysis must run first for the
    /// same user and task. ExecutingState is 1 on success, -1 on failure and 2 for an unsupported
    /// version.
    /// </summary>
    public class MayaSoftWare : SoftWareBase
    {
        private static Logger log = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// 执行场景分析
        /// </summary>
        public override ResultModel ExecuteScenarioAnalysis(TaskInfo taskInfo)
        {
            ResultModel resultm = new ResultModel();
            resultm.TaskInfo = taskInfo;
            try
            {
                // Each part is wrapped in double quotes so paths with spaces stay single
                // arguments. The exe gets the scene path and the client save folder, and the next
                // steps expect analysis.log to appear in that folder.
                string cmd = "\"" + Path.Combine(GlobalProperty.PyScriptPath, "getInfo.exe") + "\" \"" + taskInfo.TaskFilePath + "\" \"" + taskInfo.TaskClientSavePath + "\"";
                string error = string.Empty;
                string output = string.Empty;

                // Every message is written twice, once through LogHelp and once through the NLog
                // logger.
                LogHelp.WriteLog(string.Format("开始执行硬解析,命令：{0}", cmd), LogType.Info);
                log.Info(string.Format("开始执行硬解析,命令：{0}", cmd));
                if (!CmdHelp.ExecuteByCmd(cmd, ref error, ref output))
                {
                    LogHelp.WriteLog(string.Format("硬解析执行失败，原因：{0}", error), LogType.Error);
                    log.Error(string.Format("硬解析执行失败，原因：{0}", error));
                    resultm.ExecutingState = -1;
                    resultm.ResultInfo = "硬解析失败";
                    return resultm;
                }
                LogHelp.WriteLog(string.Format("硬解析执行成功,返回内容：{0}", cmd), LogType.Info);
                log.Info(string.Format("硬解析执行成功,返回内容：{0}", cmd));

                string analysislog = Path.Combine(taskInfo.TaskClientSavePath, "analysis.log");
                if (!System.IO.File.Exists(analysislog))
                {
                    LogHelp.WriteLog(string.Format("未能找到硬解析的结果文件，路径{0}不存在", analysislog), LogType.Error);
                    log.Error(string.Format("未能找到硬解析的结果文件，路径{0}不存在", analysislog));
                    resultm.ExecutingState = -1;
                    resultm.ResultInfo = string.Format("未能找到硬解析的结果文件，路径{0}不存在", analysislog);
                    return resultm;
                }

                string analysislogcontent = System.IO.File.ReadAllText(analysislog);
                dynamic applicationsjson = Newtonsoft.Json.JsonConvert.DeserializeObject(analysislogcontent);
                // If any level of the applications.softwareconfig.version chain is missing, the
                // null-conditional chain yields null and the task fails. The version stays a
                // string because it is compared as text with installed software names below.
                string softWareVersion = applicationsjson?.applications?.softwareconfig?.version?.ToString();
                if (softWareVersion == null)
                {
                    resultm.ExecutingState = -1;
                    resultm.ResultInfo = "无法解析出软件版本";
                    return resultm;
                }

                // TrimStart removes any leading run of the characters m, a and y rather than the
                // word "maya". For example, "Maya2018" is lowercased to "maya2018" and trimmed to
                // "2018", which matches version "2018". Only entries whose start path is marked as
                // existing and whose type is Maya are considered.
                List<SoftWareModel> softSearchList = GlobalProperty.SoftWareList.FindAll(m => m.IsSoftWarePathExisted == 1 && m.SoftWareType == (int)SoftWareType.Maya && m.SoftWareName.ToLower().TrimStart("maya".ToCharArray()) == softWareVersion);

                // A version string that is not a number makes Convert.ToInt32 throw, which the
                // outer catch turns into state -1 with the exception message. Versions below 2012
                // return state 2 before the installed-software check runs.
                if (Convert.ToInt32(softWareVersion) < 2012)
                {
                    resultm.ExecutingState = 2;
                    resultm.ResultInfo = string.Format("我们不支持Maya2012以下版本，当前版本{0}", softWareVersion);
                    return resultm;
                }
                if (softSearchList == null || softSearchList.Count() < 1)
                {
                    resultm.ExecutingState = -1;
                    resultm.ResultInfo = string.Format("当前文件为Maya{0}文件，本地未安装Maya{1}版本", softWareVersion, softWareVersion);
                    return resultm;
                }


                // The model returned here replaces resultm, so the TaskInfo assigned at the start
                // is not carried on unless the callee sets it. Only the first matching install is
                // used.
                resultm = ExecuteSoftAnalysisScript(analysislogcontent, softSearchList[0].SoftWareStartPath, taskInfo);
                if (resultm.ExecutingState != 1)
                {
                    return resultm;
                }

                // The same analysis.log path is read again after the Maya run, this time
                // explicitly as UTF-8. That content must hold a non-empty analysis_log entry.
                string analysisscriptpath = Path.Combine(taskInfo.TaskClientSavePath, "analysis.log");
                if (!System.IO.File.Exists(analysisscriptpath))
                {
                    resultm.ExecutingState = -1;
                    resultm.ResultInfo = "没有找到analysis.log文件";
                    return resultm;
                }

                Encoding encode = Encoding.UTF8;
                string analysisContent = System.IO.File.ReadAllText(analysisscriptpath, encode);

                if (string.IsNullOrEmpty(analysisContent))
                {
                    resultm.ExecutingState = -1;
                    resultm.ResultInfo = "分析结果为空，可能是插件加载失败导致的";
                    return resultm;
                }

                dynamic analysisjson = Newtonsoft.Json.JsonConvert.DeserializeObject(analysisContent);
                // A missing analysis_log makes the null-conditional return null, and the cast
                // keeps it null, so IsNullOrEmpty treats it as empty.
                if (string.IsNullOrEmpty((string)analysisjson.analysis_log?.ToString()))
                {
                    resultm.ExecutingState = -1;
                    resultm.ResultInfo = "分析结果为空，可能是插件加载失败导致的";
                    return resultm;
                }

                AnalysisJsonObj analysisobj = new AnalysisJsonObj();
                analysisobj.analysis_log = analysisjson.analysis_log?.ToString();
                analysisobj.applications = analysisjson.applications?.ToString();
                analysisobj.analysis_file = taskInfo.TaskFileName;
                analysisobj.applications_uc = null;

                if (taskInfo.IsBatch == 1)
                {
                    // This sets the value on the dynamic JSON object before settings is serialized
                    // below, so batch tasks carry their own project path. If settings is absent,
                    // the assignment throws and the catch reports the error.
                    analysisjson.settings.ProjectPath = taskInfo.ProjectPath;
                }

                analysisobj.settings = analysisjson.settings?.ToString();
                analysisobj.settings_uc = null;
                analysisobj.slaves_uc = 5;

                LogHelp.WriteLog("分析成功", LogType.Info);
                log.Info("分析成功");
                resultm.ExecutingState = 1;
                // ResultContext receives the serialized AnalysisJsonObj, in which applications and
                // settings are nested JSON strings rather than objects.
                resultm.ResultContext = Newtonsoft.Json.JsonConvert.SerializeObject(analysisobj);
                resultm.ResultInfo = "分析成功";

                return resultm;
            }
            catch (Exception ex)
            {
                resultm.ExecutingState = -1;
                resultm.ResultInfo = ex.Message;

                return resultm;
            }
        }

        /// <summary>
        /// Decrypts getFiles.mel, runs it through Maya in batch mode on the scene, and copies the
        /// scene into the save folder. It returns state 1 only when all of these steps succeed.
        /// </summary>
        private ResultModel ExecuteSoftAnalysisScript(string appstr, string softPath, TaskInfo taskInfo)
        {
            ResultModel resultm = new ResultModel();
            // This deserialization sits outside the try block, so malformed JSON propagates to
            // ExecuteScenarioAnalysis and ends in its catch.
            dynamic app = Newtonsoft.Json.JsonConvert.DeserializeObject(appstr);
            try
            {
                string scriptName = "getFiles.mel";
                string content = string.Empty;
                if (!DecryptScript(scriptName))
                {
                    LogHelp.WriteLog("脚本解密失败", LogType.Info);
                    log.Info("脚本解密失败");
                    resultm.ExecutingState = -1;
                    resultm.ResultInfo = "脚本解密失败";
                    return resultm;
                }

                string scriptfilepath = Path.Combine(GlobalProperty.PyScriptPath, scriptName);
                string output = string.Empty;
                string error = string.Empty;


                // The remote-script prefix from GetRemoteScripting is prepended only when
                // Plugintype is 1, PluginContent is non-empty and the analysis lists at least one
                // pluginconfig entry. In every other case the command is the same plain batch
                // call. A missing pluginconfig makes the dynamic Count access throw, which the
                // general catch handles.
                if (GlobalProperty.GlobalSettings.Plugintype == 1 && (!string.IsNullOrEmpty(GlobalProperty.GlobalSettings.PluginContent)))
                {
                    if (app.applications.pluginconfig.Count > 0)
                    {
                        content = GetRemoteScripting(appstr) + "\"" + softPath + "\" -batch -file \"" + taskInfo.TaskFilePath + "\" -script \"" + scriptfilepath + "\"  1  \"" + taskInfo.TaskClientSavePath + "\"";
                        log.Info(string.Format("执行远程脚本命令：{0}", content));
                        LogHelp.WriteLog(string.Format("执行远程脚本命令：{0}", content), LogType.Info);
                    }
                    else
                    {                       
                        content = "\"" + softPath + "\" -batch -file \"" + taskInfo.TaskFilePath + "\" -script \"" + scriptfilepath + "\"  1  \"" + taskInfo.TaskClientSavePath + "\"";
                        log.Info(string.Format("执行本地脚本命令：{0}", content));
                        LogHelp.WriteLog(string.Format("执行本地脚本命令：{0}", content), LogType.Info);
                    }
                }
                else
                {             
                    content = "\"" + softPath + "\" -batch -file \"" + taskInfo.TaskFilePath + "\" -script \"" + scriptfilepath + "\"  1  \"" + taskInfo.TaskClientSavePath + "\"";
                    log.Info(string.Format("执行本地脚本命令：{0}", content));
                    LogHelp.WriteLog(string.Format("执行本地脚本命令：{0}", content), LogType.Info);
                }

                // Only a false return from the helper counts as failure. Output is logged but not
                // inspected, so results are judged afterwards through analysis.log.
                if (!CmdHelp.ExecuteByCmd(content, ref error, ref output))
                {
                    resultm.ExecutingState = -1;
                    resultm.ResultInfo = "调用cmd执行软解析脚本失败";
                    return resultm;
                }
                log.Info(string.Format("执行命令返回内容：{0}", output));
                LogHelp.WriteLog(string.Format("执行命令返回内容：{0}", output), LogType.Info);

                if (System.IO.File.Exists(taskInfo.TaskFilePath))
                {
                    // This records the scene's original path for ParsingMayaAnalysisJson.
                    // WriteAllText does not create the SourceData user and task folders, so they
                    // must already exist. Otherwise the DirectoryNotFoundException, which is an
                    // IOException, lands in the IOException catch.
                    System.IO.File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SourceData", taskInfo.TaskUser, taskInfo.TaskId, "fileSourcePath.txt"), taskInfo.TaskFilePath);
                    System.IO.File.Copy(taskInfo.TaskFilePath, Path.Combine(taskInfo.TaskClientSavePath, Path.GetFileName(taskInfo.TaskFilePath)), true);
                }

                // The decrypted script is removed after each run, so every analysis call has to
                // decrypt it again.
                if (System.IO.File.Exists(scriptfilepath))
                {
                    System.IO.File.Delete(scriptfilepath);
                }
                resultm.ExecutingState = 1;
                return resultm;
            }
            catch (IOException ioe)
            {
                resultm.ExecutingState = -1;
                resultm.ResultInfo = ioe.Message;
                return resultm;
            }
            catch (Exception ex)
            {
                LogHelp.WriteLog(string.Format("软解析失败：{0}", ex.ToString()), LogType.Error);
                log.Error(string.Format("软解析失败：{0}", ex.ToString()));
                resultm.ExecutingState = -1;
                resultm.ResultInfo = ex.Message;
                return resultm;
            }
        }

        /// <summary>
        /// These overrides only forward to the base implementations.
        /// </summary>
        public override bool DecryptScript(string scriptName)
        {
            return base.DecryptScript(scriptName);
        }

        public override string GetRemoteScripting(string appstr)
        {
            return base.GetRemoteScripting(appstr);
        }

        public override Dictionary<string, string> SearchPlugInIniContent(string appm, string content)
        {
            return base.SearchPlugInIniContent(appm, content);
        }

        public override Dictionary<string, object> SearchPlugInContent(string appStr, string content)
        {
            return base.SearchPlugInContent(appStr, content);
        }

        /// <summary>
        /// 执行压缩
        /// </summary>
        public override ResultModel ExecuteCompress(TaskInfo taskInfo)
        {
            ResultModel rm = new ResultModel();
            try
            {
                // Here TaskFilePath is passed as the folder that ParsingMayaAnalysisJson joins
                // with TaskFileName to find the scene file. If parsing fails, its model is
                // returned unchanged. On success its ResultContext, the joined root list, is kept
                // through to the returned model.
                rm = ParsingMayaAnalysisJson(taskInfo, taskInfo.TaskFilePath);
                if (rm.ExecutingState != 1)
                {
                    return rm;
                }

                // The Temp folder beside TaskClientSavePath is the one ParsingMayaAnalysisJson
                // filled. A false return from the helper becomes state -1.
                if (!SevenZipHelp.CompressDirectory(Path.Combine(Directory.GetParent(taskInfo.TaskClientSavePath).FullName, "Temp"), taskInfo.TaskClientSavePath))
                {
                    rm.ExecutingState = -1;
                    rm.ResultInfo = "压缩失败";
                    return rm;
                }

                rm.ExecutingState = 1;
                rm.ResultInfo = "压缩成功";
                return rm;
            }
            catch (Exception e)
            {
                LogHelp.WriteLog(string.Format("压缩异常：{0}", e.Message), LogType.Error);
                log.Error(string.Format("压缩异常：{0}", e.Message));
                rm.ExecutingState = -1;
                rm.ResultInfo = "压缩异常" + e.Message;
                return rm;
            }
        }

        /// <summary>
        /// Rebuilds the scene and every dependency marked "found" under a Temp folder that mirrors
        /// their original drive paths. It returns a semicolon-joined list of the project path and
        /// each distinct drive root involved. Any found file that is missing on disk aborts the
        /// whole copy with state -1.
        /// </summary>
        private ResultModel ParsingMayaAnalysisJson(TaskInfo taskInfo, string fileSourcePath)
        {
            ResultModel rm = new ResultModel();
            List<string> filePathList = new List<string>();
            try
            {
                // The scene file is located by joining fileSourcePath with TaskFileName.
                string mayapath = Path.Combine(fileSourcePath, taskInfo.TaskFileName);
                string originalPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SourceData", taskInfo.TaskUser, taskInfo.TaskId, "fileSourcePath.txt");
                string temppath = Path.Combine(Path.GetDirectoryName(taskInfo.TaskClientSavePath), "Temp");
                // This creates Temp plus the last folder name of ProjectPath. For example,
                // "D:\proj\shot1" gives Temp\shot1.
                string dirName = new DirectoryInfo(taskInfo.ProjectPath).Name;
                string copytopath = Path.Combine(temppath, dirName);

                if (!System.IO.Directory.Exists(copytopath))
                {
                    System.IO.Directory.CreateDirectory(copytopath);
                }

                // The list starts empty, so ProjectPath is always its first entry.
                if (!filePathList.Contains(taskInfo.ProjectPath))
                {
                    filePathList.Add(taskInfo.ProjectPath);
                }

                // This turns the original scene folder into a relative path. For example,
                // "D:\proj\scenes\a.mb" becomes "D:\proj\scenes", then "D\proj\scenes" after the
                // colon is removed, giving Temp\D\proj\scenes. The scene is copied only when that
                // folder does not exist yet, so a rerun keeps the earlier copy.
                string orpStr = Path.GetDirectoryName(System.IO.File.ReadAllText(originalPath)).Replace(":", "").TrimStart('/', '\\');
                string upath = Path.Combine(temppath, orpStr);
                if (!System.IO.Directory.Exists(upath))
                {
                    System.IO.Directory.CreateDirectory(upath);
                    System.IO.File.Copy(mayapath, Path.Combine(upath, taskInfo.TaskFileName), true);
                }
                // Path.GetPathRoot of "D:\proj\scenes\a.mb" is "D:\". Each root is added once.
                if (!filePathList.Contains(Path.GetPathRoot(System.IO.File.ReadAllText(originalPath))))
                {
                    filePathList.Add(Path.GetPathRoot(System.IO.File.ReadAllText(originalPath)));
                }

                // TaskConfig must be a JSON object. Every top-level value is deserialized as an
                // object, including "global", before the key check skips it. The other entries are
                // scanned for a "files" array.
                Hashtable torders = JsonConvert.DeserializeObject<Hashtable>(taskInfo.TaskConfig);
                int count = torders.Count;
                for (int i = 0; i < count; i++)
                {
                    Hashtable tproject = JsonConvert.DeserializeObject<Hashtable>(torders[torders.Keys.Cast<string>().ElementAt(i)].ToString());
                    if (!torders.Keys.Cast<string>().ElementAt(i).Equals("global"))
                    {
                        int rtCount = tproject.Count;
                        for (int n = 0; n < rtCount; n++)
                        {
                            if (tproject.Keys.Cast<string>().ElementAt(n).Equals("files"))
                            {
                                JArray jaFiles = JsonConvert.DeserializeObject<JArray>(tproject[tproject.Keys.Cast<string>().ElementAt(n)].ToString());
                                int jaCount = jaFiles.Count();
                                for (int j = 0; j < jaCount; j++)
                                {
                                    // A file entry without checkResult yields null here, and the
                                    // ToLower call then throws. That sends the whole task to the
                                    // JSON-format catch below.
                                    if ((jaFiles[j]["checkResult"]?.ToString()).ToLower().Equals("found"))
                                    {
                                        string fullPath = Path.Combine(jaFiles[j]["path"]?.ToString(), jaFiles[j]["filename"]?.ToString());
                                        if (!System.IO.File.Exists(fullPath))
                                        {
                                            LogHelp.WriteLog(string.Format("压缩时前解析分析结果时没有找到此路径:{0}", fullPath), LogType.Error);
                                            log.Error( string.Format("压缩时前解析分析结果时没有找到此路径:{0}", fullPath));
                                            rm.ExecutingState = -1;
                                            rm.ResultInfo = string.Format("压缩时前解析分析结果时没有找到此路径:{0}", fullPath);
                                            return rm;
                                        }
                                        string filename = Path.GetFileName(fullPath);

                                        // Dependencies are mirrored the same way as the scene. For
                                        // example, "E:\tex\wood.jpg" is copied to
                                        // Temp\E\tex\wood.jpg, overwriting any earlier copy.
                                        string tpath = Path.Combine(temppath, Path.GetDirectoryName(fullPath).Replace(":", "").TrimStart('/', '\\'));
                                        if (!System.IO.Directory.Exists(tpath))
                                        {
                                            System.IO.Directory.CreateDirectory(tpath);
                                        }

                                        System.IO.File.Copy(fullPath, Path.Combine(tpath, filename), true);
                                        if (!filePathList.Contains(Path.GetPathRoot(fullPath)))
                                        {
                                            filePathList.Add(Path.GetPathRoot(fullPath));
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                rm.ExecutingState = 1;
                // For a project at "D:\proj\shot1" with files on D: and E:, the result is
                // "D:\proj\shot1;D:\;E:\".
                rm.ResultContext = string.Join(";", filePathList).TrimEnd(';');
                filePathList.Clear();
                return rm;
            }
            catch (IOException ioe)
            {
                LogHelp.WriteLog(string.Format("解析脚本Copy文件失败：{0}", ioe.Message), LogType.Error);
                log.Error(string.Format("解析脚本Copy文件失败：{0}", ioe.Message));
                rm.ExecutingState = -1;
                rm.ResultInfo = string.Format("解析脚本Copy文件失败：{0}", ioe.Message);
                return rm;
            }
            catch (Exception ex)
            {
                LogHelp.WriteLog(string.Format("解析脚本json格式异常：{0}", ex.Message), LogType.Error);
                log.Error(string.Format("解析脚本json格式异常：{0}", ex.Message));
                rm.ExecutingState = -1;
                rm.ResultInfo = string.Format("解析脚本json格式异常：{0}", ex.Message);
                return rm;
            }
        }
    }
}
