using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace LorroMex.Web.Tests
{
    /// <summary>
    /// Loopback HTTP server for the tests: answers with the status, headers and body set here and
    /// keeps every request that it received.
    /// </summary>
    public sealed class LoopbackServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();

        public LoopbackServer()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            this.Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // "+" also answers requests that come through a proxy for another host.
            this.listener.Prefixes.Add($"http://+:{this.Port}/");
            this.listener.Start();
            new Thread(this.Serve) { IsBackground = true }.Start();
        }

        public int Port { get; }

        public string Url => $"http://127.0.0.1:{this.Port}/";

        public int Status { get; set; } = 200;

        public Dictionary<string, string> Headers { get; } = new Dictionary<string, string>();

        public byte[] Body { get; set; } = Array.Empty<byte>();

        public bool Chunked { get; set; }

        /// <summary>
        /// Milliseconds to wait before each answer, for a slow server.
        /// </summary>
        public int Delay { get; set; }

        public List<Received> Requests { get; } = new List<Received>();

        private void Serve()
        {
            while (this.listener.IsListening)
            {
                try
                {
                    HttpListenerContext context = this.listener.GetContext();
                    var body = new MemoryStream();
                    context.Request.InputStream.CopyTo(body);
                    lock (this.Requests)
                    {
                        this.Requests.Add(new Received(context.Request.HttpMethod, context.Request.Url, context.Request.Headers, body.ToArray()));
                    }
                    Thread.Sleep(this.Delay);
                    HttpListenerResponse response = context.Response;
                    response.StatusCode = this.Status;
                    foreach (var header in this.Headers)
                    {
                        response.Headers[header.Key] = header.Value;
                    }
                    if (this.Chunked)
                    {
                        response.SendChunked = true;
                    }
                    else
                    {
                        response.ContentLength64 = this.Body.Length;
                    }
                    response.OutputStream.Write(this.Body);
                    response.Close();
                }
                catch (Exception)
                {
                    // A closed listener ends the loop; a dropped connection is passed over.
                }
            }
        }

        public void Dispose()
        {
            this.listener.Close();
        }
    }

    public record Received(string Method, Uri Url, NameValueCollection Headers, byte[] Body);
}
