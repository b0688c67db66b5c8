/*
 * Packs an analysed project into a 7z archive through CompressTask and checks which files go in
 * and under which paths. It also checks that packing stops when a file marked as found no longer
 * exists, and that DownloadScript unpacks the server's Script.zip into the script folder. Each
 * pack test first runs AnalyseScene on a tiny Premiere project through AnalysedProject, and only
 * then calls CompressTask with the same task id. Archives are checked by parsing the Path lines of
 * a 7z technical listing.
 */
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
    public class PackTests : IDisposable
    {
        private readonly ClientFixture fixture;

        public PackTests(ClientFixture fixture)
        {
            this.fixture = fixture;
        }

        public void Dispose()
        {
            // The folder name matches the TaskUser "pack" that AnalysedProject uses. It is removed
            // after every test so each test starts without it.
            string sourceData = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SourceData", "pack");
            if (Directory.Exists(sourceData))
            {
                Directory.Delete(sourceData, true);
            }
        }

        /// <summary>
        /// A Premiere project analysed through the bound object packs with the TaskConfig the page
        /// sends: the project and the two found files under their mirrored folders (the absolute
        /// path made relative under Temp), not the missing one; the TaskConfig stays on record.
        /// </summary>
        [Fact]
        public void AnalysedProjectPacksWithItsFoundFilesUnderTheirMirroredFolders()
        {
            string root = Path.Combine(fixture.WorkDir, "pack-" + Guid.NewGuid().ToString("N"));
            string taskId = AnalysedProject(root);
            string footage = Path.Combine(root, "proj", "footage");
            string library = Path.Combine(root, "lib");
            WriteFile(Path.Combine(footage, "a.mov"), "a");
            WriteFile(Path.Combine(library, "b.wav"), "b");
            // The TaskConfig groups files by category. "found" and "Found" are both expected in
            // the archive, so checkResult is matched regardless of case, and the "missing" entry
            // must be left out.
            string config = JsonConvert.SerializeObject(new
            {
                global = new { },
                footage = new
                {
                    files = new[]
                    {
                        new { checkResult = "found", path = footage, filename = "a.mov" },
                        new { checkResult = "Found", path = library, filename = "b.wav" },
                        new { checkResult = "missing", path = footage, filename = "c.mov" },
                    }
                }
            });
            JObject result = fixture.Call("CompressTask", new { TaskId = taskId, TaskConfig = config });

            Assert.Equal(1, (int)result["ExecutingState"]);
            // The archive's path comes back on the returned TaskInfo and is expected in root,
            // named <taskId>.7z, not in the save folder given to the analysis.
            string archive = (string)result["TaskInfo"]["TaskClientSavePath"];
            Assert.Equal(Path.Combine(root, taskId + ".7z"), archive);
            // "l -slt" prints one "Path = " line per entry. Substring(7) drops that prefix, and
            // Trim removes any trailing '\r' left by splitting on '\n'.
            string[] files = SevenZip("l -slt \"" + archive + "\"").Split('\n')
                .Where(l => l.StartsWith("Path = ")).Select(l => l.Substring(7).Trim()).ToArray();
            // Entries mirror absolute paths with the leading '/' dropped, so
            // /tmp/w/pack-x/lib/b.wav is stored as tmp/w/pack-x/lib/b.wav.
            string mirror = root.TrimStart('/');
            Assert.Contains(mirror + "/proj/cut.prproj", files);
            Assert.Contains(mirror + "/proj/footage/a.mov", files);
            Assert.Contains(mirror + "/lib/b.wav", files);
            Assert.DoesNotContain(files, f => f.EndsWith("c.mov"));
            // Packing must leave the source files in place and unchanged.
            Assert.Equal("a", File.ReadAllText(Path.Combine(footage, "a.mov")));
            // The TaskConfig string is stored on the task row exactly as sent.
            Assert.Equal(config, TaskDAL.RetrieveTaskList(new TaskInfo { TaskId = taskId }).Single().TaskConfig);
        }

        [Fact]
        public void AFoundFileThatIsGoneStopsThePackingAndIsNamed()
        {
            string root = Path.Combine(fixture.WorkDir, "pack-" + Guid.NewGuid().ToString("N"));
            string taskId = AnalysedProject(root);
            // Neither gone.png nor its folder is ever created.
            string gone = Path.Combine(root, "maps", "gone.png");
            var config = new { maps = new { files = new[] { new { checkResult = "found", path = Path.GetDirectoryName(gone), filename = "gone.png" } } } };

            JObject result = fixture.Call("CompressTask", new { TaskId = taskId, TaskConfig = JsonConvert.SerializeObject(config) });

            Assert.Equal(-1, (int)result["ExecutingState"]);
            Assert.Contains(gone, (string)result["ResultInfo"]);
            // A failed pack must not leave a partial archive behind.
            Assert.False(File.Exists(Path.Combine(root, taskId + ".7z")));
            // The same error text is also stored as the task's TaskMsgInfo.
            Assert.Equal((string)result["ResultInfo"], TaskDAL.RetrieveTaskList(new TaskInfo { TaskId = taskId }).Single().TaskMsgInfo);
        }

        [Fact]
        public void DownloadScriptUnpacksTheServersScriptZipIntoScriptPath()
        {
            string name = "pack-" + Guid.NewGuid().ToString("N") + ".mel";
            string source = Path.Combine(fixture.WorkDir, name);
            File.WriteAllText(source, "script");
            // 7z stores a file given by full path under its name alone, so the .mel sits at the
            // root of the zip, which is why it is expected directly in ScriptPath.
            SevenZip("a -tzip \"" + Path.Combine(fixture.Server.Folder, "Script.zip") + "\" \"" + source + "\"");
            string webApi = ConfigurationManager.AppSettings.Get("WebApi");
            try
            {
                // WebApi must end with a slash, since the zip name is appended directly.
                JObject result = fixture.Call("DownloadScript", new { url = webApi + "Script.zip" });

                Assert.True((bool)result["result"]);
                Assert.Equal("script", File.ReadAllText(Path.Combine(GlobalProperty.ScriptPath, name)));
                // A zip the server doesn't have answers false rather than throwing.
                Assert.False((bool)fixture.Call("DownloadScript", new { url = webApi + "NoScript.zip" })["result"]);
            }
            finally
            {
                // File.Delete ignores files that don't exist, so this cleanup is harmless after an
                // early failure.
                File.Delete(source);
                File.Delete(Path.Combine(fixture.Server.Folder, "Script.zip"));
                File.Delete(Path.Combine(GlobalProperty.ScriptPath, name));
                File.Delete(Path.Combine(GlobalProperty.ScriptPath, "Script.zip"));
            }
        }

        /// <summary>Writes a Premiere project under root and analyses it through the bound object, as the page does first.</summary>
        private string AnalysedProject(string root)
        {
            string taskId = Guid.NewGuid().ToString("N");
            string project = Path.Combine(root, "proj", "cut.prproj");
            // A two-line text file is enough for the analysis to accept the project.
            WriteFile(project, "version cc2018\nlog sequence Main read\n");
            JObject analysis = fixture.Call("AnalyseScene", new TaskInfo
            {
                TaskId = taskId,
                TaskUser = "pack",
                TaskFileType = "7",
                TaskFileName = "cut.prproj",
                TaskFilePath = project,
                TaskClientSavePath = Path.Combine(root, "save")
            });
            // Any analysis failure stops the calling test here, before CompressTask is tried.
            Assert.Equal(1, (int)analysis["ExecutingState"]);
            return taskId;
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
                // The output is read to the end before WaitForExit so that a full output pipe
                // cannot block 7z while this process waits for it.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }
    }
}
