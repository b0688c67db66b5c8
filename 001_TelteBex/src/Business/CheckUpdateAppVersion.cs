using System.Collections.Generic;

namespace TelteBex.Business
{
    // TODO(issue 3): update check against the server stand-in.
    public class CheckUpdateAppVersion
    {
        public static string TelteBexServerVersionPath { get; set; }

        public List<string> GetUpdateVersion(int type)
        {
            return new List<string>();
        }

        public void UpadateTeltebexAutoUpadte(string version)
        {
        }
    }
}
