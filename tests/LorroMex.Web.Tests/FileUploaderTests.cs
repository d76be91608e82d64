/*
 * Tests FileUploader against a LoopbackServer by setting WebRequest.DefaultWebProxy to it, so
 * requests addressed to uploads.example arrive there with their Host kept. Each test instance gets
 * a fresh server, a temp file holding "Fehlerbericht" and a TextWriterTraceListener that captures
 * Trace output. The constructor changes the process-wide proxy and Trace listeners, and Dispose
 * restores both before deleting the temp folder. The tests check the request the server recorded,
 * the boolean result, the completion event arguments and the log lines FileUploader writes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using LorroMex.Web.Upload;
using Xunit;

namespace LorroMex.Web.Tests
{
    /// <summary>
    /// FileUploader reaches the loopback server as the proxy for uploads.example.
    /// </summary>
    public class FileUploaderTests : IDisposable
    {
        private readonly LoopbackServer server = new LoopbackServer();

        /// <summary>
        /// Kept so Dispose can put back the process-wide default proxy that the constructor
        /// replaces.
        /// </summary>
        private readonly IWebProxy defaultProxy = WebRequest.DefaultWebProxy;

        /// <summary>
        /// Collects Trace output; assertions search it for the log lines FileUploader writes.
        /// </summary>
        private readonly StringWriter log = new StringWriter();

        private readonly TraceListener listener;

        /// <summary>
        /// Each instance gets its own temp folder, which Dispose removes whole through
        /// GetDirectoryName.
        /// </summary>
        private readonly string path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "bericht.txt");

        public FileUploaderTests()
        {
            // Any WebRequest without its own proxy now goes to the loopback server, so
            // FileUploader's requests for uploads.example reach it.
            WebRequest.DefaultWebProxy = new WebProxy(this.server.Url);
            this.listener = new TextWriterTraceListener(this.log);
            Trace.Listeners.Add(this.listener);
            // The tests expect this answer to reappear in the log line "Dateiversand:
            // abgeschlossen: gespeichert".
            this.server.Body = Encoding.ASCII.GetBytes("gespeichert");
            File.WriteAllText(this.path, "Fehlerbericht");
        }

        public void Dispose()
        {
            Trace.Listeners.Remove(this.listener);
            WebRequest.DefaultWebProxy = this.defaultProxy;
            this.server.Dispose();
            Directory.Delete(Path.GetDirectoryName(this.path), true);
        }

        [Fact]
        public void UploadFileSendsTheFile()
        {
            using (var uploader = new FileUploader())
            {
                Assert.True(uploader.UploadFile(this.path));
            }
            // The first recorded request is the upload itself.
            Received received = this.server.Requests[0];
            // The Host stays uploads.example because the request went through the proxy, not
            // straight to 127.0.0.1.
            Assert.Equal("uploads.example", received.Headers["Host"]);
            Assert.Equal("/errorreports/uploadOnly.php", received.Url.AbsolutePath);
            // The file part carries the file's own name and application/octet-stream, with the
            // file text between the blank line and the closing CRLF.
            Assert.Contains("filename=\"bericht.txt\"\r\nContent-Type: application/octet-stream\r\n\r\nFehlerbericht\r\n", Encoding.UTF8.GetString(received.Body));
            Assert.Contains("Dateiversand: abgeschlossen: gespeichert", this.log.ToString());
        }

        [Fact]
        public void UploadFileReturnsFalseOnAMissingFileOrAnErrorAnswer()
        {
            using (var uploader = new FileUploader())
            {
                // A missing file gives false before any request is sent, as the next assertion
                // checks.
                Assert.False(uploader.UploadFile(this.path + ".fehlt"));
                Assert.Empty(this.server.Requests);
                // A 500 answer makes the following upload fail, which is logged with "Fehler: ".
                this.server.Status = 500;
                Assert.False(uploader.UploadFile(this.path));
            }
            Assert.Contains("Datei existiert nicht", this.log.ToString());
            Assert.Contains("Fehler: ", this.log.ToString());
        }

        [Fact]
        public async Task UploadFileAsyncCallsEmptyThenUploads()
        {
            var completed = new TaskCompletionSource<UploadFileCompletedEventArgs>();
            int progress = 0;
            using (var uploader = new FileUploader())
            {
                // Only checked to be nonzero, since the number of progress events depends on how
                // the data is sent.
                uploader.UploadProgressChanged += (sender, e) => progress++;
                // True here means the upload was started; the outcome arrives through
                // UploadFileCompleted.
                Assert.True(uploader.UploadFileAsync(this.path));
                // Added after the uploader's own handler, so its log line is written first.
                uploader.UploadFileCompleted += (sender, e) => completed.SetResult(e);
                UploadFileCompletedEventArgs result = await completed.Task.WaitAsync(TimeSpan.FromSeconds(30));
                // Result holds the bytes the server answered with.
                Assert.Equal("gespeichert", Encoding.ASCII.GetString(result.Result));
            }
            // The async path posts to Empty.php first and only then uploads, so the two requests
            // arrive in this order.
            Assert.Equal("/errorreports/Empty.php", this.server.Requests[0].Url.AbsolutePath);
            Assert.Equal("/errorreports/uploadOnly.php", this.server.Requests[1].Url.AbsolutePath);
            Assert.NotEqual(0, progress);
            Assert.Contains("Dateiversand: abgeschlossen: gespeichert", this.log.ToString());
        }

        [Fact]
        public async Task CancelAsyncEndsASlowUploadAsCancelled()
        {
            var completed = new TaskCompletionSource<UploadFileCompletedEventArgs>();
            // A 500 ms pause before each answer keeps the upload in flight long enough for
            // CancelAsync to take effect.
            this.server.Delay = 500;
            using (var uploader = new FileUploader())
            {
                Assert.True(uploader.UploadFileAsync(this.path));
                uploader.UploadFileCompleted += (sender, e) => completed.SetResult(e);
                uploader.CancelAsync();
                // Cancellation shows up as Cancelled on the completion arguments, not as a thrown
                // exception.
                Assert.True((await completed.Task.WaitAsync(TimeSpan.FromSeconds(30))).Cancelled);
            }
            Assert.Contains("Dateiversand wurde unterbrochen!", this.log.ToString());
        }
    }
}
