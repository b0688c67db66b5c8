// Stand-in for 7-Zip for Windows, the 7z.exe beside the client that SevenZipHelp runs through
// cmd.exe, which isn't on this machine. It hands its command on to Debian's 7z (package
// p7zip-full), which takes the same commands and switches ("a -t7z <archive> <folder>/* -r -mx=5
// ...", "x <archive> -o<folder> -aoa"). 7z writes to this process's own streams: its normal
// output to standard output, its errors and warnings to standard error, where SevenZipHelp looks
// for failure.
using System;
using System.Diagnostics;
using System.Linq;

namespace SevenZipExe
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var info = new ProcessStartInfo("7z", string.Join(" ", args.Select(Quote))) { UseShellExecute = false };
            try
            {
                using (Process process = Process.Start(info))
                {
                    process.WaitForExit();
                    return process.ExitCode;
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("7z could not be started: {0}", ex.Message);
                return 2;
            }
        }

        private static string Quote(string argument)
        {
            return "\"" + argument.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }
    }
}
