using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using TelteBex.DAL;
using TelteBex.Model;
using TelteBex.SoftWare;
using TelteBex.Util;
using Xunit;

namespace TelteBex.Tests
{
    /// <summary>
    /// Every class in the "Client" collection shares one fixture, and xUnit runs a collection's
    /// tests one at a time, which these tests need because they change process-wide AppData and
    /// GlobalProperty.SoftWareList.
    /// </summary>
    [Collection("Client")]
    public class AnalysisTests : IDisposable
    {
        private const string User = "analysis-tests";
        /// <summary>
        /// The double quotes belong to the names: the section and the key are read and written with
        /// them, as in the prefs text the tests build.
        /// </summary>
        private const string Section = "\"Main Pref Section v2\"";
        private const string Key = "\"Pref_SCRIPTING_FILE_NETWORK_SECURITY\"";

        private readonly ClientFixture fixture;
        private readonly string dir;
        /// <summary>
        /// Both values are captured when the instance is built, before the constructor changes
        /// them, so that Dispose can restore them.
        /// </summary>
        private readonly string appData = Environment.GetEnvironmentVariable("AppData");
        private readonly List<SoftWareModel> softWareList = GlobalProperty.SoftWareList;

        public AnalysisTests(ClientFixture fixture)
        {
            this.fixture = fixture;
            // A new Guid folder per test instance keeps scenes, save folders and prefs from
            // leaking between tests.
            dir = Path.Combine(fixture.WorkDir, "analysis-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            // Only this process's variable changes; AePrefsFile and the client both resolve the
            // prefs file from it, so it lands in dir.
            Environment.SetEnvironmentVariable("AppData", Path.Combine(dir, "AppData"));
            // Maya 2018 and AE CC2017 installed, no Max, as ReadSoftWare lists them.
            GlobalProperty.SoftWareList = new List<SoftWareModel>
            {
                new SoftWareModel { SoftWareName = "maya2018", SoftWareType = 0, IsSoftWarePathExisted = 1, SoftWareStartPath = "/opt/maya2018/bin\\mayabatch.exe" },
                new SoftWareModel { SoftWareName = "3dmax2016", SoftWareType = 1, IsSoftWarePathExisted = 0 },
                new SoftWareModel { SoftWareName = "14.0-CC2017", SoftWareType = 6, IsSoftWarePathExisted = 1, SoftWareStartPath = "/opt/ae/AfterFX.exe" }
            };
        }

        public void Dispose()
        {
            GlobalProperty.SoftWareList = softWareList;
            Environment.SetEnvironmentVariable("AppData", appData);
            Directory.Delete(dir, true);
            string sourceData = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SourceData", User);
            if (Directory.Exists(sourceData))
            {
                Directory.Delete(sourceData, true);
            }
        }

        /// <summary>Writes the scene (unless null), analyses it through the bound method and reads the task's record.</summary>
        private JObject Analyse(string fileType, string sceneName, string sceneText, out TaskInfo record)
        {
            string taskId = Guid.NewGuid().ToString("N");
            string scene = Path.Combine(dir, sceneName);
            // A null text leaves the scene missing, which the "gone.mb" case uses to reach the
            // missing-result answer.
            if (sceneText != null)
            {
                File.WriteAllText(scene, sceneText);
            }
            // Call serializes the TaskInfo to JSON and invokes the ClientBridge method by
            // reflection, as the page would.
            JObject answer = fixture.Call("AnalyseScene", new TaskInfo
            {
                TaskId = taskId,
                TaskUser = User,
                TaskFileType = fileType,
                TaskFileName = sceneName,
                TaskFilePath = scene,
                TaskClientSavePath = Path.Combine(dir, "save-" + taskId)
            });
            // Single throws unless exactly one record with this id exists, so every test that uses
            // Analyse also checks that the task was stored.
            record = TaskDAL.RetrieveTaskList(new TaskInfo { TaskId = taskId }).Single();
            return answer;
        }

        /// <summary>The prefs file as AfterEffectsSoftWare names it from AppData (Windows separators).</summary>
        private static string AePrefsFile()
        {
            // Where backslash is not a directory separator, as on Linux, everything after AppData
            // is one file name inside the AppData value, so writing it needs no subfolders.
            return Environment.GetEnvironmentVariable("AppData") + "\\Adobe\\After Effects\\14.0\\Adobe After Effects 14.0 Prefs.txt";
        }

        [Fact]
        public void PremiereProjectIsAnalysedAndKeptOnRecord()
        {
            TaskInfo record;
            JObject answer = Analyse("7", "cut.prproj", "version cc2018\nplugin Magic Bullet Looks 4.0\nsetting width 1920\nlog sequence Main read\n", out record);

            Assert.Equal(1, (int)answer["ExecutingState"]);
            // ResultContext is a JSON string whose applications, settings and analysis_log values
            // are themselves JSON strings, so each is parsed again.
            var analysis = JObject.Parse((string)answer["ResultContext"]);
            Assert.Equal("cut.prproj", (string)analysis["analysis_file"]);
            var applications = JObject.Parse((string)analysis["applications"]);
            Assert.Equal("cc2018", (string)applications["softwareconfig"]["version"]);
            Assert.Equal("4.0", (string)applications["pluginconfig"][0]["Magic Bullet Looks"]);
            Assert.Equal("1920", (string)JObject.Parse((string)analysis["settings"])["width"]);
            Assert.Equal("sequence Main read", (string)JArray.Parse((string)analysis["analysis_log"]).Single());

            Assert.Equal("2", record.TaskStatus);
            Assert.Equal("分析成功", record.TaskMsgInfo);
            Assert.Equal((string)answer["ResultContext"], record.TaskSpareJson);
            // The scene is expected to have been copied into the task's save folder.
            Assert.True(File.Exists(Path.Combine(record.TaskClientSavePath, "cut.prproj")));
            Assert.Equal(record.TaskFilePath, File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SourceData", User, record.TaskId, "fileSourcePath.txt")));
        }

        [Fact]
        public void InstalledProgramsEndAtTheRefusedScriptAndAePrefsAreLeftAsTheyWere()
        {
            TaskInfo record;
            JObject maya = Analyse("0", "shot.mb", "version 2018\n", out record);
            Assert.Equal(-1, (int)maya["ExecutingState"]);
            Assert.Contains("getFiles.mel", (string)maya["ResultInfo"]);
            Assert.Equal("-1", record.TaskStatus);
            Assert.Equal((string)maya["ResultInfo"], record.TaskErrInfo);

            // The security key starts at 0; after the After Effects run stops at the script step,
            // the file must be unchanged byte for byte.
            string prefs = "[" + Section + "]\n\t" + Key + " = 0\n";
            File.WriteAllText(AePrefsFile(), prefs);
            JObject ae = Analyse("6", "comp.aep", "version CC2017\n", out record);
            Assert.Equal(-1, (int)ae["ExecutingState"]);
            Assert.Contains("AEanalize.jsx", (string)ae["ResultInfo"]);
            Assert.Equal(prefs, File.ReadAllText(AePrefsFile()));
        }

        /// <summary>
        /// The cases are: an old Maya version, answered with state 2 and a message naming 2012;
        /// Max, listed with IsSoftWarePathExisted 0; a scene never written; and After Effects with
        /// no prefs file under the fresh AppData, unlike the test above.
        /// </summary>
        [Theory]
        [InlineData("0", "old.mb", "version 2011\n", 2, "2012")]
        [InlineData("1", "shot.max", "version 2016\n", -1, "本地未安装Max2016版本")]
        [InlineData("0", "gone.mb", null, -1, "未能找到硬解析的结果文件")]
        [InlineData("6", "comp.aep", "version CC2017\n", -1, "请先启动AE软件")]
        public void RulesBeforeTheScriptStepDecide(string fileType, string sceneName, string sceneText, int state, string info)
        {
            TaskInfo record;
            JObject answer = Analyse(fileType, sceneName, sceneText, out record);

            Assert.Equal(state, (int)answer["ExecutingState"]);
            Assert.Contains(info, (string)answer["ResultInfo"]);
            // Even the state-2 case leaves the record at "-1", with the same text as the answer.
            Assert.Equal("-1", record.TaskStatus);
            Assert.Equal((string)answer["ResultInfo"], record.TaskErrInfo);
        }

        [Fact]
        public void CmdHelpTakesLongOutputAndErrorWithoutHanging()
        {
            string error = string.Empty, output = string.Empty;
            // Each "yes" is cut to 100000 bytes by head, and its broken-pipe complaint goes to
            // /dev/null, so standard error holds only the e lines. A reader that doesn't drain
            // both streams can block the child on a full pipe; the 60-second Wait turns such a
            // hang into a failure.
            string both = "sh -c \"yes o 2>/dev/null | head -c 100000; yes e 2>/dev/null | head -c 100000 1>&2\"";
            Assert.True(Task.Run(() => CmdHelp.ExecuteByCmd(both, ref error, ref output)).Wait(60000));
            Assert.Equal(100000, output.Length);
            Assert.Equal(100000, error.Length);

            bool hasError = true;
            // Nothing reaches standard error here, so the array overload is expected to report no
            // error.
            Assert.True(Task.Run(() => hasError = CmdHelp.ExecuteByCmd(new[] { "sh -c \"yes o 2>/dev/null | head -c 100000\"" }, ref error, ref output)).Wait(60000));
            Assert.False(hasError);
        }

        [Fact]
        public void PluginIniKeyGivenByTwoMatchingEntriesIsKeptOnce()
        {
            string app = "{\"applications\":{\"softwareconfig\":{\"version\":\"2016\"},\"pluginconfig\":[{\"VRay\":\"3.6\"}]}}";
            // Both VRay 3.6 entries match application version 2016, one as "2016" and one as "2016
            // - 64bit". VRayPath must come back once, with "b", the later entry's value.
            string content = "{\"lib\":{\"VRay\":[{\"version\":\"3.6\",\"appVersion\":\"2016\",\"pluginIni\":[{\"VRayPath\":\"a\"}]},"
                + "{\"version\":\"3.6\",\"appVersion\":\"2016 - 64bit\",\"pluginIni\":[{\"VRayPath\":\"b\"}]}]}}";

            Assert.Equal("b", new MaxSoftWare().SearchPlugInIniContent(app, content).Single().Value);
        }

        [Fact]
        public void IniHelperReadsAndWritesAQuotedKeyInItsSection()
        {
            string file = Path.Combine(dir, "Prefs.txt");
            // The same key sits in two sections with 7 and 0, so a read that ignored the section
            // would return the wrong one.
            File.WriteAllText(file, "[\"Other Section\"]\n\t" + Key + " = 7\n[" + Section + "]\n\t" + Key + " = 0\n");

            Assert.Equal("0", IniHelper.Ini_Read(Section, Key, file));
            IniHelper.Ini_Write(Section, Key, "1", file);
            Assert.Equal("1", IniHelper.Ini_Read(Section, Key, file));
            Assert.Equal("7", IniHelper.Ini_Read("\"Other Section\"", Key, file));
            // A key that is missing reads as an empty string, and writing it adds it to the named
            // section.
            Assert.Equal(string.Empty, IniHelper.Ini_Read(Section, "\"Pref_MISSING\"", file));
            IniHelper.Ini_Write(Section, "\"Pref_MISSING\"", "2", file);
            Assert.Equal("2", IniHelper.Ini_Read(Section, "\"Pref_MISSING\"", file));
        }
    }
}
