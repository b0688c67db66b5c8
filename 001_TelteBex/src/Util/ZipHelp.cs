/*
 * Wraps SevenZipSharp, using the 7z.dll in the application folder, to build zip archives from
 * files or a folder and to list which entries of an archive have given extensions. Every compress
 * call builds a new compressor through InitialSevenZip. Every public method catches its errors,
 * logs the message, and returns false or null instead of throwing.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.IO;
using SevenZip;
using NLog;
using TelteBex.Model;

namespace TelteBex.Util
{
    public class ZipHelp
    {
        private static NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Points SevenZipSharp at 7z.dll before each use and sets zip output at the fast level.
        /// "cu" set to "on" makes 7-Zip store entry names as UTF-8. PreserveDirectoryRoot false
        /// leaves the source folder's own name out of entry paths, while empty subfolders are still
        /// kept.
        /// </summary>
        private static SevenZipCompressor InitialSevenZip()
        {
            SevenZipBase.SetLibraryPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "7z.dll"));
            SevenZipCompressor sevenZipCompressor = new SevenZipCompressor();
            sevenZipCompressor.CustomParameters.Add("cu", "on");
            sevenZipCompressor.ArchiveFormat = OutArchiveFormat.Zip;
            sevenZipCompressor.CompressionLevel = SevenZip.CompressionLevel.Fast;
            sevenZipCompressor.FastCompression = false;
            sevenZipCompressor.DirectoryStructure = true;
            sevenZipCompressor.IncludeEmptyDirectories = true;
            sevenZipCompressor.PreserveDirectoryRoot = false;
            return sevenZipCompressor;
        }

        /// <summary>
        /// 文件压缩
        /// </summary>
        /// <param name="targetPath">输出的文件路径含文件名，例：C:/test/test.zip</param>
        /// <param name="fileFullNames">需要压缩的文件夹路径（绝对路径）</param>
        /// <returns></returns>
        public static bool CompressFiles(string targetPath, string[] fileFullNames)
        {
            try
            {
                log.Info("文件开始压缩");
                log.Info($"文件存放路径：{targetPath}");
                SevenZipCompressor sevenZipCompressor = InitialSevenZip();
                // Any failure here is logged by message only and reported as false, so the caller
                // cannot see its cause.
                sevenZipCompressor.CompressFiles(targetPath, fileFullNames);
                log.Info("文件压缩结束");
                return true;
            }
            catch (Exception ex)
            {
                log.Error(ex.Message);
                return false;
            }
        }
        /// <summary>
        /// 文件夹压缩
        /// </summary>
        /// <param name="sourcePath">输入的文件夹路径</param>
        /// <param name="targetPath">输出的文件路径含文件名，例：C:/test/test.zip</param>
        /// <returns></returns>
        public static bool CompressDirectory(string sourcePath, string targetPath)
        {
            try
            {
               
                log.Info("文件夹开始压缩");
                log.Info($"文件夹路径：{sourcePath},目标zip存放路径：{targetPath}");
                SevenZipCompressor sevenZipCompressor= InitialSevenZip();
                sevenZipCompressor.CompressDirectory(sourcePath, targetPath);
                log.Info("文件夹压缩结束");
                return true;
            }
            catch (Exception ex)
            {
                log.Error(ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Does the same work as CompressDirectory on a thread-pool thread. Exceptions from it
        /// surface at the await and are caught below.
        /// </summary>
        public static async Task<bool> CompressDirectoryAsync(string sourcePath, string targetPath)
        {
            try
            {
                log.Info("文件夹开始压缩");
                log.Info($"文件夹路径：{sourcePath},目标zip存放路径：{targetPath}");
                await Task.Run(() => { InitialSevenZip().CompressDirectory(sourcePath, targetPath); });
                log.Info("文件夹压缩结束");
                return true;
            }
            catch (Exception ex)
            {
                log.Error(ex.Message);
                return false;
            }
        }

        /// <summary>
        /// 探测Zip包内指定后缀的文件并返回文件名
        /// </summary>
        /// <param name="zipPath">zip包路径</param>
        /// <param name="extensionStr">文件后缀</param>
        /// <returns></returns>
        public static string ExtractZipFiles(string zipPath, string extensionStr)
        {
            try
            {
                string resultStrName = string.Empty;
                // Extensions are compared with Path.GetExtension, which includes the dot, ignoring
                // case but without trimming spaces. ".txt,.xml" matches a.TXT, but " .xml" with a
                // leading space matches nothing.
                string[] exts = extensionStr.Split(',');
                SevenZipBase.SetLibraryPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "7z.dll"));
                using (SevenZipExtractor sevenZipExtractor = new SevenZipExtractor(zipPath))
                {
                    foreach (var filename in sevenZipExtractor.ArchiveFileNames)
                    {
                        foreach (var ext in exts)
                        {
                            string fName = Path.GetFileName(filename);
                            if (Path.GetExtension(filename).ToLower().Equals(ext.ToLower()))
                            {
                                LogHelp.WriteLog($"zip包中探测出的文件名：{ fName},文件路径：{filename}", LogType.Info);
                                log.Info($"zip包中探测出的文件名：{fName},文件路径：{filename}");
                                // Only the bare file name is kept, so same-named entries in
                                // different folders both appear. The result ends with a comma, for
                                // example "a.txt,b.xml,", and is empty when nothing matched. An
                                // extension repeated in the list adds the name twice.
                                resultStrName += fName + ",";
                            }
                        }
                    }
                    // The logged count is every entry in the archive, not the number that matched.
                    LogHelp.WriteLog($"共探测出{sevenZipExtractor.ArchiveFileNames.Count()}文件", LogType.Info);
                    log.Info($"共探测出{sevenZipExtractor.ArchiveFileNames.Count()}文件");
                    return resultStrName;
                }
            }
            catch (Exception ex)
            {
                log.Error(ex.Message);
                // Null means the archive could not be opened or read, which callers can tell apart
                // from the empty string returned for no matches.
                return null;
            }
        }

    }
}
