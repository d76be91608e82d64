/*
 * Wraps HttpWebRequest in a fluent, reusable helper that sends form data or a file upload and then
 * reads the answer as a string or into a file. A caller calls CreateRequest, optionally sends a
 * body with one of the PostData overloads, calls CreateResponse, and then checks the status and
 * custom headers with the Check methods or reads the body. Request and Response are shared state
 * that each call replaces, and lastUsedUrl is kept for error messages. Progress, status and
 * completion are reported through events. A progress handler can stop a transfer, which surfaces
 * as FmHttpCanceledException thrown by the Canceled setter.
 */
namespace LorroMex.Web
{
    using System;
    using System.Collections.Generic;
    using System.Net;
    using System.Net.Security;
    using System.Security.Cryptography.X509Certificates;
    using System.Text;
    using System.IO;
    using System.Threading;

    public class FmHttpRequest : IDisposable
    {
        public event StatusChangedDelegate StatusChanged;

        public event TransferCompletedEventDelegate TransferCompleted;

        public event TransferProgressChangedDelegate TransferProgressChanged;

        /// <summary>
        /// Backing field for Canceled. It is only set through the property, whose setter throws as
        /// soon as the value becomes true.
        /// </summary>
        private bool canceled;

        private ICredentials _Credentials;

        private bool disposed;

        private bool _KeepAlive;

        /// <summary>
        /// The URL of the most recent CreateRequest call. It is appended to exception messages so a
        /// failure can be traced to its address.
        /// </summary>
        private string lastUsedUrl = string.Empty;

        /// <summary>
        /// 10 seconds per read or write on the streams.
        /// </summary>
        private int readWriteTimeout = 10000;

        private HttpWebRequest _Request;

        private HttpWebResponse _Response;

        /// <summary>
        /// Static, so every instance hands the same delegate instance to ServicePointManager.
        /// </summary>
        private static RemoteCertificateValidationCallback SingletonCheckValidationResult;

        private IWebProxy _Proxy;

        /// <summary>
        /// 2 hours for GetResponse and GetRequestStream.
        /// </summary>
        private int timeout = 7200000;

        public FmHttpRequest()
        {
            // The delegate is built lazily on the first construction. The check-then-set is not
            // synchronized, so two threads could each create one, and either result behaves the
            // same.
            if (SingletonCheckValidationResult == null)
            {
                // Accepts a server certificate only when the platform reported no SSL policy
                // errors, so any name mismatch or chain problem fails the connection.
                SingletonCheckValidationResult = delegate (object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
                {
                    return sslPolicyErrors == SslPolicyErrors.None;
                };
            }
            // ServicePointManager holds one process-wide callback. Every construction overwrites
            // it, which also replaces any callback set elsewhere in the process.
            ServicePointManager.ServerCertificateValidationCallback = SingletonCheckValidationResult;
        }

        public FmHttpRequest CreateRequest(string url)
        {
            this.CreateRequest(new Uri(url));
            return this;
        }

        public FmHttpRequest CreateRequest(Uri url)
        {
            this.lastUsedUrl = url.ToString();
            // Each call builds a fresh HttpWebRequest and replaces the previous one. The settings
            // below are copied at this moment, so changing KeepAlive, Timeout or Proxy afterwards
            // affects only the next request.
            this.Request = WebRequest.Create(url) as HttpWebRequest;
            this.Request.KeepAlive = this.KeepAlive;
            this.Request.ReadWriteTimeout = this.readWriteTimeout;
            this.Request.Timeout = this.timeout;
            // Redirects are not followed, so a 3xx answer reaches CreateResponse as the response
            // itself, and CheckResponseStatus then rejects it as not OK.
            this.Request.AllowAutoRedirect = false;
            // The request starts with no proxy at all rather than the default system proxy, and
            // only uses the one assigned through Proxy.
            this.Request.Proxy = null;
            if (this.Proxy != null)
            {
                this.Request.Proxy = this.Proxy;
            }
            if (this.Credentials != null)
            {
                this.Request.Credentials = this.Credentials;
            }
            return this;
        }

        public FmHttpRequest PostData(Dictionary<string, string> parameters)
        {
            // The dictionary is turned into a form string by FmPostParameter, then sent as UTF-8
            // bytes through the byte overload.
            return this.PostData(FmPostParameter.ConvertToParameterString(parameters));
        }

        public FmHttpRequest PostData(string postString)
        {
            return this.PostData(Encoding.UTF8.GetBytes(postString));
        }

        public FmHttpRequest PostData(byte[] postData)
        {
            // CreateRequest must run first, since the method, headers and body all go onto the
            // existing Request.
            if (this.Request == null)
            {
                throw new Exception("Der Request wurde noch nicht initialisiert!");
            }
            this.Request.Method = "POST";
            this.Request.ContentType = "application/x-www-form-urlencoded; charset=utf-8";
            // ContentLength must equal the number of bytes written, so it is set from the byte
            // array before the request stream is opened.
            this.Request.ContentLength = postData.Length;
            this.OnStatusChanged("Daten zum Server senden");
            using (Stream requestStream = this.Request.GetRequestStream())
            {
                requestStream.Write(postData, 0, postData.Length);
                this.OnStatusChanged("Daten sind versendet");
                requestStream.Flush();
            }
            return this;
        }

        public FmHttpRequest PostData(FmFileUploadData fileUploadPostData)
        {
            if (this.Request == null)
            {
                throw new Exception("Der Request wurde noch nicht initialisiert!");
            }
            // FmFileUploadData configures the method, headers and content length on the request
            // itself. This must happen before GetRequestStream, because headers cannot be changed
            // once the stream is open.
            fileUploadPostData.SetupRequest(this.Request);
            this.OnStatusChanged("Datei zum Server senden");
            // The total is read once and passed unchanged with each progress event, while
            // bytesTransfered grows by each buffer's length.
            long numBytesToTransfer = fileUploadPostData.GetNumBytesToTransfer();
            long bytesTransfered = 0L;
            using (Stream requestStream = this.Request.GetRequestStream())
            {
                foreach (byte[] buffer in fileUploadPostData.GetBytesToTransfer())
                {
                    bytesTransfered += buffer.Length;
                    requestStream.Write(buffer, 0, buffer.Length);
                    // The progress handler runs after each buffer is written. If it cancels,
                    // setting Canceled throws FmHttpCanceledException, and the using block
                    // disposes the partly written request stream.
                    if (!this.OnTransferProgressChanged(this, numBytesToTransfer, bytesTransfered))
                    {
                        this.OnStatusChanged("Dateiübertragung wurde abgebrochen");
                        this.Canceled = true;
                        return this;
                    }
                }
                this.OnStatusChanged("Dateiversand abgeschlossen");
                requestStream.Flush();
            }

            return this;
        }

        /// <summary>
        /// Needs a prior CreateRequest. Any request body must already have been written.
        /// </summary>
        public FmHttpRequest CreateResponse()
        {
            // A reused instance closes its previous response first.
            this.Response?.Close();
            this.Response = (HttpWebResponse)this.Request.GetResponse();
            if (this.Response.StatusCode == HttpStatusCode.NotFound)
            {
                // A 404 becomes an exception that carries the status description and the requested
                // URL on a second line.
                throw new Exception(this.Response.StatusDescription + "\n" + this.lastUsedUrl);
            }
            return this;
        }

        public string ReadStringResponseSuppressException()
        {
            // On any failure, including a missing response, this returns an empty string. That
            // lets the Check methods add the body to their messages without masking their own
            // exception.
            string responseString = string.Empty;
            try
            {
                responseString = this.ReadStringResponse();
            }
            catch
            {
            }
            return responseString;
        }

        public string ReadStringResponse()
        {
            if (this.Response == null)
            {
                throw new Exception("Der Response wurde noch nicht initialisiert!");
            }
            using (var responseStream = this.Response.GetResponseStream())
            {
                // The body is always decoded as UTF-8, whatever charset the response headers
                // declare.
                using (var reader = new StreamReader(responseStream, Encoding.UTF8))
                {
                    return reader.ReadToEnd();
                }
            }
        }

        public void ReadFileResponse(string destFilePath)
        {
            // 1024 bytes per read, so one progress event for each KiB.
            int blockSize = 1024;
            // Stays true until the copy finishes and the length check passes. The finally block
            // uses it to delete a partial file after any exception.
            bool operationFailed = true;
            if (this.Response == null)
            {
                throw new Exception("Der Response wurde noch nicht initialisiert!");
            }
            // The full path is resolved first, so a relative destination such as "out.bin" is
            // checked against the current directory.
            string directoryName = Path.GetDirectoryName(Path.GetFullPath(destFilePath));
            if (!Directory.Exists(directoryName))
            {
                throw new Exception(string.Format("Das Zielverzeichnis '{0}' existiert nicht! Die Datei kann nicht heruntergeladen werden.", directoryName));
            }
            try
            {
                this.OnStatusChanged("Datei vom Server enpfangen");
                using (Stream responseStream = this.Response.GetResponseStream())
                {
                    // FileMode.Create truncates an existing file, so a failed download removes the
                    // earlier content too, because the finally block then deletes the file.
                    using (FileStream fileStream = File.Open(destFilePath, FileMode.Create, FileAccess.Write))
                    {
                        long contentLength = this.Response.ContentLength;
                        long bytesCopied = this.CopyStream(responseStream, fileStream, blockSize, contentLength);
                        // A ContentLength of 0, or -1 when the length is unknown (a chunked answer),
                        // skips the length comparison.
                        if ((contentLength > 0L) && (contentLength != bytesCopied))
                        {
                            throw new Exception(string.Format("Übertragungsfehler bei der Datei '{0}':\nErwartete Bytes: {1}\nGelesene Bytes: {2}", destFilePath, contentLength, bytesCopied));
                        }
                        operationFailed = false;
                        this.OnTransferCompleted(this);
                        this.OnStatusChanged("Dateiübertragung abgeschlossen");
                    }
                }
            }
            finally
            {
                // Runs on success and on failure. A cancel throws from the Canceled setter, so
                // control reaches here with Canceled true and the partial file is deleted. Errors
                // during the delete are swallowed so they do not replace the original exception.
                if (this.Canceled || operationFailed)
                {
                    try
                    {
                        if (File.Exists(destFilePath))
                        {
                            File.Delete(destFilePath);
                        }
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Copies in blocks of blockSize bytes until Read returns 0 and returns the byte count.
        /// bytesToTransfer is only passed on to the progress events, and may be -1 when the length
        /// is unknown.
        /// </summary>
        private long CopyStream(Stream sourceStream, Stream destStream, int blockSize, long bytesToTransfer)
        {
            int bytesRead;
            byte[] buffer = new byte[blockSize];
            long bytesTransfered = 0L;
            while (!this.Canceled && ((bytesRead = sourceStream.Read(buffer, 0, blockSize)) > 0))
            {
                bytesTransfered += bytesRead;
                destStream.Write(buffer, 0, bytesRead);
                // The handler is consulted after each block. Returning false sets Canceled, which
                // throws FmHttpCanceledException out of this method, so ReadFileResponse's cleanup
                // runs.
                if (!this.OnTransferProgressChanged(this, bytesToTransfer, bytesTransfered))
                {
                    this.OnStatusChanged("Dateiübertragung wurde abgebrochen");
                    this.Canceled = true;
                    return bytesTransfered;
                }
            }
            return bytesTransfered;
        }

        public string GetResponseStatusString()
        {
            // Example: a 500 answer gives "500 - Internal Server Error", with the description
            // taken from the server.
            return $"{(int)this.Response.StatusCode} - {this.Response.StatusDescription}";
        }

        public string GetHeader(string headerKey)
        {
            // Reads the backing field directly, so it needs a response from CreateResponse. It
            // returns null when the header is absent, and the Check methods rely on that null.
            string value = this._Response.Headers.Get(headerKey);
            if (value != null)
            {
                // Any "$x$" token in a header value becomes a newline, so a server can send
                // multi-line text in a single header.
                value = value.Replace("$x$", "\n");
            }
            return value;
        }
        public Dictionary<string, string> GetAllHeaders()
        {
            var ret = new Dictionary<string, string>();
            // AllKeys lists each header name once, so Add does not hit a duplicate key. A header
            // with several values arrives as the single string that Get returns.
            foreach (var key in this._Response.Headers.AllKeys)
            {
                ret.Add(key, this._Response.Headers.Get(key));
            }
            return ret;
        }
        public string GetOkHeader()
        {
            return this.GetHeader("OK");
        }

        public string GetErrorHeader()
        {
            return this.GetHeader("Error");
        }

        public string GetUserErrorHeader()
        {
            return this.GetHeader("UserError");
        }

        public bool HasUserError()
        {
            return this.GetUserErrorHeader() != null;
        }

        /// <summary>
        /// The checks run in this order: status, then Error header, then OK header. The first
        /// failing check throws, so a present Error header is reported even when OK is missing.
        /// </summary>
        public void CheckResponseStatusErrorHeaderAndOkHeader(string formatString, params object[] parameter)
        {
            this.CheckResponseStatus(formatString, parameter);
            this.CheckErrorHeader(formatString, parameter);
            this.CheckOkHeader(formatString, parameter);
        }

        public void CheckResponseStatusAndErrorHeader(string formatString, params object[] parameter)
        {
            this.CheckResponseStatus(formatString, parameter);
            this.CheckErrorHeader(formatString, parameter);
        }

        public void CheckResponseStatus(string formatString, params object[] parameter)
        {
            if (this._Response.StatusCode != HttpStatusCode.OK)
            {
                // The caller's context text comes first, followed by the numeric status and
                // description, then the URL, each on its own line.
                string message = string.Format("{0}\n{1}\n{2}", this.GetFormatedString(formatString, parameter), this.GetResponseStatusString(), this.lastUsedUrl);
                throw new Exception(message);
            }
        }

        public void CheckErrorHeader(string formatString, params object[] parameter)
        {
            string errorHeader = this.GetErrorHeader();
            if (errorHeader != null)
            {
                // Adds the response body, read with errors suppressed, after a blank line, so any
                // server detail appears in the message.
                string message = string.Format("{0}\n{1}\n{2}\n{3}\n\n{4}", this.GetFormatedString(formatString, parameter), errorHeader, this.GetResponseStatusString(), this.lastUsedUrl, this.ReadStringResponseSuppressException());
                throw new Exception(message);
            }
        }

        public void CheckOkHeader(string formatString, params object[] parameter)
        {
            string okHeader = this.GetOkHeader();
            if (okHeader == null)
            {
                string message = string.Format("Server liefert kein 'OK' zurück\n{0}\n{1}\n{2}\n\n{3}", this.GetFormatedString(formatString, parameter), this.GetResponseStatusString(), this.lastUsedUrl, this.ReadStringResponseSuppressException());
                throw new Exception(message);
            }
        }

        /// <summary>
        /// Throws FmHttpUserErrorException rather than a plain Exception, so callers can tell an
        /// error meant for the user apart from a transport failure.
        /// </summary>
        public FmHttpRequest CheckUserError(string formatString, params object[] parameter)
        {
            string userErrorHeader = this.GetUserErrorHeader();
            if (userErrorHeader != null)
            {
                string prefix = this.GetFormatedString(formatString, parameter);
                // A null format string gives an empty prefix. The message is then just the
                // UserError header value, with no leading newline.
                if (prefix != string.Empty)
                {
                    prefix = prefix + "\n";
                }
                string message = $"{prefix}{userErrorHeader}";
                throw new FmHttpUserErrorException(message);
            }
            return this;
        }

        /// <summary>
        /// Returns the named header value, already passed through GetHeader's "$x$" conversion, or
        /// throws with the body and status included when the header is absent.
        /// </summary>
        public string GetRequestedHeader(string headerKey, string formatString, params object[] parameter)
        {
            string header = this.GetHeader(headerKey);
            if (header == null)
            {
                string message = string.Format("{0}:\n\n Server liefert kein '{1}' zurück\n{2}\n{3}\n\n{4}", this.GetFormatedString(formatString, parameter), headerKey, this.GetResponseStatusString(), this.lastUsedUrl, this.ReadStringResponseSuppressException());
                throw new Exception(message);
            }
            return header;
        }

        public static string GetAuthorizationHeaderText(string user, string pwd)
        {
            // Example: user "a" and pwd "b" give "a:b", which encodes to "YTpi", so the result is
            // "Basic YTpi".
            string userAndPassword = string.Format("{0}:{1}", user, pwd);
            byte[] bytes = Encoding.UTF8.GetBytes(userAndPassword);
            return string.Format("Basic {0}", Convert.ToBase64String(bytes));
        }

        /// <summary>
        /// String.Format throws FormatException if the text holds braces that do not match the
        /// arguments.
        /// </summary>
        private string GetFormatedString(string formatString, params object[] parameter)
        {
            if (formatString == null)
            {
                return string.Empty;
            }
            return string.Format(formatString, parameter);
        }

        public virtual bool OnTransferProgressChanged(object sender, long bytesToTransfer, long bytesTransfered)
        {
            if (this.TransferProgressChanged != null)
            {
                FmDataTransferProgressChangedEventArgs e = new FmDataTransferProgressChangedEventArgs
                {
                    BytesToTransfer = bytesToTransfer,
                    BytesTransfered = bytesTransfered
                };
                this.TransferProgressChanged(sender, e);
                // The handler sets Canceled on the shared args object. Returning its negation
                // tells the copy loops whether to go on.
                return !e.Canceled;
            }
            // With no subscriber, a transfer is never stopped.
            return true;
        }

        public virtual void OnTransferCompleted(object sender)
        {
            if (this.TransferCompleted != null)
            {
                this.TransferCompleted(sender);
            }
        }

        /// <summary>
        /// The message is built with string.Format even when no handler is subscribed.
        /// </summary>
        public virtual void OnStatusChanged(string format, params object[] parameters)
        {
            string statusMessage = string.Format(format, parameters);
            if (this.StatusChanged != null)
            {
                this.StatusChanged(statusMessage);
            }
        }

        public ICredentials Credentials
        {
            get { return this._Credentials; }
            set { this._Credentials = value; }
        }

        public IWebProxy Proxy
        {
            get { return this._Proxy; }
            set { this._Proxy = value; }
        }

        public int ReadWriteTimeout
        {
            get { return this.readWriteTimeout; }
            set { this.readWriteTimeout = value; }
        }

        public int Timeout
        {
            get { return this.timeout; }
            set { this.timeout = value; }
        }

        public bool KeepAlive
        {
            get { return this._KeepAlive; }
            set { this._KeepAlive = value; }
        }

        public HttpWebRequest Request
        {
            get { return this._Request; }
            set { this._Request = value; }
        }

        public HttpWebResponse Response
        {
            get { return this._Response; }
            set { this._Response = value; }
        }

        public bool Canceled
        {
            get { return this.canceled; }
            set
            {
                // The value is stored before the throw, so cleanup code such as the finally in
                // ReadFileResponse sees Canceled as true.
                this.canceled = value;
                if (this.canceled)
                {
                    throw new FmHttpCanceledException("Datenübertragung abgebrochen!");
                }
            }
        }

        ~FmHttpRequest()
        {
            this.Dispose(false);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                // The response is closed only on an explicit Dispose. The finalizer path leaves
                // managed objects alone.
                if (disposing && (this.Response != null))
                {
                    this.Response.Close();
                }
            }
            // Set after either path, so a second Dispose call does nothing.
            this.disposed = true;
        }

        public void Dispose()
        {
            this.Dispose(true);
            // Cleanup is already done, so the finalizer would add nothing.
            GC.SuppressFinalize(this);
        }

        public delegate void StatusChangedDelegate(string statusMessage);

        public delegate void TransferCompletedEventDelegate(object sender);

        public delegate void TransferProgressChangedDelegate(object sender, FmDataTransferProgressChangedEventArgs e);
    }
}
