/*
 * Returns the first MAC string that is non-empty and not all zeros, or an empty string when none
 * qualifies.
 */
using System.Linq;

namespace TelteBex.Util
{
    /// <summary>
    /// 本机标识：第一块有硬件地址的网卡的 MAC
    /// </summary>
    public static class MachineIdCode
    {
        public static string Value()
        {
            return UninstallQuestionnaire.Util.HttpHelper.GetMacByNetworkInterface().FirstOrDefault(m => !string.IsNullOrEmpty(m) && m.Trim('0').Length > 0) ?? string.Empty;
        }
    }
}
