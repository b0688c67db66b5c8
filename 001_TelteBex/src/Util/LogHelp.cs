/*
 * Buffers log lines in a static, process-wide queue and sends them to the WebApi "/log/client"
 * endpoint from a background loop. WriteLog only enqueues; nothing leaves the queue until a
 * LogHelp is constructed, and each construction starts another endless loop draining the same
 * queue.
 */
using NLog;
using TelteBex.Model;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading.Tasks;

namespace TelteBex.Util
{
    public class LogHelp
    {
        private static ConcurrentQueue<string> que = new ConcurrentQueue<string>();
        public LogHelp()
        {
            // Each dequeued line is posted with the user name or the fallback id; an empty queue
            // waits 500 ms before polling again. A failed post loses that line, since PostHttp
            // swallows errors.
            Task.Run(() =>
            {
                while (true)
                {
                    string sendStr = string.Empty;
                    if (que.TryDequeue(out sendStr))
                    {
                        var userid = string.Empty;
                        if (string.IsNullOrWhiteSpace(GlobalProperty.UserName))
                        {
                            userid = "00000000";
                        }
                        else
                        {
                            userid = GlobalProperty.UserName;
                        }
                        HttpHelper.PostHttp($"{System.Configuration.ConfigurationManager.AppSettings.Get("WebApi").TrimEnd('/')}/log/client", userid, sendStr);

                    }
                    else
                    {
                        Task.Delay(500).Wait();
                    }
                }
            });
        }

        public static void WriteLog(string logtxt, int logtype = LogType.Info)
        {
            var stackTrace = new StackTrace();           // get call stack
            // Frame 1 is the method that called WriteLog, giving e.g.
            // "done,class:TelteBex.Util.AnalysisUploadHelp,methed:ExecuteUploadTask,logtype:"
            // followed by the numeric log type.
            var stackFrames = stackTrace.GetFrame(1)?.GetMethod();
            var stackFramestr = stackFrames?.Name;
            var name = stackFrames?.ReflectedType?.FullName; // write call stack method name
            que.Enqueue(string.Format("{2},class:{0},methed:{1},logtype:{3}", name, stackFramestr, logtxt, logtype));

        }
    }
}
