using System;
using System.Net;

namespace LorroMex.Web.Upload {
    /// <summary>
    /// WebClient für große Uploads
    /// </summary>
    public class BigWebClient : WebClient {
        /// <summary>
        /// Gibt jedem Request die zwei Stunden Timeout von FmHttpRequest (0x6ddd00 ms) statt der 100 s
        /// </summary>
        protected override WebRequest GetWebRequest(Uri address) {
            WebRequest request = base.GetWebRequest(address);
            request.Timeout = 0x6ddd00;
            return request;
        }
    }
}
