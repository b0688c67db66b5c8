using CefSharp;
using Newtonsoft.Json;

namespace WinFormTelteBex
{
    /// <summary>
    /// 网页调用客户端的绑定对象：每个业务一个公开方法，参数与返回值均为 JSON。
    /// 以异步方式注册，方法在浏览器的后台线程上执行，窗口不会卡住。
    /// </summary>
    public partial class ClientBridge
    {
        private readonly IWebBrowser browser;

        public ClientBridge(IWebBrowser browser)
        {
            this.browser = browser;
        }

        /// <summary>
        /// 把进度等消息交给网页：调用网页中的函数 function(data)
        /// </summary>
        private void SendToPage(string function, object data)
        {
            browser.ExecuteScriptAsync(string.Format("{0}({1})", function, JsonConvert.SerializeObject(data)));
        }
    }
}
