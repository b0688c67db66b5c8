// Replacement for SevenZipSharp (a wrapper of 7-Zip's 7z.dll), which no registry serves here. It
// holds just the members ZipHelp calls and hands the work to System.IO.Compression, so it writes
// and reads zip archives only; 7z.dll is not needed.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace SevenZip
{
    public enum OutArchiveFormat
    {
        Zip
    }

    public enum CompressionLevel
    {
        Fast
    }

    public class SevenZipBase
    {
        /// <summary>
        /// This stub ignores the path and loads nothing, whereas SevenZipSharp's SetLibraryPath
        /// sets the 7z.dll it loads.
        /// </summary>
        public static void SetLibraryPath(string libraryPath)
        {
        }
    }

    public class SevenZipCompressor : SevenZipBase
    {
        /// <summary>
        /// Never read, so the entries put here don't reach any compressor, as they would in
        /// SevenZipSharp.
        /// </summary>
        public Dictionary<string, string> CustomParameters { get; } = new Dictionary<string, string>();
        /// <summary>
        /// Never read: a zip archive is written whatever format is set.
        /// </summary>
        public OutArchiveFormat ArchiveFormat { get; set; }
        /// <summary>
        /// Never read: the zip level comes only from FastCompression through Level, whereas
        /// SevenZipSharp compresses by this level.
        /// </summary>
        public CompressionLevel CompressionLevel { get; set; }
        public bool FastCompression { get; set; }
        public bool DirectoryStructure { get; set; }
        public bool IncludeEmptyDirectories { get; set; }
        public bool PreserveDirectoryRoot { get; set; }

        public void CompressFiles(string archiveName, params string[] fileFullNames)
        {
            using (ZipArchive zip = OpenNew(archiveName))
            {
                foreach (string file in fileFullNames)
                {
                    zip.CreateEntryFromFile(file, Path.GetFileName(file), Level);
                }
            }
        }

        public void CompressDirectory(string directory, string archiveName)
        {
            string root = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar);
            string prefix = PreserveDirectoryRoot ? Path.GetFileName(root) + "/" : string.Empty;
            using (ZipArchive zip = OpenNew(archiveName))
            {
                foreach (string file in Directory.GetFiles(root, "*", SearchOption.AllDirectories))
                {
                    string name = DirectoryStructure ? EntryName(root, file) : Path.GetFileName(file);
                    zip.CreateEntryFromFile(file, prefix + name, Level);
                }
                if (IncludeEmptyDirectories)
                {
                    foreach (string dir in Directory.GetDirectories(root, "*", SearchOption.AllDirectories)
                        .Where(d => !Directory.EnumerateFileSystemEntries(d).Any()))
                    {
                        zip.CreateEntry(prefix + EntryName(root, dir) + "/");
                    }
                }
            }
        }

        private System.IO.Compression.CompressionLevel Level
        {
            get { return FastCompression ? System.IO.Compression.CompressionLevel.Fastest : System.IO.Compression.CompressionLevel.Optimal; }
        }

        private static ZipArchive OpenNew(string archiveName)
        {
            if (File.Exists(archiveName))
            {
                File.Delete(archiveName);
            }
            return ZipFile.Open(archiveName, ZipArchiveMode.Create);
        }

        private static string EntryName(string root, string path)
        {
            return path.Substring(root.Length + 1).Replace(Path.DirectorySeparatorChar, '/');
        }
    }

    public class SevenZipExtractor : SevenZipBase, IDisposable
    {
        public SevenZipExtractor(string archiveFullName)
        {
            using (ZipArchive zip = ZipFile.OpenRead(archiveFullName))
            {
                ArchiveFileNames = new ReadOnlyCollection<string>(zip.Entries
                    .Where(e => !e.FullName.EndsWith("/"))
                    .Select(e => e.FullName.Replace('/', Path.DirectorySeparatorChar)).ToList());
            }
        }

        public ReadOnlyCollection<string> ArchiveFileNames { get; private set; }

        /// <summary>Nothing is held: the archive is closed once its names are read.</summary>
        public void Dispose()
        {
        }
    }
}
