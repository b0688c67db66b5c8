/*
 * Holds the browser that the bridge's partial methods use to reach the page, plus helpers they
 * share. SendToPage runs a script that calls a page function with JSON data. ChunkPercent turns
 * chunk progress messages into a task percentage. CreateSoftWare maps a numeric software type to
 * its class.
 */
using CefSharp;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using TelteBex.Base;
using TelteBex.Model;
using TelteBex.SoftWare;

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
            // JSON is a valid script expression, so SendToPage("uploadProgress", new { TaskId =
            // "7", TaskUploadProgress = "40" }) runs
            // uploadProgress({"TaskId":"7","TaskUploadProgress":"40"}). The function name is
            // inserted as given.
            browser.ExecuteScriptAsync(string.Format("{0}({1})", function, JsonConvert.SerializeObject(data)));
        }

        /// <summary>
        /// 上传下载助手的进度消息为“本块已传字节|总字节|块号|TaskId”：按块累计，得到整个任务的百分比（调用方持锁）
        /// </summary>
        private static string ChunkPercent(Dictionary<string, long> chunkBytes, object progress)
        {
            string[] parts = progress.ToString().Split('|');
            // Each chunk's latest byte count replaces its earlier one, so repeated messages for a
            // chunk aren't added twice. With chunk 1 at 300, chunk 2 at 100 and a total of 1000,
            // the result is 400*100/1000 = "40". A message with fewer than three parts, or with
            // non-numeric counts, throws.
            chunkBytes[parts[2]] = Convert.ToInt64(parts[0]);
            long total = Convert.ToInt64(parts[1]);
            // Integer division rounds down and the result is capped at 100. A total of zero or
            // less gives "0" instead of dividing.
            return total > 0 ? Math.Min(100, chunkBytes.Values.Sum() * 100 / total).ToString() : "0";
        }

        /// <summary>
        /// 按任务的 TaskFileType（SoftWareType 的数字）取对应的软件类，未知类型为 null
        /// </summary>
        private static SoftWareBase CreateSoftWare(string taskFileType)
        {
            int type;
            // Non-numeric text gives null.
            if (!int.TryParse(taskFileType, out type))
            {
                return null;
            }
            // The cast does not check that the number is an enum member; numbers outside the
            // listed cases fall to default and give null.
            switch ((SoftWareType)type)
            {
                case SoftWareType.Maya:
                    return new MayaSoftWare();
                case SoftWareType.Max:
                    return new MaxSoftWare();
                case SoftWareType.Blend:
                    return new BlendSoftWare();
                case SoftWareType.C4d:
                    return new C4dSoftWare();
                case SoftWareType.Nuke:
                    return new NukeSoftWare();
                case SoftWareType.Houdini:
                    return new HoudiniSoftWare();
                case SoftWareType.AfterEffects:
                    return new AfterEffectsSoftWare();
                case SoftWareType.Premiere:
                    return new PremiereSoftWare();
                default:
                    return null;
            }
        }
    }
}
