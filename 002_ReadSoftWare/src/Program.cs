/*
 * Serializes the detected software list with Json.NET and writes it to softWareJson.json in the
 * application's base directory, replacing any existing file.
 */
using System;
using Newtonsoft.Json;

namespace ReadSoftWare
{
    class Program
    {
        static void Main(string[] args)
        {
            var softWareJson = JsonConvert.SerializeObject(RegeditHelp.ReadSoftWareRegedit());
            System.IO.File.WriteAllText(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "softWareJson.json"), softWareJson);
        }
    }
}
