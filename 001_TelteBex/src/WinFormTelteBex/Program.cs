using CefSharp;
using CefSharp.WinForms;
using NLog;
using TelteBex;
using TelteBex.Business;
using TelteBex.Util;
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Process = System.Diagnostics.Process;

namespace WinFormTelteBex
{
    static class Program
    {
        //所有类引用同一个log文件
        private static Logger log = LogManager.GetCurrentClassLogger();

        [STAThread]
        static void Main()
        {
            new LogHelp();
            #region 自动升级
            try
            {
                if (GetProcesses("TelteBex") > 1)
                {
                    MessageBox.Show("已经运行了一个实例了,不能重复运行");
                    Environment.Exit(0);
                }
                else
                {
                    var check = new CheckUpdateAppVersion();
                    Task.Run(() =>
                    {

                        var mainList = check.GetUpdateVersion(1);
                        //有新的主版本，自动升级
                        if (mainList.Count > 0)
                        {
                            check.UpdateTelteBexAutoUpdater(mainList[0]);
                        }

                        Task.Delay(1000).Wait();

                        var clientlist = check.GetUpdateVersion(0);
                        if (clientlist.Count > 0)
                        {
                            var url = CheckUpdateAppVersion.TelteBexServerVersionPath + "/" + clientlist[0]?.ToString();
                            try
                            {
                                Process.Start(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TelteBexAutoUpdater.exe"),
                                     url);
                            }
                            catch (Exception ex)
                            {


                                MessageBox.Show(ex.Message);
                            }

                            Environment.Exit(0);
                        }
                    });
                }
                #endregion

                
                Task.Run(() =>
               {
                   //在关联是记录关联mac，若key文件不存在，则尚未登记，向服务器发送mac地址，发送成功后才写key文件
                   var keyFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "mac.key");
                   if (!File.Exists(keyFile))
                   {
                       var mac = MachineIdCode.Value();
                       var server = ConfigurationManager.AppSettings.Get("WebApi").TrimEnd('/');
                       var content = "{\"mac_address\":\"" + mac + "\"}";
                       if (!string.IsNullOrEmpty(HttpHelper.PostHttp(server + "/client/installclient", content)))
                       {
                           File.WriteAllText(keyFile, mac);
                       }
                   }
               });
            }
            catch (Exception ex)
            {
                MessageBox.Show(string.Format("初始化升级出错：{0}", ex.Message));
                throw;
            }


            try
            {
                var p = Process.Start(new ProcessStartInfo("ReadSoftWare") { CreateNoWindow = true });
                p?.WaitForExit();
            }
            catch (Exception)
            {

                Environment.Exit(0);
            }

            #region....
            //注释： 考虑到Cefsharp内核出现的多个进程残留，经过测试不是Cefsharp残留，是在我的
            //程序中存在，只要shutdownexit 设置为false ，进程就会残留
            //解决方法 ：启动发现存在cache残留，就先停止退出cefsharp进程，删除文件 cache,再重启cefsharp
            //文件创建，完美解决残留问题
            //删除此缓存目录
            try
            {
                var cachePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cache");
                if (Directory.Exists(cachePath))
                {
                    Directory.Delete(cachePath, true);
                }
            }
            catch (Exception)
            {

            }
            #endregion
            //  引入CefSharp核心
            Cef.EnableHighDPISupport();
            var settings = new CefSettings();

            settings.Locale = "zh-CN";
            settings.AcceptLanguageList = "zh-CN,zh;q=0.8,en;q=0.6,en-US;q=0.4,ja;q=0.2,ko;q=0.2";

            settings.UserAgent =
                "Mozilla/5.0 (Windows NT 10.0; WOW64) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/57.0.2987.133 Safari/537.36";

            settings.CachePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cache");
#if DEBUG
            settings.RemoteDebuggingPort = 8080;
#endif
            settings.PersistSessionCookies = true;

            //不使用代理
            settings.CefCommandLineArgs.Add("no-proxy-server", "1");
            settings.CefCommandLineArgs.Add("proxy-server", "ProxyAddress");

            // Debug插件加载,调试插件时应当启动此参数
            settings.CefCommandLineArgs.Add("debug-plugin-loading", "1");

            settings.CefCommandLineArgs.Add("disable-plugins-discovery", "1");
            settings.CefCommandLineArgs.Add("disable-direct-write", "1");
            CefSharpSettings.ShutdownOnExit = false;
            Cef.Initialize(settings);

            #region 捕获主线程异常
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);//UI 线程
            Application.ThreadException += Application_ThreadException;
            //非UI线程
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            #endregion


            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }

        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            log.Error(string.Format("未处理的异常错误：{0}", e.ExceptionObject?.ToString()));
        }

        private static void Application_ThreadException(object sender, System.Threading.ThreadExceptionEventArgs e)
        {
            log.Error(string.Format("未处理的线程异常错误：{0}", e.Exception.Message));
        }

        /// <summary>
        /// 程序运行进程个数
        /// </summary>
        /// <param name="processName"></param>
        /// <returns></returns>
        public static int GetProcesses(string processName)
        {
            Process[] ps = Process.GetProcessesByName(processName);//进程名称

            int n = 0;
            if (ps.Length != 0)
            {
                foreach (var item in ps)
                {
                    n++;
                }
            }
            return n;
        }
    }


}
