// Stand-in for the render farm's server, which can't be had here. One program listening on a port
// of this machine (127.0.0.1) and keeping its files in a folder it is given. It answers the calls
// the client makes from what it holds and receives; GET of any other path serves that file of its
// folder.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;

namespace FarmServer
{
    public partial class FarmServer
    {
        private readonly HttpListener listener = new HttpListener();

        public FarmServer(int port, string folder)
        {
            Port = port;
            Folder = Path.GetFullPath(folder);
            Directory.CreateDirectory(Folder);
            listener.Prefixes.Add(BaseUrl);
        }

        public int Port { get; private set; }

        /// <summary>The folder whose files the server holds.</summary>
        public string Folder { get; private set; }

        public string BaseUrl
        {
            get { return string.Format("http://127.0.0.1:{0}/", Port); }
        }

        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 18080;
            string folder = args.Length > 1 ? args[1] : "farm";
            var server = new FarmServer(port, folder);
            server.Start();
            Console.WriteLine("FarmServer listening on {0}, folder {1}", server.BaseUrl, server.Folder);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = listener.GetContext();
                    }
                    catch (Exception)
                    {
                        return;
                    }
                    ThreadPool.QueueUserWorkItem(_ => Handle(context));
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Close();
        }

        private void Handle(HttpListenerContext context)
        {
            string path = context.Request.Url.AbsolutePath;
            try
            {
                if (!RouteClient(context, path) && !RouteUpload(context, path) && !RouteDownload(context, path) && !RouteApi(context, path))
                {
                    ServeFile(context, path);
                }
            }
            catch (Exception ex)
            {
                Respond(context, 500, ex.Message);
            }
        }

        /// <summary>GET of a file of the folder; 404 when it isn't there.</summary>
        private void ServeFile(HttpListenerContext context, string path)
        {
            string file = LocalPath(path);
            if (context.Request.HttpMethod != "GET" || !File.Exists(file))
            {
                Respond(context, 404, "not found: " + path);
                return;
            }
            using (FileStream stream = File.OpenRead(file))
            {
                context.Response.ContentLength64 = stream.Length;
                stream.CopyTo(context.Response.OutputStream);
            }
            context.Response.Close();
        }

        /// <summary>The file of the folder that a URL path or a server path names.</summary>
        public string LocalPath(string path)
        {
            string relative = Uri.UnescapeDataString(path).Replace('\\', '/').TrimStart('/');
            string full = Path.GetFullPath(Path.Combine(Folder, relative.Replace('/', Path.DirectorySeparatorChar)));
            if (!full.StartsWith(Folder))
            {
                throw new InvalidOperationException("path outside the folder: " + path);
            }
            return full;
        }

        private static void Respond(HttpListenerContext context, int status, string text)
        {
            byte[] body = Encoding.UTF8.GetBytes(text ?? string.Empty);
            context.Response.StatusCode = status;
            context.Response.ContentType = "text/plain; charset=utf-8";
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }

        private static byte[] ReadBody(HttpListenerContext context)
        {
            using (var memory = new MemoryStream())
            {
                context.Request.InputStream.CopyTo(memory);
                return memory.ToArray();
            }
        }

        /// <summary>The fields of an urlencoded form body.</summary>
        private static NameValueCollection ReadForm(HttpListenerContext context)
        {
            return HttpUtility.ParseQueryString(Encoding.UTF8.GetString(ReadBody(context)));
        }

        /// <summary>A multipart/form-data body: its text fields, and its file parts by field name.</summary>
        private static Dictionary<string, string> ReadMultipart(HttpListenerContext context, Dictionary<string, byte[]> files)
        {
            var fields = new Dictionary<string, string>();
            string contentType = context.Request.ContentType ?? string.Empty;
            string boundary = contentType.Split(';').Select(p => p.Trim())
                .Where(p => p.StartsWith("boundary=")).Select(p => p.Substring(9).Trim('"')).FirstOrDefault();
            if (boundary == null)
            {
                return fields;
            }
            byte[] body = ReadBody(context);
            byte[] delimiter = Encoding.ASCII.GetBytes("--" + boundary);
            int start = IndexOf(body, delimiter, 0);
            while (start >= 0)
            {
                int partStart = start + delimiter.Length + 2;
                int next = IndexOf(body, delimiter, partStart);
                if (next < 0)
                {
                    break;
                }
                int headerEnd = IndexOf(body, Encoding.ASCII.GetBytes("\r\n\r\n"), partStart);
                if (headerEnd > 0 && headerEnd < next)
                {
                    string headers = Encoding.UTF8.GetString(body, partStart, headerEnd - partStart);
                    int dataStart = headerEnd + 4;
                    byte[] data = new byte[next - 2 - dataStart];
                    Array.Copy(body, dataStart, data, 0, data.Length);
                    string name = HeaderParameter(headers, "name");
                    if (name != null)
                    {
                        if (HeaderParameter(headers, "filename") != null && files != null)
                        {
                            files[name] = data;
                        }
                        else
                        {
                            fields[name] = Encoding.UTF8.GetString(data);
                        }
                    }
                }
                start = next;
            }
            return fields;
        }

        private static string HeaderParameter(string headers, string parameter)
        {
            foreach (string line in headers.Split(new[] { "\r\n" }, StringSplitOptions.None))
            {
                if (!line.TrimStart().StartsWith("Content-Disposition", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                foreach (string part in line.Split(';').Select(p => p.Trim()))
                {
                    if (part.StartsWith(parameter + "=", StringComparison.OrdinalIgnoreCase))
                    {
                        return part.Substring(parameter.Length + 1).Trim('"');
                    }
                }
            }
            return null;
        }

        private static int IndexOf(byte[] haystack, byte[] needle, int from)
        {
            for (int i = from; i <= haystack.Length - needle.Length; i++)
            {
                int j = 0;
                while (j < needle.Length && haystack[i + j] == needle[j])
                {
                    j++;
                }
                if (j == needle.Length)
                {
                    return i;
                }
            }
            return -1;
        }
    }
}
