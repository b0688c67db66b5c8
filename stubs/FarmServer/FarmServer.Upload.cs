using System.Net;

namespace FarmServer
{
    public partial class FarmServer
    {
        // TODO: the calls of this area.
        private bool RouteUpload(HttpListenerContext context, string path)
        {
            return false;
        }
    }
}
