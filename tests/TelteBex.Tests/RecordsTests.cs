/*
 * Tests the record and helper calls of the client. These cover task and file-management lists with
 * their order, user filter and comma-separated delete, system settings, the CallApi passthrough
 * with the signed-in user, disk space and the zip helpers. The SQLite tests call the DAL classes
 * and SqliteHelper directly, covering concurrent writes, closing of connections, the procedure
 * helpers and recovery after failed commands. Most other checks go through fixture.Call and read
 * ExecutingState and ResultContext. Tests that change a setting or the global user put it back in
 * finally blocks, since the fixture and its state are shared by the whole collection.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using TelteBex.DAL;
using TelteBex.Model;
using WinFormTelteBex;
using Xunit;

namespace TelteBex.Tests
{
    [Collection("Client")]
    public class RecordsTests
    {
        private readonly ClientFixture fixture;

        public RecordsTests(ClientFixture fixture)
        {
            this.fixture = fixture;
        }

        /// <summary>
        /// Tasks are expected newest first and file-management rows in insertion order, and the
        /// third argument selects which of the two.
        /// </summary>
        [Theory]
        [InlineData("RetrieveTaskList", "DeleteTask", true)]
        [InlineData("RetrieveFileManagementList", "DeleteFileManagement", false)]
        public void RecordsListInTheirOrderFilterByUserAndDeleteTogether(string list, string delete, bool newestFirst)
        {
            // The tag goes into TaskNodeTag so the list calls see only this run's two records.
            string tag = Guid.NewGuid().ToString("N");
            string[] ids = { tag + "-1", tag + "-2" };
            foreach (string id in ids)
            {
                // The first id belongs to records-a and the second to records-b, which the user
                // filter below relies on.
                var record = new TaskInfo { TaskId = id, TaskUser = id == ids[0] ? "records-a" : "records-b", TaskNodeTag = tag, TaskStatus = "2" };
                Assert.True(newestFirst ? TaskDAL.CreateTask(record) : FileManagementDAL.CreateFileManagement(record));
                // The short pause keeps the two inserts from landing at the same instant, so the
                // expected order below is stable.
                Thread.Sleep(20);
            }

            Assert.Equal(newestFirst ? ids.Reverse() : ids, ListedIds(list, new { TaskNodeTag = tag }));
            Assert.Equal(new[] { ids[1] }, ListedIds(list, new { TaskNodeTag = tag, TaskUser = "records-b" }));
            // Delete takes several ids joined by commas in one call.
            Assert.Equal(1, (int)fixture.Call(delete, new { TaskId = string.Join(",", ids) })["ExecutingState"]);
            Assert.Empty(ListedIds(list, new { TaskNodeTag = tag }));
        }

        [Fact]
        public void ChangedSettingIsReadBackAndReachesGlobalSettings()
        {
            // The current value is kept so the finally block can restore it.
            string before = SysSettingsDAL.RetrieveSysSettingsByKey("DownloadDirectory");
            string downloads = Path.Combine(fixture.WorkDir, "downloads");
            try
            {
                Assert.Equal(1, (int)fixture.Call("UpdateSysSetting", new { SysKey = "DownloadDirectory", SysValue = downloads })["ExecutingState"]);
                Assert.Equal(downloads, (string)fixture.Call("RetrieveSysSetting", new { SysKey = "DownloadDirectory" })["ResultContext"]);
                // Updating the setting must also change the in-memory global settings, not only
                // the stored row.
                Assert.Equal(downloads, GlobalProperty.GlobalSettings.DownloadDirectory);

                // A key without a row is neither added nor read.
                Assert.Equal(-1, (int)fixture.Call("UpdateSysSetting", new { SysKey = "NoSuchSetting", SysValue = "x" })["ExecutingState"]);
                Assert.Equal(-1, (int)fixture.Call("RetrieveSysSetting", new { SysKey = "NoSuchSetting" })["ExecutingState"]);
            }
            finally
            {
                // Restoring the row and then reloading the globals leaves later tests with the
                // original download directory.
                SysSettingsDAL.UpdateSysSettings("DownloadDirectory", before);
                MainForm.LoadGlobalSettings();
            }
        }

        [Fact]
        public void CallApiCarriesTheSignedInUserAndTellsABadRequest()
        {
            try
            {
                Assert.Equal(1, (int)fixture.Call("SetUser", new { UserName = "user-7", Token = "token-7" })["ExecutingState"]);

                // The answer's content is the test server's reply, which returns what it received:
                // the signed-in userid and token, with Data parsed as JSON under "data".
                JObject answer = fixture.Call("CallApi", new { Path = "api/task/submit", Method = "POST", Data = "{\"TaskId\":\"t-7\"}" });
                Assert.Equal("OK", (string)answer["ResponseStatus"]);
                JObject received = JObject.Parse((string)answer["ResponseContent"]);
                Assert.Equal("user-7", (string)received["userid"]);
                Assert.Equal("token-7", (string)received["token"]);
                Assert.Equal("t-7", (string)received["data"]["TaskId"]);

                // Data that isn't JSON is refused and reported as BadRequest with the message
                // checked below.
                JObject refused = fixture.Call("CallApi", new { Path = "api/task/submit", Method = "POST", Data = "not json" });
                Assert.Equal("BadRequest", (string)refused["ResponseStatus"]);
                Assert.Equal("请求的参数格式有错误", (string)refused["ResponseMessage"]);
            }
            finally
            {
                // The global user is cleared so that later tests don't run as signed in.
                GlobalProperty.UserName = null;
                GlobalProperty.Token = null;
            }
        }

        /// <summary>A mount point answers its sizes; a drive name this machine doesn't have answers 0, not an error.</summary>
        [Fact]
        public void DiskSpaceOfAMountPointAndOfADriveThatIsNotThere()
        {
            // "/" is the root mount point on this Unix host.
            var root = new DriveInfo("/");
            JObject sizes = JObject.Parse((string)fixture.Call("GetDiskSpace", new { DriveName = "/" })["ResultContext"]);
            Assert.Equal(root.TotalSize, (long)sizes["TotalSize"]);
            // Free space changes while the test runs, so only a range is checked.
            Assert.InRange((long)sizes["FreeSpace"], 1, root.TotalSize);

            // "Q" is a drive name the host doesn't have, yet the call still answers success with
            // zero sizes.
            JObject missing = fixture.Call("GetDiskSpace", new { DriveName = "Q" });
            Assert.Equal(1, (int)missing["ExecutingState"]);
            Assert.Equal(JObject.FromObject(new { TotalSize = 0, FreeSpace = 0 }), JObject.Parse((string)missing["ResultContext"]));
        }

        [Fact]
        public void ZipOfAFolderOrOfFilesListsJustTheScenes()
        {
            string folder = Path.Combine(fixture.WorkDir, "scenes");
            Directory.CreateDirectory(folder);
            // Only the .ma and .mb files count as scenes, and notes.txt must be filtered out.
            foreach (string name in new[] { "shot.ma", "shot.mb", "notes.txt" })
            {
                File.WriteAllText(Path.Combine(folder, name), name);
            }
            string folderZip = Path.Combine(fixture.WorkDir, "folder.zip");
            string filesZip = Path.Combine(fixture.WorkDir, "files.zip");

            Assert.Equal(1, (int)fixture.Call("ZipDirectory", new { SourcePath = folder, TargetPath = folderZip })["ExecutingState"]);
            Assert.Equal(new[] { "shot.ma", "shot.mb" }, ListedScenes(folderZip));
            // Even when notes.txt is among the zipped files, the listing filtered by extension
            // shows only shot.mb.
            Assert.Equal(1, (int)fixture.Call("ZipFiles", new { TargetPath = filesZip, FileFullNames = new[] { Path.Combine(folder, "shot.mb"), Path.Combine(folder, "notes.txt") } })["ExecutingState"]);
            Assert.Equal(new[] { "shot.mb" }, ListedScenes(filesZip));
        }

        /// <summary>Uploads write their progress on worker threads while the page lists the records and reads a setting.</summary>
        [Fact]
        public void RecordsAreReadAndWrittenFromSeveralThreadsAtOnce()
        {
            string tag = Guid.NewGuid().ToString("N");
            var errors = new ConcurrentQueue<Exception>();
            // Each of the four threads owns one task and runs 20 rounds of update, read-back and
            // settings read, so reads and writes from different threads interleave.
            Thread[] threads = Enumerable.Range(0, 4).Select(n => new Thread(() =>
            {
                try
                {
                    string id = tag + "-" + n;
                    Assert.True(TaskDAL.CreateTask(new TaskInfo { TaskId = id, TaskNodeTag = tag, TaskStatus = "2" }));
                    for (int i = 0; i < 20; i++)
                    {
                        Assert.True(TaskDAL.UpdateTask(new TaskInfo { TaskId = id, TaskUploadProgress = i.ToString() }));
                        Assert.Equal(i.ToString(), TaskDAL.RetrieveTaskList(new TaskInfo { TaskId = id }).Single().TaskUploadProgress);
                        Assert.NotNull(SysSettingsDAL.RetrieveSysSettingsByKey("Plugintype"));
                    }
                }
                catch (Exception ex)
                {
                    // Assertion failures are queued here because an exception left unhandled on a
                    // worker thread would end the test process instead of failing the test.
                    errors.Enqueue(ex);
                }
            })).ToArray();
            Array.ForEach(threads, t => t.Start());
            Array.ForEach(threads, t => t.Join());
            // The tasks are deleted before asserting so they are removed even when a thread
            // failed.
            fixture.Call("DeleteTask", new { TaskId = string.Join(",", Enumerable.Range(0, 4).Select(n => tag + "-" + n)) });
            Assert.Empty(errors);
        }

        /// <summary>A reader from GetDataReader reads its rows; no call leaves its connection open.</summary>
        [Fact]
        public void HelperReadersReadTheirRowsAndCloseTheirConnections()
        {
            // Only events from this thread are counted, so connections opened on other threads
            // don't disturb the totals.
            int thread = Thread.CurrentThread.ManagedThreadId;
            int opened = 0;
            var open = new HashSet<object>();
            // SQLiteConnection.Changed is a static event, raised for every connection in the
            // process.
            SQLiteConnectionEventHandler track = (sender, e) =>
            {
                if (Thread.CurrentThread.ManagedThreadId != thread)
                {
                    return;
                }
                if (e.EventType == SQLiteConnectionEventType.Opened)
                {
                    // opened counts every open, while the set keeps only the connections not yet
                    // closed.
                    opened++;
                    open.Add(sender);
                }
                else if (e.EventType == SQLiteConnectionEventType.Closed)
                {
                    open.Remove(sender);
                }
            };
            SQLiteConnection.Changed += track;
            try
            {
                // GetDataInfo maps the TaskId column of the first row onto a TaskInfo.
                Assert.Equal("info", SqliteHelper.GetDataInfo<TaskInfo>("SELECT 'info' AS TaskId").TaskId);
                Assert.Equal("info", SqliteHelper.GetDataInfo<TaskInfo>("SELECT @v AS TaskId", new[] { new SQLiteParameter("@v", "info") }).TaskId);
                // These are the four GetDataReader overloads. Each reader must still read its row
                // after the helper returns, and disposing it must close its connection.
                var readers = new Func<SQLiteDataReader>[]
                {
                    () => SqliteHelper.GetDataReader("SELECT 'row'"),
                    () => SqliteHelper.GetDataReader("SELECT @v", new[] { new SQLiteParameter("@v", "row") }),
                    () => SqliteHelper.GetDataReader("SELECT @v", new[] { new SQLiteParameter("@v", "row") }, true, null),
                    () => SqliteHelper.GetDataReader("SELECT 'row'", true, null),
                };
                foreach (Func<SQLiteDataReader> read in readers)
                {
                    using (SQLiteDataReader reader = read())
                    {
                        Assert.True(reader.Read());
                        Assert.Equal("row", reader.GetString(0));
                    }
                }
                // A new connection's write after the calls above leaves their connections alone.
                Assert.NotNull(SysSettingsDAL.RetrieveSysSettingsByKey("Plugintype"));
                Assert.True(SqliteHelper.ExecuteCommand("UPDATE SysSetting SET SysValue=SysValue WHERE SysKey='Plugintype'", true, null));
            }
            finally
            {
                SQLiteConnection.Changed -= track;
            }
            // 2 GetDataInfo calls + 4 readers + 1 settings read + 1 ExecuteCommand = 8, so each
            // call opens exactly one connection.
            Assert.Equal(8, opened);
            // An empty set means every opened connection was closed again.
            Assert.Empty(open);
        }

        /// <summary>SQLite has no stored procedures: UpdateProc and ExecSP run their text as SQL.</summary>
        [Fact]
        public void ProcedureHelpersRunTheirTextAsSql()
        {
            // The current value is kept so the finally block can restore it.
            string before = SysSettingsDAL.RetrieveSysSettingsByKey("PluginContent");
            try
            {
                Assert.True(SqliteHelper.UpdateProc("UPDATE SysSetting SET SysValue=@v WHERE SysKey='PluginContent'", new[] { new SQLiteParameter("@v", "proc") }));
                // ExecSP takes its parameters as a params list and returns the rows as a
                // DataTable.
                DataTable table = SqliteHelper.ExecSP("SELECT SysValue FROM SysSetting WHERE SysKey=@k", new SQLiteParameter("@k", "PluginContent"));
                Assert.Equal("proc", (string)table.Rows.Cast<DataRow>().Single()[0]);
            }
            finally
            {
                SysSettingsDAL.UpdateSysSettings("PluginContent", before);
            }
        }

        /// <summary>A failed command leaves the lock free for other threads and a failed statement leaves the usual rollback.</summary>
        [Fact]
        public void FailedCommandsLeaveTheLockAndTheTransactionUsable()
        {
            // The null parameter array makes the command throw. The thread below then proves that
            // the throw released the helper's lock.
            Assert.ThrowsAny<Exception>(() => SqliteHelper.ExecuteCommand("UPDATE SysSetting SET SysValue=SysValue", (SQLiteParameter[])null));
            bool written = false;
            // The thread is a background one so that, if it hangs, it doesn't keep the process
            // alive.
            var other = new Thread(() => written = SysSettingsDAL.UpdateSysSettings("Plugintype", SysSettingsDAL.RetrieveSysSettingsByKey("Plugintype"))) { IsBackground = true };
            other.Start();
            // Join gives up after 5 s, so a lock still held fails the test instead of blocking it.
            Assert.True(other.Join(5000) && written);

            SqliteHelper.BeginTransaction();
            // A failed statement inside a transaction returns false instead of throwing.
            Assert.False(SqliteHelper.TranExecuteCommand("UPDATE NoSuchTable SET x=1"));
            SqliteHelper.RollbackTransaction();
            SqliteHelper.BeginTransaction();
            Assert.False(SqliteHelper.TranExecuteCommand("UPDATE NoSuchTable SET x=1"));
            // After a failed statement, committing is expected to throw InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => SqliteHelper.CommitTransaction());
        }

        private string[] ListedIds(string method, object filter)
        {
            JObject result = fixture.Call(method, filter);
            Assert.Equal(1, (int)result["ExecutingState"]);
            // ResultContext holds the records as a JSON array string, and only their TaskId values
            // are compared.
            return JArray.Parse((string)result["ResultContext"]).Select(r => (string)r["TaskId"]).ToArray();
        }

        private string[] ListedScenes(string zip)
        {
            string names = (string)fixture.Call("ListZipFiles", new { ZipPath = zip, Extensions = ".ma,.mb" })["ResultContext"];
            // Names come back comma-separated. They are sorted because the zip's order isn't part
            // of the check, and empty entries are dropped.
            return names.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).OrderBy(n => n).ToArray();
        }
    }
}
