// Stand-in for the farm's upload service: it keeps each chunk or whole file the client sends,
// joins a task's chunks when asked and answers the joined file's status.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Web;

namespace FarmServer
{
    public partial class FarmServer
    {
        /// <summary>The joined files by the file_uid given out for them.</summary>
        private readonly ConcurrentDictionary<string, string> joinedFiles = new ConcurrentDictionary<string, string>();

        /// <summary>
        /// POST &lt;upload url&gt;/file, /filem and /filemStatus; nothing lies under the endpoint
        /// &lt;upload url&gt;/file itself.
        /// </summary>
        private bool RouteUpload(HttpListenerContext context, string path)
        {
            if (context.Request.HttpMethod != "POST" || path.Contains("/file/"))
            {
                return false;
            }
            if (path.EndsWith("/file"))
            {
                ReceiveUpload(context);
                return true;
            }
            if (path.EndsWith("/filem"))
            {
                JoinChunks(context);
                return true;
            }
            if (path.EndsWith("/filemStatus"))
            {
                string file;
                if (joinedFiles.TryGetValue(ReadForm(context)["file_uid"] ?? string.Empty, out file) && File.Exists(file))
                {
                    Respond(context, 200, "{\"status\":\"finished\"}");
                }
                else
                {
                    Respond(context, 404, "unknown file_uid");
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Multipart fields serverSavePath, uuid, userId, filename and the file part "file". A
        /// whole file (serverSavePath given) is kept at its server path; a chunk (serverSavePath
        /// empty) under chunks/&lt;uuid&gt;/ by the last segment of filename.
        /// </summary>
        private void ReceiveUpload(HttpListenerContext context)
        {
            var files = new Dictionary<string, byte[]>();
            Dictionary<string, string> fields = ReadMultipart(context, files);
            string serverSavePath;
            fields.TryGetValue("serverSavePath", out serverSavePath);
            bool isChunked = string.IsNullOrEmpty(serverSavePath);
            string name = fields["filename"].Replace('\\', '/').Split('/').Last();
            string target = isChunked ? LocalPath("chunks/" + fields["uuid"] + "/" + name) : LocalPath(serverSavePath);
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.WriteAllBytes(target, files["file"]);
            Respond(context, 200, string.Format("{{\"file_name\":{0},\"is_chunked\":{1},\"chunk_size\":{2}}}",
                HttpUtility.JavaScriptStringEncode(name, true), isChunked ? "true" : "false", files["file"].Length));
        }

        /// <summary>
        /// Form fields userId, uuid, serverSavePath, fileName. Joins the task's chunks
        /// (index~md5~total~name) in index order into serverSavePath/fileName, or
        /// &lt;userId&gt;/&lt;uuid&gt;/fileName when no server path is given, and answers its file_uid.
        /// Answers 400 and joins nothing when an index is missing, the count differs from the total
        /// in the names, or a chunk's MD5 differs from its name.
        /// </summary>
        private void JoinChunks(HttpListenerContext context)
        {
            NameValueCollection form = ReadForm(context);
            string folder = LocalPath("chunks/" + form["uuid"]);
            List<string> chunks = Directory.Exists(folder)
                ? Directory.GetFiles(folder).OrderBy(f => int.Parse(Path.GetFileName(f).Split('~')[0])).ToList()
                : new List<string>();
            if (chunks.Count == 0)
            {
                Respond(context, 400, "no chunks for " + form["uuid"]);
                return;
            }
            for (int i = 0; i < chunks.Count; i++)
            {
                string[] parts = Path.GetFileName(chunks[i]).Split('~');
                if (int.Parse(parts[0]) != i + 1 || int.Parse(parts[2]) != chunks.Count || FileMd5(chunks[i]) != parts[1])
                {
                    Respond(context, 400, "chunks don't join at " + Path.GetFileName(chunks[i]));
                    return;
                }
            }

            string serverSavePath = form["serverSavePath"];
            string target = string.IsNullOrEmpty(serverSavePath)
                ? LocalPath(form["userId"] + "/" + form["uuid"] + "/" + form["fileName"])
                : LocalPath(serverSavePath + "/" + form["fileName"]);
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            using (FileStream joined = File.Create(target))
            {
                foreach (string chunk in chunks)
                {
                    using (FileStream part = File.OpenRead(chunk))
                    {
                        part.CopyTo(joined);
                    }
                }
            }
            Directory.Delete(folder, true);

            string fileUid = "F" + Guid.NewGuid().ToString("N");
            joinedFiles[fileUid] = target;
            Respond(context, 200, "{\"file_uid\":\"" + fileUid + "\"}");
        }

        private static string FileMd5(string file)
        {
            using (MD5 md5 = MD5.Create())
            using (FileStream stream = File.OpenRead(file))
            {
                return string.Concat(md5.ComputeHash(stream).Select(b => b.ToString("x2")));
            }
        }
    }
}
