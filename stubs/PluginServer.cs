// Stand-in for the DorraVan plugin server, which cannot be had here: an HttpListener on 127.0.0.1
// at a free port. GET answers with the file at that path under the folder it is given (404 when
// there is none); the body of each POST to /api/events is recorded in Events.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace SeltaFen.Stubs
{
    public sealed class PluginServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _folder;

        public PluginServer(string folder)
        {
            _folder = folder;
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            BaseUrl = "http://127.0.0.1:" + port;
            _listener.Prefixes.Add(BaseUrl + "/");
            _listener.Start();
            Task.Run(ServeAsync);
        }

        public string BaseUrl { get; }

        public List<string> Events { get; } = new List<string>();

        private async Task ServeAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { return; }
                using (HttpListenerResponse response = context.Response)
                {
                    string path = Uri.UnescapeDataString(context.Request.Url.AbsolutePath);
                    if (context.Request.HttpMethod == "POST" && path == "/api/events")
                    {
                        using (var reader = new StreamReader(context.Request.InputStream))
                        {
                            string body = reader.ReadToEnd();
                            lock (Events) Events.Add(body);
                        }
                        continue;
                    }

                    string file = Path.Combine(_folder, path.TrimStart('/'));
                    if (context.Request.HttpMethod != "GET" || !File.Exists(file))
                    {
                        response.StatusCode = 404;
                        continue;
                    }

                    byte[] content = File.ReadAllBytes(file);
                    response.ContentLength64 = content.Length;
                    response.OutputStream.Write(content, 0, content.Length);
                }
            }
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
