/*
 * Process-wide mutable state shared across components: script paths, settings, installed software,
 * and the current user's name and token. The setters use no locking. GlobalSettings and
 * SoftWareList start non-null, so readers before startup see empty objects rather than null.
 */
using System.Collections.Generic;

namespace TelteBex.Model
{
    /// <summary>
    /// 全局属性，由主窗体启动时填充
    /// </summary>
    public static class GlobalProperty
    {
        /// <summary>
        /// 加密的软解析脚本目录
        /// </summary>
        public static string ScriptPath { get; set; }

        /// <summary>
        /// 分析程序目录，解密后的脚本也写在这里
        /// </summary>
        public static string PyScriptPath { get; set; }

        public static GlobalSettings GlobalSettings { get; set; } = new GlobalSettings();

        /// <summary>
        /// 本机安装的软件（ReadSoftWare 写出的 softWareJson.json）
        /// </summary>
        public static List<SoftWareModel> SoftWareList { get; set; } = new List<SoftWareModel>();

        /// <summary>
        /// Set by ClientBridge.SetUser after the web login.
        /// </summary>
        public static string Token { get; set; }

        public static string UserName { get; set; }

        public static string GlobalApiBaseUrl { get; set; }
    }

    /// <summary>
    /// 系统设置，来自 SysSetting 表
    /// </summary>
    public class GlobalSettings
    {
        /// <summary>
        /// Root for per-task download folders, the DownloadTemp chunk folders and merged files.
        /// </summary>
        public string DownloadDirectory { get; set; }
        public int Plugintype { get; set; }
        public string PluginContent { get; set; }
        public string BlendSoftWarePath { get; set; }
        public string C4dSoftWarePath { get; set; }
    }
}
