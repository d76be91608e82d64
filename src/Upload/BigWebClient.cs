using System;
using System.Net;

namespace LorroMex.Web.Upload {
    /// <summary>
    /// WebClient für große Uploads
    /// </summary>
    public class BigWebClient : WebClient {
        /// <summary>
        /// Gibt jedem Request die zwei Stunden Timeout von FmHttpRequest (7200000 ms) statt der 100 s
        /// </summary>
        protected override WebRequest GetWebRequest(Uri address) {
            WebRequest request = base.GetWebRequest(address);
            request.Timeout = 7200000;
            return request;
        }
    }
}
