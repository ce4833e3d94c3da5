// Stand-in for the licence server that LicenseFeatureGate asks, which can't be reached from here.
// It ALWAYS REFUSES: activate, validate and deactivate each get a JSON refusal (success false)
// whose message names the key or token it was sent. No key is ever valid with it. Point the gate
// at it with the environment variable DRARENEX_LICENSE_API set to BaseAddress.
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace DrareNex.SimHubPlugin
{
    /// <summary>A licence server on 127.0.0.1 that refuses every key and token.</summary>
    public sealed class LicenseServerStub : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();

        /// <summary>Starts the server on a free port of 127.0.0.1.</summary>
        public LicenseServerStub()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            BaseAddress = $"http://127.0.0.1:{port}/";
            _listener.Prefixes.Add(BaseAddress);
            _listener.Start();
            Task.Run(ServeAsync);
        }

        /// <summary>The API base that the licence check's calls are made under.</summary>
        public string BaseAddress { get; }

        private async Task ServeAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await _listener.GetContextAsync().ConfigureAwait(false); }
                catch (Exception) { return; }

                // licenses/{activate|validate|deactivate}/{key or token}
                var parts = ctx.Request.Url.AbsolutePath.Trim('/').Split('/');
                var call = parts.Length == 3 && parts[0] == "licenses" ? parts[1] : "";
                var sent = parts.Length == 3 ? Uri.UnescapeDataString(parts[2]) : "";
                string message;
                if (call == "activate" || call == "validate")
                    message = $"License key '{sent}' refused by the licence server stand-in.";
                else if (call == "deactivate")
                    message = $"Activation token '{sent}' refused by the licence server stand-in.";
                else
                {
                    ctx.Response.StatusCode = 404;
                    message = "Unknown call.";
                }

                var body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new { success = false, message }));
                ctx.Response.ContentType = "application/json";
                ctx.Response.ContentLength64 = body.Length;
                ctx.Response.OutputStream.Write(body, 0, body.Length);
                ctx.Response.Close();
            }
        }

        public void Dispose() => _listener.Close();
    }
}
