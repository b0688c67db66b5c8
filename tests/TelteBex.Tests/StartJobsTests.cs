/*
 * Tests two start-up jobs of the client. The first is the update check, which lists the server's
 * packages that are newer than the installed TelteBex.exe and fetches the auto-updater. The second
 * is the first-start registration, which writes mac.key, sends the machine id to the server only
 * once and sends log lines. Package names are built from the version of the installed assembly.
 * The start-up test copies the build output without mac.key into a fresh folder and runs the real
 * executable twice through RunClientUntil, polling files in the server's folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Threading;
using TelteBex.Business;
using TelteBex.Util;
using Xunit;

namespace TelteBex.Tests
{
    [Collection("Client")]
    public class StartJobsTests
    {
        private readonly ClientFixture fixture;

        public StartJobsTests(ClientFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void UpdateCheckListsTheServersNewerPackagesNewestFirstAndFetchesTheUpdater()
        {
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            string versions = Path.Combine(fixture.Server.Folder, "version");
            string fetched = Path.Combine(baseDir, "startjobs-updater.txt");
            Version installed = AssemblyName.GetAssemblyName(Path.Combine(baseDir, "TelteBex.exe")).Version;
            string newer = (installed.Major + 1) + ".0", newest = (installed.Major + 1) + ".1";
            Directory.CreateDirectory(versions);
            try
            {
                var check = new CheckUpdateAppVersion();
                // A package of the installed version is not newer, so the list stays empty.
                File.WriteAllBytes(Path.Combine(versions, "TelteBex-" + installed + ".zip"), new byte[0]);
                // Argument 0 asks for client packages and 1 for updater packages, as the calls
                // below show.
                Assert.Empty(check.GetUpdateVersion(0));

                File.WriteAllBytes(Path.Combine(versions, "TelteBex-" + newer + ".zip"), new byte[0]);
                File.WriteAllBytes(Path.Combine(versions, "TelteBex-" + newest + ".zip"), new byte[0]);
                // The updater zip holds a single text entry, which fetching must unpack into the
                // base directory as startjobs-updater.txt.
                using (var zip = new ZipArchive(File.Create(Path.Combine(versions, "TelteBexAutoUpdater-" + newer + ".zip")), ZipArchiveMode.Create))
                using (var writer = new StreamWriter(zip.CreateEntry("startjobs-updater.txt").Open()))
                {
                    writer.Write("updater " + newer);
                }
                // Newer packages are expected newest first.
                Assert.Equal(new[] { "TelteBex-" + newest + ".zip", "TelteBex-" + newer + ".zip" }, check.GetUpdateVersion(0));

                var updaters = check.GetUpdateVersion(1);
                Assert.Equal(new[] { "TelteBexAutoUpdater-" + newer + ".zip" }, updaters);
                check.UpdateTelteBexAutoUpdater(updaters[0]);
                Assert.Equal("updater " + newer, File.ReadAllText(fetched));
            }
            finally
            {
                File.Delete(fetched);
                Directory.Delete(versions, true);
            }
        }

        [Fact]
        public void ClientRegistersItsMacOnTheFirstStartOnlyAndSendsItsLogLines()
        {
            string app = Path.Combine(fixture.WorkDir, "app");
            Directory.CreateDirectory(app);
            // mac.key is left out so the copied client behaves as on its first start.
            foreach (string file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory).Where(f => Path.GetFileName(f) != "mac.key"))
            {
                File.Copy(file, Path.Combine(app, Path.GetFileName(file)));
            }
            string record = Path.Combine(fixture.Server.Folder, "installclient.txt");
            string log = Path.Combine(fixture.Server.Folder, "client.log");

            // The first run waits for both the install record and at least one update-check line
            // on the server's log.
            RunClientUntil(app, () => File.Exists(record) && UpdateCheckLines(log) >= 1);
            string mac = MachineIdCode.Value();
            // mac.key holds the value of MachineIdCode.Value().
            Assert.Equal(mac, File.ReadAllText(Path.Combine(app, "mac.key")));
            Assert.Equal(new[] { "{\"mac_address\":\"" + mac + "\"}" }, File.ReadAllLines(record));

            // The second run waits for a second update-check line, which proves it started, and
            // the install record must still have a single line.
            RunClientUntil(app, () => UpdateCheckLines(log) >= 2);
            Assert.Single(File.ReadAllLines(record));
        }

        /// <summary>The client's lines on the server's log from its check for a newer client.</summary>
        private static int UpdateCheckLines(string log)
        {
            // Only lines starting with this exact prefix are counted, and a missing log counts as
            // 0.
            return File.Exists(log) ? File.ReadAllLines(log).Count(l => l.StartsWith("00000000 检查更新：类型0")) : 0;
        }

        /// <summary>Starts TelteBex.exe of the folder as Program runs, and ends it once the condition holds (at most 20 s).</summary>
        private static void RunClientUntil(string app, Func<bool> condition)
        {
            var info = new ProcessStartInfo(Path.Combine(app, "TelteBex.exe")) { UseShellExecute = false, WorkingDirectory = app };
            // The app folder is put first on PATH, so lookups through PATH find the copied files
            // before any others.
            info.EnvironmentVariables["PATH"] = app + Path.PathSeparator + info.EnvironmentVariables["PATH"];
            using (Process client = Process.Start(info))
            {
                var watch = Stopwatch.StartNew();
                // The loop polls every 200 ms for up to 20 s and doesn't fail on a timeout, so the
                // assertions after each run report the failure.
                while (!condition() && watch.Elapsed < TimeSpan.FromSeconds(20))
                {
                    Thread.Sleep(200);
                }
                // The client is killed only if it is still running, and the wait lets it end
                // before the folder is reused by the next run.
                if (!client.HasExited)
                {
                    client.Kill();
                }
                client.WaitForExit(5000);
            }
        }
    }
}
