// Stand-in for the Unity engine (UnityEngine.Networking): UnityWebRequest over a shared HttpClient, completing inside the player loop. Not Unity; plain holder/logic for this program.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public partial class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        static readonly HttpClient http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        readonly Dictionary<string, string> headers = new(StringComparer.OrdinalIgnoreCase);
        CancellationTokenSource cts;

        public string url { get; set; }
        public string method { get; set; }
        public int timeout { get; set; }   // seconds, 0 = none
        public DownloadHandler downloadHandler { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public Result result { get; private set; }
        public long responseCode { get; private set; }
        public string error { get; private set; }
        public bool isDone { get; private set; }

        public UnityWebRequest(string url) : this(url, "GET") { }
        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri) { downloadHandler = new DownloadHandlerBuffer() };
        public static string EscapeURL(string s) => WebUtility.UrlEncode(s);
        public void SetRequestHeader(string name, string value) => headers[name] = value;

        // The request runs on the thread pool; its outcome is applied on the main thread at the next frame.
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var op = new UnityWebRequestAsyncOperation(this);
            cts = new CancellationTokenSource();
            if (timeout > 0) cts.CancelAfter(timeout * 1000);
            int born = EngineHost.Run;
            Task.Run(() => Run(op, born));
            return op;
        }

        async Task Run(UnityWebRequestAsyncOperation op, int born)
        {
            long code = 0; byte[] body = null; string err = null; var res = Result.ConnectionError;
            try
            {
                using var msg = new HttpRequestMessage(new HttpMethod(method), url);
                if (uploadHandler != null) msg.Content = new ByteArrayContent(uploadHandler.data ?? Array.Empty<byte>());
                foreach (var h in headers)
                    if (!msg.Headers.TryAddWithoutValidation(h.Key, h.Value)) msg.Content?.Headers.TryAddWithoutValidation(h.Key, h.Value);
                if (msg.Content != null && msg.Content.Headers.ContentType == null && uploadHandler.contentType != null)
                    msg.Content.Headers.TryAddWithoutValidation("Content-Type", uploadHandler.contentType);
                using var resp = await http.SendAsync(msg, cts.Token);
                body = await resp.Content.ReadAsByteArrayAsync(cts.Token);
                code = (long)resp.StatusCode;
                res = resp.IsSuccessStatusCode ? Result.Success : Result.ProtocolError;
                if (res == Result.ProtocolError) err = $"HTTP/{resp.Version} {code} {resp.ReasonPhrase}";
            }
            catch (OperationCanceledException) { err = "Request timeout"; }
            catch (Exception e) { err = e.Message; }
            EngineHost.Post(born, () =>
            {
                responseCode = res == Result.ConnectionError ? 0 : code;
                result = res; error = err; isDone = true;
                if (downloadHandler != null) downloadHandler.bytes = body;
                op.Finish();
            });
        }

        /// <summary>
        /// Dispose here only cancels a send still in progress, which then finishes with the
        /// "Request timeout" error. Unity's Dispose also frees the request and, by default, its
        /// download and upload handlers.
        /// </summary>
        public void Dispose() => cts?.Cancel();
    }

    public partial class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; }
        internal UnityWebRequestAsyncOperation(UnityWebRequest r) { webRequest = r; }
    }

    public static partial class UnityWebRequestTexture
    {
        public static UnityWebRequest GetTexture(string uri) => new UnityWebRequest(uri) { downloadHandler = new DownloadHandlerTexture() };
    }
}
