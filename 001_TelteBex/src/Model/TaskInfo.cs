/*
 * One row shape shared by the task and file-management tables and by the page's JSON. Status,
 * progress, size and creation time are all strings, so status values such as "1", "2" and "-1" are
 * set and compared as text. ClientBridge passes sparse instances to the DAL update methods, with
 * only TaskId and the changed fields filled in.
 */
using System;

namespace TelteBex.Model
{
    /// <summary>
    /// 任务信息，TaskManagement 与 FileManagement 表的行；SqliteHelper 按属性名填充
    /// </summary>
    public class TaskInfo
    {
        /// <summary>
        /// The key for every lookup, update and cancel in ClientBridge. It is also used as a folder
        /// name in analysis and download paths.
        /// </summary>
        public string TaskId { get; set; }
        public string TaskFileName { get; set; }
        /// <summary>
        /// Before packing this is the analysis save folder; CompressTask repoints it to the .7z
        /// path.
        /// </summary>
        public string TaskClientSavePath { get; set; }
        public string TaskUser { get; set; }
        public string TaskFileType { get; set; }
        /// <summary>
        /// AnalyseScene writes "1" while analysing, then "2" on success or "-1" on failure.
        /// </summary>
        public string TaskStatus { get; set; }
        public string TaskDownloadUrl { get; set; }
        public string TaskUploadUrl { get; set; }
        public string TaskServerSavePath { get; set; }
        /// <summary>
        /// DownloadFileManageFile also stores file-management download progress here.
        /// </summary>
        public string TaskUploadProgress { get; set; }
        public string TaskDownloadProgress { get; set; }
        public string TaskConfig { get; set; }
        public string TaskSubmitConfig { get; set; }
        public string TaskNodeTag { get; set; }
        public string TaskFilePath { get; set; }
        public string TaskCreateTime { get; set; }
        public string TaskMsgInfo { get; set; }
        public string TaskErrInfo { get; set; }
        /// <summary>
        /// Holds the analysis ResultContext JSON.
        /// </summary>
        public string TaskSpareJson { get; set; }
        public string TaskSpare1 { get; set; }
        public string TaskSpare2 { get; set; }
        public string TaskSpare3 { get; set; }
        public string TaskSpare4 { get; set; }
        public string TaskSpare5 { get; set; }

        /// <summary>
        /// 文件大小（FileManagement）
        /// </summary>
        public string TaskFileSize { get; set; }
        /// <summary>
        /// 整个任务的下载大小，进度的分母
        /// </summary>
        public long TaskDownloadFileSize { get; set; }
        /// <summary>
        /// 切片文件夹
        /// </summary>
        public string TaskUploadFolderPath { get; set; }
        /// <summary>
        /// Maya 工程目录
        /// </summary>
        public string ProjectPath { get; set; }
        /// <summary>
        /// 1 为批量提交
        /// </summary>
        public int IsBatch { get; set; }
    }
}
