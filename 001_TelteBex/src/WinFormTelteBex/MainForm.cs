/*
 * Builds the main window. It fills the global paths, API address, software list and settings. It
 * resets the statuses of tasks and file records left by the last run. Then it hosts the configured
 * page in a browser with ClientBridge registered as the object the page calls. All of this happens
 * before the page's browser is created, so nothing the page calls runs before the globals are set.
 */
using CefSharp;
using CefSharp.WinForms;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Windows.Forms;
using TelteBex.DAL;
using TelteBex.Model;

namespace WinFormTelteBex
{
    /// <summary>
    /// 主窗体：填充全局属性，恢复上次未完成的任务状态，承载农场网页并注册客户端绑定对象
    /// </summary>
    public class MainForm : Form
    {
        /// <summary>
        /// 网页中绑定对象的名称
        /// </summary>
        public const string BoundObjectName = "telteBex";

        public ChromiumWebBrowser Browser { get; private set; }

        public MainForm()
        {
            Text = "TelteBex";
            Width = 1280;
            Height = 800;

            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            GlobalProperty.ScriptPath = Path.Combine(baseDir, "Script");
            GlobalProperty.PyScriptPath = Path.Combine(baseDir, "PyScript");
            // AppSettings.Get gives null when the key is missing.
            GlobalProperty.GlobalApiBaseUrl = ConfigurationManager.AppSettings.Get("WebApi");
            string softWareJson = Path.Combine(baseDir, "softWareJson.json");
            // Without the file, SoftWareList keeps its previous value; a file that deserializes to
            // null gives an empty list.
            if (File.Exists(softWareJson))
            {
                GlobalProperty.SoftWareList = JsonConvert.DeserializeObject<List<SoftWareModel>>(File.ReadAllText(softWareJson)) ?? new List<SoftWareModel>();
            }
            LoadGlobalSettings();

            // These run before the browser exists, so no upload of this run can yet be active when
            // interrupted statuses are rewritten.
            TaskDAL.UpdateTaskStatus();
            FileManagementDAL.UpdateFileManagementStatus();

            Browser = new ChromiumWebBrowser(ConfigurationManager.AppSettings.Get("WebPage")) { Dock = DockStyle.Fill };
            // The bridge gets this same Browser, so its SendToPage scripts reach the page hosted
            // here.
            Browser.JavascriptObjectRepository.Register(BoundObjectName, new ClientBridge(Browser), true, BindingOptions.DefaultBinder);
            Controls.Add(Browser);
        }

        /// <summary>
        /// 从 SysSetting 表读取系统设置
        /// </summary>
        public static void LoadGlobalSettings()
        {
            int plugintype;
            // A missing or non-numeric Plugintype leaves plugintype at 0, because TryParse sets
            // its out value to 0 on failure.
            int.TryParse(SysSettingsDAL.RetrieveSysSettingsByKey("Plugintype"), out plugintype);
            // The whole settings object is replaced, so calling this again reloads every field
            // from SysSetting.
            GlobalProperty.GlobalSettings = new GlobalSettings
            {
                DownloadDirectory = SysSettingsDAL.RetrieveSysSettingsByKey("DownloadDirectory"),
                Plugintype = plugintype,
                PluginContent = SysSettingsDAL.RetrieveSysSettingsByKey("PluginContent"),
                BlendSoftWarePath = SysSettingsDAL.RetrieveSysSettingsByKey("BlendSoftWarePath"),
                C4dSoftWarePath = SysSettingsDAL.RetrieveSysSettingsByKey("C4dSoftWarePath")
            };
        }
    }
}
