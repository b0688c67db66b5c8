/*
 * Looks up a drive's total or free size in bytes by matching its root name against the system's
 * drives, returning 0 when no drive matches.
 */
using System.IO;

namespace TelteBex.Util
{
    public static class DiskCheckHelp
    {
        /// <summary>
        /// 获取硬盘空间
        /// </summary>
        /// <param name="str_HardDiskName"></param>
        /// <returns></returns>
        public static long GetHardDiskSpace(string str_HardDiskName)
        {
            long totalSize = new long();
            // A bare letter becomes a root, e.g. "C" → "C:\\"; the match against DriveInfo.Name is
            // exact and case-sensitive.
            str_HardDiskName = Path.IsPathRooted(str_HardDiskName) ? str_HardDiskName : str_HardDiskName + ":\\";
            System.IO.DriveInfo[] drives = System.IO.DriveInfo.GetDrives();
            foreach (System.IO.DriveInfo drive in drives)
            {
                if (drive.Name == str_HardDiskName)
                {
                    totalSize = drive.TotalSize;
                }
            }
            return totalSize;
        }
        /// <summary>
        /// 获取硬盘剩余空间
        /// </summary>
        /// <param name="str_HardDiskName"></param>
        /// <returns></returns>
        public static long GetHardDiskFreeSpace(string str_HardDiskName)
        {
            long freeSpace = new long();
            str_HardDiskName = Path.IsPathRooted(str_HardDiskName) ? str_HardDiskName : str_HardDiskName + ":\\";
            System.IO.DriveInfo[] drives = System.IO.DriveInfo.GetDrives();
            foreach (System.IO.DriveInfo drive in drives)
            {
                if (drive.Name == str_HardDiskName)
                {
                    // TotalFreeSpace counts all free bytes on the drive, regardless of the current
                    // user's quota, unlike AvailableFreeSpace.
                    freeSpace = drive.TotalFreeSpace;
                }
            }
            return freeSpace;
        }
    }
}
