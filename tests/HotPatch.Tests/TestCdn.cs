/*
 * Runs an HTTP server on a free loopback port that maps each request path onto a file under a
 * temporary root. A background loop answers one request at a time and logs the path before serving
 * it, so requests that get a 404 are logged too. Dispose closes the listener, which ends the loop,
 * and then deletes the root.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace HotPatch.Tests
{
    /// <summary>
    /// The CDN for the tests: serves a temporary folder on 127.0.0.1 and records each request path.
    /// </summary>
    sealed class TestCdn : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        public readonly string Root = Directory.CreateTempSubdirectory("hotpatch-cdn").FullName;
        public readonly string Url;
        public readonly ConcurrentQueue<string> Requests = new ConcurrentQueue<string>();

        public TestCdn()
        {
            // Binding to port 0 lets the OS choose a free port, which is then released so
            // HttpListener can use it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
            probe.Stop();
            listener.Prefixes.Add(Url);
            listener.Start();
            // Runs without being awaited; the loop ends on its own once the listener is closed.
            _ = Task.Run(ServeAsync);
        }

        async Task ServeAsync()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); }
                catch (Exception error) when (error is HttpListenerException || error is ObjectDisposedException) { return; }
                Requests.Enqueue(context.Request.Url.AbsolutePath);
                // "/files/x" maps to Root/files/x.
                var path = Path.Combine(Root, context.Request.Url.AbsolutePath.TrimStart('/'));
                if (File.Exists(path)) await context.Response.OutputStream.WriteAsync(File.ReadAllBytes(path));
                else context.Response.StatusCode = 404;
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            // Closed before the folder is deleted so no request is still reading from it.
            listener.Close();
            Directory.Delete(Root, true);
        }
    }
}
