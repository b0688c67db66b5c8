/*
 * Runs the client's download calls end to end against the fixture's test server. It covers render
 * results that the server splits into chunks and the client joins again, file-manager chunk lists
 * joined under their file name, and cancelling a download stalled on a socket that never answers.
 * It also checks that a frame download replaces an earlier copy. Each test instance gets its own
 * download folder, sets it as the global download directory in the constructor and deletes it in
 * Dispose. Server files come from WriteServerFile, and results are checked by content or by MD5.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading.Tasks;
using TelteBex.DAL;
using TelteBex.Model;
using Xunit;

namespace TelteBex.Tests
{
    /// <summary>
    /// The "Client" collection shares one ClientFixture, and xunit runs tests of one collection one
    /// at a time, so setting the global download directory per instance doesn't race with other
    /// tests.
    /// </summary>
    [Collection("Client")]
    public class DownloadTests : IDisposable
    {
        private readonly ClientFixture fixture;
        private readonly string downloadDirectory;
        private readonly string serverUrl;

        public DownloadTests(ClientFixture fixture)
        {
            this.fixture = fixture;
            // The "N" format gives 32 hex digits without dashes, so each instance gets a fresh
            // folder under the fixture's work directory.
            downloadDirectory = Path.Combine(fixture.WorkDir, "download-" + Guid.NewGuid().ToString("N"));
            GlobalProperty.GlobalSettings.DownloadDirectory = downloadDirectory;
            // The trailing slash is trimmed because the tests append "/" and a path, which would
            // otherwise give a double slash.
            serverUrl = fixture.Server.BaseUrl.TrimEnd('/');
        }

        public void Dispose()
        {
            // Some tests never create the folder, for example the split failure, so the delete is
            // guarded.
            if (Directory.Exists(downloadDirectory))
            {
                Directory.Delete(downloadDirectory, true);
            }
        }

        [Fact]
        public void RenderResultIsSplitOnTheServerFetchedInChunksAndJoinedAsNameTaskIdZip()
        {
            string taskId = Guid.NewGuid().ToString("N");
            string outputFolder = "output/user1/" + taskId;
            // 3 * 1048576 + 12345 = 3158073 bytes, so splitting into 1 MiB pieces gives three full
            // chunks plus one of 12345 bytes, which is the four files asserted below.
            string output = WriteServerFile(outputFolder + "/scene.max", 3 * 1048576 + 12345);
            // The task row must exist beforehand, because the test reads the task's
            // TaskDownloadProgress back from it at the end.
            Assert.True(TaskDAL.CreateTask(new TaskInfo { TaskId = taskId, TaskStatus = "2", TaskUser = "user1" }));

            // TaskServerSavePath carries two server paths joined by '|': the scene folder and then
            // the output folder, where the result lies and where downSplit is expected.
            var answer = fixture.Call("DownloadRenderResult", new
            {
                TaskId = taskId,
                TaskFileName = "scene.max",
                TaskUser = "user1",
                TaskDownloadUrl = serverUrl,
                TaskServerSavePath = "scenes/user1/" + taskId + "|" + outputFolder,
                TaskDownloadFileSize = new FileInfo(output).Length
            });

            // Throughout these tests ExecutingState 1 marks success and -1 marks failure.
            Assert.Equal(1, (int)answer["ExecutingState"]);
            Assert.Equal(4, Directory.GetFiles(fixture.Server.LocalPath(outputFolder + "/downSplit")).Length);
            // The joined file is named after the file name without its extension, then "_", the
            // task id and ".zip", and it must be byte-identical to the server's file.
            Assert.Equal(Md5(output), Md5(Path.Combine(downloadDirectory, "scene_" + taskId + ".zip")));
            // Progress reaches the page as a script call recorded by the fixture's browser, and
            // the call names the task id.
            Assert.Contains(fixture.Browser.ExecutedScripts, s => s.StartsWith("renderResultDownloadProgress(") && s.Contains(taskId));
            // The stored progress is the string "100", not a number.
            Assert.Equal("100", TaskDAL.RetrieveTaskList(new TaskInfo { TaskId = taskId }).Single().TaskDownloadProgress);
        }

        [Fact]
        public void SplitTheServerCannotDoEndsInFailureWithTheSplitMessage()
        {
            // No server file and no task row are created here, so the server cannot split
            // anything.
            string taskId = Guid.NewGuid().ToString("N");

            var answer = fixture.Call("DownloadRenderResult", new
            {
                TaskId = taskId,
                TaskFileName = "scene.max",
                TaskUser = "user1",
                TaskDownloadUrl = serverUrl,
                TaskServerSavePath = "scenes/user1/" + taskId + "|output/user1/" + taskId
            });

            Assert.Equal(-1, (int)answer["ExecutingState"]);
            // The failure is reported with this exact message text in ResultInfo.
            Assert.Equal("通知后台下载切分失败,可能是后台服务未开启", (string)answer["ResultInfo"]);
        }

        [Fact]
        public void FileManageChunksAreFetchedAndJoinedUnderTheFileName()
        {
            string taskId = Guid.NewGuid().ToString("N");
            string folder = "files/" + taskId;
            // The three parts are 700001, 700002 and 700003 bytes long, and because
            // WriteServerFile seeds by length, each part has different content.
            var parts = Enumerable.Range(1, 3).Select(i => WriteServerFile(folder + "/" + i + ".gz", 700000 + i)).ToList();

            var answer = fixture.Call("DownloadFileManageFile", new
            {
                TaskId = taskId,
                TaskFileName = "textures.zip",
                TaskDownloadFileSize = parts.Sum(p => new FileInfo(p).Length),
                FileList = Enumerable.Range(1, 3).Select(i => serverUrl + "/" + folder + "/" + i + ".gz")
            });

            Assert.Equal(1, (int)answer["ExecutingState"]);
            string joined = Path.Combine(downloadDirectory, "textures.zip");
            Assert.Equal(joined, (string)answer["ResultContext"]);
            // The joined file must be the parts concatenated in FileList order.
            Assert.Equal(parts.SelectMany(File.ReadAllBytes).ToArray(), File.ReadAllBytes(joined));
            // The per-task chunk folder DownloadTemp/<taskId> is expected to be gone once the join
            // succeeds.
            Assert.False(Directory.Exists(Path.Combine(downloadDirectory, "DownloadTemp", taskId)));
        }

        [Fact]
        public void CancelStopsADownloadWaitingForItsChunk()
        {
            string taskId = Guid.NewGuid().ToString("N");
            // Port 0 lets the system pick a free port on the WebApi host. The listener accepts the
            // connection but never answers, so the download stays waiting for its chunk.
            var silent = new TcpListener(IPAddress.Parse(new Uri(ConfigurationManager.AppSettings.Get("WebApi")).Host), 0);
            silent.Start();
            try
            {
                // Call blocks until the download ends, so it runs on a task while this thread
                // cancels it.
                var download = Task.Run(() => fixture.Call("DownloadFileManageFile", new
                {
                    TaskId = taskId,
                    TaskFileName = "never.zip",
                    FileList = new[] { string.Format("http://{0}/1.gz", silent.LocalEndpoint) }
                }));
                // AcceptTcpClient returns only after the client has connected, so the cancel is
                // sent while the download is really waiting. Disposing the client closes that
                // connection.
                using (silent.AcceptTcpClient())
                {
                    Assert.Equal(1, (int)fixture.Call("CancelDownload", new { TaskId = taskId })["ExecutingState"]);
                    // The 10 s limit makes a cancel that has no effect fail the test instead of
                    // hanging it.
                    Assert.True(download.Wait(TimeSpan.FromSeconds(10)));
                }
                Assert.Equal(-1, (int)download.Result["ExecutingState"]);
                // Once the download has ended, a second cancel for the same id answers -1.
                Assert.Equal(-1, (int)fixture.Call("CancelDownload", new { TaskId = taskId })["ExecutingState"]);
            }
            finally
            {
                silent.Stop();
            }
        }

        [Fact]
        public void FrameLandsInANewFolderAndASecondFetchReplacesItAfterItGrows()
        {
            string frame = WriteServerFile("frames/" + Guid.NewGuid().ToString("N") + ".exr", 200000);
            // The "frames" subfolder doesn't exist yet, so the first DownloadFrame must create it.
            string local = Path.Combine(downloadDirectory, "frames", "frame.exr");
            var request = new { DownloadUrl = serverUrl + "/frames/" + Path.GetFileName(frame), SavePath = local };

            Assert.Equal(1, (int)fixture.Call("DownloadFrame", request)["ExecutingState"]);
            Assert.Equal(File.ReadAllBytes(frame), File.ReadAllBytes(local));

            // Appending five bytes makes the server file 200005 bytes, and the second fetch must
            // overwrite the shorter local copy with it.
            using (var stream = new FileStream(frame, FileMode.Append))
            {
                stream.Write(new byte[] { 1, 2, 3, 4, 5 }, 0, 5);
            }
            Assert.Equal(1, (int)fixture.Call("DownloadFrame", request)["ExecutingState"]);
            Assert.Equal(File.ReadAllBytes(frame), File.ReadAllBytes(local));
        }

        /// <summary>A file of the server's folder with bytes of a fixed pattern.</summary>
        private string WriteServerFile(string serverPath, int length)
        {
            string file = fixture.Server.LocalPath(serverPath);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            var bytes = new byte[length];
            // Seeding Random with the length makes the bytes repeatable, and files of different
            // lengths get different content.
            new Random(length).NextBytes(bytes);
            File.WriteAllBytes(file, bytes);
            return file;
        }

        private static string Md5(string file)
        {
            using (var md5 = MD5.Create())
            using (var stream = File.OpenRead(file))
            {
                // BitConverter.ToString gives dash-separated hex, so the two hashes compare as
                // strings.
                return BitConverter.ToString(md5.ComputeHash(stream));
            }
        }
    }
}
