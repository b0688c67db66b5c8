using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TelteBex.DAL;
using TelteBex.Model;
using Xunit;

namespace TelteBex.Tests
{
    [Collection("Client")]
    public class PackTests
    {
        private readonly ClientFixture fixture;

        public PackTests(ClientFixture fixture)
        {
            this.fixture = fixture;
        }

        /// <summary>
        /// A Maya task packs its scene and the two textures found by the analysis under their
        /// mirrored folders (the absolute path made relative under Temp), and not the one it missed.
        /// </summary>
        [Fact]
        public void CompressTaskPacksTheSceneAndItsFoundFilesUnderTheirMirroredFolders()
        {
            string root = Path.Combine(fixture.WorkDir, "pack-" + Guid.NewGuid().ToString("N"));
            string taskId = Guid.NewGuid().ToString("N");
            string sourceData = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SourceData", "pack");
            string textures = Path.Combine(root, "proj", "tex");
            string library = Path.Combine(root, "lib");
            WriteFile(Path.Combine(textures, "a.png"), "a");
            WriteFile(Path.Combine(library, "b.png"), "b");
            var config = new
            {
                global = new { },
                textures = new
                {
                    files = new[]
                    {
                        new { checkResult = "found", path = textures, filename = "a.png" },
                        new { checkResult = "Found", path = library, filename = "b.png" },
                        new { checkResult = "missing", path = textures, filename = "c.png" },
                    }
                }
            };
            string saveFolder = Path.Combine(root, "save");
            WriteFile(Path.Combine(saveFolder, "shot.ma"), "scene");
            WriteFile(Path.Combine(sourceData, taskId, "fileSourcePath.txt"), Path.Combine(root, "proj", "scenes", "shot.ma"));
            CreateTask(taskId, "0", "shot.ma", saveFolder, JsonConvert.SerializeObject(config));
            try
            {
                JObject result = fixture.Call("CompressTask", new { TaskId = taskId, ProjectPath = Path.Combine(root, "proj") });

                Assert.Equal(1, (int)result["ExecutingState"]);
                string archive = (string)result["TaskInfo"]["TaskClientSavePath"];
                Assert.Equal(Path.Combine(root, taskId + ".7z"), archive);
                string[] files = SevenZip("l -slt \"" + archive + "\"").Split('\n')
                    .Where(l => l.StartsWith("Path = ")).Select(l => l.Substring(7).Trim()).ToArray();
                string mirror = root.TrimStart('/');
                Assert.Contains(mirror + "/proj/scenes/shot.ma", files);
                Assert.Contains(mirror + "/proj/tex/a.png", files);
                Assert.Contains(mirror + "/lib/b.png", files);
                Assert.DoesNotContain(files, f => f.EndsWith("c.png"));
                Assert.Equal("a", File.ReadAllText(Path.Combine(textures, "a.png")));
            }
            finally
            {
                Directory.Delete(root, true);
                Directory.Delete(sourceData, true);
            }
        }

        [Fact]
        public void AFoundFileThatIsGoneStopsThePackingAndIsNamed()
        {
            string root = Path.Combine(fixture.WorkDir, "pack-" + Guid.NewGuid().ToString("N"));
            string taskId = Guid.NewGuid().ToString("N");
            string gone = Path.Combine(root, "maps", "gone.png");
            var config = new { maps = new { files = new[] { new { checkResult = "found", path = Path.GetDirectoryName(gone), filename = "gone.png" } } } };
            WriteFile(Path.Combine(root, "save", "box.max"), "scene");
            CreateTask(taskId, "1", "box.max", Path.Combine(root, "save"), JsonConvert.SerializeObject(config));
            try
            {
                JObject result = fixture.Call("CompressTask", new { TaskId = taskId });

                Assert.Equal(-1, (int)result["ExecutingState"]);
                Assert.Contains(gone, (string)result["ResultInfo"]);
                Assert.False(File.Exists(Path.Combine(root, taskId + ".7z")));
                Assert.Equal((string)result["ResultInfo"], TaskDAL.RetrieveTaskList(new TaskInfo { TaskId = taskId }).Single().TaskMsgInfo);
            }
            finally
            {
                Directory.Delete(root, true);
            }
        }

        [Fact]
        public void DownloadScriptUnpacksTheServersScriptZipIntoScriptPath()
        {
            string name = "pack-" + Guid.NewGuid().ToString("N") + ".mel";
            string source = Path.Combine(fixture.WorkDir, name);
            File.WriteAllText(source, "script");
            SevenZip("a -tzip \"" + Path.Combine(fixture.Server.Folder, "Script.zip") + "\" \"" + source + "\"");
            string webApi = ConfigurationManager.AppSettings.Get("WebApi");
            try
            {
                JObject result = fixture.Call("DownloadScript", new { url = webApi + "Script.zip" });

                Assert.True((bool)result["result"]);
                Assert.Equal("script", File.ReadAllText(Path.Combine(GlobalProperty.ScriptPath, name)));
                Assert.False((bool)fixture.Call("DownloadScript", new { url = webApi + "NoScript.zip" })["result"]);
            }
            finally
            {
                File.Delete(source);
                File.Delete(Path.Combine(fixture.Server.Folder, "Script.zip"));
                File.Delete(Path.Combine(GlobalProperty.ScriptPath, name));
                File.Delete(Path.Combine(GlobalProperty.ScriptPath, "Script.zip"));
            }
        }

        /// <summary>The task as the analysis leaves it on record.</summary>
        private static void CreateTask(string taskId, string fileType, string sceneName, string saveFolder, string config)
        {
            Assert.True(TaskDAL.CreateTask(new TaskInfo
            {
                TaskId = taskId,
                TaskStatus = "1",
                TaskUser = "pack",
                TaskFileType = fileType,
                TaskFileName = sceneName,
                TaskFilePath = "C:/proj/scenes/" + sceneName,
                TaskClientSavePath = saveFolder,
                TaskConfig = config
            }));
        }

        private static void WriteFile(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        /// <summary>Runs Debian's 7z and returns what it printed.</summary>
        private static string SevenZip(string arguments)
        {
            var info = new ProcessStartInfo("7z", arguments) { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process process = Process.Start(info))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }
    }
}
