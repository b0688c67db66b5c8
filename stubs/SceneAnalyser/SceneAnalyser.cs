// Stand-in for the product's scene readers (getInfo.exe, analize.exe, blenderH.exe, C4Danalize.exe,
// HouHanalyse.exe, NukeH.exe, AEanalize.exe, PRanalize.exe), which can't be had here. Called as
// "<scene>" "<savePath>" or "<scene>" 1 "<savePath>", it reads the scene, a text file made for the
// run, and writes analysis.log (JSON) into the save folder as the SoftWare classes read it:
//   version <v>            applications.softwareconfig.version (required)
//   plugin <name> <ver>    an entry {"<name>": "<ver>"} of applications.pluginconfig
//   setting <key> <value>  settings.<key>      (PRanalize only)
//   log <text>             a line of analysis_log (PRanalize only)
// Other lines are skipped. A scene that can't be read, or holds no version, gets nothing written and
// exit code 1.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Web.Script.Serialization;

namespace SceneAnalyser
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: <scene> [1] <savePath>");
                return 1;
            }
            string scene = args[0];
            string savePath = args[args.Length - 1];
            bool premiere = Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly().Location).Equals("PRanalize", StringComparison.OrdinalIgnoreCase);
            try
            {
                string version = null;
                var plugins = new List<Dictionary<string, string>>();
                var settings = new Dictionary<string, string>();
                var log = new List<string>();
                foreach (string raw in File.ReadAllLines(scene))
                {
                    string line = raw.Trim();
                    int space = line.IndexOf(' ');
                    if (space < 0)
                    {
                        continue;
                    }
                    string word = line.Substring(0, space);
                    string rest = line.Substring(space + 1).Trim();
                    if (word == "version")
                    {
                        version = rest;
                    }
                    else if (word == "plugin" && rest.LastIndexOf(' ') > 0)
                    {
                        int last = rest.LastIndexOf(' ');
                        plugins.Add(new Dictionary<string, string> { { rest.Substring(0, last).Trim(), rest.Substring(last + 1) } });
                    }
                    else if (word == "setting" && rest.IndexOf(' ') > 0)
                    {
                        int first = rest.IndexOf(' ');
                        settings[rest.Substring(0, first)] = rest.Substring(first + 1).Trim();
                    }
                    else if (word == "log")
                    {
                        log.Add(rest);
                    }
                }
                if (string.IsNullOrEmpty(version))
                {
                    Console.Error.WriteLine("{0}: no version in the scene", scene);
                    return 1;
                }

                var analysis = new Dictionary<string, object>
                {
                    {
                        "applications", new Dictionary<string, object>
                        {
                            { "softwareconfig", new Dictionary<string, string> { { "version", version } } },
                            { "pluginconfig", plugins }
                        }
                    }
                };
                if (premiere)
                {
                    analysis["settings"] = settings;
                    if (log.Count > 0)
                    {
                        analysis["analysis_log"] = log;
                    }
                }
                File.WriteAllText(Path.Combine(savePath, "analysis.log"), new JavaScriptSerializer().Serialize(analysis));
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("{0}: {1}", scene, ex.Message);
                return 1;
            }
        }
    }
}
