/*
 * Takes a Nuke script through a two-stage analysis and then packs it with its dependencies.
 * ExecuteScenarioAnalysis first runs the external NukeH.exe to get the file's version from
 * analysis.log. It then picks an installed Nuke whose version is at least that one and runs
 * NukeS.py in it through ExecuteSoftAnalysisScript. That run also writes fileSourcePath.txt under
 * SourceData. ExecuteCompress relies on that file being present: ParsingNukeAnalysisJson reads it,
 * copies the .nk and every dependency marked "found" in TaskConfig into a Temp tree, and
 * SevenZipHelp then compresses that tree.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;
using System.Windows.Forms;

using Newtonsoft.Json;

using TelteBex.Base;
using TelteBex.Model;
using TelteBex.Util;
using System.Collections;
using Newtonsoft.Json.Linq;
using NLog;
using SevenZip;
using Microsoft.CSharp.RuntimeBinder;

namespace TelteBex.SoftWare
{
    public class NukeSoftWare : SoftWareBase
    {
        /// <summary>
        /// Every message in this class is written twice, once to this NLog logger and once through
        /// LogHelp.
        /// </summary>
        static Logger log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Results use ExecutingState 1 for success and -1 for any failure, with ResultInfo
        /// carrying the reason; each step returns early on the first failure.
        /// </summary>
        public override ResultModel ExecuteScenarioAnalysis(TaskInfo taskInfo)
        {

            ResultModel rmodel = new ResultModel();
            rmodel.TaskInfo = taskInfo;
            // Each part is quoted so paths containing spaces reach NukeH.exe as single arguments:
            // the executable, the task file and the output folder.
            string cmdline = string.Format("\"{0}\" \"{1}\" \"{2}\"", Path.Combine(GlobalProperty.PyScriptPath, "NukeH.exe"), taskInfo.TaskFilePath, taskInfo.TaskClientSavePath);
            String strOutput = string.Empty;
            string strErr = string.Empty;
            log.Info(string.Format("开始执行硬解析,命令：{0}", cmdline));
            LogHelp.WriteLog(string.Format("开始执行硬解析,命令：{0}", cmdline));
            if (!CmdHelp.ExecuteByCmd(cmdline, ref strErr, ref strOutput))
            {
                LogHelp.WriteLog(string.Format("硬解析执行失败，原因：{0}", strErr), LogType.Error);
                log.Error(string.Format("硬解析执行失败，原因：{0}", strErr));
                rmodel.ExecutingState = -1;
                rmodel.ResultInfo = "硬解析失败";
                return rmodel;
            }

            LogHelp.WriteLog(string.Format("硬解析执行成功,返回内容：{0}", cmdline));
            log.Info(string.Format("硬解析执行成功,返回内容：{0}", cmdline));
            string analysisAppFileName = Path.Combine(taskInfo.TaskClientSavePath, "analysis.log");
            // NukeH.exe is expected to leave analysis.log in TaskClientSavePath; a successful
            // command without this file still counts as a failure.
            if (!File.Exists(analysisAppFileName))
            {
                LogHelp.WriteLog(string.Format("未能找到硬解析的结果文件，路径{0}不存在", analysisAppFileName), LogType.Error);
                log.Error(string.Format("未能找到硬解析的结果文件，路径{0}不存在", analysisAppFileName));
                rmodel.ExecutingState = -1;
                rmodel.ResultInfo = string.Format("未能找到硬解析的结果文件，路径{0}不存在", analysisAppFileName);
                return rmodel;
            }

            string appstr = File.ReadAllText(analysisAppFileName);
            dynamic appjobj = JsonConvert.DeserializeObject<dynamic>(appstr);
            // The null-conditional chain yields null when the JSON is null or lacks any of
            // applications, softwareconfig or version, and that case is rejected just below.
            string softWareVersion = appjobj?.applications?.softwareconfig?.version?.ToString();
            if (softWareVersion == null)
            {
                rmodel.ExecutingState = -1;
                rmodel.ResultInfo = "无法解析出软件版本";
                return rmodel;
            }
            List<SoftWareModel> softWareModels = GlobalProperty.SoftWareList.FindAll(delegate (SoftWareModel m)
            {
                // The version is read from SoftWareName by cutting at the first 'v' and trimming
                // any leading 'n', 'u', 'k', 'e' or space characters. For example, "Nuke 12.2v5"
                // becomes "nuke 12.2", then "12.2", and 12.2 >= 12.0 keeps that entry for a file
                // of version 12.0.
                return m.IsSoftWarePathExisted == 1 && m.SoftWareType == (int)SoftWareType.Nuke && Convert.ToDouble(m.SoftWareName.Split('v')[0].ToLower().TrimStart("nuke ".ToCharArray())) >= Convert.ToDouble(softWareVersion);
            });
            // An empty list means no installed Nuke with an existing path is at least as new as
            // the file.
            if (softWareModels == null || softWareModels.Count() < 1)
            {
                rmodel.ExecutingState = -1;
                rmodel.ResultInfo = string.Format("当前文件为{0}文件，本地未安装或大于此版本Nuke软件", softWareVersion);
                return rmodel;
            }
            else
            {
                // The first matching entry in SoftWareList order is used, which is not necessarily
                // the lowest or highest qualifying version.
                rmodel = ExecuteSoftAnalysisScript(appstr, softWareModels[0].SoftWareStartPath, taskInfo);
                if (rmodel.ExecutingState != 1)
                {
                    return rmodel;
                }

                // This is the same analysis.log that was read above, read again after the Nuke
                // run. This time it must also contain a non-empty analysis_log field.
                string nukeAnalysisResultPath = Path.Combine(taskInfo.TaskClientSavePath, "analysis.log");
                if (!File.Exists(nukeAnalysisResultPath))
                {
                    rmodel.ExecutingState = -1;
                    rmodel.ResultInfo = "没有找到analysis.log文件";
                    return rmodel;
                }
                Encoding fileencode = Encoding.UTF8;
                string nukestr = File.ReadAllText(nukeAnalysisResultPath, fileencode);
                if (string.IsNullOrEmpty(nukestr))
                {
                    rmodel.ExecutingState = -1;
                    rmodel.ResultInfo = "分析结果为空，可能是插件加载失败导致的";
                    return rmodel;
                }

                dynamic nukejobj = JsonConvert.DeserializeObject<dynamic>(nukestr);
                if (string.IsNullOrEmpty((string)nukejobj?.analysis_log?.ToString()))
                {
                    rmodel.ExecutingState = -1;
                    rmodel.ResultInfo = "分析结果为空，可能是插件加载失败导致的";
                    return rmodel;
                }
                else
                {
                    // The applications and settings sections are stored as JSON text strings
                    // inside the object, so the serialized result nests them as escaped strings.
                    // slaves_uc is always set to 5 here.
                    AnalysisJsonObj aj = new AnalysisJsonObj();
                    aj.analysis_log = nukejobj?.analysis_log?.ToString();
                    aj.applications = nukejobj?.applications?.ToString();
                    aj.analysis_file = taskInfo.TaskFileName;
                    aj.applications_uc = null;
                    aj.settings = nukejobj?.settings?.ToString();
                    aj.settings_uc = null;
                    aj.slaves_uc = 5;
                    LogHelp.WriteLog("分析成功");
                    log.Info("分析成功");
                    rmodel.ExecutingState = 1;
                    rmodel.ResultContext = JsonConvert.SerializeObject(aj);
                    rmodel.ResultInfo = "分析成功";
                    return rmodel;
                }
            }

        }

        /// <summary>
        /// Runs NukeS.py inside the chosen Nuke executable in batch mode. It also records where the
        /// source file came from and removes the script afterwards.
        /// </summary>
        private ResultModel ExecuteSoftAnalysisScript(string appstr, string softPath, TaskInfo taskInfo)
        {
            ResultModel rmodel = new ResultModel();
            dynamic appjobj = JsonConvert.DeserializeObject<dynamic>(appstr);
            string strCmd = string.Empty;
            try
            {
                string scriptName = "NukeS.py";
                // The base class's DecryptScript must succeed before the script path is checked,
                // because the script is looked up in PyScriptPath under the same name.
                if (!DecryptScript(scriptName))
                {
                    LogHelp.WriteLog("脚本解密失败");
                    log.Info(string.Format("脚本解密失败"));
                    rmodel.ExecutingState = -1;
                    rmodel.ResultInfo = "脚本解密失败";
                    return rmodel;
                }

                string scriptfile = Path.Combine(GlobalProperty.PyScriptPath, scriptName);
                if (!File.Exists(scriptfile))
                {
                    LogHelp.WriteLog("找不到解密脚本");
                    log.Info(string.Format("找不到解密脚本"));
                    rmodel.ExecutingState = -1;
                    rmodel.ResultInfo = "找不到解密脚本";
                    return rmodel;
                }
                String strOutput = string.Empty;
                string strErr = string.Empty;
                // The arguments after the script are the task file, a literal "1" and the output
                // folder.
                strCmd = string.Format("\"{0}\" --nukex -q -b -t  \"{1}\" \"{2}\" {3} \"{4}\"", softPath, scriptfile, taskInfo.TaskFilePath, "1", taskInfo.TaskClientSavePath);
                log.Info(string.Format("执行本地脚本命令：{0}", strCmd));
                LogHelp.WriteLog(string.Format("执行本地脚本命令：{0}", strCmd));
                // The boolean result is not checked. ExecuteScenarioAnalysis instead treats a
                // missing or empty analysis.log afterwards as the sign of a failed run.
                CmdHelp.ExecuteByCmd(strCmd, ref strErr, ref strOutput);
                log.Info(string.Format("执行命令返回内容：{0}", strOutput));
                LogHelp.WriteLog(string.Format("执行命令返回内容：{0}", strOutput));

                #region 记录源文件路径
                if (File.Exists(taskInfo.TaskFilePath))
                {
                    File.WriteAllText(Path.Combine(new[] { AppDomain.CurrentDomain.BaseDirectory, "SourceData", taskInfo.TaskUser, taskInfo.TaskId, "fileSourcePath.txt" }), taskInfo.TaskFilePath);
                    File.Copy(taskInfo.TaskFilePath, Path.Combine(taskInfo.TaskClientSavePath, Path.GetFileName(taskInfo.TaskFilePath)), true);
                }
                #endregion 记录源文件路径

                #region 文件删除功能
                // The script is deleted only on this path. If an exception is thrown earlier, it
                // stays in PyScriptPath.
                if (File.Exists(scriptfile))
                {
                    File.Delete(scriptfile);
                }
                #endregion 文件删除功能
                rmodel.ExecutingState = 1;
                rmodel.ResultInfo = "软解析成功";
                return rmodel;
            }
            catch (IOException ex)
            {
                rmodel.ExecutingState = -1;
                rmodel.ResultInfo = ex.Message;
                return rmodel;
            }
            catch (Exception ex)
            {
                rmodel.ExecutingState = -1;
                rmodel.ResultInfo = ex.Message;
                return rmodel;
            }
        }

        /// <summary>
        /// Simply delegates to SoftWareBase.
        /// </summary>
        public override bool DecryptScript(string scriptName)
        {
            return base.DecryptScript(scriptName);
        }

        public override ResultModel ExecuteCompress(TaskInfo taskInfo)
        {
            ResultModel rm = new ResultModel();
            // TaskFilePath is passed as the folder that holds TaskFileName. The Temp folder filled
            // by this step is a sibling of TaskClientSavePath, and it is what gets compressed
            // below.
            rm = ParsingNukeAnalysisJson(taskInfo, taskInfo.TaskFilePath);
            if (rm.ExecutingState != 1) { return rm; }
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

        private ResultModel ParsingNukeAnalysisJson(TaskInfo taskInfo, string fileSourcePath)
        {
            ResultModel rm = new ResultModel();
            try
            {
                #region Copy .nk文件
                // Here fileSourcePath is treated as a folder. For example, "D:\jobs" with
                // TaskFileName "shot.nk" gives "D:\jobs\shot.nk".
                string nkFileSourcePath = Path.Combine(fileSourcePath, taskInfo.TaskFileName);
                string fileSourcePathTxt = Path.Combine(new[] { AppDomain.CurrentDomain.BaseDirectory, "SourceData", taskInfo.TaskUser, taskInfo.TaskId, "fileSourcePath.txt" });
                string tempDirectory = Path.Combine(Path.GetDirectoryName(taskInfo.TaskClientSavePath), "Temp");
                // The recorded source directory is mirrored under Temp by dropping the colon and
                // leading slashes. "C:\proj\shots\a.nk" gives "C\proj\shots", so the file lands in
                // Temp\C\proj\shots, and "\\srv\share\a.nk" gives Temp\srv\share.
                string destTempDirectory = Path.Combine(tempDirectory, Path.GetDirectoryName(File.ReadAllText(fileSourcePathTxt)).Replace(":", "").TrimStart('/', '\\'));
                if (!Directory.Exists(destTempDirectory))
                {
                    Directory.CreateDirectory(destTempDirectory);
                }
                File.Copy(nkFileSourcePath, Path.Combine(destTempDirectory, taskInfo.TaskFileName), true);
                #endregion Copy .nk文件

                #region Copy 依赖列表文件
                // TaskConfig must be a JSON object whose values are themselves objects. The
                // "global" entry is skipped, and only the "files" array of every other entry is
                // read.
                Hashtable table = JsonConvert.DeserializeObject<Hashtable>(taskInfo.TaskConfig);
                foreach (var key in table.Keys)
                {
                    // Each value is turned back into JSON text with ToString and parsed again as
                    // its own Hashtable.
                    Hashtable hashtable = JsonConvert.DeserializeObject<Hashtable>(table[key].ToString());
                    if (!key.Equals("global"))
                    {
                        foreach (var key1 in hashtable.Keys)
                        {
                            if (key1.Equals("files"))
                            {
                                Newtonsoft.Json.Linq.JArray jArray = JsonConvert.DeserializeObject<Newtonsoft.Json.Linq.JArray>(hashtable[key1].ToString());
                                for (int i = 0; i < jArray.Count(); i++)
                                {
                                    // The match on "found" ignores case. If an entry has no
                                    // checkResult, ToLower is called on null and throws, and that
                                    // is reported by the generic handler as a JSON format error.
                                    if ((jArray[i]["checkResult"]?.ToString()).ToLower().Equals("found"))
                                    {
                                        string insourcepath = Path.Combine(jArray[i]["path"]?.ToString(), jArray[i]["filename"]?.ToString());
                                        // One missing dependency stops the whole copy. Files
                                        // already copied into Temp are left there.
                                        if (!File.Exists(insourcepath))
                                        {
                                            LogHelp.WriteLog(string.Format("压缩时前解析分析结果时没有找到此路径:{0}", insourcepath), LogType.Error);
                                            log.Error(string.Format("压缩时前解析分析结果时没有找到此路径:{0}", insourcepath));
                                            rm.ExecutingState = -1;
                                            rm.ResultInfo = string.Format("压缩时前解析分析结果时没有找到此路径:{0}", insourcepath);
                                            return rm;
                                        }
                                        string fileName = Path.GetFileName(insourcepath);
                                        // The dependency's folder is mirrored under Temp with the
                                        // same colon and slash stripping used for the .nk file, so
                                        // the original directory structure is kept inside the
                                        // archive.
                                        string destdir = Path.Combine(tempDirectory, Path.GetDirectoryName(insourcepath).Replace(":", "").TrimStart('/', '\\'));
                                        if (!Directory.Exists(destdir))
                                        {
                                            Directory.CreateDirectory(destdir);
                                        }
                                        File.Copy(insourcepath, Path.Combine(destdir, fileName), true);
                                    }
                                }
                            }
                        }
                    }

                }
                #endregion Copy 依赖列表文件

                rm.ExecutingState = 1;
                rm.ResultInfo = "解析脚本成功";
                return rm;
            }
            catch (IOException ex)
            {
                // This also covers a missing fileSourcePath.txt or .nk file, since
                // FileNotFoundException and DirectoryNotFoundException are IOExceptions.
                LogHelp.WriteLog(string.Format("解析脚本Copy文件失败：{0}", ex.Message), LogType.Error);
                log.Error(string.Format("解析脚本Copy文件失败：{0}", ex.Message));
                rm.ExecutingState = -1;
                rm.ResultInfo = ex.Message;
                return rm;
            }
            catch (Exception ex)
            {
                // Any non-I/O failure, including JSON parse errors and null dereferences, is
                // reported with the JSON format message.
                LogHelp.WriteLog(string.Format("解析脚本json格式异常：{0}", ex.Message), LogType.Error);
                log.Error(string.Format("解析脚本json格式异常：{0}", ex.Message));
                rm.ExecutingState = -1;
                rm.ResultInfo = string.Format("解析脚本json格式异常：{0}", ex.Message);
                return rm;
            }
        }

    }
}
