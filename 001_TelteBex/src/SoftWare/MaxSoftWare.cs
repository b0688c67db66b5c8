/*
 * Analyses a 3ds Max scene for a task and later gathers the assets it references so they can be
 * compressed. Analysis has two passes: analize.exe is run first and its output is expected in
 * analysis.log, giving the scene's version and plug-in list. A matching local Max install is then
 * launched through a generated batch file that runs a decrypted MAXScript, and analysis.log is
 * read again and repacked as an AnalysisJsonObj. When plug-ins are configured, a user plug-in ini
 * is swapped in for the run and restored afterwards. Compression reads the analysis JSON from
 * TaskConfig, copies every found asset into one folder and hands that folder to SevenZipHelp.
 */
using Newtonsoft.Json;
using TelteBex.Base;
using TelteBex.Model;
using TelteBex.Util;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

namespace TelteBex.SoftWare
{
    public class MaxSoftWare : SoftWareBase
    {
        /// <summary>
        /// Progress messages are written both to this NLog logger and through LogHelp.
        /// </summary>
        private static NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Returns at the first failed step with ExecutingState -1, except for versions below 2012,
        /// which get UnSupport. It reports Success, with the repacked JSON in ResultContext, only
        /// after both passes have run and analysis_log is non-empty.
        /// </summary>
        public override ResultModel ExecuteScenarioAnalysis(TaskInfo taskInfo)
        {
            ResultModel result = new ResultModel();

            result.TaskInfo = taskInfo;

            

            // The arguments are the scene file, a literal 1 and the output folder, with each path
            // wrapped in quotes so that spaces survive.
            string analysisCommand = $"\"{Path.Combine(GlobalProperty.PyScriptPath, "analize.exe")}\" \"{taskInfo.TaskFilePath}\" 1 \"{taskInfo.TaskClientSavePath}\"";


            string output = string.Empty;
            string errorinfo = string.Empty;
            log.Info($"开始执行硬解析,命令：{analysisCommand}");
            LogHelp.WriteLog($"开始执行硬解析,命令：{analysisCommand}",LogType.Info);

            // ExecuteByCmd reports failure through its return value and fills errorinfo by
            // reference.
            if (!CmdHelp.ExecuteByCmd(analysisCommand, ref errorinfo, ref output))
            {
                LogHelp.WriteLog( $"硬解析执行失败，原因：{errorinfo}",LogType.Error);
                log.Error($"硬解析执行失败，原因：{errorinfo}");
                result.ExecutingState = -1;
                result.ResultInfo = "硬解析失败";
                return result;
            }
            LogHelp.WriteLog($"硬解析执行成功,返回内容：{analysisCommand}", LogType.Error);
            log.Info($"硬解析执行成功,返回内容：{analysisCommand}");
            // The first pass is read from analysis.log in the output folder. Its full text
            // (appStr) is later passed to ExecuteSoftAnalysisScript, which reads the plug-in and
            // version sections from it.
            string applicationsCfgPath = Path.Combine(taskInfo.TaskClientSavePath, "analysis.log");
            LogHelp.WriteLog("applicationsCfgPath:" + applicationsCfgPath, LogType.Info);
            log.Info("applicationsCfgPath:" + applicationsCfgPath);
            if (!File.Exists(applicationsCfgPath))
            {
                LogHelp.WriteLog($"未能找到硬解析的结果文件，路径{applicationsCfgPath}不存在", LogType.Info);
                log.Error($"未能找到硬解析的结果文件，路径{applicationsCfgPath}不存在");
                result.ExecutingState = -1;
                result.ResultInfo = $"未能找到硬解析的结果文件，路径{applicationsCfgPath}不存在";
                return result;
            }

            String appStr = File.ReadAllText(applicationsCfgPath);
            LogHelp.WriteLog("appStr:" + appStr, LogType.Info);
            log.Info("appStr:" + appStr);
            dynamic appm = JsonConvert.DeserializeObject(appStr);
            // The null-conditional chain turns a missing applications, softwareconfig or version
            // node into null instead of an exception, so a log without a version ends at the check
            // below.
            string softWareVersion = appm?.applications?.softwareconfig?.version?.ToString();
            log.Info("softWareVersion:" + softWareVersion);
            LogHelp.WriteLog("softWareVersion:" + softWareVersion, LogType.Info);
            if (softWareVersion == null)
            {
                result.ExecutingState = -1;
                result.ResultInfo = "无法解析出软件版本";
                return result;
            }
            // TrimStart removes any leading run of the characters 3, d, m, a and x, not a literal
            // prefix. For example, a SoftWareName of 3DMax2018 lowers to 3dmax2018 and trims to
            // 2018, which matches version 2018. Only installs whose path exists and whose type is
            // Max are counted.
            var installs = GlobalProperty.SoftWareList.FindAll(m => m.IsSoftWarePathExisted == 1 && m.SoftWareType == (int)SoftWareType.Max && m.SoftWareName.ToLower().TrimStart("3dmax".ToCharArray()) == softWareVersion).ToList();
            // Convert.ToInt32 throws on a non-numeric version, and this method has no catch, so
            // that exception reaches the caller.
            if (Convert.ToInt32(softWareVersion) < 2012)
            {
                result.ExecutingState = (int)ExecutingState.UnSupport;
                result.ResultInfo = $"我们不支持2012以下版本，当前版本{softWareVersion}";
                return result;
            }
            if (installs == null || installs.Count() < 1)
            {
                result.ExecutingState = -1;
                result.ResultInfo = $"当前文件为Max{softWareVersion}文件，本地未安装Max{softWareVersion}版本";
                return result;
            }

            // The first matching install is used, and the script run's ResultModel becomes the
            // result from here on.
            result = ExecuteSoftAnalysisScript(appStr, installs[0].SoftWareStartPath, taskInfo);
            if (result.ExecutingState != (int)ExecutingState.Success)
                return result;
            // This is the same path as the first pass, so after the Max run this read picks up
            // whatever is there then. Because the batch's exit code is not read, a missing file is
            // how a run that produced nothing is detected.
            string analysisFilePath = Path.Combine(taskInfo.TaskClientSavePath, "analysis.log");
            if (!File.Exists(analysisFilePath))
            {
                result.ExecutingState = -1;
                result.ResultInfo = "没有找到analysis.log文件";
                return result;
            }
            // Files from version 2012 are read as GB2312 and every other version as UTF-8.
            // Contains also matches any version string that includes 2012.
            Encoding enc = Encoding.UTF8;
            if (softWareVersion.Contains("2012"))
            {
                enc = System.Text.Encoding.GetEncoding("gb2312");
            }
            string analysisResult = File.ReadAllText(analysisFilePath, enc);
            if (string.IsNullOrEmpty(analysisResult))
            {
                result.ExecutingState = -1;
                result.ResultInfo = "分析结果为空，可能是插件加载失败导致的";
                return result;
            }
            dynamic actm = JsonConvert.DeserializeObject(analysisResult);
            // analysis_log is read with ?., so a missing node gives null and IsNullOrEmpty rejects
            // it just as it rejects an empty value.
            if (string.IsNullOrEmpty(actm.analysis_log?.ToString()))
            {
                result.ExecutingState = -1;
                result.ResultInfo = "分析结果为空，可能是插件加载失败导致的";
                return result;
            }

            #region 解析最后的结果正文
            // applications and settings are copied as their JSON text, so in ResultContext they
            // appear as string values holding nested JSON rather than as objects. The two _uc
            // fields are left null and slaves_uc is fixed at 5.
            AnalysisJsonObj ajo = new AnalysisJsonObj();
            ajo.analysis_log = actm.analysis_log?.ToString();
            ajo.applications = actm.applications?.ToString();
            ajo.analysis_file = taskInfo.TaskFileName;
            ajo.applications_uc = null;
            ajo.settings = actm.settings?.ToString();
            ajo.settings_uc = null;
            ajo.slaves_uc = 5;
            #endregion
            LogHelp.WriteLog("分析成功", LogType.Info);
            log.Info("分析成功");
            result.ExecutingState = (int)ExecutingState.Success;
            result.ResultContext = JsonConvert.SerializeObject(ajo);
            result.ResultInfo = "分析成功";
            return result;
        }

        /// <summary>
        /// Writes and runs maxSoftAnalysisScript.bat, which launches Max at softPath with the scene
        /// and the decrypted analize.ms, then waits for it to finish. Success here only means the
        /// batch ran without an exception; the caller checks for the output file.
        /// </summary>
        private ResultModel ExecuteSoftAnalysisScript(string appstr, string softPath,TaskInfo taskInfo)
        {
            ResultModel result = new ResultModel();
            dynamic appm = JsonConvert.DeserializeObject(appstr);
            string pluginContentPath = string.Empty;
            try
            {
                string scriptName = "analize.ms";
                // The decrypted script is expected at PyScriptPath under the same name, because
                // that is the path filein loads below and the one deleted after the run.
                if(!DecryptScript(scriptName))
                {
                    LogHelp.WriteLog("脚本解密失败", LogType.Info);
                    log.Info("脚本解密失败");
                    result.ExecutingState = -1;
                    result.ResultInfo = "脚本解密失败";
                    return result;
                }
                //拼接执行脚本命令
                string cmdFile = Path.Combine(GlobalProperty.PyScriptPath, scriptName);
                string cmdCommand = string.Empty;
                StringBuilder sb = new StringBuilder();
                // The plug-in ini is rewritten only when the global plug-in type is 1, plug-in
                // content is configured and the scene lists at least one plug-in. A missing
                // applications.pluginconfig node makes the dynamic Count access throw, and the
                // general catch turns that into a failed result.
                if (GlobalProperty.GlobalSettings.Plugintype == 1&&!string.IsNullOrEmpty(GlobalProperty.GlobalSettings.PluginContent) && appm.applications.pluginconfig.Count > 0)
                {
                    // This is the per-user ini for the scene's Max version. For example, version
                    // 2018 gives Autodesk\3dsMax\2018 - 64bit\ENU\Plugin.UserSettings.ini under
                    // LocalApplicationData.
                    pluginContentPath = Path.Combine(Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "Autodesk", "3dsMax", appm.applications.softwareconfig.version.ToString() + " - 64bit", "ENU", "Plugin.UserSettings.ini");

                    string gadditionplugConfigPath= Path.Combine(Path.GetDirectoryName(softPath),"PlugIns");
                    if(File.Exists(pluginContentPath))
                    {
                        // An existing ini is saved beside itself with a _backup suffix so that
                        // finally can put it back after the run.
                        File.Copy(pluginContentPath, pluginContentPath+"_backup",true);
                    }
                    StringBuilder sbPluginPath=new StringBuilder();
                    sbPluginPath.AppendLine("[Directories]");
                    sbPluginPath.AppendLine($"Additional MAX plug-ins={gadditionplugConfigPath}");
                    
                    // The PlugIns folder next to the Max executable is listed first. Each key and
                    // value returned for the scene's plug-ins then becomes one key=value line
                    // under [Directories].
                    var gplugContent = SearchPlugInIniContent(appstr, GlobalProperty.GlobalSettings.PluginContent);
                    foreach (var key in gplugContent.Keys)
                    {
                        sbPluginPath.AppendLine($"{key}={gplugContent[key]}");
                    }
                    sbPluginPath.AppendLine("[Help]");
                    File.WriteAllText(pluginContentPath, sbPluginPath.ToString(), Encoding.GetEncoding("gb2312"));

                    // The remote scripting lines go into the batch before the launch line, so they
                    // run before Max starts. Both branches then add the same launch line.
                    sb.AppendLine(GetRemoteScripting(appstr));
                    // Max gets a MAXScript string that loads the scene quietly, sets the globals
                    // inputdir (the output folder) and inputType, and then runs the script through
                    // filein. The scene and output paths pass through EscapeBatchPath because the
                    // line is executed from a batch file.
                    cmdCommand = $"\"{softPath}\" -q -mi -mxs \"loadMaxFile @\\\"{EscapeBatchPath(taskInfo.TaskFilePath)}\\\" quiet:true;global inputdir=@\\\"{EscapeBatchPath(taskInfo.TaskClientSavePath)}\\\";global inputType=@\\\"Client\\\";filein @\\\"{cmdFile}\\\"\"";
                    sb.AppendLine(cmdCommand);
                }
                else
                {
                    cmdCommand = $"\"{softPath}\" -q -mi -mxs \"loadMaxFile @\\\"{EscapeBatchPath(taskInfo.TaskFilePath)}\\\" quiet:true;global inputdir=@\\\"{EscapeBatchPath(taskInfo.TaskClientSavePath)}\\\";global inputType=@\\\"Client\\\";filein @\\\"{cmdFile}\\\"\"";
                    sb.AppendLine(cmdCommand);
                }
                // The batch file has a fixed name in the application folder, so each run
                // overwrites the previous one.
                string analysisScriptPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, $"maxSoftAnalysisScript.bat");
                File.WriteAllText(analysisScriptPath, sb.ToString(), Encoding.Default);
                Process p = new Process();

                ProcessStartInfo start = new ProcessStartInfo(analysisScriptPath);

                p.StartInfo = start;
                p.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;//隐藏运行
                p.StartInfo.CreateNoWindow = false;
                p.Start();

                // Blocks with no timeout until the batch process exits, and the exit code is not
                // read.
                p.WaitForExit();
                p.Dispose();

                LogHelp.WriteLog($"执行脚本命令：{sb.ToString()}", LogType.Info);
                log.Info($"执行脚本命令：{sb.ToString()}");
                // The scene path is recorded under SourceData\TaskUser\TaskId and the scene is
                // copied into the output folder. File.WriteAllText does not create that folder, so
                // if it is missing the DirectoryNotFoundException lands in the IOException catch.
                if (File.Exists(taskInfo.TaskFilePath))
                {
                    File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SourceData", taskInfo.TaskUser, taskInfo.TaskId, "fileSourcePath.txt"), taskInfo.TaskFilePath);
                    File.Copy(taskInfo.TaskFilePath, Path.Combine(taskInfo.TaskClientSavePath, Path.GetFileName(taskInfo.TaskFilePath)), true);
                }
                //执行完将这个ms脚本移除
                if (File.Exists(cmdFile))
                {
                    File.Delete(cmdFile);
                }

                result.ExecutingState = (int)ExecutingState.Success;
                result.ResultInfo = "软解析成功";

                return result;

            }
            catch (IOException ioex)
            {
                result.ExecutingState = -1;
                result.ResultInfo = ioex.Message;
                return result;
            }
            catch (Exception ex)
            {
                result.ExecutingState = -1;
                result.ResultInfo = ex.Message;
                return result;
            }
            finally
            {
                // pluginContentPath stays empty outside the plug-in branch, and File.Exists on an
                // empty string is false, so nothing is touched in that case. Otherwise the written
                // ini is deleted and the backup, if one was made, is moved back; without a backup
                // the user simply has no ini afterwards.
                if (File.Exists(pluginContentPath))
                {
                    File.Delete(pluginContentPath);
                    if (File.Exists(pluginContentPath + "_backup"))
                    {
                        File.Move(pluginContentPath + "_backup", pluginContentPath);
                    }
                }
            }
        }

        

        /// <summary>
        /// Quotes and line breaks are rejected with ArgumentException, which the caller's general
        /// catch reports as a failure. Carets are doubled first so that the carets added for the
        /// other characters are not doubled again, and % is doubled. For example, C:\a&amp;b%x
        /// becomes C:\a^&amp;b%%x.
        /// </summary>
        private static string EscapeBatchPath(string value)
        {
            if (value == null || value.IndexOfAny(new[] { '"', '\r', '\n' }) >= 0)
                throw new ArgumentException("路径包含无效字符");
            return value.Replace("^", "^^").Replace("%", "%%").Replace("&", "^&").Replace("|", "^|").Replace("<", "^<").Replace(">", "^>");
        }

        /// <summary>
        /// These overrides only forward to SoftWareBase.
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
        /// TaskConfig holds the analysis JSON, and TaskFilePath is used as a directory here. Assets
        /// are first copied into it and then that directory is compressed into TaskClientSavePath;
        /// a failed copy stops the process before compression.
        /// </summary>
        public override ResultModel ExecuteCompress(TaskInfo taskInfo)
        {
            ResultModel result = new ResultModel();
            //执行解析分析文件
            result = ParsingMaxAnalysisJson(taskInfo.TaskConfig,taskInfo.TaskFilePath);
            if (result.ExecutingState != (int)ExecutingState.Success)
            {
                return result;
            }
            if ((!SevenZipHelp.CompressDirectory(taskInfo.TaskFilePath, taskInfo.TaskClientSavePath)))
            {
                result.ExecutingState = -1;
                result.ResultInfo = "压缩失败";
                return result;
            }
            result.ExecutingState = (int)ExecutingState.Success;
            result.ResultInfo = "压缩成功";
            return result;
        }

        /// <summary>
        /// Walks every top-level entry except global, and inside each one the files array. Each
        /// entry whose checkResult is found, in any letter case, is copied from path plus filename
        /// into fileSourcePath. The first missing file aborts with -1 and leaves the files already
        /// copied in place.
        /// </summary>
        private ResultModel ParsingMaxAnalysisJson(string analysisstr,string fileSourcePath)
        { 
            
            ResultModel result = new ResultModel();
            Dictionary<string, string> fileMap = new Dictionary<string, string>();
            try
            {
                Hashtable ht = JsonConvert.DeserializeObject<Hashtable>(analysisstr);
                foreach (var lkey in ht.Keys)
                {
                    // Each value is parsed before the global check, so a global value must also be
                    // a JSON object or the parse throws into the general catch.
                    Hashtable lht = JsonConvert.DeserializeObject<Hashtable>(ht[lkey].ToString());
                    if (lkey.Equals("global"))
                        continue;
                    foreach (var elkey in lht.Keys)
                    {
                        if (elkey.Equals("files"))
                        {
                            var ja = JsonConvert.DeserializeObject<Newtonsoft.Json.Linq.JArray>(lht[elkey].ToString());

                            for (int i = 0; i < ja.Count(); i++)
                            {
                                // A missing checkResult gives null, so ToLower throws, and this
                                // surfaces as the JSON-format error below.
                                if ((ja[i]["checkResult"]?.ToString()).ToLower().Equals("found"))
                                {
                                    string fitemPath = Path.Combine((ja[i]["path"]?.ToString()), (ja[i]["filename"]?.ToString()));

                                    if (!File.Exists(fitemPath))
                                    {
                                        LogHelp.WriteLog($"压缩时前解析分析结果时没有找到此路径:{fitemPath}", LogType.Error);
                                        log.Error($"压缩时前解析分析结果时没有找到此路径:{fitemPath}");
                                        result.ExecutingState = -1;
                                        result.ResultInfo = $"压缩时前解析分析结果时没有找到此路径:{fitemPath}";
                                        return result;
                                    }
                                    string fitemKey = Path.GetFileName(fitemPath);
                                    // Copies land flat in one folder by file name, so only the
                                    // first file with a given name is copied and later ones from
                                    // other folders are just logged. For example, a\wood.jpg is
                                    // copied and b\wood.jpg is skipped.
                                    if (!fileMap.ContainsKey(fitemKey))
                                    {
                                        fileMap.Add(fitemKey, fitemPath);
                                        File.Copy(fitemPath, Path.Combine(fileSourcePath, (ja[i]["filename"]?.ToString())), true);
                                    }
                                    else
                                    {
                                        LogHelp.WriteLog($"压缩解析脚本，存在相同的资源素材名：{fitemKey},路径为：{fitemPath}", LogType.Info);
                                        log.Info($"压缩解析脚本，存在相同的资源素材名：{fitemKey},路径为：{fitemPath}");
                                    }
                                    
                                }
                            }   

                        }
                    }
                }

                result.ExecutingState = (int)ExecutingState.Success;
                result.ResultInfo = "解析脚本成功";
                return result;
            }
            catch (IOException ioex)
            {
                // IOException, from failed copies and from missing directories, is reported with
                // its own message. Any other exception, including malformed JSON and null fields,
                // is reported below as a JSON format error.
                LogHelp.WriteLog($"解析脚本Copy文件失败：{ioex.Message}",LogType.Error);
                log.Error($"解析脚本Copy文件失败：{ioex.Message}");
                result.ExecutingState = -1;
                result.ResultInfo = ioex.Message;
                return result;
            }
            catch (Exception ex)
            {
                LogHelp.WriteLog($"解析脚本json格式异常：{ex.Message}",LogType.Error);
                log.Error($"解析脚本json格式异常：{ex.Message}");
                result.ExecutingState = -1;
                result.ResultInfo = $"解析脚本json格式异常：{ex.Message}";
                return result;
            }
        }
    }
}
