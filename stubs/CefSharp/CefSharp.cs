// Stand-in for CefSharp, the Chromium browser control: a browser is not rebuilt here. It holds only
// the members the client calls. The control is an empty panel that remembers the address it was
// asked to load, the objects registered for the page, and the scripts sent to the page.
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Windows.Forms;

namespace CefSharp
{
    public static class Cef
    {
        public static bool IsInitialized { get; private set; }

        public static void EnableHighDPISupport()
        {
        }

        public static bool Initialize(CefSharp.WinForms.CefSettings settings)
        {
            IsInitialized = true;
            return true;
        }
    }

    public static class CefSharpSettings
    {
        public static bool ShutdownOnExit { get; set; } = true;
    }

    public interface IWebBrowser
    {
        void ExecuteScriptAsync(string script);
    }

    public class BindingOptions
    {
        public static BindingOptions DefaultBinder { get; } = new BindingOptions();
    }

    /// <summary>
    /// The objects registered for the page, by the name the page's script uses.
    /// </summary>
    public class JavascriptObjectRepository
    {
        public ConcurrentDictionary<string, object> Bound { get; } = new ConcurrentDictionary<string, object>();

        public void Register(string name, object objectToBind, bool isAsync = false, BindingOptions options = null)
        {
            Bound[name] = objectToBind;
        }
    }

    public static class WebBrowserExtensions
    {
        public static void ExecuteScriptAsync(this IWebBrowser browser, string script)
        {
            browser.ExecuteScriptAsync(script);
        }
    }
}

namespace CefSharp.WinForms
{
    public class CefSettings
    {
        public string Locale { get; set; }
        public string AcceptLanguageList { get; set; }
        public string UserAgent { get; set; }
        public string CachePath { get; set; }
        public int RemoteDebuggingPort { get; set; }
        public bool PersistSessionCookies { get; set; }
        public IDictionary<string, string> CefCommandLineArgs { get; } = new Dictionary<string, string>();
    }

    public class ChromiumWebBrowser : Panel, IWebBrowser
    {
        public ChromiumWebBrowser(string address)
        {
            Address = address;
        }

        public string Address { get; private set; }

        public JavascriptObjectRepository JavascriptObjectRepository { get; } = new JavascriptObjectRepository();

        /// <summary>
        /// The scripts sent to the page, in order; a real browser would run them.
        /// </summary>
        public ConcurrentQueue<string> ExecutedScripts { get; } = new ConcurrentQueue<string>();

        public void Load(string address)
        {
            Address = address;
        }

        void IWebBrowser.ExecuteScriptAsync(string script)
        {
            ExecutedScripts.Enqueue(script);
        }
    }
}
