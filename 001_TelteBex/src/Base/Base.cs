/*
 * Shared base for the upload and download helpers. It picks a chunk size in megabytes from a file
 * length, and it removes a task's slice folder. Failures are logged both through LogHelp and
 * through the class's NLog logger.
 */
using NLog;
using System;
using System.IO;
using TelteBex.Model;
using TelteBex.Util;

namespace TelteBex.Base
{
    /// <summary>
    /// 上传下载的公共基类
    /// </summary>
    public class Base
    {
        private static Logger baseLog = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// 按文件大小取切片大小，单位 MB
        /// </summary>
        public int GetBufferChunkSize(long fileLength)
        {
            const long mb = 1048576;
            // Thresholds are exclusive upper bounds checked in rising order, so the first match
            // wins. A 1,000 MB file fails the 512 MB test, passes the 2048 MB test and gets 5; a
            // file of exactly 512 MB also gets 5.
            if (fileLength < 512 * mb)
            {
                return 1;
            }
            if (fileLength < 2048 * mb)
            {
                return 5;
            }
            if (fileLength < 10240 * mb)
            {
                return 10;
            }
            // Any length of 10240 MB or more, however large, gets 20.
            return 20;
        }

        /// <summary>
        /// 将上传完成的切片文件夹删除
        /// </summary>
        public bool RemoveFolder(TaskInfo taskInfo)
        {
            try
            {
                if (Directory.Exists(taskInfo.TaskUploadFolderPath))
                {
                    Directory.Delete(taskInfo.TaskUploadFolderPath, true);
                }
                // Also returns true when the folder was already absent, so a true result does not
                // show whether anything was deleted.
                return true;
            }
            catch (Exception ex)
            {
                LogHelp.WriteLog(string.Format("删除文件夹失败：{0}", ex.Message), LogType.Error);
                baseLog.Error(string.Format("删除文件夹失败：{0}", ex.Message));
                return false;
            }
        }
    }
}
