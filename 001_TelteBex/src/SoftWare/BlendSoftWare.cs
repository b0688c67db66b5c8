/*
 * Analyzes a Blender scene for a task and later gathers the files it needs into one archive.
 * ExecuteScenarioAnalysis runs an external executable that writes analysis.log as JSON into the
 * task's save folder. It reads the file's Blender version from that JSON, picks a configured
 * Blender install, and calls ExecuteSoftAnalysisScript to run Blender headless with a decrypted
 * Python script. It then repacks the re-read analysis.log into the result. ExecuteCompress reads
 * the fileSourcePath.txt that the analysis wrote for the same user and task, mirrors the scene and
 * its "found" assets into a Temp folder, then compresses it.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using TelteBex.Base;
using TelteBex.Model;
using TelteBex.Util;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace TelteBex.SoftWare
{
    public class BlendSoftWare : SoftWareBase
    {
        /// <summary>
        /// Static NLog logger shared by every instance; each message below is written both through
        /// LogHelp and through this logger.
        /// </summary>
        private static Logger log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// 硬解析
        /// </summary>
        /// <param name="taskInfo">任务信息</param>
        /// <returns></returns>
        public override ResultModel ExecuteScenarioAnalysis(TaskInfo taskInfo)
        {
            ResultModel result = new ResultModel();
            result.TaskInfo = taskInfo;
            // Each of the three paths is quoted so spaces survive: the executable under
            // PyScriptPath, the scene file, then the output folder where analysis.log is expected.
            string strAnalysis = "\"" + Path.Combine(GlobalProperty.PyScriptPath, "blenderH.exe") + "\" \"" + taskInfo.TaskFilePath + "\" \"" + taskInfo.TaskClientSavePath + "\"";
            string error = string.Empty;
            string output = string.Empty;
            
            LogHelp.WriteLog(string.Format("开始执行硬解析,命令：{0}", strAnalysis), LogType.Info);
            log.Info(string.Format("开始执行硬解析,命令：{0}", strAnalysis));
            // A false return ends the task with state -1; only the error text is used, and output
            // is ignored here.
            if (!CmdHelp.ExecuteByCmd(strAnalysis, ref error, ref output))
            {
                LogHelp.WriteLog(string.Format("硬解析执行失败，原因：{0}", error), LogType.Error);
                log.Error(string.Format("硬解析执行失败，原因：{0}", error));
                result.ExecutingState = -1;
                result.ResultInfo = "硬解析失败";
                return result;
            }
            LogHelp.WriteLog(string.Format("硬解析执行成功,返回内容：{0}", strAnalysis), LogType.Info);
            log.Info(string.Format("硬解析执行成功,返回内容：{0}", strAnalysis));
            string path = Path.Combine(taskInfo.TaskClientSavePath, "analysis.log");
            if (!File.Exists(path))
            {
                LogHelp.WriteLog(string.Format("未能找到硬解析的结果文件，路径{0}不存在",path), LogType.Error);
                log.Error(string.Format("未能找到硬解析的结果文件，路径{0}不存在", path));
                result.ExecutingState = -1;
                result.ResultInfo = string.Format("未能找到硬解析的结果文件，路径{0}不存在", path); 
                return result;
            }
            // The raw JSON text is kept as well as parsed, because it is handed on to
            // ExecuteSoftAnalysisScript.
            string app = File.ReadAllText(path);
            dynamic appobj = JsonConvert.DeserializeObject(app);
                   
            // The version comes from applications.softwareconfig.version; when that chain yields
            // null, the task fails with a version message instead of continuing.
            string version = appobj?.applications?.softwareconfig?.version?.ToString();
            if (version == null)
            {
                result.ExecutingState = -1;
                result.ResultInfo = "无法解析出软件版本";
                return result;
            }
            string softWarePath = string.Empty;
            // BlendSoftWarePath is a comma-separated list of "version~path" entries. The path part
            // becomes the program run at the start of the Blender command, so it must name the
            // executable itself.
            if (GlobalProperty.GlobalSettings.BlendSoftWarePath != null && !string.IsNullOrEmpty(GlobalProperty.GlobalSettings.BlendSoftWarePath))
            {
                // Version needs at least major.minor, so a bare "2" throws here, and nothing in
                // this method catches it. Version compares each part as a whole number, so "2.8"
                // is major 2, minor 8, which is below minor 79: a 2.8 file is not greater than
                // "2.79" and passes this check.
                Version v1 = new Version(version);
                Version v2 = new Version("2.79");
                if (v1 > v2)
                {
                    result.ExecutingState = -1;
                    result.ResultInfo = string.Format("当前文件为Blender{0} 文件，暂只支持2.79及以下版本", v1.ToString());
                    return result;
                }
                Dictionary<Double, string> dic = new Dictionary<Double, string>(); //Blender版本和地址所在文件夹
                List<Double> arrs = new List<Double>();        //已配置的Blender版本
                // An entry without '~' makes Split('~')[1] throw, and an entry with an empty path
                // after '~' is skipped.
                foreach (var path1 in GlobalProperty.GlobalSettings.BlendSoftWarePath.Split(','))
                {
                    // 版本号1.5 在前面
                    if (!string.IsNullOrWhiteSpace(path1.Split('~')[1]))
                    {
                        Double v = Convert.ToDouble(path1.Split('~')[0]);
                        // Dictionary.Add throws on a repeated version, so each version may appear
                        // only once in the setting.
                        dic.Add(v, path1.Split('~')[1]);
                        // The list keeps the order of the setting and is not sorted, so the match
                        // below is the first listed version that is high enough, not the closest
                        // one. With "2.79~a,2.7~b" and a 2.7 file, "a" is chosen.
                        arrs.Add(v);
                    }
                }
                //寻找第一个不低于文件版本的已配置Blender版本
                Double blenderversion = Convert.ToDouble(version);
                // Find returns 0 when no entry matches. With 2.7 and 2.79 configured, a "2.75"
                // file gives 2.75 and selects the 2.79 path.
                Double get = arrs.Find(m => m >= blenderversion);
                // Zero is the not-found sentinel, so a configured version of 0 would also be
                // reported as missing.
                if (get == 0)
                {
                    result.ExecutingState = -1;
                    result.ResultInfo = string.Format("当前文件为Blender:{0}文件,请在设置中指定Blender{1}安装路径", version, version);
                    return result;
                }
                else
                {
                    softWarePath = dic[get];
                }
            }
            else
            {
                result.ExecutingState = -1;
                result.ResultInfo = "无效的软件地址";
                return result;
            }
            // The returned result replaces the earlier one; only state 1 lets the method go on to
            // read the script's output.
            result = ExecuteSoftAnalysisScript(app, softWarePath, taskInfo);
            if (result.ExecutingState != 1)
            {
                return result;
            }
            // The same analysis.log is read again after the Blender run, this time explicitly as
            // UTF-8.
            string strpath = Path.Combine(taskInfo.TaskClientSavePath, "analysis.log");
            if (File.Exists(strpath))
            {
                Encoding encoding = Encoding.UTF8;
                string apps = File.ReadAllText(strpath, encoding);
                if (!string.IsNullOrEmpty(apps))
                {
                    dynamic obj = JsonConvert.DeserializeObject(apps);
                    // An empty or missing analysis_log is treated as a failed analysis, with the
                    // same message as an empty file.
                    if (!string.IsNullOrEmpty(obj?.analysis_log?.ToString()))
                    {
                        AnalysisJsonObj analysisjson = new AnalysisJsonObj();
                        // The nested JSON values are stored as their JSON text, so the serialized
                        // result holds strings rather than objects for these fields.
                        analysisjson.analysis_log = obj?.analysis_log?.ToString();
                        analysisjson.applications = obj?.applications?.ToString();
                        analysisjson.analysis_file = taskInfo.TaskFileName;
                        analysisjson.applications_uc = null;
                        analysisjson.settings = obj?.settings?.ToString();
                        analysisjson.settings_uc = null;
                        // The _uc fields are left null and slaves_uc is a fixed 5.
                        analysisjson.slaves_uc = 5;
                        LogHelp.WriteLog("分析成功", LogType.Info);
                        log.Info("分析成功");
                        result.ExecutingState = 1;
                        result.ResultContext = JsonConvert.SerializeObject(analysisjson);
                        result.ResultInfo = "分析成功";
                        return result;
                       
                    }
                    else
                    {
                        result.ExecutingState = -1;
                        result.ResultInfo = "分析结果为空，可能是插件加载失败导致的";
                        return result;
                    }
                }
                else
                {
                    result.ExecutingState = -1;
                    result.ResultInfo = "分析结果为空，可能是插件加载失败导致的";
                    return result;
                }
               
            }
            else
            {
                // Reached only when the file written by the executable has disappeared by the time
                // the script step ends.
                result.ExecutingState = -1;
                result.ResultInfo = "没有找到analysis.log文件";
                return result;
            }
        }

        /// <summary>
        /// 执行Blender解析脚本
        /// </summary>
        /// <param name="appstr"></param>
        /// <param name="softPath"></param>
        /// <param name="taskInfo"></param>
        /// <returns></returns>
        private ResultModel ExecuteSoftAnalysisScript(string appstr, string softPath, TaskInfo taskInfo)
        {
            ResultModel result = new ResultModel();
            JsonConvert.DeserializeObject(appstr);
            string output;
            string error;
            try
            {
                string scriptname = "blenderS.py";
                // The script is decrypted into PyScriptPath just before use and deleted after the
                // run, so it stays on disk only for this command.
                if (DecryptScript(scriptname))
                {
                    string scriptPath = Path.Combine(GlobalProperty.PyScriptPath, scriptname);
                    output = string.Empty; ;
                    error = string.Empty;
                    // Blender opens the scene with --background, so no window appears, then runs
                    // the script via --python; "1" and the save folder follow as extra arguments.
                    string cmd = "\"" + softPath + "\" \"" + taskInfo.TaskFilePath + "\" --background --python \"" + scriptPath + "\"  1  \"" + taskInfo.TaskClientSavePath + "\"";
                    LogHelp.WriteLog(string.Format("执行本地脚本命令：{0}", cmd), LogType.Info);
                    log.Info(string.Format("执行本地脚本命令：{0}", cmd));
                    // The return value is not checked. Whether the run worked is decided by the
                    // caller, when it reads analysis_log from analysis.log.
                    CmdHelp.ExecuteByCmd(cmd, ref error, ref output);
                    LogHelp.WriteLog(string.Format("执行命令返回内容：{0}", output), LogType.Info);
                    log.Info(string.Format("执行命令返回内容：{0}", output));
                    if (File.Exists(taskInfo.TaskFilePath))
                    {
                        File.WriteAllText(Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "SourceData", taskInfo.TaskUser, taskInfo.TaskId, "fileSourcePath.txt"), taskInfo.TaskFilePath);
                        // Overwrites any earlier copy; the compress step later reads this copy
                        // back by TaskFileName.
                        File.Copy(taskInfo.TaskFilePath, Path.Combine(taskInfo.TaskClientSavePath, Path.GetFileName(taskInfo.TaskFilePath)), true);
                    }
                    if (File.Exists(scriptPath))
                    {
                        File.Delete(scriptPath);
                    }
                    result.ExecutingState = 1;
                    result.ResultInfo = "软解析成功";
                    return result;

                }
                else
                {
                    LogHelp.WriteLog(string.Format("脚本解密失败"), LogType.Info);
                    log.Info(string.Format("脚本解密失败"));
                    result.ExecutingState = -1;
                    result.ResultInfo = "脚本解密失败";
                    return result;
                }
            }
            catch (IOException iox)
            {
                result.ExecutingState = -1;
                result.ResultInfo = iox.Message;
                return result;
            }
            catch (Exception ex)
            {
                result.ExecutingState = -1;
                result.ResultInfo = ex.Message;
                return result;
            }
        }
        /// <summary>
        /// 脚本解密
        /// </summary>
        /// <param name="scriptName"></param>
        /// <returns></returns>
        public override bool DecryptScript(string scriptName)
        {
            // Adds nothing to the base behavior; ExecuteSoftAnalysisScript relies on its true
            // result meaning the script now exists in PyScriptPath.
            return base.DecryptScript(scriptName);
        }

        /// <summary>
        /// 压缩文件
        /// </summary>
        /// <param name="taskInfo"></param>
        /// <returns></returns>
        public override ResultModel ExecuteCompress(TaskInfo taskInfo)
        {
            ResultModel result = new ResultModel();
            // All files are copied into Temp first; compression is attempted only when that copy
            // step reports state 1.
            result = ParsingBlendAnalysisJson(taskInfo, taskInfo.TaskFilePath);
            if (result.ExecutingState!=1)
            {
                return result;
            }
            // The Temp folder built by ParsingBlendAnalysisJson sits beside the save folder and is
            // passed together with the save folder to SevenZipHelp.
            if (!SevenZipHelp.CompressDirectory(Path.Combine(Directory.GetParent(taskInfo.TaskClientSavePath).FullName, "Temp"), taskInfo.TaskClientSavePath))
            {
                result.ExecutingState = -1;
                result.ResultInfo = "压缩失败";
                return result;
            }
            else
            {
                result.ExecutingState = 1;
                result.ResultInfo = "压缩成功";
                return result;
            }
            
        }

        /// <summary>
        /// 解析blender分析结果json
        /// </summary>
        /// <param name="taskInfo"></param>
        /// <param name="fileSourcePath"></param>
        private ResultModel ParsingBlendAnalysisJson(TaskInfo taskInfo, string fileSourcePath)
        {
            ResultModel result = new ResultModel();
            try
            {
                // fileSourcePath is taskInfo.TaskFilePath, which the compress caller sets to the folder
                // that the analysis copied the scene into, so it is combined here with TaskFileName.
                string strPath = Path.Combine(fileSourcePath, taskInfo.TaskFileName);
                string strPathSource = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "SourceData", taskInfo.TaskUser, taskInfo.TaskId, "fileSourcePath.txt");
                // Temp is a sibling of the save folder, so "X:\jobs\42\out" gives
                // "X:\jobs\42\Temp".
                string strTemp = Path.Combine(Path.GetDirectoryName(taskInfo.TaskClientSavePath), "Temp");

                // Stripping ':' (and leading '/' or '\\' of a share) turns an absolute path into a relative one, so
                // "D:\proj" becomes "D\proj" under Temp. Path.Combine would otherwise return the second path
                // unchanged, because it is rooted.
                string strPathDir = Path.Combine(strTemp, Path.GetDirectoryName(File.ReadAllText(strPathSource)).Replace(":", "").TrimStart('/', '\\'));
                if (!Directory.Exists(strPathDir))
                {
                    Directory.CreateDirectory(strPathDir);
                }

                // Copies the scene into the mirror of its original folder, overwriting any copy
                // from an earlier run.
                File.Copy(strPath, Path.Combine(strPathDir, taskInfo.TaskFileName), true);
                // TaskConfig must be a JSON object whose values are themselves objects. The
                // "global" group is skipped. In every other group, items of the "files" array with
                // checkResult "found", compared case-insensitively, are copied.
                Hashtable h = JsonConvert.DeserializeObject<Hashtable>(taskInfo.TaskConfig);
                foreach (var key in h.Keys)
                {
                    // Each group is turned back into JSON text and parsed again, so a value that
                    // is not an object throws and ends in the general catch.
                    Hashtable child = JsonConvert.DeserializeObject<Hashtable>(h[key].ToString());
                    if (!key.Equals("global"))
                    {
                        foreach (var k in child.Keys)
                        {
                            if (k.Equals("files"))
                            {
                                JArray arrList = JsonConvert.DeserializeObject<JArray>(child[k].ToString());
                                for (int x = 0; x < arrList.Count(); x++)
                                {
                                    // An item without checkResult gives null here, and ToLower
                                    // then throws a NullReferenceException, which is reported as a
                                    // JSON format error.
                                    if ((arrList[x]["checkResult"]?.ToString()).ToLower().Equals("found"))
                                    {
                                        // Each item supplies a folder in "path" and a name in
                                        // "filename".
                                        string temp = Path.Combine(arrList[x]["path"]?.ToString(), arrList[x]["filename"]?.ToString());
                                        // One missing file aborts the whole collection with state
                                        // -1, though files already copied stay in Temp.
                                        if (!File.Exists(temp))
                                        {
                                            LogHelp.WriteLog(string.Format("压缩时前解析分析结果时没有找到此路径:{0}", temp), LogType.Error);
                                            log.Error(string.Format("压缩时前解析分析结果时没有找到此路径:{0}", temp));
                                            result.ExecutingState = -1;
                                            result.ResultInfo =string.Format("压缩时前解析分析结果时没有找到此路径:{0}", temp);
                                            return result;
                                        }
                                        //temp路径判空，不存在就创建
                                        string fileName = Path.GetFileName(temp);
                                        // Uses the same colon-stripping mapping as the scene, so
                                        // "E:\tex\a.png" lands in Temp\E\tex\a.png.
                                        string strTempAdd = Path.Combine(strTemp, Path.GetDirectoryName(temp).Replace(":", "").TrimStart('/', '\\'));
                                        if (!Directory.Exists(strTempAdd))
                                        {
                                            Directory.CreateDirectory(strTempAdd);
                                        }
                                        // Overwriting means an asset listed in several groups is
                                        // simply copied again.
                                        File.Copy(temp, Path.Combine(strTempAdd, fileName), true);
                                    }
                                }
                            }
                        }
                    }
                }
                // Success is reported only after every group has been walked without a missing
                // file.
                result.ExecutingState = 1;
                result.ResultInfo = "解析脚本成功";
                return result;
            }
            catch (IOException ex)
            {
                // Read and copy failures end here, including a missing fileSourcePath.txt, since
                // FileNotFoundException is an IOException. This handler must stay before the
                // general one to catch them.
                LogHelp.WriteLog(string.Format("解析脚本Copy文件失败：{0}", ex.Message), LogType.Error);
                log.Error(string.Format("解析脚本Copy文件失败：{0}", ex.Message));
                result.ExecutingState = -1;
                result.ResultInfo = ex.Message;
                return result;
            }
            catch (Exception ex)
            {
                // Every other exception, such as bad config JSON or a null path field, is reported
                // as a JSON format error.
                LogHelp.WriteLog(string.Format("解析脚本json格式异常：{0}", ex.Message), LogType.Error);
                log.Error(string.Format("解析脚本json格式异常：{0}", ex.Message));
                result.ExecutingState = -1;
                result.ResultInfo = string.Format("解析脚本json格式异常：{0}", ex.Message);
                return result;
            }
          
        }
    }
}
