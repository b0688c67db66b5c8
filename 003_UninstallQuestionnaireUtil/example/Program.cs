// The example of 003 (UninstallQuestionnaire.Util.HttpHelper), the library beside the client: it reads
// WebApi through the library from TelteBex.exe.config in its own folder, lists this machine's MACs,
// posts them as a small JSON to the farm's API and prints the answer.
//   mono out/UninstallQuestionnaireExample.exe
using System;
using System.Collections.Generic;
using UninstallQuestionnaire.Util;

namespace UninstallQuestionnaireExample
{
    public static class Program
    {
        public static int Main()
        {
            Console.WriteLine("WebApi: {0}", HttpHelper.WebUrl);
            List<string> macs = HttpHelper.GetMacByNetworkInterface();
            Console.WriteLine("MACs: {0}", string.Join(" ", macs));
            string data = "{\"mac_address\":[\"" + string.Join("\",\"", macs) + "\"],\"reason\":\"example\"}";
            string answer = HttpHelper.PostHttp("api/uninstall/questionnaire", data);
            Console.WriteLine("answer: {0}", answer);
            return answer.Length > 0 ? 0 : 1;
        }
    }
}
