/*
 * Builds a multipart/form-data POST body that carries form fields and one file, and prepares an
 * HttpWebRequest to send it. The constructor checks that the file exists. It then turns the field
 * parts, the file part's header and the closing delimiter into UTF-8 bytes; the file content
 * itself is read only later. SetupRequest sets the method, the boundary and a Content-Length taken
 * from GetNumBytesToTransfer. GetBytesToTransfer then yields the same pieces in the same order, so
 * the body written matches that length.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace LorroMex.Web
{
    public class FmFileUploadData
    {
        private string FileFormName {
            get {
                return fileFormName;
            }
        }

        private string ContentType {
            get {
                return string.IsNullOrEmpty(contentType) ? @"application/octet-stream" : contentType;
            }
        }

        private int BufferLength {
            get { return bufferLength; }
            set { bufferLength = value; }
        }

        /// <summary>
        /// Every part delimiter and the footer use this fixed boundary, and it must match the one
        /// advertised in the request's Content-Type.
        /// </summary>
        private static string boundary = @"1a2b3c4d5e6f7g8h";
        /// <summary>
        /// Opens each part: "--", the 16-character boundary and CRLF, 20 bytes in all.
        /// </summary>
        private static string header = string.Format("--{0}\r\n", boundary);
        /// <summary>
        /// The leading CRLF ends the file content, and the trailing "--" marks the last delimiter,
        /// 24 bytes in all.
        /// </summary>
        private static string footer = string.Format("\r\n--{0}--\r\n", boundary);

        /// <summary>
        /// Setzt die Bytes der Formularfelder des Uplaod Requests
        /// </summary>
        private byte[] parameterBytes;

        /// <summary>
        /// Setzt die Bytes des Headers für den File Upload
        /// </summary>
        private byte[] fileHeaderBytes;

        /// <summary>
        /// Setzt die Bytes, welche am Ende des File Upload Requests angehängt werden müssen
        /// </summary>
        private byte[] footerBytes;

        private string uploadFilePath;
        private string fileFormName = @"file";
        private string contentType = null;
        private int bufferLength = 4096;

        /// <summary>
        /// Throws a plain Exception if the file is missing. The parameters must not be null because
        /// they are enumerated. A null or empty form name or content type is replaced with a
        /// default only inside the file header.
        /// </summary>
        public FmFileUploadData(string uploadFilePath, Dictionary<string, string> parameters, string fileFormName, string contentType)
        {
            if (!File.Exists(uploadFilePath))
            {
                throw new Exception(string.Format(@"Die Datei '{0}' existiert nicht", uploadFilePath));
            }

            this.contentType = contentType;
            this.uploadFilePath = uploadFilePath;
            this.fileFormName = fileFormName;

            this.parameterBytes = BuildParameterBytes(parameters);
            this.fileHeaderBytes = BuildFileHeaderBytes(uploadFilePath, fileFormName, contentType);
            this.footerBytes = StringToBytes(footer);
        }

        public void SetupRequest(HttpWebRequest request) {
            request.Method = "POST";
            request.ContentType = "multipart/form-data; boundary=" + boundary;
            request.ContentLength = GetNumBytesToTransfer();

            // Basic credentials, when there are any, are sent up front as a header instead of
            // waiting for a challenge.
            NetworkCredential credential = request.Credentials?.GetCredential(request.RequestUri, "Basic");
            if (credential != null)
            {
                request.Headers["Authorization"] = FmHttpRequest.GetAuthorizationHeaderText(credential.UserName, credential.Password);
            }
        }

        public long GetNumBytesToTransfer()
        {
            // The file is opened here only to read its current length. It must not change before
            // streaming, or the declared length will differ from the bytes sent.
            FileStream fileStream = new FileStream(this.uploadFilePath, FileMode.Open, FileAccess.Read);
            long fileLength = fileStream.Length;
            fileStream.Dispose();

            // Example: 100 field bytes, 20 + header text, a 5000-byte file and a 24-byte footer
            // are summed into Content-Length.
            long numBytesToTransfer = 
                this.parameterBytes.LongLength + 
                this.fileHeaderBytes.LongLength +
                fileLength +
                this.footerBytes.LongLength;

            return numBytesToTransfer;
        }

        /// <summary>
        /// The order is fields, file header, file chunks, footer. Because the enumeration is lazy,
        /// the file is opened only when it reaches the chunks.
        /// </summary>
        public IEnumerable<byte[]> GetBytesToTransfer() {
            yield return this.parameterBytes;
            yield return this.fileHeaderBytes;

            foreach (var fileBytes in GetFileBytes())
            {
                yield return fileBytes;
            }

            yield return this.footerBytes;
        }

        /// <summary>
        /// An empty dictionary gives an empty array, so the body starts directly with the file
        /// part.
        /// </summary>
        private byte[] BuildParameterBytes(Dictionary<string, string> parameters)
        {
            StringBuilder parameterSb = new StringBuilder();
            this.AppendPostVars(parameterSb, parameters);
            return StringToBytes(parameterSb.ToString());
        }

        private byte[] BuildFileHeaderBytes(
            string uploadFilePath,
            string fileFormName,
            string contentType
        ) {
            StringBuilder sbFileHeader = new StringBuilder();

            if (string.IsNullOrEmpty(fileFormName)) {
                fileFormName = @"file";
            }

            if (string.IsNullOrEmpty(contentType)) {
                contentType = "application/octet-stream";
            }

            sbFileHeader.Append(header);
            sbFileHeader.AppendFormat("Content-Disposition: form-data; name=\"{0}\"; filename=\"{1}\"\r\n", fileFormName, Path.GetFileName(uploadFilePath));
            sbFileHeader.AppendFormat("Content-Type: {0}\r\n\r\n", contentType);
            return StringToBytes(sbFileHeader.ToString());
        }

        private IEnumerable<byte[]> GetFileBytes()
        {
            // Disposed also when the caller stops early or a write throws.
            using FileStream fileStream = new FileStream(this.uploadFilePath, FileMode.Open, FileAccess.Read);
            // The buffer is capped at the file size, so an empty file gets a zero-length buffer,
            // the first Read returns 0 and no chunks are yielded.
            byte[] readBuffer = new byte[Math.Min(BufferLength, (int)fileStream.Length)];
            int bytesRead = 0;

            while ((bytesRead = fileStream.Read(readBuffer, 0, readBuffer.Length)) > 0)
            {
                // A full read yields the shared buffer, which the next Read overwrites, so the
                // consumer must use each chunk before asking for the next one. Example: a
                // 10000-byte file gives 4096, 4096, then a 1808-byte copy.
                if (bytesRead >= BufferLength)
                {
                    yield return readBuffer;
                }
                else {
                    // A short read is copied into an exact-size array so that its Length equals
                    // the number of valid bytes.
                    byte[] smallReadBuffer = new byte[bytesRead];
                    Buffer.BlockCopy(readBuffer, 0, smallReadBuffer, 0, bytesRead);
                    yield return smallReadBuffer;
                }
            }
        }

        private void AppendPostVars(StringBuilder sb, Dictionary<string, string> parameters)
        {
            foreach (var postParameter in parameters)
            {
                this.AppendPostVar(sb, postParameter.Key, postParameter.Value);
            }
        }

        /// <summary>
        /// For key "id" and value "7", the part is the header line, Content-Disposition with
        /// name="id", a blank line, then "7" and CRLF.
        /// </summary>
        private void AppendPostVar(StringBuilder sb, string key, string value)
        {
            sb.Append(header);
            // Multipart requires CRLF on every platform, so it is written explicitly.
            sb.Append(string.Format(@"Content-Disposition: form-data; name=""{0}""", key) + "\r\n");
            sb.Append("\r\n");
            // The trailing CRLF ends the value part, and the next part's boundary follows
            // directly after it.
            sb.Append(value + "\r\n");
        }

        /// <summary>
        /// UTF-8 is used throughout, so the summed array lengths are byte counts even for non-ASCII
        /// names or values.
        /// </summary>
        private byte[] StringToBytes(string inputString)
        {
            return Encoding.UTF8.GetBytes(inputString);
        }
    }
}
