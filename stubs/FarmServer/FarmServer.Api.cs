using System.Net;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Web;
using System.Xml;

namespace FarmServer
{
    /// <summary>
    /// The farm's API (HttpHelper.CallApi, and the 003 library's posts): any path under /api/. A body
    /// that is not JSON is answered 400; otherwise 200 with what the call brought, as JSON:
    /// {"path":"&lt;after /api/&gt;","method":"POST","userid":"&lt;header&gt;","token":"&lt;header&gt;","data":&lt;the body, or null&gt;}.
    /// </summary>
    public partial class FarmServer
    {
        private bool RouteApi(HttpListenerContext context, string path)
        {
            if (!path.StartsWith("/api/"))
            {
                return false;
            }
            byte[] body = ReadBody(context);
            if (body.Length > 0 && !IsJson(body))
            {
                Respond(context, 400, "body is not JSON");
                return true;
            }
            Respond(context, 200, string.Format("{{\"path\":{0},\"method\":{1},\"userid\":{2},\"token\":{3},\"data\":{4}}}",
                HttpUtility.JavaScriptStringEncode(path.Substring(5), true),
                HttpUtility.JavaScriptStringEncode(context.Request.HttpMethod, true),
                JsonText(context.Request.Headers["userid"]),
                JsonText(context.Request.Headers["token"]),
                body.Length == 0 ? "null" : Encoding.UTF8.GetString(body)));
            return true;
        }

        private static string JsonText(string value)
        {
            return value == null ? "null" : HttpUtility.JavaScriptStringEncode(value, true);
        }

        private static bool IsJson(byte[] body)
        {
            try
            {
                using (XmlDictionaryReader reader = JsonReaderWriterFactory.CreateJsonReader(body, XmlDictionaryReaderQuotas.Max))
                {
                    while (reader.Read())
                    {
                    }
                }
                return true;
            }
            catch (XmlException)
            {
                return false;
            }
        }
    }
}
