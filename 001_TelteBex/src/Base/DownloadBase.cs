/*
 * Base for chunked downloads. A subclass asks the server to split a file into numbered chunks, and
 * the chunks are written into a folder. MergeFiles then joins them in numeric name order into the
 * target file and deletes the folder. GetDirSavePath builds per-task working folders under the
 * configured download directory, and AnalyticParameter splits server paths joined with '|'.
 */
using NLog;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using TelteBex.Model;
using TelteBex.Util;

namespace TelteBex.Base
{
    /// <summary>
    /// 分片下载的基类：写块、合并块、下载目录
    /// </summary>
    public class DownloadBase : Base
    {
        private static Logger downloadLog = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Per-instance timer for subclasses; nothing in this class starts or reads it.
        /// </summary>
        protected Stopwatch sw = new Stopwatch();

        /// <summary>
        /// 通知服务器切分文件，返回块数
        /// </summary>
        public virtual Task<int> DownloadSplitFile(TaskInfo taskInfo, long segmentSize)
        {
            // The default reports zero chunks, so a caller that builds the range 1..count gets an
            // empty list unless a subclass overrides this.
            return Task.FromResult(0);
        }

        /// <summary>
        /// 将流写入文件，流不关闭
        /// </summary>
        public void StreamToFile(Stream stream, string filePath)
        {
            // Creates the parent folder first, and FileMode.Create truncates any existing file.
            // The source stream is not rewound, so copying starts from its current position.
            Directory.CreateDirectory(Path.GetDirectoryName(filePath));
            using (FileStream fs = new FileStream(filePath, FileMode.Create, FileAccess.Write))
            {
                stream.CopyTo(fs);
            }
        }

        /// <summary>
        /// 按块顺序合并块文件
        /// </summary>
        public bool MergeFiles(string targetFilePath, string chunkFolder)
        {
            try
            {
                // Integer names sort numerically, so 10.gz, 2.gz, 1.gz yield the keys 10, 2, 1 and
                // the order 1, 2, 10, where plain string order would put 10 before 2. Non-numeric
                // names get long.MaxValue, go last and are ordered by ordinal name among
                // themselves.
                var chunks = Directory.GetFiles(chunkFolder)
                    .OrderBy(f => long.TryParse(Path.GetFileNameWithoutExtension(f), out long n) ? n : long.MaxValue)
                    .ThenBy(f => f, StringComparer.Ordinal).ToList();
                if (chunks.Count == 0)
                {
                    // An empty folder counts as failure and no target file is written. A missing
                    // folder makes GetFiles throw, which the catch also turns into false.
                    return false;
                }
                Directory.CreateDirectory(Path.GetDirectoryName(targetFilePath));
                using (FileStream target = new FileStream(targetFilePath, FileMode.Create, FileAccess.Write))
                {
                    foreach (var chunk in chunks)
                    {
                        using (FileStream source = File.OpenRead(chunk))
                        {
                            source.CopyTo(target);
                        }
                    }
                }
                // The chunk folder is deleted only after the target stream has closed. If the
                // delete throws, the merged file stays on disk but the method still returns false.
                Directory.Delete(chunkFolder, true);
                return true;
            }
            catch (Exception ex)
            {
                LogHelp.WriteLog(string.Format("合并文件失败：{0}", ex.Message), LogType.Error);
                downloadLog.Error(string.Format("合并文件失败：{0}", ex.Message));
                return false;
            }
        }

        /// <summary>
        /// 任务在下载目录下的工作目录：DownloadDirectory\folderName\TaskId
        /// </summary>
        public string GetDirSavePath(TaskInfo taskInfo, string folderName)
        {
            // For folderName Result and TaskId 42, the path is DownloadDirectory\Result\42.
            // CreateDirectory does nothing when the folder already exists.
            string path = Path.Combine(GlobalProperty.GlobalSettings.DownloadDirectory, folderName, taskInfo.TaskId);
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>
        /// 解析服务器路径参数，各部分以 '|' 分隔
        /// </summary>
        public string[] AnalyticParameter(string parameter)
        {
            // Null becomes an empty string, so the result always has at least one element: 'a|b'
            // gives ['a','b']. Callers that index [1] need at least one '|' in the input.
            return (parameter ?? string.Empty).Split('|');
        }
    }
}
