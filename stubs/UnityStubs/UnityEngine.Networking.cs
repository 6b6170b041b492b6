// Stand-in for Unity's UnityEngine.Networking: UnityWebRequest does the real transfer in the
// background, http(s) through HttpClient and file:// from disk, as the engine does natively.
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class DownloadHandler : IDisposable
    {
        readonly MemoryStream buffer = new MemoryStream();
        public byte[] data => buffer.ToArray();
        internal virtual Stream Open() => buffer;
        internal virtual void Discard() { }
        public virtual void Dispose() { }
    }

    public sealed class DownloadHandlerFile : DownloadHandler
    {
        readonly string path;
        public bool removeFileOnAbort { get; set; }
        public DownloadHandlerFile(string path) { this.path = path; }
        internal override Stream Open() => new FileStream(path, FileMode.Create, FileAccess.Write);
        internal override void Discard() { if (removeFileOnAbort && File.Exists(path)) File.Delete(path); }
    }

    public sealed class UnityWebRequestAsyncOperation
    {
        internal Task Transfer;
        public bool isDone => Transfer.IsCompleted;
    }

    public sealed class UnityWebRequest : IDisposable
    {
        /// <summary>
        /// Unity's enum also has DataProcessingError for a download handler failure; this stub
        /// lacks it and reports any exception, a failed write included, as ConnectionError.
        /// </summary>
        public enum Result { InProgress, Success, ConnectionError, ProtocolError }

        static readonly HttpClient Client = new HttpClient();
        readonly string url;
        readonly HttpRequestMessage message;
        readonly CancellationTokenSource abort = new CancellationTokenSource();
        UnityWebRequestAsyncOperation operation;
        long downloaded;

        UnityWebRequest(string url) { this.url = url; message = new HttpRequestMessage(HttpMethod.Get, url); }

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri);

        public int timeout { get; set; }
        public DownloadHandler downloadHandler { get; set; } = new DownloadHandler();
        public Result result { get; private set; }
        public long responseCode { get; private set; }
        public string error { get; private set; }
        public ulong downloadedBytes => (ulong)Interlocked.Read(ref downloaded);

        public void SetRequestHeader(string name, string value) => message.Headers.TryAddWithoutValidation(name, value);

        /// <summary>
        /// A second call here starts another transfer; Unity throws instead, since a request can be
        /// sent only once.
        /// </summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (timeout > 0) abort.CancelAfter(TimeSpan.FromSeconds(timeout));
            return operation = new UnityWebRequestAsyncOperation { Transfer = Task.Run(TransferAsync) };
        }

        async Task TransferAsync()
        {
            try
            {
                using (var body = await OpenBodyAsync())
                {
                    if (body == null) return;
                    using (var target = downloadHandler.Open())
                    {
                        var chunk = new byte[81920];
                        int read;
                        while ((read = await body.ReadAsync(chunk, 0, chunk.Length, abort.Token)) > 0)
                        {
                            await target.WriteAsync(chunk, 0, read, abort.Token);
                            Interlocked.Add(ref downloaded, read);
                        }
                    }
                }
                result = Result.Success;
            }
            catch (Exception failure)
            {
                result = Result.ConnectionError;
                error = abort.IsCancellationRequested ? "Request aborted" : failure.Message;
                if (abort.IsCancellationRequested) downloadHandler.Discard();
            }
        }

        // Gives null, with the result set, for an HTTP error status; a missing file throws.
        async Task<Stream> OpenBodyAsync()
        {
            var uri = new Uri(url);
            if (uri.IsFile) return File.OpenRead(uri.LocalPath);
            var response = await Client.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, abort.Token);
            responseCode = (long)response.StatusCode;
            if (response.IsSuccessStatusCode) return await response.Content.ReadAsStreamAsync(abort.Token);
            result = Result.ProtocolError;
            error = "HTTP/1.1 " + responseCode + " " + response.ReasonPhrase;
            response.Dispose();
            return null;
        }

        public void Abort()
        {
            abort.Cancel();
            // Unity stops the transfer at once; waiting here means the file is closed and removed on return.
            operation?.Transfer.Wait();
        }

        public void Dispose()
        {
            Abort();
            downloadHandler?.Dispose();
            message.Dispose();
            abort.Dispose();
        }
    }
}
