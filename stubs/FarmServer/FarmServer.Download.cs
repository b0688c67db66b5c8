using System.IO;
using System.Net;

namespace FarmServer
{
    public partial class FarmServer
    {
        /// <summary>
        /// /downfile: cuts the render output of a task into chunks for the client to fetch. A task's
        /// output folder is the second part of its TaskServerSavePath; the client sends it as
        /// zipFileTo = "&lt;output folder&gt;/downSplit", and the output is the file zipFileFrom of
        /// that folder. The chunks "1.gz", "2.gz", … of trunksize bytes go into zipFileTo, and the
        /// answer is "count:&lt;n&gt;". The chunks and any other file are then served to GET.
        /// </summary>
        private bool RouteDownload(HttpListenerContext context, string path)
        {
            if (path != "/downfile")
            {
                return false;
            }
            var fields = ReadMultipart(context, null);
            string chunkFolder = LocalPath(fields["zipFileTo"]);
            string output = Path.Combine(Path.GetDirectoryName(chunkFolder), fields["zipFileFrom"]);
            if (!File.Exists(output))
            {
                Respond(context, 404, "no output for this task: " + fields["zipFileFrom"]);
                return true;
            }
            Directory.CreateDirectory(chunkFolder);
            byte[] buffer = new byte[long.Parse(fields["trunksize"])];
            int count = 0;
            using (FileStream source = File.OpenRead(output))
            {
                int read;
                while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
                {
                    count++;
                    using (FileStream chunk = File.Create(Path.Combine(chunkFolder, count + ".gz")))
                    {
                        chunk.Write(buffer, 0, read);
                    }
                }
            }
            Respond(context, 200, "count:" + count);
            return true;
        }
    }
}
