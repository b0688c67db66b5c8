/*
 * Integration tests for client start-up and for the program that scans the registry. The first
 * test seeds a task row, builds the main window and checks the bound script object, the start page
 * and the global paths. After the window is disposed it reads the task back to see its status
 * rewritten. The second test builds a fake registry as a folder tree under the temp directory and
 * points `MONO_REGISTRY_PATH` at it. It then runs `ReadSoftWare.exe` and checks the JSON that
 * program writes beside the test binaries.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using TelteBex.DAL;
using TelteBex.Model;
using WinFormTelteBex;
using Xunit;

namespace TelteBex.Tests
{
    /// <summary>
    /// xUnit runs tests in one collection one at a time, so these never overlap the upload tests
    /// that share the same task database.
    /// </summary>
    [Collection("Client")]
    public class StartTests
    {
        [Fact]
        public void MainWindowFillsGlobalsRegistersBoundObjectAndResetsUnfinishedWork()
        {
            // A fresh id keeps the later `Single()` lookup from matching rows left by other runs.
            string taskId = Guid.NewGuid().ToString("N");
            // The task starts at status "3" so the final check can see start-up change it to "-2".
            Assert.True(TaskDAL.CreateTask(new TaskInfo { TaskId = taskId, TaskStatus = "3", TaskUser = "start" }));

            using (var window = new MainForm())
            {
                // The bridge must be registered under exactly `MainForm.BoundObjectName`, since
                // the repository's `Bound` map is keyed by that name.
                Assert.IsType<ClientBridge>(window.Browser.JavascriptObjectRepository.Bound[MainForm.BoundObjectName]);
                Assert.Equal(ConfigurationManager.AppSettings.Get("WebPage"), window.Browser.Address);
                Assert.Equal(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PyScript"), GlobalProperty.PyScriptPath);
                Assert.Equal(ConfigurationManager.AppSettings.Get("WebApi"), GlobalProperty.GlobalApiBaseUrl);
            }
            // This runs after disposal, so the reset only has to have happened by the time the
            // window is gone.
            Assert.Equal("-2", TaskDAL.RetrieveTaskList(new TaskInfo { TaskId = taskId }).Single().TaskStatus);
        }

        [Fact]
        public void ReadSoftWareListsAProgramFromTheRegistry()
        {
            // Each registry key is a folder holding its values in `values.xml`, and a new temp
            // root per run keeps earlier trees out.
            string registry = Path.Combine(Path.GetTempPath(), "teltebex-registry-" + Guid.NewGuid().ToString("N"));
            string key = Path.Combine(registry, "LocalMachine", "software", "autodesk", "maya", "2018", "setup", "installpath");
            Directory.CreateDirectory(key);
            File.WriteAllText(Path.Combine(key, "values.xml"),
                "<values><value name=\"MAYA_INSTALL_LOCATION\" type=\"string\">/opt/maya2018/</value></values>");
            // A Nuke uninstall key with an install location but no display name (its folder under both spellings).
            foreach (string nuke in new[] { "Nuke 11.1v4", "nuke 11.1v4" })
            {
                string uninstall = Path.Combine(registry, "LocalMachine", "software", "microsoft", "windows", "currentversion", "uninstall", nuke);
                Directory.CreateDirectory(uninstall);
                File.WriteAllText(Path.Combine(uninstall, "values.xml"), "<values><value name=\"InstallLocation\" type=\"string\">/opt/nuke</value></values>");
            }
            // Deleting the old output makes a stale JSON from an earlier run unable to pass the
            // assertions.
            string json = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "softWareJson.json");
            File.Delete(json);

            var info = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ReadSoftWare.exe")) { UseShellExecute = false };
            // The variable is set only for the child process, so the test host's own registry view
            // is untouched.
            info.EnvironmentVariables["MONO_REGISTRY_PATH"] = registry;
            using (Process process = Process.Start(info))
            {
                // A hung scan is killed after 20 seconds, and the parse below then fails if no
                // JSON was written.
                if (!process.WaitForExit(20000))
                {
                    process.Kill();
                }
            }

            var list = JArray.Parse(File.ReadAllText(json));
            var maya = list.Single(s => (string)s["SoftWareName"] == "maya2018");
            Assert.Equal(1, (int)maya["IsSoftWarePathExisted"]);
            // The start path is the install location with `bin\mayabatch.exe` appended, so
            // "/opt/maya2018/" becomes "/opt/maya2018/bin\mayabatch.exe".
            Assert.Equal("/opt/maya2018/bin\\mayabatch.exe", (string)maya["SoftWareStartPath"]);
            Assert.Equal(0, (int)list.Single(s => (string)s["SoftWareName"] == "maya2017")["IsSoftWarePathExisted"]);
            // The Nuke key has no display name to match on, and `Single()` throws if the two
            // folder spellings produce two entries of that type.
            var unnamed = list.Single(s => (int)s["SoftWareType"] == 4);
            Assert.Null((string)unnamed["SoftWareName"]);
            Assert.Equal(0, (int)unnamed["IsSoftWarePathExisted"]);
            Directory.Delete(registry, true);
        }
    }
}
