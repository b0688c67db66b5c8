using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace FarmServer
{
    /// <summary>
    /// The client's start-time calls. GET /version?type=&amp;version= answers, as a JSON array newest
    /// first, the packages of the folder's version/ newer than the given version: type 0 the client's
    /// (TelteBex-&lt;version&gt;.zip), type 1 the updater's (TelteBexAutoUpdater-&lt;version&gt;.zip);
    /// GET /version/&lt;name&gt; serves one as a file of the folder. The first-run registration is
    /// appended to installclient.txt, the client's log lines to client.log.
    /// </summary>
    public partial class FarmServer
    {
        private static readonly object clientFilesLock = new object();

        private bool RouteClient(HttpListenerContext context, string path)
        {
            if (path == "/version")
            {
                string prefix = (context.Request.QueryString["type"] == "1" ? "TelteBexAutoUpdater" : "TelteBex") + "-";
                Version installed = new Version(context.Request.QueryString["version"]);
                string folder = LocalPath("version");
                var newer = (Directory.Exists(folder) ? Directory.GetFiles(folder, prefix + "*.zip") : new string[0])
                    .Select(Path.GetFileName)
                    .Select(name =>
                    {
                        Version version;
                        Version.TryParse(name.Substring(prefix.Length, name.Length - prefix.Length - 4), out version);
                        return new { name, version };
                    })
                    .Where(p => p.version != null && p.version > installed)
                    .OrderByDescending(p => p.version)
                    .Select(p => "\"" + p.name + "\"");
                Respond(context, 200, "[" + string.Join(",", newer) + "]");
                return true;
            }
            if (path == "/client/installclient")
            {
                string body = Encoding.UTF8.GetString(ReadBody(context));
                AppendLine("installclient.txt", body);
                Respond(context, 200, body);
                return true;
            }
            if (path == "/log/client")
            {
                var form = ReadForm(context);
                string line = form["userid"] + " " + form["msg"];
                AppendLine("client.log", line);
                Respond(context, 200, line);
                return true;
            }
            return false;
        }

        private void AppendLine(string fileName, string line)
        {
            lock (clientFilesLock)
            {
                File.AppendAllText(Path.Combine(Folder, fileName), line + Environment.NewLine);
            }
        }
    }
}
