/*
 * Tests FmHttpRequest's chain of CreateRequest, optional PostData and CreateResponse, followed by
 * a reader or a check, against a fresh LoopbackServer per test. Each test also gets a temp folder,
 * which Dispose deletes. Send builds a plain GET whose answer has already been fetched. Upload
 * writes a file and wraps it as FmFileUploadData with the field name "datei" and text/plain.
 * Assertions look at the raw request the server recorded, the status texts, the progress events
 * and the exceptions raised by the checks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Xunit;

namespace LorroMex.Web.Tests
{
    public class FmHttpRequestTests : IDisposable
    {
        private readonly LoopbackServer server = new LoopbackServer();

        private readonly string folder = Directory.CreateTempSubdirectory().FullName;

        public void Dispose()
        {
            this.server.Dispose();
            Directory.Delete(this.folder, true);
        }

        /// <summary>
        /// Returns the request after CreateResponse, so callers go straight to reading or checking
        /// the answer.
        /// </summary>
        private FmHttpRequest Send()
        {
            return new FmHttpRequest().CreateRequest(this.server.Url).CreateResponse();
        }

        private FmFileUploadData Upload(string content, Dictionary<string, string> fields)
        {
            // The same file name is used on every call, so a second call in one test overwrites
            // the first file.
            string path = Path.Combine(this.folder, "bericht.txt");
            File.WriteAllText(path, content);
            return new FmFileUploadData(path, fields, "datei", "text/plain");
        }

        [Fact]
        public void ReadStringResponseReturnsTheAnswer()
        {
            this.server.Body = Encoding.UTF8.GetBytes("Grüße");
            // The explicit Proxy sends the absolute URL for seite.example to the loopback server,
            // which sees the original Host and the path with its query.
            using (var request = new FmHttpRequest { Proxy = new WebProxy(this.server.Url), KeepAlive = true, Timeout = 5000 })
            {
                // The non-ASCII answer checks that the UTF-8 body comes back as the same text.
                Assert.Equal("Grüße", request.CreateRequest("http://seite.example/seite?x=1").CreateResponse().ReadStringResponse());
            }
            Assert.Equal("GET", this.server.Requests[0].Method);
            Assert.Equal("seite.example", this.server.Requests[0].Headers["Host"]);
            Assert.Equal("/seite?x=1", this.server.Requests[0].Url.PathAndQuery);
        }

        [Fact]
        public void PostDataSendsTheFieldsFormEncoded()
        {
            var statuses = new List<string>();
            var request = new FmHttpRequest();
            request.StatusChanged += statuses.Add;
            request.CreateRequest(this.server.Url).PostData(new Dictionary<string, string> { { "a", "1" }, { "b", "2" } }).CreateResponse();
            Received received = this.server.Requests[0];
            Assert.Equal("POST", received.Method);
            // The fields are joined as name=value pairs with & in dictionary order, giving
            // "a=1&b=2".
            Assert.Equal("application/x-www-form-urlencoded; charset=utf-8", received.Headers["Content-Type"]);
            Assert.Equal("a=1&b=2", Encoding.UTF8.GetString(received.Body));
            // Exactly two status texts are raised, one before sending and one after.
            Assert.Equal(new[] { "Daten zum Server senden", "Daten sind versendet" }, statuses);
        }

        [Fact]
        public void PostDataUploadsTheFileAsMultipart()
        {
            // 5000 bytes make the file go out in several progress steps, so the test can check how
            // many there are.
            string content = new string('x', 5000);
            var progress = new List<long>();
            // Credentials set here appear as a Basic Authorization header on the upload; the test
            // without credentials checks that none is sent.
            var request = new FmHttpRequest { Credentials = new NetworkCredential("nutzer", "geheim") };
            request.TransferProgressChanged += (sender, e) => progress.Add(e.BytesToTransfer - e.BytesTransfered);
            request.CreateRequest(this.server.Url).PostData(this.Upload(content, new Dictionary<string, string> { { "k", "v" } })).CreateResponse();
            Received received = this.server.Requests[0];
            string body = Encoding.UTF8.GetString(received.Body);
            // The boundary is a fixed string, so the expected body can be written out in full.
            Assert.Equal("multipart/form-data; boundary=1a2b3c4d5e6f7g8h", received.Headers["Content-Type"]);
            Assert.Equal("Basic bnV0emVyOmdlaGVpbQ==", received.Headers["Authorization"]);
            // Fields come first, then the file part, and the body ends with the boundary followed
            // by "--".
            Assert.Equal("--1a2b3c4d5e6f7g8h\r\nContent-Disposition: form-data; name=\"k\"\r\n\r\nv\r\n"
                + "--1a2b3c4d5e6f7g8h\r\nContent-Disposition: form-data; name=\"datei\"; filename=\"bericht.txt\"\r\nContent-Type: text/plain\r\n\r\n"
                + content + "\r\n--1a2b3c4d5e6f7g8h--\r\n", body);
            // Five progress events are expected, and the last one leaves 0 bytes remaining.
            Assert.Equal(5, progress.Count);
            Assert.Equal(0, progress.Last());
        }

        [Fact]
        public void UploadWithoutCredentialsSendsNoAuthorization()
        {
            new FmHttpRequest().CreateRequest(this.server.Url).PostData(this.Upload("inhalt", new Dictionary<string, string>())).CreateResponse();
            Assert.EndsWith("inhalt\r\n--1a2b3c4d5e6f7g8h--\r\n", Encoding.UTF8.GetString(this.server.Requests[0].Body));
            Assert.Null(this.server.Requests[0].Headers["Authorization"]);
        }

        [Fact]
        public void ReadFileResponseWritesTheAnswerIntoTheFile()
        {
            // A repeating 0–255 pattern over 3000 bytes makes a missing or misordered block change
            // the saved file.
            this.server.Body = Enumerable.Range(0, 3000).Select(i => (byte)i).ToArray();
            string path = Path.Combine(this.folder, "antwort.bin");
            var statuses = new List<string>();
            long lastProgress = 0;
            bool completed = false;
            FmHttpRequest request = this.Send();
            request.StatusChanged += statuses.Add;
            request.TransferProgressChanged += (sender, e) => lastProgress = e.BytesToTransfer - e.BytesTransfered;
            request.TransferCompleted += sender => completed = true;
            request.ReadFileResponse(path);
            Assert.Equal(this.server.Body, File.ReadAllBytes(path));
            Assert.Equal(0, lastProgress);
            Assert.True(completed);
            Assert.Equal(new[] { "Datei vom Server enpfangen", "Dateiübertragung abgeschlossen" }, statuses);
        }

        [Fact]
        public void ReadFileResponseTakesAnAnswerOfUnknownLength()
        {
            this.server.Body = Encoding.UTF8.GetBytes("bericht");
            // A chunked answer has no Content-Length, so the download has to read until the stream
            // ends.
            this.server.Chunked = true;
            string path = Path.Combine(this.folder, "antwort.txt");
            this.Send().ReadFileResponse(path);
            Assert.Equal("bericht", File.ReadAllText(path));
        }

        [Fact]
        public void ChecksPassAndHeadersAreReadOnAGoodAnswer()
        {
            this.server.Headers["OK"] = "1";
            // GetRequestedHeader is expected to turn "$x$" into a newline, so "a$x$b" comes back
            // as "a\nb".
            this.server.Headers["Info"] = "a$x$b";
            FmHttpRequest request = this.Send();
            request.CheckResponseStatusErrorHeaderAndOkHeader("Abruf {0}", 1);
            // With no UserError header, CheckUserError passes even with a null message.
            request.CheckUserError(null);
            Assert.False(request.HasUserError());
            Assert.Equal("a\nb", request.GetRequestedHeader("Info", null));
            Assert.Equal("1", request.GetAllHeaders()["OK"]);
            // The status string has the form "code - description", for example "200 - OK".
            Assert.Equal("200 - OK", request.GetResponseStatusString());
        }

        [Fact]
        public void ChecksThrowOnABadAnswer()
        {
            this.server.Body = Encoding.UTF8.GetBytes("Details");
            // A missing OK header, or a missing header requested with a message, throws a plain
            // Exception that names the header.
            Assert.Contains("Server liefert kein 'OK'", Assert.Throws<Exception>(() => this.Send().CheckOkHeader("Abruf")).Message);
            Assert.Contains("Server liefert kein 'Info'", Assert.Throws<Exception>(() => this.Send().GetRequestedHeader("Info", "Abruf")).Message);
            this.server.Headers["Error"] = "kaputt";
            // With an Error header the message contains that header's text and ends with the
            // response body.
            string message = Assert.Throws<Exception>(() => this.Send().CheckResponseStatusAndErrorHeader("Abruf")).Message;
            Assert.Contains("kaputt", message);
            Assert.EndsWith("Details", message);
            this.server.Headers["UserError"] = "Falsche Eingabe";
            Assert.True(this.Send().HasUserError());
            // The message is "Abruf {0}" formatted with 2, then a newline and the UserError text.
            Assert.Equal("Abruf 2\nFalsche Eingabe", Assert.Throws<FmHttpUserErrorException>(() => this.Send().CheckUserError("Abruf {0}", 2)).Message);
            this.server.Status = 202;
            // A 202 status still fails CheckResponseStatus, and the message names the code and its
            // description.
            Assert.Contains("202 - Accepted", Assert.Throws<Exception>(() => this.Send().CheckResponseStatus("Abruf")).Message);
        }

        [Fact]
        public void MissingUploadFileOrDownloadFolderThrows()
        {
            // The constructor checks that the file exists and throws at once.
            Assert.Throws<Exception>(() => new FmFileUploadData(Path.Combine(this.folder, "fehlt.txt"), new Dictionary<string, string>(), "datei", null));
            // A missing target folder makes ReadFileResponse throw before anything is written.
            string message = Assert.Throws<Exception>(() => this.Send().ReadFileResponse(Path.Combine(this.folder, "fehlt", "a.bin"))).Message;
            Assert.Contains("existiert nicht", message);
        }

        [Fact]
        public void CancelFromAProgressHandlerEndsTheTransfer()
        {
            var upload = new FmHttpRequest { Credentials = new NetworkCredential("nutzer", "geheim") };
            upload.TransferProgressChanged += (sender, e) => e.Canceled = true;
            // Canceling in a progress handler stops the upload inside PostData, before
            // CreateResponse is reached.
            Assert.Throws<FmHttpCanceledException>(() => upload.CreateRequest(this.server.Url).PostData(this.Upload("inhalt", new Dictionary<string, string>())));

            this.server.Body = new byte[3000];
            string path = Path.Combine(this.folder, "teil.bin");
            FmHttpRequest download = this.Send();
            download.TransferProgressChanged += (sender, e) => e.Canceled = true;
            Assert.Throws<FmHttpCanceledException>(() => download.ReadFileResponse(path));
            // A canceled download leaves no file behind at the target path.
            Assert.False(File.Exists(path));
        }
    }
}
