// Stand-in for the client's updater program, TelteBexAutoUpdater.exe, which the client starts with
// the address of a newer client package when it exits. It fetches the package (a zip) from that
// address and unpacks it into its own folder, the client's folder, over the files there.
using System;
using System.IO;
using System.IO.Compression;
using System.Net.Http;

namespace AutoUpdater
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            try
            {
                using (var client = new HttpClient())
                using (var zip = new ZipArchive(new MemoryStream(client.GetByteArrayAsync(args[0]).Result)))
                {
                    foreach (ZipArchiveEntry entry in zip.Entries)
                    {
                        string target = Path.Combine(folder, entry.FullName);
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        if (entry.Name.Length > 0)
                        {
                            entry.ExtractToFile(target, true);
                        }
                    }
                }
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                return 1;
            }
        }
    }
}
