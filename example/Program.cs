// Uploads the file given as the first argument to the upload server's stand-in (stubs/UploadServer on
// 127.0.0.1:8080): first with FmHttpRequest and FmFileUploadData, then as an error report with
// FileUploader, which reaches it through http_proxy.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using LorroMex.Web;
using LorroMex.Web.Upload;

string path = args[0];
using (var request = new FmHttpRequest())
{
    request.StatusChanged += Console.WriteLine;
    request.TransferProgressChanged += (sender, e) => Console.WriteLine($"{e.BytesTransfered} von {e.BytesToTransfer} Bytes");
    request.CreateRequest("http://127.0.0.1:8080/errorreports/uploadOnly.php")
        .PostData(new FmFileUploadData(path, new Dictionary<string, string> { { "quelle", "Beispiel" } }, "file", null))
        .CreateResponse()
        .CheckResponseStatus("Upload von {0}", path);
    Console.WriteLine(request.ReadStringResponse());
}

Trace.Listeners.Add(new ConsoleTraceListener());
using (var uploader = new FileUploader())
{
    Console.WriteLine(uploader.UploadFile(path) ? "Fehlerbericht gesendet" : "Fehlerbericht nicht gesendet");
}
