// Stand-in for the licensing site, which is not part of this project. It listens on 127.0.0.1 and
// refuses every request the way the site refuses a key it will not take (422 with error and
// errorCode). It never says it is not configured and never issues a token, so the licence check
// stays in force against it. Point the extension at it with the licensing-URL override that
// LicenceService.Start reads only under an experimental hive.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace LicenceServer
{
    public sealed class RefusingLicenceServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly Thread _loop;
        private int _requests;

        public RefusingLicenceServer(int port = 0)
        {
            if (port == 0) port = FreePort();
            Url = "http://127.0.0.1:" + port + "/";
            _listener.Prefixes.Add(Url);
            _listener.Start();
            _loop = new Thread(Serve) { IsBackground = true, Name = "refusing licence server" };
            _loop.Start();
        }

        public string Url { get; }

        /// <summary>How many requests it has refused.</summary>
        public int Requests => Volatile.Read(ref _requests);

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = _listener.GetContext(); }
                catch (Exception) { return; }
                // One request that fails (Mono has already answered a bodyless POST with 411 and
                // closed its response) does not end the stand-in: it goes on refusing the next.
                try { Refuse(context); }
                catch (Exception) { }
            }
        }

        private void Refuse(HttpListenerContext context)
        {
            using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8)) reader.ReadToEnd();
            Interlocked.Increment(ref _requests);
            bool release = context.Request.Url.AbsolutePath.EndsWith("/release", StringComparison.Ordinal);
            byte[] body = Encoding.UTF8.GetBytes(release
                ? "{\"error\":\"This machine holds no seat to release.\",\"errorCode\":\"no_seat\"}"
                : "{\"error\":\"This licence key is not recognised.\",\"errorCode\":\"key_unknown\"}");
            context.Response.StatusCode = 422;
            context.Response.ContentType = "application/json";
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }

        private static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public void Dispose()
        {
            try { _listener.Stop(); _listener.Close(); } catch (ObjectDisposedException) { }
        }

        /// <summary>Runs on the given port (default 5099) until Enter is pressed.</summary>
        public static void Main(string[] args)
        {
            using (var server = new RefusingLicenceServer(args.Length > 0 ? int.Parse(args[0]) : 5099))
            {
                Console.WriteLine("Refusing every licence request at " + server.Url + " -- Enter stops it.");
                Console.ReadLine();
            }
        }
    }
}
