/*
 * Runs the 7z.exe found in the application's base directory to pack a directory into a 7z archive
 * or to extract an archive into a directory. Each method builds a quoted command line and passes
 * it to CmdHelp.ExecuteByCmd, which fills in error and output strings. A call succeeds only when
 * that execution returns true and the error text is empty. Any exception is logged and returns
 * false.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using TelteBex.Model;

namespace TelteBex.Util
{
    /// <summary>
    /// 压缩与解压
    /// </summary>
    public class SevenZipHelp
    {
        /// <summary>
        /// 该类全局日志对象
        /// </summary>
        private static NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Both methods share this timer. Each restarts it on entry and stops it once the command
        /// returns, but only compression logs the elapsed milliseconds.
        /// </summary>
        static Stopwatch stopwatch = new Stopwatch();
        /// <summary>
        /// 使用7z.exe实现目录的压缩
        /// </summary>
        /// <param name="dirSourcePath">需要压缩的目录路径，例如：C:\Upgrade\*</param>
        /// <param name="zipTargetPath">压缩成的压缩文件路径，例如：C:\UpgradeTemp\20180803161336.zip</param>
        public static bool CompressDirectory(string dirSourcePath, string zipTargetPath)
        {
            try
            {
                // A null or empty path returns false before 7z is started.
                if (string.IsNullOrEmpty(dirSourcePath) || string.IsNullOrEmpty(zipTargetPath))
                {
                    return false;
                }
                // Each path is wrapped in double quotes on the command line, so a path that itself
                // contains a quote is rejected.
                if (dirSourcePath.Contains("\"") || zipTargetPath.Contains("\""))
                {
                    return false;
                }
                stopwatch.Restart();
                string output = string.Empty;
                string error = string.Empty;
                // The trailing wildcard makes 7z add the directory's contents rather than the
                // directory itself, so C:\Upgrade becomes C:\Upgrade\*.
                if (!dirSourcePath.EndsWith(@"\*", StringComparison.CurrentCultureIgnoreCase))
                {
                    dirSourcePath += @"\*";
                }

                string sevenZipExePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "7z.exe");
                // Here a adds files to a 7z-format archive and -r recurses. The switches set
                // compression level 5, the LZMA2 method, 10 MB solid blocks, filters on and
                // multithreading on.
                string cmd = $"\"{sevenZipExePath}\" a -t7z \"{zipTargetPath}\"  \"{dirSourcePath}\" -r -mx=5 -m0=LZMA2 -ms=10m -mf=on -mmt=on";

                log.Info($"执行的命令：{cmd}");
                LogHelp.WriteLog($"执行压缩命令：{cmd}");
                bool result = CmdHelp.ExecuteByCmd(cmd, ref error, ref output);
                log.Info($"命令执行的结果：{output}");
                LogHelp.WriteLog($"命令执行的结果：{output}");
                log.Info($"压缩错误日志：{error}");
                LogHelp.WriteLog($"压缩错误日志：{error}");
                stopwatch.Stop();
                long ticks = stopwatch.ElapsedMilliseconds;
                LogHelp.WriteLog($"压缩用时：{ticks}毫秒,是否成功：{result}");
                log.Info($"压缩用时：{ticks}毫秒,是否成功：{result}");
                // Any text on the error stream counts as failure, even when the command reports
                // success.
                if (result && string.IsNullOrEmpty(error))
                {
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                LogHelp.WriteLog($"压缩异常错误：{ex.Message}",LogType.Error);
                log.Error($"压缩异常错误：{ex.Message}");
                return false;
            }
        }
        /// <summary>
        /// 使用7z.exe实现压缩文件的解压
        /// </summary>
        /// <param name="zipSourcePath">需要解压的压缩文件路径，例如：C:\upgradeTemp\20180803161336.zip</param>
        /// <param name="unZipTargetPath">解压到指定的目录，例如：C:\unxip</param>
        public static bool UnCompressDirectory(string zipSourcePath, string unZipTargetPath)
        {
            try
            {
                stopwatch.Restart();


                string output = string.Empty;
                string error = string.Empty;
                if (string.IsNullOrEmpty(zipSourcePath) || string.IsNullOrEmpty(unZipTargetPath))
                {
                    return false;
                }
                if (zipSourcePath.Contains("\"") || unZipTargetPath.Contains("\""))
                {
                    return false;
                }
                string sevenZipExePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "7z.exe");
                // Here x extracts with full paths into the -o directory, which must follow the
                // switch with no space, and -aoa overwrites existing files without prompting.
                string cmd = $"\"{sevenZipExePath}\" x \"{zipSourcePath}\"  -o\"{unZipTargetPath}\" -aoa";
                log.Info($"解压执行的命令:{cmd}");
                bool result = CmdHelp.ExecuteByCmd(cmd, ref error, ref output);


                stopwatch.Stop();
                long ticks = stopwatch.ElapsedMilliseconds;
                if (result && string.IsNullOrEmpty(error))
                {
                    return true;
                }

                log.Error($"执行cmd命令返回的错误：{error}");
                return false;
            }
            catch (Exception ex)
            {
                log.Error($"解压失败：{ex}");
                // Unlike compression, an extraction exception is also shown to the user in a
                // message box.
                MessageBox.Show($"解压失败：{ex}");
                return false;
            }
        }
    }
}
