// Stand-in for Unity's UnityEngine.Networking web requests (UnityWebRequest, DownloadHandler,
// DownloadHandlerFile): real HTTP through System.Net.Http on a background task. The game's fixed
// manifest hosts (game-updates.example, updates.example) are sent to the base URL in the
// environment variable DUNYAKLASIK_UPDATE_HOST (e.g. http://127.0.0.1:8765) with the same path and
// query; without it they fail like any unreachable host.
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class DownloadHandler
    {
        private readonly MemoryStream data = new MemoryStream();

        internal DownloadHandler()
        {
        }

        // The body as UTF-8 text once the request is done.
        public string text => Encoding.UTF8.GetString(data.ToArray());

        internal virtual Stream Open() => data;

        internal virtual void Close(bool aborted) { }
    }

    public sealed class DownloadHandlerFile : DownloadHandler
    {
        private readonly string path;
        private FileStream file;

        public DownloadHandlerFile(string path)
        {
            this.path = path;
        }

        public bool removeFileOnAbort { get; set; }

        internal override Stream Open()
        {
            file = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read);
            return file;
        }

        internal override void Close(bool aborted)
        {
            file?.Dispose();
            file = null;
            if (aborted && removeFileOnAbort)
            {
                try { File.Delete(path); } catch { }
            }
        }
    }

    public sealed class UnityWebRequestAsyncOperation : AsyncOperation
    {
        private readonly UnityWebRequest request;

        internal UnityWebRequestAsyncOperation(UnityWebRequest request)
        {
            this.request = request;
        }

        public override bool isDone => request.isDoneInternal;

        public float progress => request.progressInternal;
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result
        {
            InProgress,
            Success,
            ConnectionError,
            ProtocolError,
            DataProcessingError
        }

        private const string UpdateHostVariable = "DUNYAKLASIK_UPDATE_HOST";
        private static readonly string[] RedirectedHosts = { "game-updates.example", "updates.example" };
        private static HttpClient httpClient;
        private static HttpClient directClient;

        private readonly string url;
        private readonly string method;
        private CancellationTokenSource cancel;
        private volatile bool done;
        private volatile bool aborted;
        private long received;
        private long expected = -1;
        private volatile Result state = Result.InProgress;
        private volatile string errorText;

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        public static UnityWebRequest Get(string uri)
        {
            return new UnityWebRequest(uri, "GET") { downloadHandler = new DownloadHandler() };
        }

        // Seconds for the whole request; 0 means no timeout.
        public int timeout { get; set; }

        public DownloadHandler downloadHandler { get; set; }

        public Result result => state;

        public string error => errorText;

        public ulong downloadedBytes => (ulong)Interlocked.Read(ref received);

        internal bool isDoneInternal => done;

        internal float progressInternal
        {
            get
            {
                if (done) return 1f;
                long total = Interlocked.Read(ref expected);
                return total > 0 ? Math.Min(1f, (float)Interlocked.Read(ref received) / total) : 0f;
            }
        }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var operation = new UnityWebRequestAsyncOperation(this);
            cancel = new CancellationTokenSource();
            if (timeout > 0) cancel.CancelAfter(TimeSpan.FromSeconds(timeout));
            CancellationToken token = cancel.Token;
            Task.Run(() => RunAsync(token));
            return operation;
        }

        private async Task RunAsync(CancellationToken token)
        {
            Stream sink = null;
            try
            {
                Uri target = ResolveTarget(url);
                if (target == null)
                {
                    Finish(Result.ConnectionError, "Cannot resolve destination host");
                    return;
                }
                HttpClient client = Client(target.IsLoopback);
                using (var message = new HttpRequestMessage(new HttpMethod(method), target))
                using (HttpResponseMessage response = await client.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false))
                {
                    if (response.Content.Headers.ContentLength.HasValue)
                    {
                        Interlocked.Exchange(ref expected, response.Content.Headers.ContentLength.Value);
                    }
                    try
                    {
                        sink = downloadHandler.Open();
                    }
                    catch (Exception ex)
                    {
                        Finish(Result.DataProcessingError, ex.Message);
                        return;
                    }
                    using (Stream body = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    {
                        byte[] buffer = new byte[81920];
                        int read;
                        while ((read = await body.ReadAsync(buffer, 0, buffer.Length, token).ConfigureAwait(false)) > 0)
                        {
                            sink.Write(buffer, 0, read);
                            Interlocked.Add(ref received, read);
                        }
                    }
                    sink.Flush();
                    downloadHandler.Close(false);
                    sink = null;
                    int code = (int)response.StatusCode;
                    if (code >= 400)
                    {
                        Finish(Result.ProtocolError, string.Format("HTTP/1.1 {0} {1}", code, response.ReasonPhrase));
                    }
                    else
                    {
                        Finish(Result.Success, null);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                if (sink != null) downloadHandler.Close(true);
                Finish(Result.ConnectionError, aborted ? "Request aborted" : "Request timeout");
            }
            catch (Exception ex)
            {
                if (sink != null) downloadHandler.Close(true);
                Finish(Result.ConnectionError, "Cannot connect to destination host (" + Innermost(ex).Message + ")");
            }
        }

        private void Finish(Result outcome, string message)
        {
            errorText = message;
            state = outcome;
            done = true;
        }

        private static Exception Innermost(Exception ex)
        {
            while (ex.InnerException != null) ex = ex.InnerException;
            return ex;
        }

        // The manifest hosts go to DUNYAKLASIK_UPDATE_HOST when it is set and nowhere otherwise.
        internal static Uri ResolveTarget(string url)
        {
            var uri = new Uri(url, UriKind.Absolute);
            if (Array.IndexOf(RedirectedHosts, uri.Host.ToLowerInvariant()) < 0)
            {
                return uri;
            }
            string baseUrl = Environment.GetEnvironmentVariable(UpdateHostVariable);
            if (string.IsNullOrEmpty(baseUrl))
            {
                return null;
            }
            return new Uri(baseUrl.TrimEnd('/') + uri.PathAndQuery, UriKind.Absolute);
        }

        private static HttpClient Client(bool loopback)
        {
            if (loopback)
            {
                return directClient ?? (directClient = new HttpClient(new HttpClientHandler { UseProxy = false }) { Timeout = Timeout.InfiniteTimeSpan });
            }
            return httpClient ?? (httpClient = new HttpClient { Timeout = Timeout.InfiniteTimeSpan });
        }

        /// <summary>
        /// This stub only cancels a request that is still running, marking it aborted so it ends
        /// with "Request aborted"; Unity's Dispose also disposes the attached download handler by
        /// default, which this stub leaves open.
        /// </summary>
        public void Dispose()
        {
            if (!done && cancel != null)
            {
                aborted = true;
                cancel.Cancel();
            }
        }
    }
}
