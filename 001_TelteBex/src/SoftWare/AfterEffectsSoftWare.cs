/*
 * Drives After Effects project analysis and packaging for one task. ExecuteScenarioAnalysis runs
 * AEanalize.exe on the project and reads the version from analysis.log. It then picks a matching
 * installed entry from GlobalProperty.SoftWareList, temporarily enables the scripting file/network
 * preference, runs After Effects headless with the decrypted AEanalize.jsx, restores the
 * preferences and packs analysis.log into an AnalysisJsonObj. ExecuteCompress relies on the
 * fileSourcePath.txt written during analysis and on TaskConfig to copy the project and every found
 * asset into a Temp folder beside the save path, mirroring original paths, and then compresses it.
 * Results travel in ResultModel with ExecutingState 1 for success and -1 for failure.
 */
using Newtonsoft.Json;
using NLog;
using TelteBex.Base;
using TelteBex.Model;
using TelteBex.Util;
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Text;

namespace TelteBex.SoftWare
{
    /// <summary>
    /// AfterEffects软件解析输出类
    /// </summary>
    public class AfterEffectsSoftWare : SoftWareBase
    {
        /// <summary>
        /// Shared NLog logger; most messages are written both here and through LogHelp.WriteLog.
        /// </summary>
        private static Logger log = LogManager.GetCurrentClassLogger();

        #region 重载分析（直调现有的解析引擎）
        /// <summary>
        /// 执行软件分析
        /// </summary>
        /// <param name="taskInfo"></param>
        /// <returns></returns>
        public override ResultModel ExecuteScenarioAnalysis(TaskInfo taskInfo)
        {
            // Every check below returns mr at once with ExecutingState -1 and a message, so a step
            // runs only when all earlier checks passed; mr is replaced by the script result at
            // step 6.
            ResultModel mr = new ResultModel();
            mr.TaskInfo = taskInfo;
            //1.先执行硬分析：AEanalize
            string command = "\"" + Path.Combine(GlobalProperty.PyScriptPath, "AEanalize.exe") + "\" \"" + taskInfo.TaskFilePath + "\" \"" + taskInfo.TaskClientSavePath + "\"";

            string output = string.Empty;
            string err = string.Empty;
            // The command is the quoted AEanalize.exe path under GlobalProperty.PyScriptPath, then
            // the quoted project path and save folder; its output is looked for as analysis.log
            // inside TaskClientSavePath.
            LogHelp.WriteLog(string.Format("开始执行硬解析,命令：{0}", command), LogType.Info);
            log.Info(string.Format("开始执行硬解析,命令：{0}", command));
            if (!CmdHelp.ExecuteByCmd(command, ref err, ref output))
            {
                LogHelp.WriteLog(string.Format("硬解析执行失败，原因：{0}", err), LogType.Error);
                log.Error(string.Format("硬解析执行失败，原因：{0}", err));
                mr.ExecutingState = -1;
                mr.ResultInfo = "硬解析失败";
                return mr;
            }
            LogHelp.WriteLog(string.Format("硬解析执行成功,返回内容：{0}", command), LogType.Info);
            log.Info(string.Format("硬解析执行成功,返回内容：{0}", command));

            //3.执行硬分析后取出相应的json分析结果
            string analysisFilePath = Path.Combine(taskInfo.TaskClientSavePath, "analysis.log");
            if (!File.Exists(analysisFilePath))
            {
                LogHelp.WriteLog(string.Format("未能找到硬解析的结果文件，路径{0}不存在", analysisFilePath), LogType.Error);
                log.Error(string.Format("未能找到硬解析的结果文件，路径{0}不存在", analysisFilePath));
                mr.ExecutingState = -1;
                mr.ResultInfo = string.Format("未能找到硬解析的结果文件，路径{0}不存在", analysisFilePath);
                return mr;
            }
            //4.读取解析的json
            string appstr = File.ReadAllText(analysisFilePath);
            dynamic appObj = JsonConvert.DeserializeObject<dynamic>(appstr);
            // The null-conditional chain yields null when applications, softwareconfig or version
            // is absent, so a missing version ends as a failed result rather than an exception.
            string softWareVersion = appObj?.applications?.softwareconfig?.version?.ToString();
            if (softWareVersion == null)
            {
                mr.ExecutingState = -1;
                mr.ResultInfo = "无法解析出软件版本";
                return mr;
            }
            // An entry qualifies only when its path exists, its type is AfterEffects and the part
            // of SoftWareName after the first '-' equals the version exactly. For a name of the
            // form A-B, B is matched and A names the preferences folder below. A name with no '-'
            // makes Split('-')[1] throw for entries passing the first two tests.
            SoftWareModel sftModel = GlobalProperty.SoftWareList.Find(m => m.IsSoftWarePathExisted == 1 && m.SoftWareType == (int)SoftWareType.AfterEffects && m.SoftWareName.Split('-')[1] == softWareVersion);
            if (sftModel == null)
            {
                mr.ExecutingState = -1;
                mr.ResultInfo = string.Format("当前文件为AE{0}文件，本地未安装AE{1}版本", softWareVersion, softWareVersion);
                return mr;
            }

            // Builds the folder %AppData%\Adobe\After Effects\A from the part of SoftWareName
            // before '-'; the settings file inside carries the same A in its name.
            string preferencesFilePath = Environment.GetEnvironmentVariable("AppData") + "\\Adobe\\After Effects\\" + sftModel.SoftWareName.Split('-')[0];
            string settingPath = string.Empty;
            if (File.Exists(preferencesFilePath + string.Format("\\Adobe After Effects {0} 设置.txt", sftModel.SoftWareName.Split('-')[0])))
            {
                settingPath = preferencesFilePath + string.Format("\\Adobe After Effects {0} 设置.txt", sftModel.SoftWareName.Split('-')[0]);
            }
            // Both candidate names are tested in turn, so when both files exist the Prefs.txt one
            // wins because it is tested last.
            if (File.Exists(preferencesFilePath + string.Format("\\Adobe After Effects {0} Prefs.txt", sftModel.SoftWareName.Split('-')[0])))
            {
                settingPath = preferencesFilePath + string.Format("\\Adobe After Effects {0} Prefs.txt", sftModel.SoftWareName.Split('-')[0]);
            }

            // When neither settings file exists, analysis stops with a message asking the user to
            // start After Effects before analysing.
            if (string.IsNullOrWhiteSpace(settingPath))
            {
                mr.ExecutingState = -1;
                mr.ResultInfo = "请先启动AE软件再进行分析";
                return mr;
            }
            // File.Copy without overwrite throws if the target exists, so a leftover -temp backup
            // is removed before the settings file is backed up.
            if (File.Exists(settingPath + "-temp"))
            {
                File.Delete(settingPath + "-temp");
            }
            File.Copy(settingPath, settingPath + "-temp");
            //5.获取当前AE中是否勾选了允许脚本写入文件和访问网络，如果没有则修改
            string pro_file = IniHelper.Ini_Read("\"Main Pref Section v2\"", "\"Pref_SCRIPTING_FILE_NETWORK_SECURITY\"", settingPath);
            if (string.IsNullOrEmpty(pro_file) || pro_file.Equals("0"))
            {
                IniHelper.Ini_Write("\"Main Pref Section v2\"", "\"Pref_SCRIPTING_FILE_NETWORK_SECURITY\"", "1", settingPath);
            }
            //6.执行「AE插件解析脚本」
            mr = ExecuteSoftAnalysisScript(appstr, sftModel.SoftWareStartPath, taskInfo);

            //7.将原本的首选项文件进行还原
            if (File.Exists(settingPath))
            {
                // The restore runs whether or not the script step succeeded; the modified file is
                // deleted first because File.Copy will not overwrite it, and the -temp backup
                // stays on disk.
                File.Delete(settingPath);
            }
            File.Copy(settingPath + "-temp", settingPath);

            //8.拿取解析的到的日志文件
            if (mr.ExecutingState != 1)
            {
                // A failed script result is returned only after the preferences have been
                // restored.
                return mr;
            }
            // This is the same analysis.log path read at step 3, so what is read here is whatever
            // the file holds after the After Effects script has run.
            string analysisLogPath = Path.Combine(taskInfo.TaskClientSavePath, "analysis.log");
            if (!File.Exists(analysisLogPath))
            {
                mr.ExecutingState = -1;
                mr.ResultInfo = "没有找到analysis.log文件";
                return mr;
            }
            // Unlike the first read, this one passes Encoding.Default explicitly.
            var encoding = Encoding.Default;
            string strappinfo = File.ReadAllText(analysisLogPath, encoding);

            if (string.IsNullOrEmpty(strappinfo))
            {
                mr.ExecutingState = -1;
                mr.ResultInfo = "分析结果为空，可能是插件加载失败导致的";
                return mr;
            }
            //9.判断解析的内容是否不为空
            dynamic ojson = JsonConvert.DeserializeObject<dynamic>(strappinfo);
            // A file that parses but has no analysis_log, or an empty one, is treated like an
            // empty file.
            if (string.IsNullOrEmpty(ojson.analysis_log?.ToString()))
            {
                mr.ExecutingState = -1;
                mr.ResultInfo = "分析结果为空，可能是插件加载失败导致的";
                return mr;
            }

            //10.将AE脚本解析到的日志组装成分析结果
            AnalysisJsonObj ao = new AnalysisJsonObj
            {
                analysis_log = ojson.analysis_log?.ToString(),
                applications = ojson.applications?.ToString(),
                analysis_file = taskInfo.TaskFileName,
                applications_uc = null,
                settings = ojson.settings?.ToString(),
                settings_uc = null,
                slaves_uc = 5,
            };

            LogHelp.WriteLog("分析成功", LogType.Error);
            log.Info("分析成功");
            mr.ExecutingState = 1;
            // ResultContext is the serialized AnalysisJsonObj; analysis_log, applications and
            // settings hold the JSON text of those subtrees, not nested objects.
            mr.ResultContext = JsonConvert.SerializeObject(ao);
            mr.ResultInfo = "分析成功";
            return mr;
        }

        /// <summary>
        /// 将AE解析内容放入一个文件，再执行此脚本提取出软硬解析有效结果信息
        /// </summary>
        /// <param name="appstr">AE解析内容</param>
        /// <param name="softPath">AE启动路径</param>
        /// <param name="taskInfo">任务实体</param>
        /// <returns></returns>
        private ResultModel ExecuteSoftAnalysisScript(string appstr, string softPath, TaskInfo taskInfo)
        {
            // State 1 from this method only means every step ran without an exception: the After
            // Effects output is logged but not checked, and the caller judges success from
            // analysis.log.
            ResultModel mr = new ResultModel();
            _ = JsonConvert.DeserializeObject<dynamic>(appstr);
            string output = string.Empty;
            try
            {
                // After DecryptScript the script is looked up under GlobalProperty.PyScriptPath;
                // the existence check below covers a success report without the file.
                if (!DecryptScript("AEanalize.jsx"))
                {
                    LogHelp.WriteLog("脚本解密失败", LogType.Info);
                    log.Info("脚本解密失败");
                    mr.ExecutingState = -1;
                    mr.ResultInfo = "脚本解密失败";
                    return mr;
                }
                string scriptPath = Path.Combine(GlobalProperty.PyScriptPath, "AEanalize.jsx");
                if (!File.Exists(scriptPath))
                {
                    LogHelp.WriteLog("找不到解密脚本", LogType.Info);
                    log.Info("找不到解密脚本");
                    mr.ExecutingState = -1;
                    mr.ResultInfo = "找不到解密脚本";
                    return mr;
                }
                string err = string.Empty;
                // After Effects starts with -noui and an inline script after -s. The script opens
                // the project, reads the jsx into jscript, sets type = 1 and path = the save
                // folder, then evals jscript so the jsx sees those variables. Paths go through
                // ToScriptString because the script sits inside a double-quoted command argument.
                string command = "\"" + softPath + "\" -noui -s \"app.open(new File(" + ToScriptString(taskInfo.TaskFilePath) + "));var jsfile = File(" + ToScriptString(scriptPath) + "); var type = 1; var path =" + ToScriptString(taskInfo.TaskClientSavePath) + "; if (jsfile.open('r')) { var jscript = jsfile.read(); jsfile.close(); }; eval(jscript)\"";
                LogHelp.WriteLog(string.Format("执行本地脚本命令：{0}", command), LogType.Info);
                log.Info(string.Format("执行本地脚本命令：{0}", command));
                _ = CmdHelp.ExecuteByCmd(command, ref err, ref output);
                LogHelp.WriteLog(string.Format("执行命令返回内容：{0}", output), LogType.Info);
                log.Info(string.Format("执行命令返回内容：{0}", output));
                if (File.Exists(taskInfo.TaskFilePath))
                {
                    File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SourceData", taskInfo.TaskUser, taskInfo.TaskId, "fileSourcePath.txt"), taskInfo.TaskFilePath);
                    File.Copy(taskInfo.TaskFilePath, Path.Combine(taskInfo.TaskClientSavePath, Path.GetFileName(taskInfo.TaskFilePath)), true);
                }
                if (File.Exists(scriptPath))
                {
                    // The decrypted script is deleted once the After Effects run has returned.
                    File.Delete(scriptPath);
                }

                mr.ExecutingState = 1;
                mr.ResultInfo = "软解析成功";
                return mr;
            }
            catch (IOException ex2)
            {
                // IO and other exceptions both end as ExecutingState -1 with the exception
                // message; either way the caller still restores the preferences.
                mr.ExecutingState = -1;
                mr.ResultInfo = ex2.Message;
                return mr;
            }
            catch (Exception ex1)
            {
                mr.ExecutingState = -1;
                mr.ResultInfo = ex1.Message;
                return mr;
            }
        }
        #endregion

        /// <summary>
        /// 将路径转换为脚本中的单引号字符串常量
        /// </summary>
        private static string ToScriptString(string path)
        {
            // Backslashes become slashes, single quotes are escaped for the single-quoted literal,
            // and double quotes become \x22 so they cannot end the surrounding command argument.
            // Example: C:\Work\it's.aep becomes 'C:/Work/it\'s.aep'.
            return "'" + path.Replace("\\", "/").Replace("'", "\\'").Replace("\"", "\\x22") + "'";
        }

        public override bool DecryptScript(string scriptName)
        {
            // Delegates unchanged to SoftWareBase.DecryptScript.
            return base.DecryptScript(scriptName);
        }

        #region 资产打包（引擎）【AE专属】
        /// <summary>
        /// 执行压缩文件
        /// </summary>
        /// <param name="taskInfo"></param>
        /// <returns></returns>
        public override ResultModel ExecuteCompress(TaskInfo taskInfo)
        {
            ResultModel mr = new ResultModel();
            //1.前置步骤
            mr = ParsingAfterEffectsAnalysisJson(taskInfo, taskInfo.TaskFilePath);
            // Any failure while gathering files is returned before compression starts.
            if (mr.ExecutingState != 1)
            {
                return mr;
            }
            // The Temp folder beside TaskClientSavePath is the one filled by
            // ParsingAfterEffectsAnalysisJson; it is passed with the save path to
            // SevenZipHelp.CompressDirectory, and a false return means compression failed.
            if (!SevenZipHelp.CompressDirectory(Path.Combine(Directory.GetParent(taskInfo.TaskClientSavePath).FullName, "Temp"), taskInfo.TaskClientSavePath))
            {
                mr.ExecutingState = -1;
                mr.ResultInfo = "压缩失败";
                return mr;
            }
            mr.ExecutingState = 1;
            mr.ResultInfo = "压缩成功";
            return mr;
        }

        /// <summary>
        /// 解析AE分析结果json
        /// </summary>
        /// <param name="taskInfo">任务实例</param>
        /// <param name="fileSourcePath">发布文件路径</param>
        /// <returns></returns>
        private ResultModel ParsingAfterEffectsAnalysisJson(TaskInfo taskInfo, string fileSourcePath)
        {
            ResultModel result = new ResultModel();
            #region 将「Python分析结果」转换为后续执行脚本所需的数据格式
            try
            {
                // fileSourcePath is treated as a folder here and joined with TaskFileName to find
                // the project to package.
                string workSourcePath = Path.Combine(fileSourcePath, taskInfo.TaskFileName);
                string sourcePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SourceData", taskInfo.TaskUser, taskInfo.TaskId, "fileSourcePath.txt");
                string targetPath = Path.Combine(Path.GetDirectoryName(taskInfo.TaskClientSavePath), "Temp");
                // The directory of the recorded original path is mirrored under Temp by removing
                // every ':' and the leading separators. Example: D:\proj\shot.aep gives D\proj, so
                // the project is copied to Temp\D\proj\shot.aep.
                string copypath = Path.Combine(targetPath, Path.GetDirectoryName(File.ReadAllText(sourcePath)).Replace(":", "").TrimStart('/', '\\'));
                if (!Directory.Exists(copypath))
                {
                    _ = Directory.CreateDirectory(copypath);
                }
                File.Copy(workSourcePath, Path.Combine(copypath, taskInfo.TaskFileName), true);
                // TaskConfig is a JSON object whose values are JSON objects themselves; each value
                // is parsed into its own Hashtable, and the one under key global is skipped.
                Hashtable value = JsonConvert.DeserializeObject<Hashtable>(taskInfo.TaskConfig);
                foreach (var item in value.Keys)
                {
                    Hashtable rt = JsonConvert.DeserializeObject<Hashtable>(value[item].ToString());
                    if (!item.Equals("global"))
                    {
                        foreach (var item1 in rt.Keys)
                        {
                            //遍历files数组
                            if (item1.Equals("files"))
                            {
                                // Each files element should carry checkResult, path and filename;
                                // only elements whose checkResult equals found, ignoring case, are
                                // copied. An element without checkResult makes ToLower throw,
                                // which the general handler reports.
                                Newtonsoft.Json.Linq.JArray op = JsonConvert.DeserializeObject<Newtonsoft.Json.Linq.JArray>(rt[item1].ToString());
                                for (int i = 0; i < op.Count(); i++)
                                {
                                    if ((op[i]["checkResult"]?.ToString()).ToLower().Equals("found"))
                                    {
                                        string cpath = Path.Combine(op[i]["path"]?.ToString(), op[i]["filename"]?.ToString());
                                        // One missing found file aborts the whole gathering with
                                        // its path; files already copied to Temp are left there.
                                        if (!File.Exists(cpath))
                                        {
                                            LogHelp.WriteLog(string.Format("压缩时前解析分析结果时没有找到此路径:{0}", cpath), LogType.Error);
                                            log.Error(string.Format("压缩时前解析分析结果时没有找到此路径:{0}", cpath));
                                            result.ExecutingState = -1;
                                            result.ResultInfo = string.Format("压缩时前解析分析结果时没有找到此路径:{0}", cpath);
                                            return result;
                                        }
                                        string filename = Path.GetFileName(cpath);
                                        // Each asset keeps its original directory under Temp with
                                        // the same colon stripping as the project, and copies
                                        // overwrite, so packaging a task again replaces files
                                        // instead of failing.
                                        string itemtargetPath = Path.Combine(targetPath, Path.GetDirectoryName(cpath).Replace(":", "").TrimStart('/', '\\'));
                                        if (!Directory.Exists(itemtargetPath))
                                        {
                                            _ = Directory.CreateDirectory(itemtargetPath);
                                        }
                                        File.Copy(cpath, Path.Combine(itemtargetPath, filename), true);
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
            catch (IOException ex2)
            {
                // IOException covers copy and directory failures, including a missing
                // fileSourcePath.txt.
                LogHelp.WriteLog(string.Format("解析脚本Copy文件失败：{0}", ex2.Message), LogType.Error);
                log.Error(string.Format("解析脚本Copy文件失败：{0}", ex2.Message));
                result.ExecutingState = -1;
                result.ResultInfo = ex2.Message;
                return result;
            }
            catch (Exception ex)
            {
                // Any other exception, such as malformed TaskConfig JSON or a null config value,
                // is reported as a JSON format error.
                LogHelp.WriteLog(string.Format("解析脚本json格式异常：{0}", ex.Message), LogType.Error);
                log.Error(string.Format("解析脚本json格式异常：{0}", ex.Message));
                result.ExecutingState = -1;
                result.ResultInfo = string.Format("解析脚本json格式异常：{0}", ex.Message);
                return result;
            }
            #endregion
        }

        #endregion
    }
}
