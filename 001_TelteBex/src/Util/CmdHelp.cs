/*
 * Runs shell commands by starting a hidden cmd.exe, writing the commands and then "exit" to its
 * standard input, and collecting what it prints. Both overloads read standard output
 * asynchronously while reading standard error to its end, so neither pipe can fill up and block
 * cmd. The single-command overload reports both streams; the array overload reports only standard
 * error and returns whether it held anything.
 */
using Microsoft.Win32;
using NLog;
using System;
using System.Diagnostics;
using System.Linq;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace TelteBex.Util
{
    public class CmdHelp
    {
        private static Logger log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// 执行DOS命令，返回DOS命令的输出
        /// 单字符命令，返回CMD命令结果
        /// </summary>
        /// <param name="_exeStr">dos命令</param>
        /// <param name="errmsg"></param>
        /// <param name="info"></param>
        public static bool ExecuteByCmd(string _exeStr, ref string errmsg, ref string info)
        {
            bool ret = true;//执行结果Flag
            Process p = new Process();
            try
            {
                p.StartInfo.FileName = "cmd.exe";
                //设置不显示窗口
                p.StartInfo.CreateNoWindow = true;
                p.StartInfo.UseShellExecute = false;
                p.StartInfo.RedirectStandardInput = true;
                p.StartInfo.RedirectStandardOutput = true;
                p.StartInfo.RedirectStandardError = true;
                p.StartInfo.Verb = "RunAs";//管理员权限
                p.Start();//启动程序
                p.StandardInput.WriteLine(_exeStr);//调用的dll
                // "exit" ends cmd after the command so both reads can reach end of stream; without
                // it they would wait forever.
                p.StandardInput.WriteLine("exit");//退出要调用的dll
                //获取输出信息，标准输出异步读取，两个管道都不会写满阻塞
                Task<string> outTask = p.StandardOutput.ReadToEndAsync();//标准输出，//脚本调用没有实际输出（非debug脚本）
                string strRst2 = p.StandardError.ReadToEnd();//标准错误，有入库或者不存在的
                // Collects the output read started earlier, once standard error has reached its
                // end.
                string strRst1 = outTask.Result;
                p.StandardError.Close();
                log.Error(strRst2);//返回错误消息
                LogHelp.WriteLog(string.Format("cmd执行错误消息{0}", strRst2));
                LogHelp.WriteLog(string.Format("cmd执行消息{0}", strRst1));
                log.Info(strRst1);//返回消息
                errmsg = strRst2;
                info = strRst1;
                return ret;
            }
            catch (System.Exception ex)
            {
                log.Error(ex.ToString());
                throw ex;
            }
            finally
            {
                p.Close();
                p.Dispose();
            }
        }
        /// <summary>
        /// 多条命令，返回是否有错误信息
        /// </summary>
        /// <param name="commandArr"></param>
        /// <param name="errmsg"></param>
        /// <param name="info"></param>
        /// <returns></returns>
        public static bool ExecuteByCmd(string[] commandArr, ref string errmsg, ref string info)
        {
            bool ret = false;//没有error，获取是否有错误来返回布尔
            Process p = new Process();
            try
            {
                p.StartInfo.FileName = "cmd.exe";
                //设置不显示窗口
                p.StartInfo.CreateNoWindow = true;
                p.StartInfo.UseShellExecute = false;
                p.StartInfo.RedirectStandardInput = true;
                p.StartInfo.RedirectStandardOutput = true;
                p.StartInfo.RedirectStandardError = true;
                p.StartInfo.Verb = "RunAs";//管理员权限
                p.StartInfo.CreateNoWindow = true;//不现实cmd
                p.Start();//启动程序

                //循环遍历调用dll
                for (int i = 0; i < commandArr.Count(); i++)
                {
                    //调用的dll
                    Trace.WriteLine(commandArr[i]);
                    // The commands run in array order within one cmd session, so a later command
                    // sees directory changes or variables set by an earlier one.
                    p.StandardInput.WriteLine(commandArr[i]);
                }
                //退出要调用的dll
                p.StandardInput.WriteLine("exit");
                //返回错误，标准输出同时读走，否则输出多时进程阻塞
                _ = p.StandardOutput.ReadToEndAsync();
                string strRst2 = p.StandardError.ReadToEnd();//标准错误，有入库或者不存在的
                p.StandardError.Close();
                if (!string.IsNullOrEmpty(strRst2))
                {
                    ret = true;
                    info = "";
                    log.Error(strRst2);
                }

                errmsg = strRst2;
                return ret;
            }
            catch (System.Exception ex)
            {
                log.Error(ex.ToString());
                throw ex;
            }
            finally
            {
                p.Close();
                p.Dispose();
            }
        }
    }
}
