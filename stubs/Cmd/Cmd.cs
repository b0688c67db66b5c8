// Stand-in for Windows' shell, cmd.exe, which isn't on this machine. It reads command lines from
// standard input until "exit": "set NAME=value" sets a variable for the lines after it; any other
// line runs its program with the arguments split as Windows splits them, %NAME% expanded, and
// Windows backslashes in paths read as this machine's separators. The program writes to this
// process's standard output and error.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Cmd
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int exitCode = 0;
            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0)
                {
                    continue;
                }
                if (line.Equals("exit", StringComparison.OrdinalIgnoreCase))
                {
                    break;
                }
                if (line.StartsWith("set ", StringComparison.OrdinalIgnoreCase))
                {
                    string assignment = line.Substring(4).Trim();
                    int eq = assignment.IndexOf('=');
                    if (eq > 0)
                    {
                        Environment.SetEnvironmentVariable(assignment.Substring(0, eq), Expand(assignment.Substring(eq + 1)));
                    }
                    continue;
                }
                exitCode = Run(Split(Expand(line)));
            }
            return exitCode;
        }

        private static string Expand(string text)
        {
            return Regex.Replace(text, "%([^%]+)%", m => Environment.GetEnvironmentVariable(m.Groups[1].Value) ?? m.Value);
        }

        /// <summary>Splits a command line as Windows does: spaces outside double quotes part the arguments.</summary>
        private static List<string> Split(string line)
        {
            var parts = new List<string>();
            var current = new StringBuilder();
            bool quoted = false, started = false;
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (c == '\\' && i + 1 < line.Length && line[i + 1] == '"')
                {
                    current.Append('"');
                    i++;
                    started = true;
                }
                else if (c == '"')
                {
                    quoted = !quoted;
                    started = true;
                }
                else if (char.IsWhiteSpace(c) && !quoted)
                {
                    if (started)
                    {
                        parts.Add(current.ToString());
                        current.Clear();
                        started = false;
                    }
                }
                else
                {
                    current.Append(c == '\\' ? Path.DirectorySeparatorChar : c);
                    started = true;
                }
            }
            if (started)
            {
                parts.Add(current.ToString());
            }
            return parts;
        }

        private static int Run(List<string> parts)
        {
            if (parts.Count == 0)
            {
                return 0;
            }
            var info = new ProcessStartInfo(parts[0], string.Join(" ", parts.Skip(1).Select(Quote))) { UseShellExecute = false };
            try
            {
                using (Process process = Process.Start(info))
                {
                    process.WaitForExit();
                    return process.ExitCode;
                }
            }
            catch (Exception)
            {
                Console.Error.WriteLine("'{0}' is not recognized as an internal or external command, operable program or batch file.", parts[0]);
                return 9009;
            }
        }

        private static string Quote(string argument)
        {
            return "\"" + argument.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }
    }
}
