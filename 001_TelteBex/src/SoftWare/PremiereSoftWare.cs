/*
 * Prepares a project for processing in two stages. ExecuteScenarioAnalysis runs an external
 * analyser executable on the task file and reads the JSON it writes to analysis.log in the client
 * save folder. It accepts only the version values cc2017 or cc2018, records the task file's path
 * in fileSourcePath.txt under SourceData/user/task id, and returns a serialized AnalysisJsonObj.
 * ExecuteCompress later relies on that recorded path: ParsingPremiereAnalysisJson mirrors the
 * project file and each asset marked found in the task config into a Temp folder beside the save
 * folder, and that folder is then compressed. Failures are reported as ExecutingState -1 with a
 * message in ResultInfo, and success as 1.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using TelteBex.Base;
using TelteBex.Model;
using TelteBex.Util;
using Newtonsoft;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TelteBex.SoftWare
{
    public class PremiereSoftWare : SoftWareBase
    {
        /// <summary>
        /// One logger shared by all instances; most messages are written both here and through
        /// LogHelp.
        /// </summary>
        private static NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();

        public override ResultModel ExecuteScenarioAnalysis(TaskInfo taskInfo)
        {
            ResultModel resultModel = new ResultModel();
            resultModel.TaskInfo = taskInfo;

            //1、调用脚本执行  PRanalize.exe
            //参数1：工程文件信息
            //参数2: 0-查询分析日志，1-开始分析
            //参数3：分析结果保存路径
            string analyserPath = Path.Combine(GlobalProperty.PyScriptPath, "PRanalize.exe");
            // Each path is wrapped in quotes so that a path containing spaces stays one argument,
            // e.g. "C:\a b\p.prproj"  1 "D:\out".
            string analyserArgs = "\"" + taskInfo.TaskFilePath + "\"" + "  1 " + "\"" + taskInfo.TaskClientSavePath + "\"";
            // The joined command line is only logged; RunAnalyser receives the executable and its
            // arguments separately.
            string pyScriptPath = "\"" + analyserPath + "\"" + " " + analyserArgs;
            string resultStr = string.Empty;
            string error = string.Empty;

            //分析文件
            LogHelp.WriteLog(string.Format("开始执行硬解析,命令：{0}", pyScriptPath));
            log.Info(string.Format("开始执行硬解析,命令：{0}", pyScriptPath));
            // This fails when the process cannot start or exits with a non-zero code; resultStr
            // then holds stdout or the exception message.
            if (!RunAnalyser(analyserPath, analyserArgs, ref resultStr, ref error))
            {
                LogHelp.WriteLog(string.Format("硬解析执行失败，原因：{0}{1}", resultStr, error), LogType.Error);
                log.Error(string.Format("硬解析执行失败，原因：{0}{1}", resultStr, error));
                resultModel.ExecutingState = -1;
                resultModel.ResultInfo = "硬解析失败";
                return resultModel;
            }
            LogHelp.WriteLog(string.Format("硬解析执行成功,返回内容：{0}", pyScriptPath));
            log.Info(string.Format("硬解析执行成功,返回内容：{0}", pyScriptPath));

            //2、获取分析生成的analysis.log文件路径，先判断是否存在
            string resultPath = Path.Combine(taskInfo.TaskClientSavePath, "analysis.log");
            if (!File.Exists(resultPath))
            {
                LogHelp.WriteLog(string.Format("未能找到硬解析的结果文件，路径{0}不存在", resultPath), LogType.Error);
                log.Error(string.Format("未能找到硬解析的结果文件，路径{0}不存在", resultPath));
                resultModel.ExecutingState = -1;
                resultModel.ResultInfo = string.Format("未能找到硬解析的结果文件，路径{0}不存在", resultPath);
                return resultModel;
            }

            //读取软件版本
            dynamic jsonData = JsonConvert.DeserializeObject<Object>(File.ReadAllText(resultPath));
            // The null-conditional chain yields null if any level of
            // applications.softwareconfig.version is missing, which is rejected just below.
            string prversion = jsonData?.applications?.softwareconfig?.version?.ToString();
            if (prversion == null)
            {
                resultModel.ExecutingState = -1;
                resultModel.ResultInfo = "无法解析出软件版本";
                return resultModel;
            }

            //判断软件版本
            if (prversion.Trim().ToLower() != "cc2017"&& prversion.Trim().ToLower() != "cc2018")
            {
                resultModel.ExecutingState = -1;
                resultModel.ResultInfo = string.Format("当前文件为Premiere:{0} 文件，暂只支持2017,2018版本", prversion.ToString());
                return resultModel;
            }

            //3、 给文件添加路径(获取路径：用户名/项目id文件下的fileSourcePath.txt)
            string afterAnalysisJsonPath = Path.Combine(taskInfo.TaskClientSavePath, "analysis.log");            
            // This is the same analysis.log path as resultPath; it is read again here with UTF-8
            // stated explicitly.
            if (!File.Exists(afterAnalysisJsonPath))
            {
                resultModel.ExecutingState = -1;
                resultModel.ResultInfo = "没有找到analysis.log文件";
                return resultModel;
            }
            Encoding utf8 = Encoding.UTF8;
            string uc_analysis = File.ReadAllText(afterAnalysisJsonPath,utf8);
            if (string.IsNullOrEmpty(uc_analysis))
            {
                resultModel.ExecutingState = -1;
                resultModel.ResultInfo = "分析结果为空，可能是插件加载失败导致的";
                return resultModel;
            }
            dynamic afteranaljson = JsonConvert.DeserializeObject<Object>(uc_analysis);
            // An analysis_log that is missing or empty is treated as a failed analysis, even
            // though the file itself parsed.
            if (string.IsNullOrEmpty((string)afteranaljson?.analysis_log?.ToString()))
            {
                resultModel.ExecutingState = -1;
                resultModel.ResultInfo = "分析结果为空，可能是插件加载失败导致的";
                return resultModel;
            }
            //复制一份到目录下
            if (File.Exists(taskInfo.TaskFilePath))
            {
                // WriteAllText does not create folders, so SourceData/user/task id must already
                // exist; this method has no try block, so an exception here propagates to the
                // caller.
                File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"SourceData", taskInfo.TaskUser, taskInfo.TaskId, @"fileSourcePath.txt"), taskInfo.TaskFilePath);
                File.Copy(taskInfo.TaskFilePath, Path.Combine(taskInfo.TaskClientSavePath, Path.GetFileName(taskInfo.TaskFilePath)), true);
            }
            //4、拼装硬解析数据
            AnalysisJsonObj analysisJsonObj = new AnalysisJsonObj();
            // Each section is stored as its JSON text through ToString, not as a nested object, so
            // the result carries JSON strings inside JSON.
            analysisJsonObj.analysis_log = afteranaljson?.analysis_log?.ToString();
            analysisJsonObj.applications = afteranaljson?.applications?.ToString();
            analysisJsonObj.analysis_file = taskInfo.TaskFileName;
            analysisJsonObj.applications_uc = null;
            analysisJsonObj.settings = afteranaljson?.settings?.ToString();
            analysisJsonObj.settings_uc = null;
            // The _uc fields are cleared to null and slaves_uc is fixed at 5 for every successful
            // analysis.
            analysisJsonObj.slaves_uc = 5;
            LogHelp.WriteLog(string.Format("分析成功"));
            log.Info(string.Format("分析成功"));
            resultModel.ExecutingState = 1;
            resultModel.ResultContext = JsonConvert.SerializeObject(analysisJsonObj);
            resultModel.ResultInfo = "分析成功";
            return resultModel;
        }

        public override bool DecryptScript(string scriptName)
        {
            return base.DecryptScript(scriptName);
        }

        /// <summary>
        /// Returns true only when the process exits with code 0. If starting it throws, the message
        /// goes to output and error is left as passed in.
        /// </summary>
        private static bool RunAnalyser(string fileName, string arguments, ref string output, ref string error)
        {
            try
            {
                using (Process process = new Process())
                {
                    process.StartInfo = new ProcessStartInfo(fileName, arguments)
                    {
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true
                    };
                    process.Start();
                    // stderr is drained asynchronously while stdout is read synchronously, so a
                    // full pipe on either stream cannot block the child while the other is
                    // awaited.
                    var errorTask = process.StandardError.ReadToEndAsync();
                    output = process.StandardOutput.ReadToEnd();
                    error = errorTask.Result;
                    process.WaitForExit();
                    return process.ExitCode == 0;
                }
            }
            catch (Exception ex)
            {
                output = ex.Message;
                return false;
            }
        }

        public override ResultModel ExecuteCompress(TaskInfo taskInfo)
        {
            ResultModel resultModel = new ResultModel();
            resultModel = ParsingPremiereAnalysisJson(taskInfo, taskInfo.TaskFilePath);
            if (resultModel.ExecutingState != 1)
            {
                return resultModel;
            }
            // Passes the Temp folder next to the save folder, the same one
            // ParsingPremiereAnalysisJson fills, together with the save folder itself.
            if (!SevenZipHelp.CompressDirectory(Path.Combine(Directory.GetParent(taskInfo.TaskClientSavePath).FullName, "Temp"), taskInfo.TaskClientSavePath))
            {
                resultModel.ExecutingState = -1;
                resultModel.ResultInfo = "压缩失败";
                return resultModel;
            }
            resultModel.ExecutingState = 1;
            resultModel.ResultInfo = "压缩成功";
            return resultModel;
        }
        /// <summary>
        /// 解析分析得到的json文件
        /// </summary>
        /// <param name="taskInfo"></param>
        /// <param name="fileSourcePath"></param>
        private ResultModel ParsingPremiereAnalysisJson(TaskInfo taskInfo, string fileSourcePath)
        {
            ResultModel resultModel = new ResultModel();
            try
            {
                // The project file is looked up as TaskFileName inside the folder given by
                // fileSourcePath; ExecuteCompress passes TaskFilePath here.
                string sourceFile = Path.Combine(fileSourcePath, taskInfo.TaskFileName);
                string fileSourcePathFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"SourceData", taskInfo.TaskUser, taskInfo.TaskId, @"fileSourcePath.txt");
                // For a save path like D:\jobs\42\out, with no trailing separator, this gives
                // D:\jobs\42\Temp, matching the folder ExecuteCompress compresses.
                string destinationPath = Path.Combine(Path.GetDirectoryName(taskInfo.TaskClientSavePath), "Temp");
                // Mirrors the recorded original folder under Temp: C:\Projects\Edit\p.prproj gives
                // C\Projects\Edit. Stripping the colon and leading separators keeps Path.Combine
                // from discarding destinationPath, which it would do for a rooted second path.
                string destinationProjectFolder = Path.Combine(destinationPath, Path.GetDirectoryName(File.ReadAllText(fileSourcePathFilePath)).Replace(":", "").TrimStart('/', '\\'));
                if (!Directory.Exists(destinationProjectFolder))
                {
                    Directory.CreateDirectory(destinationProjectFolder);
                }
                File.Copy(sourceFile, Path.Combine(destinationProjectFolder, taskInfo.TaskFileName), true);

                //解析任务配置中的 files 字段，找到文件的原始存放路径
                Hashtable table = JsonConvert.DeserializeObject<Hashtable>(taskInfo.TaskConfig);
                foreach (var sectionName in table.Keys)
                {
                    Hashtable section = JsonConvert.DeserializeObject<Hashtable>(table[sectionName].ToString());
                    if (!sectionName.Equals("global"))
                    {
                        foreach (var itemKey in section.Keys)
                        {
                            if (itemKey.Equals("files"))
                            {
                                // Each entry of a files array is expected to carry checkResult,
                                // path and filename.
                                JArray jarray = JsonConvert.DeserializeObject<JArray>(section[itemKey].ToString());
                                for (var i = 0; i < jarray.Count(); i++)
                                {
                                    // Only entries whose checkResult equals found, ignoring case,
                                    // are copied. An entry without checkResult makes ToLower
                                    // throw, and that is reported through the generic exception
                                    // branch.
                                    if ((jarray[i]["checkResult"]?.ToString()).ToLower().Equals("found"))
                                    {
                                        string assetPath = Path.Combine(jarray[i]["path"]?.ToString(), jarray[i]["filename"]?.ToString());
                                        // One missing asset stops the whole copy and returns -1;
                                        // files already copied stay in Temp.
                                        if (!File.Exists(assetPath))
                                        {
                                            LogHelp.WriteLog(string.Format("压缩时前解析分析结果时没有找到此路径:{0}", assetPath), LogType.Error);
                                            log.Error(string.Format("压缩时前解析分析结果时没有找到此路径:{0}", assetPath));
                                            resultModel.ExecutingState = -1;
                                            resultModel.ResultInfo = string.Format("压缩时前解析分析结果时没有找到此路径:{0}", assetPath);
                                            return resultModel;
                                        }
                                        string DestinationFile = Path.GetFileName(assetPath);
                                        // Uses the same colon-and-root stripping as the project
                                        // folder, so assets keep their original directory layout
                                        // under Temp.
                                        string DestinationDirectory = Path.Combine(destinationPath, Path.GetDirectoryName(assetPath).Replace(":", "").TrimStart('/', '\\'));
                                        if (!Directory.Exists(DestinationDirectory))
                                        {
                                            Directory.CreateDirectory(DestinationDirectory);
                                        }
                                        File.Copy(assetPath, Path.Combine(DestinationDirectory, DestinationFile), true);
                                    }
                                }
                            }
                        }

                    }
                }
                resultModel.ExecutingState = 1;
                resultModel.ResultInfo = "解析脚本成功";
                return resultModel;
            }
            catch (IOException iox)
            {
                LogHelp.WriteLog(string.Format("解析脚本Copy文件失败：{0}", iox.Message), LogType.Error);
                log.Error(string.Format("解析脚本Copy文件失败：{0}", iox.Message));
                resultModel.ExecutingState = -1;
                resultModel.ResultInfo = iox.Message;
                return resultModel;
            }
            catch (Exception ex)
            {
                LogHelp.WriteLog(string.Format("解析脚本json格式异常：{0}", ex.Message), LogType.Error);
                log.Error(string.Format("解析脚本json格式异常：{0}", ex.Message));
                resultModel.ExecutingState = -1;
                resultModel.ResultInfo = string.Format("解析脚本json格式异常：{0}", ex.Message);
                return resultModel;
            }
        }

    }
}
