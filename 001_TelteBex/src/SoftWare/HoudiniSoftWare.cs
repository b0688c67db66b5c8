/*
 * Analyses a Houdini scene for a task, and later gathers the scene's referenced files for
 * compression. ExecuteScenarioAnalysis runs an external hard-analysis executable and reads the
 * version from the analysis.log it writes into the client save path. It then checks the version
 * range and looks for a matching installed Houdini, runs a decrypted Python script under that
 * install, and packs the log into a serialized AnalysisJsonObj. The soft-analysis step records the
 * scene's original path in SourceData\<user>\<id>\fileSourcePath.txt. ExecuteCompress later reads
 * that file to mirror the scene and each asset marked found into a Temp folder beside the save
 * path, then compresses it, so analysis must run before compression for the same task.
 * ExecutingState is 1 for success, -1 for failure and 2 for an unsupported version.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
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
   public class HoudiniSoftWare:Base.SoftWareBase
    {
        /// <summary>
        /// Class-wide NLog logger; most messages are written both here and through LogHelp with the
        /// same text.
        /// </summary>
        private static NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// 执行houdini的硬解析及解析脚本
        /// </summary>
        /// <returns></returns>
        public override ResultModel ExecuteScenarioAnalysis(TaskInfo taskInfo)
        {
            // This object is replaced by the soft-analysis result further down, so returns after
            // that stage carry what that result holds.
            ResultModel resultObj = new ResultModel();
            resultObj.TaskInfo = taskInfo;
            //First,先执行硬解析
            if (ContainsInvalidPathChars(GlobalProperty.PyScriptPath, taskInfo.TaskFilePath, taskInfo.TaskClientSavePath))
            {
                LogHelp.WriteLog("硬解析执行失败，原因：路径包含非法字符", LogType.Error);
                log.Error("硬解析执行失败，原因：路径包含非法字符");
                resultObj.ExecutingState = -1;
                resultObj.ResultInfo = "硬解析失败";
                return resultObj;
            }
            // 拼接Cmd命令
          string argStr=  "\"" + Path.Combine(GlobalProperty.PyScriptPath, "HouHanalyse.exe") + "\"" + " \"" + taskInfo.TaskFilePath + "\" \"" + taskInfo.TaskClientSavePath + "\"";
          string hardResponseResult = string.Empty;
          string hardLogResult = string.Empty;
                LogHelp.WriteLog(string.Format("开始执行硬解析,命令：{0}", argStr), LogType.Info);
                log.Info(string.Format("开始执行硬解析,命令：{0}", argStr));
                // ExecuteByCmd fills hardResponseResult and hardLogResult by reference; when it
                // returns false, the response text becomes the logged reason.
                if (!CmdHelp.ExecuteByCmd(argStr, ref hardResponseResult, ref hardLogResult))
                {
                    LogHelp.WriteLog(string.Format("硬解析执行失败，原因：{0}", hardResponseResult), LogType.Error);
                    log.Error(string.Format("硬解析执行失败，原因：{0}", hardResponseResult));
                    resultObj.ExecutingState = -1;
                    resultObj.ResultInfo = "硬解析失败";
                    return resultObj;
                }
                else
                {
                    LogHelp.WriteLog(string.Format("硬解析执行成功,返回内容：{0}", argStr), LogType.Info);
                    log.Info(string.Format("硬解析执行成功,返回内容：{0}", argStr));

                    // The hard-analysis executable is expected to leave its JSON output as
                    // analysis.log in the client save path; without that file no version can be
                    // read.
                    string analysisLogPath = Path.Combine(taskInfo.TaskClientSavePath, "analysis.log");
                    if (!File.Exists(analysisLogPath))
                    {
                        LogHelp.WriteLog(string.Format("未能找到硬解析的结果文件，路径{0}不存在", analysisLogPath), LogType.Error);
                        log.Error(string.Format("未能找到硬解析的结果文件，路径{0}不存在", analysisLogPath));
                        resultObj.ExecutingState = -1;
                        resultObj.ResultInfo = string.Format("未能找到硬解析的结果文件，路径{0}不存在", analysisLogPath);
                        return resultObj;
                    }
                    string analysisLogContentStr = File.ReadAllText(analysisLogPath);
                    dynamic analysisLogObj = JsonConvert.DeserializeObject(analysisLogContentStr);
                    // Null-conditional chain on the dynamic JSON: a missing applications,
                    // softwareconfig or version level yields null instead of throwing.
                    string softWareVersion = analysisLogObj?.applications?.softwareconfig?.version?.ToString();

                    if (softWareVersion == null)
                    {
                        resultObj.ExecutingState = -1;
                        resultObj.ResultInfo = "无法解析出软件版本";
                        return resultObj;
                    }
                    #region 判断软件版本是不是执行
                    // Only versions from 15.5 to 16.5 inclusive pass; out-of-range files get state
                    // 2 rather than -1, marking them unsupported rather than failed. Example:
                    // "15.0" parses to 15.0, which is below 15.5, so the result is state 2.
                    if (Convert.ToDouble(softWareVersion) < 15.5)
                    {
                        resultObj.ExecutingState = 2;
                        resultObj.ResultInfo = string.Format("我们不支持houdini 15.5以下版本，当前版本{0}", softWareVersion);
                        return resultObj;
                    }
                    if (Convert.ToDouble(softWareVersion) > 16.5)
                    {
                        resultObj.ExecutingState = 2;
                        resultObj.ResultInfo = string.Format("咱不支持houdini 16.5以上版本，当前版本{0}",softWareVersion);
                        return resultObj;
                    }
                    #endregion
                    #region 判断是否安装了指定的软件版本
                    // Keeps installed Houdini entries whose path exists and whose name reduces to
                    // the same major.minor text. Example: "Houdini 16.5.268" lowercases to
                    // "houdini 16.5.268", and TrimStart drops leading characters from the set
                    // h,o,u,d,i,n,space to give "16.5.268". The first '.' at or after index 3 is
                    // at index 4, so Substring(0, 4) gives "16.5", which must equal the version
                    // string from the log exactly.
                    List<SoftWareModel> houdiniSofts = GlobalProperty.SoftWareList.FindAll(m =>
                                                             m.IsSoftWarePathExisted == 1
                                                            &&
                                                            m.SoftWareType == (int)SoftWareType.Houdini
                                                            &&
                                                            m.SoftWareName.ToLower().TrimStart("houdini ".ToCharArray()).Substring(0, m.SoftWareName.ToLower().TrimStart("houdini ".ToCharArray()).IndexOf('.', 3)) == softWareVersion   //5是houdini软件
                                                       );
                    // FindAll returns an empty list rather than null, so the Count check decides;
                    // when several entries match, the first one's start path is used below.
                    if (houdiniSofts == null || houdiniSofts.Count() < 1)
                    {
                        resultObj.ExecutingState = -1;
                        resultObj.ResultInfo = string.Format("当前文件为Houdini{0}文件，本地未安装Houdini{1}版本", softWareVersion, softWareVersion);
                        return resultObj;
                    }
                    #endregion
                    //否则，执行软解析
                    resultObj = ExecuteSoftAnalysisScript(analysisLogContentStr, houdiniSofts[0].SoftWareStartPath, taskInfo);
                    if (resultObj.ExecutingState != 1)
                    {
                        return resultObj;
                    }
                    // This is the same analysis.log path as above; it is read again after the soft
                    // analysis, which may have rewritten it, and decoded explicitly as UTF-8.
                    string analysisResultJsonPath = Path.Combine(taskInfo.TaskClientSavePath, "analysis.log");
                    //Second,执行完成之后需要将分析的过程写进json格式的log中
                    if (!File.Exists(analysisResultJsonPath))
                    {
                        resultObj.ExecutingState = -1;
                        resultObj.ResultInfo = "没有找到analysis.log文件";
                        return resultObj;
                    }
                    Encoding encoding = Encoding.UTF8;
                    var analysisJsonStr = File.ReadAllText(analysisResultJsonPath, encoding);
                    if (string.IsNullOrEmpty(analysisJsonStr))
                    {
                        resultObj.ExecutingState = -1;
                        resultObj.ResultInfo = "分析结果为空，可能是插件加载失败导致的";
                        return resultObj;
                    }
                    dynamic analysisObj = JsonConvert.DeserializeObject(analysisJsonStr);
                    // A log without analysis_log text is treated as a failed analysis, just as an
                    // empty file is above.
                    if (string.IsNullOrEmpty((string)analysisObj.analysis_log?.ToString()))
                    {
                        resultObj.ExecutingState = -1;
                        resultObj.ResultInfo = "分析结果为空，可能是插件加载失败导致的";
                        return resultObj;
                    }
                    // applications and settings are stored as the JSON text of those sub-objects;
                    // the _uc fields stay null and slaves_uc is fixed at 5. The whole object is
                    // serialized into ResultContext below.
                    AnalysisJsonObj compressAnalysisJson = new AnalysisJsonObj()
                    {
                        analysis_log = (string)analysisObj.analysis_log?.ToString(),
                        applications = analysisObj.applications?.ToString(),
                        analysis_file = taskInfo.TaskFileName,
                        applications_uc = null,
                        settings = analysisObj.settings?.ToString(),
                        settings_uc = null,
                        slaves_uc = 5
                    };
                    LogHelp.WriteLog("分析成功", LogType.Info);
                    log.Info("分析成功");
                    resultObj.ExecutingState = 1;
                    resultObj.ResultContext = JsonConvert.SerializeObject(compressAnalysisJson);
                    resultObj.ResultInfo = "分析成功";
                    return resultObj;
                }
        }
        /// <summary>
        /// 执行houdini的软解析
        /// </summary>
        private ResultModel ExecuteSoftAnalysisScript(string appstr, string softPath, TaskInfo taskInfo)
        {
            // Returns state 1 only after the command has run and cleanup is done; every failure,
            // including any exception, returns -1 with a message.
            ResultModel resultObj = new ResultModel();
            JsonConvert.DeserializeObject(appstr);
            try
            {
                if (ContainsInvalidPathChars(softPath, GlobalProperty.PyScriptPath, taskInfo.TaskFilePath, taskInfo.TaskClientSavePath))
                {
                    LogHelp.WriteLog("执行本地脚本失败，路径包含非法字符", LogType.Error);
                    log.Error("执行本地脚本失败，路径包含非法字符");
                    resultObj.ExecutingState = -1;
                    resultObj.ResultInfo = "路径包含非法字符";
                    return resultObj;
                }
                //**********执行解密脚本***********
                string scriptName = "HouSanalyse.py";
                // DecryptScript is expected to place the readable script in PyScriptPath, and the
                // existence check below confirms the file is there before it is handed to Python.
                if (!DecryptScript(scriptName))
                {
                    LogHelp.WriteLog(string.Format("脚本解密失败"), LogType.Info);
                    log.Info(string.Format("脚本解密失败"));
                    resultObj.ExecutingState = -1;
                    resultObj.ResultInfo = "脚本解密失败";
                    return resultObj;
                }
                string pyscriptfile = Path.Combine(GlobalProperty.PyScriptPath, scriptName);
                if (!File.Exists(pyscriptfile))
                {
                    LogHelp.WriteLog(string.Format("找不到解密脚本"), LogType.Info);
                    log.Info(string.Format("找不到解密脚本"));
                    resultObj.ExecutingState = -1;
                    resultObj.ResultInfo = "找不到解密脚本";
                    
                    return resultObj;
                }
                string out0 = string.Empty;
                string err = string.Empty;
                // Runs the python.exe bundled under the Houdini install on the decrypted script.
                // It passes houdinifx.exe, the scene file, the literal argument 1 and the save
                // path, with each path quoted.
                string strCom = "\"" + softPath + @"\python27\python.exe"+ "\"" +" \"" + pyscriptfile + "\"" + " \"" + softPath + @"\bin\houdinifx.exe" + "\"" + " \"" + taskInfo.TaskFilePath + "\"" + " 1 \"" + taskInfo.TaskClientSavePath + "\"";
                LogHelp.WriteLog(string.Format("执行本地脚本命令：{0}", strCom), LogType.Info);
                log.Info(string.Format("执行本地脚本命令：{0}", strCom));
                // Only the output text is logged here; the caller judges whether the soft analysis
                // worked by reading analysis.log afterwards.
                CmdHelp.ExecuteByCmd(strCom, ref err, ref out0);
                LogHelp.WriteLog(string.Format("执行命令返回内容：{0}", out0), LogType.Info);
                log.Info(string.Format("执行命令返回内容：{0}", out0));
                if (File.Exists(taskInfo.TaskFilePath))
                {
                    // Records the scene's original path for ParsingHoudiniAnalysisJson, which
                    // rebuilds the mirrored folder from it. WriteAllText does not create the
                    // SourceData\<user>\<id> folder, so if that folder is absent the IOException
                    // handler returns -1. The scene is then copied, overwriting, into the save
                    // path.
                    File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SourceData", taskInfo.TaskUser, taskInfo.TaskId, "fileSourcePath.txt"), taskInfo.TaskFilePath);
                    File.Copy(taskInfo.TaskFilePath, Path.Combine(taskInfo.TaskClientSavePath, Path.GetFileName(taskInfo.TaskFilePath)), true);  //拷贝文件到客户端分析结果路径
                }
                if (File.Exists(pyscriptfile))
                {
                    // Removes the decrypted script so the readable copy does not stay on disk
                    // after the run.
                    File.Delete(pyscriptfile);  //删除 中间加密文件
                }

                resultObj.ExecutingState = 1;
                resultObj.ResultInfo = "软解析成功";
                return resultObj;
            }
            catch (IOException ex)
            {
                resultObj.ExecutingState = -1;
                resultObj.ResultInfo = ex.Message;
                return resultObj;
            }
            catch (Exception ex)
            {
                resultObj.ExecutingState = -1;
                resultObj.ResultInfo = ex.Message;
                return resultObj;
            }
        }
        /// <summary>
        /// 判断路径中是否包含非法字符
        /// </summary>
        private static bool ContainsInvalidPathChars(params string[] paths)
        {
            char[] invalidChars = Path.GetInvalidPathChars();
            // Path.GetInvalidPathChars gives the platform's forbidden characters; a single hit in
            // any non-null path makes the whole check true.
            return paths.Any(p => p != null && p.IndexOfAny(invalidChars) >= 0);
        }
        /// <summary>
        /// 解密执行脚本
        /// </summary>
        /// <param name="scriptName"></param>
        /// <returns></returns>
        public override bool DecryptScript(string scriptName)
        {
            return base.DecryptScript(scriptName);
        }

        /// <summary>
        /// 执行压缩
        /// </summary>
        /// <param name="taskInfo"></param>
        /// <returns></returns>
        public override ResultModel ExecuteCompress(TaskInfo taskInfo)
        {
            ResultModel resultObj = new ResultModel();
            // Files are staged first, and compression runs only when staging returned 1.
            resultObj = ParsingHoudiniAnalysisJson(taskInfo, taskInfo.TaskFilePath);
            if (resultObj.ExecutingState != 1)
            {
                return resultObj;
            }
            // The Temp folder sits beside the client save path; for example, save path
            // C:\work\task1 gives C:\work\Temp, the same folder that ParsingHoudiniAnalysisJson
            // fills.
            if (SevenZipHelp.CompressDirectory(Path.Combine(Directory.GetParent(taskInfo.TaskClientSavePath).FullName, "Temp"), taskInfo.TaskClientSavePath))
            {
                resultObj.ExecutingState = 1;
                resultObj.ResultInfo = "压缩成功";
                return resultObj;
            }
            else
            {
                resultObj.ExecutingState = -1;
                resultObj.ResultInfo = "压缩失败";
                return resultObj;
            }
        }
        /// <summary>
        ///解析houdini的分析结果 逐条copy 到本地
        /// </summary>
        /// <param name="taskInfo"></param>
        /// <param name="fileSourcePath"></param>
        /// <returns></returns>
        ResultModel ParsingHoudiniAnalysisJson(TaskInfo taskInfo, string fileSourcePath)
        {
            ResultModel resultObj = new ResultModel();
            try
            {
                string file = Path.Combine(fileSourcePath, taskInfo.TaskFileName);
                // This file is written during soft analysis; if it is absent, ReadAllText throws
                // and the IOException handler returns -1 with its message.
                string taskFileSource = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SourceData", taskInfo.TaskUser, taskInfo.TaskId, "fileSourcePath.txt");
                string tempFolder = Path.Combine(Path.GetDirectoryName(taskInfo.TaskClientSavePath), "Temp");
                // Mirrors the scene's original folder under Temp. For "D:\proj\shots\a.hip" the
                // folder is "D:\proj\shots", the colon is removed to give "D\proj\shots", and the
                // result is Temp\D\proj\shots. The leading-slash trim turns a UNC folder such as
                // "\\srv\share" into "srv\share".
                string sceneTempFolder = Path.Combine(tempFolder, Path.GetDirectoryName(File.ReadAllText(taskFileSource)).Replace(":", "").TrimStart('/', '\\'));//文件原始路径
                if (!Directory.Exists(sceneTempFolder))
                {
                    Directory.CreateDirectory(sceneTempFolder);
                }

                // Copies from fileSourcePath combined with TaskFileName, overwriting any earlier
                // copy in the mirrored folder.
                File.Copy(file, Path.Combine(sceneTempFolder, taskInfo.TaskFileName), true);
                // TaskConfig must be a JSON object, and each top-level value is turned back into
                // text and parsed again as its own Hashtable. Because that parse happens before
                // the "global" check, every value, global included, must itself be a JSON object.
                Hashtable hashTable = JsonConvert.DeserializeObject<Hashtable>(taskInfo.TaskConfig);
                string taskType;
                foreach (var key in hashTable.Keys)
                {
                    taskType = key.ToString();
                    Hashtable hashTable1 = JsonConvert.DeserializeObject<Hashtable>(hashTable[key].ToString());
                    if (!taskType.Equals("global"))
                    {
                        // Within each non-global section only the "files" key is used; it must
                        // hold an array of entries carrying checkResult, path and filename.
                        foreach (var key1 in hashTable1.Keys)
                        {
                            if (key1.Equals("files"))
                            {
                                JArray jsonObject = JsonConvert.DeserializeObject<JArray>(hashTable1[key1].ToString());
                                for (int i = 0; i < jsonObject.Count(); i++)
                                {
                                    string checkResult = jsonObject[i]["checkResult"]?.ToString();
                                    // Only entries whose checkResult is "found", in any letter
                                    // case, are copied, and other entries are skipped silently. A
                                    // found entry whose file is missing stops the whole staging
                                    // with -1.
                                    if (checkResult.ToLower().Equals("found"))
                                    {
                                        string assetPath = Path.Combine(jsonObject[i]["path"]?.ToString(), jsonObject[i]["filename"]?.ToString());//file文件路径
                                        if (!File.Exists(assetPath))
                                        {
                                            LogHelp.WriteLog(string.Format("压缩时前解析分析结果时没有找到此路径:{0}", assetPath), LogType.Error);
                                            log.Error(string.Format("压缩时前解析分析结果时没有找到此路径:{0}", assetPath));
                                            resultObj.ExecutingState = -1;
                                            resultObj.ResultInfo = string.Format("压缩时前解析分析结果时没有找到此路径:{0}", assetPath);
                                            return resultObj;
                                        }
                                        string copyfileName = Path.GetFileName(assetPath);
                                        // Uses the same mirroring as for the scene folder, so each
                                        // asset keeps its original directory layout under Temp;
                                        // for example, E:\tex\wood.jpg goes to
                                        // Temp\E\tex\wood.jpg.
                                        string copyfilePath = Path.Combine(tempFolder, Path.GetDirectoryName(assetPath).Replace(":", "").TrimStart('/', '\\'));//文件原始路径
                                        if (!Directory.Exists(copyfilePath))
                                        {
                                            Directory.CreateDirectory(copyfilePath);
                                        }
                                        File.Copy(assetPath, Path.Combine(copyfilePath, copyfileName), true);
                                    }
                                }
                            }
                        }
                    }
                }
                resultObj.ExecutingState = 1;
                resultObj.ResultInfo = "解析脚本成功";
                return resultObj;
            }
            catch (IOException ioEx)
            {
                // Catches copy and read failures, including a missing fileSourcePath.txt or asset
                // folder.
                LogHelp.WriteLog(string.Format("解析脚本Copy文件失败：{0}", ioEx.Message), LogType.Error);
                log.Error(string.Format("解析脚本Copy文件失败：{0}", ioEx.Message));
                resultObj.ExecutingState = -1;
                resultObj.ResultInfo = ioEx.Message;
                return resultObj;
            }
            catch (Exception jEx)
            {
                // Any other exception, such as a malformed TaskConfig or a files entry without
                // checkResult, is reported as a JSON format error with state -1.
                LogHelp.WriteLog(string.Format("解析脚本json格式异常：{0}", jEx.Message), LogType.Error);
                log.Error(string.Format("解析脚本json格式异常：{0}", jEx.Message));
                resultObj.ExecutingState = -1;
                resultObj.ResultInfo = string.Format("解析脚本json格式异常：{0}", jEx.Message);
                return resultObj;
            }
        }
    }
}
