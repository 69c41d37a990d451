// Stand-in for the Unity engine's web requests (UnityEngine.Networking.UnityWebRequest, DownloadHandler,
// UnityWebRequestAsyncOperation): replacement, real HTTP through HttpClient. Only hosts on this machine (localhost,
// loopback addresses) are contacted, and local files (file://) read as the engine reads them; any other host fails at
// once as unreachable, so no run reaches past the machine.
using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking {
    public class DownloadHandler {
        internal volatile byte[] bytes;
        public byte[] data => bytes;
        public string text => bytes == null ? null : System.Text.Encoding.UTF8.GetString(bytes);
    }

    public class DownloadHandlerBuffer : DownloadHandler { }

    public class UnityWebRequestAsyncOperation : AsyncOperation {
    }

    public class UnityWebRequest : IDisposable {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        public const string kHttpVerbGET = "GET";
        static readonly HttpClient client = new HttpClient(new SocketsHttpHandler { UseProxy = false }) { Timeout = Timeout.InfiniteTimeSpan };

        CancellationTokenSource cancel;
        volatile bool done;

        public UnityWebRequest(string url, string method, DownloadHandler downloadHandler) {
            this.url = url;
            this.method = method;
            this.downloadHandler = downloadHandler;
        }

        public string url { get; set; }
        public string method { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public string error { get; private set; }
        public Result result { get; private set; } = Result.InProgress;
        public bool isDone => done;
        public bool isNetworkError => result == Result.ConnectionError;
        public bool isHttpError => result == Result.ProtocolError;

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, kHttpVerbGET, new DownloadHandlerBuffer());

        /// <summary>
        /// Unity throws InvalidOperationException when a request is sent a second time; this stub
        /// has no such check and sends again on every call.
        /// </summary>
        public UnityWebRequestAsyncOperation SendWebRequest() {
            var op = new UnityWebRequestAsyncOperation();
            Uri uri = ParseUrl(url);
            if (uri == null || !IsLocal(uri)) {
                Finish(op, Result.ConnectionError, uri == null ? "Cannot parse URL" : "Cannot resolve destination host");
                return op;
            }
            cancel = new CancellationTokenSource();
            Task.Run(() => Send(op, uri));
            return op;
        }

        async Task Send(UnityWebRequestAsyncOperation op, Uri uri) {
            try {
                if (uri.IsFile) {
                    if (downloadHandler != null) downloadHandler.bytes = await System.IO.File.ReadAllBytesAsync(uri.LocalPath, cancel.Token).ConfigureAwait(false);
                    Finish(op, Result.Success, null);
                    return;
                }
                using (var msg = new HttpRequestMessage(new HttpMethod(method), uri)) {
                    using (var resp = await client.SendAsync(msg, cancel.Token).ConfigureAwait(false)) {
                        byte[] body = await resp.Content.ReadAsByteArrayAsync(cancel.Token).ConfigureAwait(false);
                        if (downloadHandler != null) downloadHandler.bytes = body;
                        int code = (int)resp.StatusCode;
                        if (code >= 400) Finish(op, Result.ProtocolError, "HTTP/1.1 " + code + " " + resp.ReasonPhrase);
                        else Finish(op, Result.Success, null);
                    }
                }
            } catch (OperationCanceledException) {
                Finish(op, Result.ConnectionError, "Request aborted");
            } catch (Exception e) {
                Finish(op, Result.ConnectionError, e is HttpRequestException ? "Cannot connect to destination host" : e.Message);
            }
        }

        void Finish(UnityWebRequestAsyncOperation op, Result r, string err) {
            result = r;
            error = err;
            done = true;
            op.progress = 1f;
            op.isDone = true;
        }

        static Uri ParseUrl(string url) {
            if (string.IsNullOrEmpty(url)) return null;
            if (!url.Contains("://")) url = "http://" + url;
            return Uri.TryCreate(url, UriKind.Absolute, out Uri u) && (u.Scheme == "http" || u.Scheme == "https" || u.IsFile) ? u : null;
        }

        internal static bool IsLocal(Uri uri) => uri.IsFile ? uri.IsLoopback : IsLocalHost(uri.Host);
        internal static bool IsLocalHost(string host) {
            host = host.Trim('[', ']');
            if (string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase)) return true;
            return IPAddress.TryParse(host, out IPAddress ip) && IPAddress.IsLoopback(ip);
        }

        /// <summary>
        /// Unity's Dispose aborts a request in flight, but here the token source is disposed
        /// without being cancelled first, and no Abort method exists.
        /// </summary>
        public void Dispose() { cancel?.Dispose(); cancel = null; }
    }
}

namespace UnityEngine {
    // Stand-in for the Unity engine's ICMP ping (UnityEngine.Ping): replacement, a real ping through
    // System.Net.NetworkInformation.Ping, only to loopback addresses; any other address never answers.
    public sealed class Ping {
        volatile bool done;
        volatile int ms = -1;

        public Ping(string address) {
            if (!Networking.UnityWebRequest.IsLocalHost(address ?? "")) return;
            System.Threading.Tasks.Task.Run(async () => {
                try {
                    using (var p = new System.Net.NetworkInformation.Ping()) {
                        var reply = await p.SendPingAsync(address, 4000);
                        if (reply.Status == System.Net.NetworkInformation.IPStatus.Success) ms = (int)reply.RoundtripTime;
                    }
                } catch (Exception) { }
                done = true;
            });
        }

        public bool isDone => done;
        public int time => ms;
    }
}
