/*
 * Sends a file to a fixed HTTP upload endpoint through one wrapped BigWebClient, either blocking
 * or in the background, and logs each outcome. Both upload methods first call PrepareUpload, which
 * checks that the file exists and sets credentials and encoding on the shared client. The async
 * path also posts a short string to a second endpoint before starting, and its result is logged by
 * a completion handler. Callers can subscribe to the client's completion and progress events,
 * cancel a running transfer, and should dispose the instance to release the client.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using LorroMex.Helper;

namespace LorroMex.Web.Upload {
    /// <summary>
    /// File Uploader
    /// </summary>
    public class FileUploader : IDisposable {
        /// <summary>
        /// One client is shared by every call; the events, settings, cancellation and disposal all
        /// act on it.
        /// </summary>
        private BigWebClient uploader = new BigWebClient();

        /// <summary>
        /// Handlers attach directly to the client, so they fire alongside the internal logging
        /// handler.
        /// </summary>
        public event UploadFileCompletedEventHandler UploadFileCompleted {
            add { uploader.UploadFileCompleted += value; }
            remove { uploader.UploadFileCompleted -= value; }
        }

        public event UploadProgressChangedEventHandler UploadProgressChanged {
            add { uploader.UploadProgressChanged += value; }
            remove { uploader.UploadProgressChanged -= value; }
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public FileUploader() {
            // This is process-wide: 120 * 60 * 1000 = 7,200,000 ms, or two hours, and it applies
            // to service points created afterwards, not just this client.
            ServicePointManager.MaxServicePointIdleTime = 120 * 60 * 1000;
        }

        /// <summary>
        /// Synchroner Dateiversand
        /// </summary>
        public bool UploadFile(string fileName) {
            try {
                if (!PrepareUpload(fileName)) {
                    return false;
                }

                FmLogging.Write(String.Format("Start synchroner Dateiversand: {0}", fileName));
                // Blocks until the server answers; the response bytes are decoded as ASCII only
                // for the log.
                byte[] responseArray = uploader.UploadFile("http://uploads.example/errorreports/uploadOnly.php", fileName);
                FmLogging.Write(String.Format("Dateiversand: abgeschlossen: {0}", Encoding.ASCII.GetString(responseArray)));
                return true;
            } catch (Exception ex) {
                // Any exception, including a network error, becomes a false result and is not
                // rethrown.
                FmLogging.Write(String.Format("Datei: {0}, Fehler: {1}", fileName, ex.Message));
                return false;
            }
        }

        /// <summary>
        /// Asynchroner Dateiversand
        /// </summary>
        public bool UploadFileAsync(string fileName) {
            if (!PrepareUpload(fileName)) {
                return false;
            }

            FmLogging.Write(String.Format("Start asynchroner Dateiversand: {0}", fileName));
            // Removing before adding keeps exactly one subscription even when the method is called
            // repeatedly on the same instance.
            uploader.UploadFileCompleted -= uploader_UploadFileCompleted;
            uploader.UploadFileCompleted += uploader_UploadFileCompleted;

            // A failure of this preliminary post is swallowed so the upload still starts.
            try {
                // Proxy initialisieren
                uploader.UploadString("http://uploads.example/errorreports/Empty.php", "Testdata");
            } catch {
                // Ignore
            }

            // Returns at once; true only means the transfer was started, and the outcome arrives
            // through UploadFileCompleted.
            uploader.UploadFileAsync(new Uri("http://uploads.example/errorreports/uploadOnly.php"), fileName);
            return true;
        }

        /// <summary>
        /// Zum Abbruch des Transfers
        /// </summary>
        public void CancelAsync() {
            try {
                uploader.CancelAsync();
            } catch {
                // Ignore
            }
        }

        private void uploader_UploadFileCompleted(object sender, UploadFileCompletedEventArgs e) {
            // Result is read only when the transfer was neither cancelled nor failed, because
            // reading it otherwise throws.
            if (e.Cancelled) {
                FmLogging.Write("Dateiversand wurde unterbrochen!");
            } else if (e.Error != null) {
                FmExceptionHandling.LogException(e.Error, String.Format("Exception beim Dateiversand: {0}", e.Error.Message));
            } else {
                FmLogging.Write(String.Format("Dateiversand: abgeschlossen: {0}", Encoding.ASCII.GetString(e.Result)));
            }
        }

        /// <summary>
        /// Bereitet das Hochladen von Datein vor
        /// </summary>
        private bool PrepareUpload(string fileName) {
            if (!File.Exists(fileName)) {
                FmLogging.Write(String.Format("SendFile: Datei existiert nicht: \n{0}", fileName));
                return false;
            }

            // Zugangsdaten für den Uploadproxy
            uploader.Credentials = new NetworkCredential("UPLOAD_USER_PLACEHOLDER", "UPLOAD_PASSWORD_PLACEHOLDER");
            uploader.Encoding = Encoding.Default;
            return true;
        }

        #region IDisposable Members

        private bool disposed;

        ~FileUploader() {
            Dispose(false);
        }

        /// <summary>
        /// The finalizer passes false, so the managed client is not touched during finalization.
        /// </summary>
        protected virtual void Dispose(bool disposing) {
            if (!disposed) {
                if (disposing) {
                    FmDisposer.Dispose(uploader);
                }
            }
            // Set unconditionally, so repeated calls do nothing.
            disposed = true;
        }

        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
