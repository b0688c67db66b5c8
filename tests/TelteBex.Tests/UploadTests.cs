/*
 * Integration tests for the client's upload methods, all called by name through the shared
 * fixture, which returns a `JObject` carrying `ExecutingState` and `ResultInfo`. The fixture's
 * test server keeps uploaded files under `LocalPath`, and its browser records every script the
 * client runs. The tests cover chunked scene uploads, whole-file uploads, chunks whose MD5 doesn't
 * match, cancelling mid-transfer, chunks that can't be deleted, and the wait for the server's
 * merge answer. Helpers write deterministic random files and compute lowercase MD5 hex, the form
 * used in chunk file names.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using TelteBex.Base;
using TelteBex.DAL;
using TelteBex.Model;
using Xunit;

namespace TelteBex.Tests
{
    [Collection("Client")]
    public class UploadTests
    {
        /// <summary>
        /// xUnit injects one fixture for the whole "Client" collection, so its work folder, server
        /// and browser are shared by every test here.
        /// </summary>
        private readonly ClientFixture fixture;

        public UploadTests(ClientFixture fixture)
        {
            this.fixture = fixture;
        }

        /// <summary>
        /// The upload must succeed whether the URL is the bare base or has "/file" appended.
        /// </summary>
        [Theory]
        [InlineData("")]
        [InlineData("/file")]
        public void UploadSceneSendsChunksTheServerJoinsThenDeletesTheChunkFolder(string endpoint)
        {
            string taskId = Guid.NewGuid().ToString("N");
            // With the 1 MiB chunks implied by the cancel test, 3 MiB + 4321 bytes gives four
            // chunks, the last only 4321 bytes long.
            string scene = WriteFile(Path.Combine(fixture.WorkDir, taskId, "scene.7z"), 3 * 1048576 + 4321);
            Assert.True(TaskDAL.CreateTask(new TaskInfo { TaskId = taskId, TaskStatus = "4", TaskUser = "u6" }));

            // No chunk folder is given, so the chunks go into an "Upload" folder beside the scene,
            // which must be gone afterwards.
            JObject result = fixture.Call("UploadScene", new TaskInfo { TaskId = taskId, TaskUser = "u6", TaskFilePath = scene, TaskUploadUrl = UploadUrl() + endpoint });

            Assert.Equal(1, (int)result["ExecutingState"]);
            // The joined file is stored on the server as user/task id/file name, and matching MD5s
            // prove the chunks were joined in order.
            Assert.Equal(Md5(File.ReadAllBytes(scene)), Md5(File.ReadAllBytes(fixture.Server.LocalPath("u6/" + taskId + "/scene.7z"))));
            Assert.False(Directory.Exists(Path.Combine(fixture.WorkDir, taskId, "Upload")));
            // Progress reaches the page as an `uploadProgress` call with a JSON literal, and the
            // final call reports 100.
            Assert.Contains(fixture.Browser.ExecutedScripts, s => s == "uploadProgress({\"TaskId\":\"" + taskId + "\",\"TaskUploadProgress\":\"100\"})");
            Assert.Equal("100", TaskDAL.RetrieveTaskList(new TaskInfo { TaskId = taskId }).Single().TaskUploadProgress);
        }

        [Fact]
        public void UploadFileWholeLandsAtItsServerPathAndIsRecorded()
        {
            string taskId = Guid.NewGuid().ToString("N");
            string file = WriteFile(Path.Combine(fixture.WorkDir, taskId, "local.txt"), 300000);

            // With `IsSingleUpload` true the file is sent whole and stored at `TaskServerSavePath`
            // under `TaskFileName`, not under the user and task folders.
            JObject result = fixture.Call("UploadFile", new
            {
                TaskId = taskId, TaskUser = "u6", TaskFilePath = file, TaskFileName = "notes.txt",
                TaskServerSavePath = "/docs/" + taskId, TaskUploadUrl = UploadUrl(), IsSingleUpload = true
            });

            Assert.Equal(1, (int)result["ExecutingState"]);
            Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(fixture.Server.LocalPath("docs/" + taskId + "/notes.txt")));
            // Whole-file uploads are recorded through `FileManagementDAL`, not the task table.
            TaskInfo record = FileManagementDAL.RetrieveFileManagementList(new TaskInfo { TaskId = taskId }).Single();
            Assert.Equal("5", record.TaskStatus);
            Assert.Equal("100", record.TaskUploadProgress);
            // The size is stored as the byte count in text form.
            Assert.Equal("300000", record.TaskFileSize);
        }

        [Fact]
        public void ChunkWhoseMd5DiffersFromItsNameFailsToJoin()
        {
            string taskId = Guid.NewGuid().ToString("N");
            string scene = WriteFile(Path.Combine(fixture.WorkDir, taskId, "scene.7z"), 2000);
            byte[] data = File.ReadAllBytes(scene);
            string chunks = Path.Combine(fixture.WorkDir, taskId, "chunks");
            Directory.CreateDirectory(chunks);
            // Chunk names follow index~md5~count~name, so a 2000-byte scene splits into two chunks
            // of 1000 bytes.
            File.WriteAllBytes(Path.Combine(chunks, "0001~" + Md5(data.Take(1000).ToArray()) + "~2~scene.7z"), data.Take(1000).ToArray());
            // The second chunk holds the last 1000 bytes but is named with the MD5 of the first
            // 1000, so its content doesn't match its name.
            File.WriteAllBytes(Path.Combine(chunks, "0002~" + Md5(data.Take(1000).ToArray()) + "~2~scene.7z"), data.Skip(1000).ToArray());

            // `TaskUploadFolderPath` points at the prepared folder, so the upload sends these
            // chunks as they are.
            JObject result = fixture.Call("UploadScene", new TaskInfo
            {
                TaskId = taskId, TaskUser = "u6", TaskFilePath = scene, TaskUploadFolderPath = chunks, TaskUploadUrl = UploadUrl()
            });

            Assert.Equal(-1, (int)result["ExecutingState"]);
            // The expected join-failure text, and no joined file may appear on the server.
            Assert.Equal("合包失败", (string)result["ResultInfo"]);
            Assert.False(File.Exists(fixture.Server.LocalPath("u6/" + taskId + "/scene.7z")));
        }

        [Fact]
        public void CancelStopsAnUploadAndLeavesTheUnsentChunksInPlace()
        {
            string taskId = Guid.NewGuid().ToString("N");
            // Exactly 6 MiB makes six full chunks.
            string file = WriteFile(Path.Combine(fixture.WorkDir, taskId, "big.bin"), 6 * 1048576);
            string chunks = Path.Combine(fixture.WorkDir, taskId, "chunks");
            // A server that takes the connections and never answers, so the upload is still running
            // when it is cancelled.
            var silent = new TcpListener(IPAddress.Parse(new Uri(ConfigurationManager.AppSettings.Get("WebApi")).Host), 0);
            silent.Start();
            try
            {
                // The accept completes once the client opens its first connection, which shows the
                // upload is under way before it is cancelled.
                Task<TcpClient> accepted = silent.AcceptTcpClientAsync();
                Task<JObject> upload = Task.Run(() => fixture.Call("UploadFile", new
                {
                    TaskId = taskId, TaskUser = "u6", TaskFilePath = file, TaskFileName = "big.bin", TaskUploadFolderPath = chunks,
                    TaskUploadUrl = "http://" + silent.LocalEndpoint, IsSingleUpload = false
                }));
                Assert.True(accepted.Wait(10000));

                // Cancelling a running upload reports 1.
                Assert.Equal(1, (int)fixture.Call("CancelUpload", new { TaskId = taskId })["ExecutingState"]);

                Assert.True(upload.Wait(20000));
                Assert.Equal(-1, (int)upload.Result["ExecutingState"]);
                // All six chunks stay on disk because the silent server never answered any of
                // them.
                Assert.Equal(6, Directory.GetFiles(chunks).Length);
                Assert.Equal("6", FileManagementDAL.RetrieveFileManagementList(new TaskInfo { TaskId = taskId }).Single().TaskStatus);
                // A second cancel reports -1 because that upload is no longer running.
                Assert.Equal(-1, (int)fixture.Call("CancelUpload", new { TaskId = taskId })["ExecutingState"]);
                accepted.Result.Close();
            }
            finally
            {
                // Stopping in `finally` frees the port even when an assertion fails.
                silent.Stop();
            }
        }

        [Theory]
        [InlineData("UploadScene")]
        [InlineData("UploadFile")]
        public void ChunkThatCanNotBeDeletedAfterItsUploadFailsTheUploadRatherThanLookingCancelled(string method)
        {
            string taskId = Guid.NewGuid().ToString("N");
            string scene = WriteFile(Path.Combine(fixture.WorkDir, taskId, "scene.7z"), 2000);
            // A single chunk named with the whole file's MD5 and a count of 1 is valid, so only
            // the failed delete can cause the error.
            string chunk = Path.Combine(fixture.WorkDir, taskId, "chunks", "0001~" + Md5(File.ReadAllBytes(scene)) + "~1~scene.7z");
            Directory.CreateDirectory(Path.GetDirectoryName(chunk));
            File.Copy(scene, chunk);
            // An immutable chunk is read and sent, but can't be deleted.
            Chattr("+i", chunk);
            try
            {
                JObject result = fixture.Call(method, new TaskInfo
                {
                    TaskId = taskId, TaskUser = "u6", TaskFilePath = scene, TaskUploadFolderPath = Path.GetDirectoryName(chunk), TaskUploadUrl = UploadUrl()
                });

                Assert.Equal(-1, (int)result["ExecutingState"]);
                // The expected upload-failure text, which is different from the result of a
                // cancel.
                Assert.Equal("上传失败", (string)result["ResultInfo"]);
            }
            finally
            {
                // The flag is cleared in `finally` so the chunk can be removed later even if the
                // test fails.
                Chattr("-i", chunk);
            }
        }

        [Fact]
        public void MergeStatusTheServerAnswersWithAFailureEndsTheWait()
        {
            // The server answers 404 for a file_uid it holds no joined file for.
            Task<string> wait = Task.Run(() => new UploadBase().PostConsolidationResult("F" + Guid.NewGuid().ToString("N"), new TaskInfo { TaskUploadUrl = UploadUrl() }));

            Assert.True(wait.Wait(20000));
            // The method returns an empty string when the server answers with a failure, and the
            // 20-second wait fails the test if it keeps polling.
            Assert.Equal(string.Empty, wait.Result);
        }

        private static void Chattr(string flag, string path)
        {
            // The path is quoted to allow spaces, and waiting for the exit makes the flag take
            // effect before the upload starts.
            using (Process chattr = Process.Start("chattr", flag + " \"" + path + "\""))
            {
                chattr.WaitForExit();
            }
        }

        private string UploadUrl()
        {
            // Trimming the trailing slash keeps suffixes such as "/file" from producing a double
            // slash.
            return fixture.Server.BaseUrl.TrimEnd('/');
        }

        private static string WriteFile(string path, int length)
        {
            var data = new byte[length];
            // Seeding with the length makes the content fixed for each size, so two 2000-byte
            // files are byte for byte identical.
            new Random(length).NextBytes(data);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, data);
            return path;
        }

        private static string Md5(byte[] data)
        {
            using (MD5 md5 = MD5.Create())
            {
                // `x2` gives 32 lowercase hex characters, the same form the chunk names carry.
                return string.Concat(md5.ComputeHash(data).Select(b => b.ToString("x2")));
            }
        }
    }
}
