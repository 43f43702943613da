// Stand-in for UnityEngine.Networking (UnityWebRequestModule, UnityWebRequestTextureModule): UnityWebRequest and
// its handlers, handing the real request to System.Net.Http.HttpClient off the main thread. The yieldable
// operation's isDone flips when the reply (or the failure) is in; bodies are not decompressed, as on Windows.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public const string kHttpVerbGET = "GET", kHttpVerbHEAD = "HEAD", kHttpVerbPOST = "POST", kHttpVerbPUT = "PUT", kHttpVerbCREATE = "CREATE", kHttpVerbDELETE = "DELETE";
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        private static readonly HttpClient s_client = new HttpClient(new SocketsHttpHandler
        {
            AllowAutoRedirect = true,
            MaxAutomaticRedirections = 32,
            AutomaticDecompression = DecompressionMethods.None,
            UseCookies = false,
            PooledConnectionLifetime = TimeSpan.FromMinutes(1),
        }) { Timeout = Timeout.InfiniteTimeSpan };

        private readonly Dictionary<string, string> _requestHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, string> _responseHeaders;
        private UnityWebRequestAsyncOperation _operation;
        private CancellationTokenSource _cts;
        private volatile bool _isDone;
        private long _responseCode;
        private string _error;
        private Result _result = Result.InProgress;
        private string _method = kHttpVerbGET;

        public UnityWebRequest() { }
        public UnityWebRequest(string url) { this.url = url; }
        public UnityWebRequest(Uri uri) { url = uri?.AbsoluteUri; }
        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }
        public UnityWebRequest(string url, string method, DownloadHandler downloadHandler, UploadHandler uploadHandler)
        { this.url = url; this.method = method; this.downloadHandler = downloadHandler; this.uploadHandler = uploadHandler; }

        public string url { get; set; }
        public Uri uri { get => url == null ? null : new Uri(url); set => url = value?.AbsoluteUri; }
        public string method
        {
            get => _method;
            set { CheckModifiable(); _method = string.IsNullOrEmpty(value) ? kHttpVerbGET : value.ToUpperInvariant(); }
        }
        public UploadHandler uploadHandler { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public int timeout { get; set; }
        /// <summary>
        /// This stub stores redirectLimit but never reads it: the shared client always follows up
        /// to 32 redirects for every request, whereas Unity applies this limit per request.
        /// </summary>
        public int redirectLimit { get; set; } = 32;
        public bool useHttpContinue { get; set; } = true;
        public bool chunkedTransfer { get; set; }
        public bool disposeDownloadHandlerOnDispose { get; set; } = true;
        public bool disposeUploadHandlerOnDispose { get; set; } = true;
        public bool isModifiable => _operation == null;

        public bool isDone => _isDone;
        public long responseCode => _responseCode;
        public string error => _error;
        public Result result => _result;
        public bool isNetworkError => _result == Result.ConnectionError;
        public bool isHttpError => _result == Result.ProtocolError;
        /// <summary>
        /// This stub gives only three values: -1 before sending, 0 while the request is in flight
        /// and 1 once it is done, with nothing in between. Unity reports partial download progress
        /// as bytes arrive.
        /// </summary>
        public float downloadProgress => _isDone ? 1f : (_operation == null ? -1f : 0f);
        public float uploadProgress => _isDone ? 1f : (_operation == null ? -1f : 0f);
        public ulong downloadedBytes => (ulong)(downloadHandler?.data?.Length ?? 0);
        public ulong uploadedBytes => _isDone ? (ulong)(uploadHandler?.data?.Length ?? 0) : 0;

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, kHttpVerbGET, new DownloadHandlerBuffer(), null);
        public static UnityWebRequest Delete(string uri) => new UnityWebRequest(uri, kHttpVerbDELETE);
        public static UnityWebRequest Head(string uri) => new UnityWebRequest(uri, kHttpVerbHEAD);
        public static UnityWebRequest Put(string uri, byte[] bodyData) =>
            new UnityWebRequest(uri, kHttpVerbPUT, new DownloadHandlerBuffer(), new UploadHandlerRaw(bodyData));
        public static UnityWebRequest Put(string uri, string bodyData) => Put(uri, Encoding.UTF8.GetBytes(bodyData ?? ""));
        /// <summary>A string body is sent form-encoded, as Unity does.</summary>
        public static UnityWebRequest Post(string uri, string postData) =>
            new UnityWebRequest(uri, kHttpVerbPOST, new DownloadHandlerBuffer(),
                new UploadHandlerRaw(Encoding.UTF8.GetBytes(postData ?? "")) { contentType = "application/x-www-form-urlencoded" });

        public void SetRequestHeader(string name, string value)
        {
            CheckModifiable();
            if (string.IsNullOrEmpty(name)) throw new ArgumentException("Cannot set a Request Header with a null or empty name");
            _requestHeaders[name] = value;
        }

        public string GetRequestHeader(string name) => _requestHeaders.TryGetValue(name, out var v) ? v : null;
        public string GetResponseHeader(string name) =>
            _responseHeaders != null && _responseHeaders.TryGetValue(name, out var v) ? v : null;
        /// <summary>Null until a response has arrived; keys as the server named them, values comma-joined.</summary>
        public Dictionary<string, string> GetResponseHeaders() => _responseHeaders == null ? null : new Dictionary<string, string>(_responseHeaders);

        private void CheckModifiable()
        {
            if (_operation != null) throw new InvalidOperationException("UnityWebRequest has already been sent and its request parameters can no longer be modified");
        }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (_operation != null) throw new InvalidOperationException("UnityWebRequest has already been sent; cannot begin sending the request again");
            _operation = new UnityWebRequestAsyncOperation(this);
            _cts = new CancellationTokenSource();
            if (timeout > 0) _cts.CancelAfter(TimeSpan.FromSeconds(timeout));
            var token = _cts.Token;
            HttpRequestMessage message;
            try { message = BuildMessage(); }
            catch (Exception ex) { Fail(Result.ConnectionError, ex is UriFormatException || ex is ArgumentException ? "Malformed URL" : ex.Message); return _operation; }
            Task.Run(async () =>
            {
                try
                {
                    using (message)
                    using (var response = await s_client.SendAsync(message, HttpCompletionOption.ResponseContentRead, token).ConfigureAwait(false))
                    {
                        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        foreach (var h in response.Headers.Concat(response.Content.Headers)) headers[h.Key] = string.Join(", ", h.Value);
                        var body = await response.Content.ReadAsByteArrayAsync(token).ConfigureAwait(false);
                        downloadHandler?.Receive(body, response.Content.Headers.ContentType?.ToString());
                        _responseHeaders = headers;
                        _responseCode = (long)response.StatusCode;
                        if (_responseCode >= 400)
                        {
                            _error = $"HTTP/1.1 {_responseCode} {response.ReasonPhrase}";
                            _result = Result.ProtocolError;
                        }
                        else _result = Result.Success;
                    }
                }
                catch (OperationCanceledException)
                {
                    _error = _aborted ? "Request aborted" : "Request timeout";
                    _result = Result.ConnectionError;
                }
                catch (HttpRequestException ex)
                {
                    var socket = ex.InnerException as SocketException ?? ex.InnerException?.InnerException as SocketException;
                    _error = socket?.SocketErrorCode == SocketError.HostNotFound ? "Cannot resolve destination host"
                        : socket != null ? "Cannot connect to destination host" : ex.Message;
                    _result = Result.ConnectionError;
                }
                catch (Exception ex)
                {
                    _error = ex.Message;
                    _result = Result.ConnectionError;
                }
                finally
                {
                    if (downloadHandler != null)
                    {
                        if (downloadHandler.data == null) downloadHandler.Receive(Array.Empty<byte>(), null);
                        downloadHandler.m_IsDone = true;
                    }
                    _isDone = true;
                    _operation.MarkDone();
                }
            });
            return _operation;
        }

        private volatile bool _aborted;

        private HttpRequestMessage BuildMessage()
        {
            var msg = new HttpRequestMessage(new HttpMethod(_method), new Uri(url, UriKind.Absolute));
            var body = uploadHandler?.data;
            if (body != null)
            {
                msg.Content = new ByteArrayContent(body);
                var type = GetRequestHeader("Content-Type") ?? uploadHandler.contentType ?? "application/octet-stream";
                msg.Content.Headers.TryAddWithoutValidation("Content-Type", type);
            }
            foreach (var h in _requestHeaders)
            {
                if (h.Key.StartsWith("Content-", StringComparison.OrdinalIgnoreCase))
                {
                    if (msg.Content != null && !h.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase) && !h.Key.Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
                        msg.Content.Headers.TryAddWithoutValidation(h.Key, h.Value);
                }
                else msg.Headers.TryAddWithoutValidation(h.Key, h.Value);
            }
            if (!_requestHeaders.ContainsKey("User-Agent"))
                msg.Headers.TryAddWithoutValidation("User-Agent", $"UnityPlayer/{Application.unityVersion} (UnityWebRequest/1.0, libcurl/7.84.0-DEV)");
            return msg;
        }

        private void Fail(Result result, string error)
        {
            if (downloadHandler != null && downloadHandler.data == null) downloadHandler.Receive(Array.Empty<byte>(), null);
            _error = error;
            _result = result;
            _isDone = true;
            _operation.MarkDone();
        }

        public void Abort()
        {
            if (_operation == null || _isDone) return;
            _aborted = true;
            try { _cts?.Cancel(); } catch (ObjectDisposedException) { }
        }

        public void Dispose()
        {
            Abort();
            if (disposeDownloadHandlerOnDispose) downloadHandler?.Dispose();
            if (disposeUploadHandlerOnDispose) uploadHandler?.Dispose();
        }

        /// <summary>
        /// This stub escapes through Uri.EscapeDataString, so a space becomes %20. Unity's
        /// EscapeURL writes a space as +.
        /// </summary>
        public static string EscapeURL(string s) => Uri.EscapeDataString(s ?? "");
        public static string UnEscapeURL(string s) => Uri.UnescapeDataString(s ?? "");
    }

    public sealed class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal UnityWebRequestAsyncOperation(UnityWebRequest request) { webRequest = request; }
        public UnityWebRequest webRequest { get; }
    }

    /// <summary>Holds the received body; after a failed request (no body) data is empty and text "".</summary>
    public abstract class DownloadHandler : IDisposable
    {
        private byte[] _data;
        private string _contentType;
        internal volatile bool m_IsDone;

        public bool isDone => m_IsDone;
        public byte[] data => GetData();
        public string text => GetText();
        public string error => null;

        protected virtual byte[] GetData() => _data;
        protected virtual string GetText()
        {
            var d = GetData();
            if (d == null) return null;
            var enc = Encoding.UTF8;
            var charset = _contentType?.Split(';').Select(p => p.Trim()).FirstOrDefault(p => p.StartsWith("charset=", StringComparison.OrdinalIgnoreCase));
            if (charset != null) { try { enc = Encoding.GetEncoding(charset.Substring(8).Trim('"')); } catch (ArgumentException) { } }
            return enc.GetString(d);
        }

        internal virtual void Receive(byte[] body, string contentType) { _data = body; _contentType = contentType; }
        public virtual void Dispose() { }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler
    {
        public static string GetContent(UnityWebRequest www) => www.downloadHandler?.text;
    }

    /// <summary>The texture is made on first read (on the main thread) from the received PNG/JPEG.</summary>
    public sealed class DownloadHandlerTexture : DownloadHandler
    {
        private Texture2D _texture;
        private readonly bool _readable;
        public DownloadHandlerTexture() : this(true) { }
        public DownloadHandlerTexture(bool readable) { _readable = readable; }

        public Texture2D texture
        {
            get
            {
                if (_texture == null && data != null)
                {
                    var t = new Texture2D(2, 2);
                    if (t.LoadImage(data, !_readable)) _texture = t;
                    else Debug.LogError("Texture data could not be decoded.");
                }
                return _texture;
            }
        }

        public static Texture2D GetContent(UnityWebRequest www) =>
            (www.downloadHandler as DownloadHandlerTexture)?.texture ?? throw new InvalidOperationException("The request has no DownloadHandlerTexture.");
    }

    public abstract class UploadHandler : IDisposable
    {
        public byte[] data { get; protected set; }
        public string contentType { get; set; }
        /// <summary>
        /// Upload progress is fixed at 1 in this stub, even before the request is sent. Unity
        /// reports how much of the body has actually gone out.
        /// </summary>
        public float progress => 1f;
        public virtual void Dispose() { }
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) { this.data = data; }
    }

    public static class UnityWebRequestTexture
    {
        public static UnityWebRequest GetTexture(string uri) => GetTexture(uri, false);
        public static UnityWebRequest GetTexture(string uri, bool nonReadable) =>
            new UnityWebRequest(uri, UnityWebRequest.kHttpVerbGET, new DownloadHandlerTexture(!nonReadable), null);
    }
}
