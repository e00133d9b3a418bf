// Stand-in for the Unity engine: UnityWebRequest, with real HTTP(S) (HttpClient) and file:// requests. A
// request runs on a background task; the frame loop sees it finish at the start of a frame, so the game's
// code only ever runs on the loop's thread. An HTTP status of 400 or more is a ProtocolError; no connection,
// an unknown host, a timeout or a missing file is a ConnectionError with response code 0.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UnityWebRequestAsyncOperation : AsyncOperation { }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        readonly string url, method;
        readonly List<KeyValuePair<string, string>> headers = new List<KeyValuePair<string, string>>();
        Task<Outcome> task;
        CancellationTokenSource cancel;
        UnityWebRequestAsyncOperation op;

        /// <summary>Timeout in seconds; 0 waits as long as it takes.</summary>
        public int timeout { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        public long responseCode { get; private set; }

        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, "GET") { downloadHandler = new DownloadHandlerBuffer() };

        public void SetRequestHeader(string name, string value) => headers.Add(new KeyValuePair<string, string>(name, value));

        /// <summary>
        /// A second call starts another request and tracks the request again, whereas Unity throws
        /// an InvalidOperationException once a request has been sent.
        /// </summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            op = new UnityWebRequestAsyncOperation();
            cancel = new CancellationTokenSource();
            if (timeout > 0) cancel.CancelAfter(TimeSpan.FromSeconds(timeout));
            string u = url, m = method;
            var hs = headers.ToArray();
            byte[] body = uploadHandler?.data;
            var token = cancel.Token;
            task = Task.Run(() => Run(u, m, hs, body, token));
            lock (inFlight) inFlight.Add(this);
            return op;
        }

        /// <summary>An unfinished request is aborted.</summary>
        public void Dispose()
        {
            lock (inFlight) inFlight.Remove(this);
            if (task != null && !task.IsCompleted) cancel.Cancel();
        }

        // ---- the frame loop's side ----
        static readonly List<UnityWebRequest> inFlight = new List<UnityWebRequest>();

        static UnityWebRequest()
        {
            Engine.EarlyUpdate += Finish;
            Engine.Resetting += () =>
            {
                UnityWebRequest[] all;
                lock (inFlight) { all = inFlight.ToArray(); inFlight.Clear(); }
                foreach (var r in all) r.cancel.Cancel();
            };
        }

        static void Finish()
        {
            UnityWebRequest[] done;
            lock (inFlight)
            {
                done = inFlight.FindAll(r => r.task.IsCompleted).ToArray();
                foreach (var r in done) inFlight.Remove(r);
            }
            foreach (var r in done)
            {
                var o = r.task.Result;
                r.result = o.result;
                r.responseCode = o.code;
                r.error = o.error;
                if (r.downloadHandler != null) r.downloadHandler.data = o.body;
                r.op.Complete();
            }
        }

        // ---- the background task ----
        struct Outcome { public Result result; public long code; public string error; public byte[] body; }

        static readonly HttpClient http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };

        static Outcome Fail(string error) => new Outcome { result = Result.ConnectionError, error = error };

        static async Task<Outcome> Run(string url, string method, KeyValuePair<string, string>[] headers, byte[] body, CancellationToken token)
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return Fail("Cannot resolve destination host");
            if (uri.IsFile)
            {
                try { return new Outcome { result = Result.Success, code = 200, body = File.ReadAllBytes(uri.LocalPath) }; }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { return Fail("Cannot connect to destination host"); }
            }
            if (uri.Scheme != "http" && uri.Scheme != "https") return Fail("Unsupported protocol");
            try
            {
                using (var req = new HttpRequestMessage(new HttpMethod(method), uri))
                {
                    if (body != null) req.Content = new ByteArrayContent(body);
                    foreach (var h in headers)
                        if (!req.Headers.TryAddWithoutValidation(h.Key, h.Value) && req.Content != null)
                        {
                            req.Content.Headers.Remove(h.Key);
                            req.Content.Headers.TryAddWithoutValidation(h.Key, h.Value);
                        }
                    using (var resp = await http.SendAsync(req, token))
                    {
                        var data = await resp.Content.ReadAsByteArrayAsync(token);
                        int code = (int)resp.StatusCode;
                        if (code < 400) return new Outcome { result = Result.Success, code = code, body = data };
                        return new Outcome { result = Result.ProtocolError, code = code, body = data,
                                             error = "HTTP/1.1 " + code + " " + resp.ReasonPhrase };
                    }
                }
            }
            catch (OperationCanceledException) { return Fail("Request timeout"); }
            catch (HttpRequestException e) when (e.HttpRequestError == HttpRequestError.NameResolutionError) { return Fail("Cannot resolve destination host"); }
            catch (Exception) { return Fail("Cannot connect to destination host"); }
        }
    }

    public class DownloadHandler
    {
        /// <summary>
        /// Unity exposes the received bytes as a public read-only data property; in this stub they
        /// are internal, so game code reads a response only through text.
        /// </summary>
        internal byte[] data;
        /// <summary>The received bytes as UTF-8 text.</summary>
        public string text
        {
            get
            {
                if (data == null) return "";
                int skip = data.Length >= 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF ? 3 : 0;
                return Encoding.UTF8.GetString(data, skip, data.Length - skip);
            }
        }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler { }

    public class UploadHandler
    {
        /// <summary>
        /// Unity lets callers read the body to upload through a public read-only data property; in
        /// this stub it is internal.
        /// </summary>
        internal byte[] data;
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) { this.data = data; }
    }
}
