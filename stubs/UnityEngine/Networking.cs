// Stands in for Unity's UnityEngine.Networking (UnityWebRequest, DownloadHandler, WWWForm) over one shared HttpClient; Engine.HostMap sends mapped host names to this machine.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine.Networking;

namespace UnityEngine
{
    // Text fields and binary parts, sent as multipart/form-data.
    public class WWWForm
    {
        readonly List<(string name, byte[] data, string file, string mime)> parts = new List<(string, byte[], string, string)>();
        readonly string boundary = "----UnityForm" + Guid.NewGuid().ToString("N");
        public bool containsFiles { get; private set; }
        public void AddField(string fieldName, string value) => AddField(fieldName, value, Encoding.UTF8);
        public void AddField(string fieldName, string value, Encoding e) => parts.Add((fieldName, e.GetBytes(value ?? ""), null, "text/plain; charset=\"utf-8\""));
        public void AddField(string fieldName, int i) => AddField(fieldName, i.ToString());
        public void AddBinaryData(string fieldName, byte[] contents, string fileName = null, string mimeType = null)
        {
            containsFiles = true;
            parts.Add((fieldName, contents ?? new byte[0], fileName ?? "file.dat", mimeType ?? "application/octet-stream"));
        }
        /// <summary>
        /// headers always gives multipart/form-data, and data always builds a multipart body, even
        /// when only AddField was called. Unity instead uses application/x-www-form-urlencoded with
        /// a url-encoded body when containsFiles is false.
        /// </summary>
        public Dictionary<string, string> headers => new Dictionary<string, string> { ["Content-Type"] = "multipart/form-data; boundary=" + boundary };
        public byte[] data
        {
            get
            {
                var ms = new MemoryStream();
                void W(string s) { var b = Encoding.UTF8.GetBytes(s); ms.Write(b, 0, b.Length); }
                foreach (var p in parts)
                {
                    W("--" + boundary + "\r\nContent-Disposition: form-data; name=\"" + p.name + "\"");
                    if (p.file != null) W("; filename=\"" + p.file + "\"");
                    W("\r\nContent-Type: " + p.mime + "\r\n\r\n");
                    ms.Write(p.data, 0, p.data.Length);
                    W("\r\n");
                }
                W("--" + boundary + "--\r\n");
                return ms.ToArray();
            }
        }
    }
}

namespace UnityEngine.Networking
{
    public class DownloadHandler : IDisposable
    {
        internal byte[] bytes;
        public byte[] data => bytes;
        public string text => bytes == null ? "" : Encoding.UTF8.GetString(bytes);
        public bool isDone { get; internal set; }
        public void Dispose() { }
    }
    public class DownloadHandlerBuffer : DownloadHandler { }

    public class UploadHandler : IDisposable
    {
        internal byte[] bytes;
        public byte[] data => bytes;
        public string contentType;
        public void Dispose() { }
    }
    public class UploadHandlerRaw : UploadHandler { public UploadHandlerRaw(byte[] data) { bytes = data; } }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }
    }

    // Sent on a worker task; the outcome is applied on the main thread in a later frame, as Unity does (a fixed-step frame waits for it).
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }
        public const string kHttpVerbGET = "GET", kHttpVerbPOST = "POST", kHttpVerbPUT = "PUT", kHttpVerbHEAD = "HEAD", kHttpVerbDELETE = "DELETE";
        // pooled connections are dropped idle before the server stand-in closes them (15 s), so none is sent on a closing one
        static readonly HttpClient http = new HttpClient(new SocketsHttpHandler { UseCookies = false, PooledConnectionIdleTimeout = TimeSpan.FromSeconds(5) }) { Timeout = Timeout.InfiniteTimeSpan };

        readonly Dictionary<string, string> reqHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, string> respHeaders;
        UnityWebRequestAsyncOperation op;
        CancellationTokenSource cts;
        volatile bool aborted;

        public string url { get; set; }
        public string method { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public int timeout { get; set; }
        public bool isDone { get; private set; }
        public Result result { get; private set; } = Result.InProgress;
        public bool isNetworkError => result == Result.ConnectionError;
        public bool isHttpError => result == Result.ProtocolError;
        public string error { get; private set; }
        public long responseCode { get; private set; }

        public UnityWebRequest() { method = kHttpVerbGET; }
        public UnityWebRequest(string url) : this() { this.url = url; }
        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }
        public UnityWebRequest(string url, string method, DownloadHandler downloadHandler, UploadHandler uploadHandler) : this(url, method) { this.downloadHandler = downloadHandler; this.uploadHandler = uploadHandler; }

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, kHttpVerbGET, new DownloadHandlerBuffer(), null);
        public static UnityWebRequest Post(string uri, WWWForm formData)
        {
            var up = new UploadHandlerRaw(formData.data) { contentType = formData.headers["Content-Type"] };
            return new UnityWebRequest(uri, kHttpVerbPOST, new DownloadHandlerBuffer(), up);
        }

        public void SetRequestHeader(string name, string value)
        {
            if (op != null) throw new InvalidOperationException("UnityWebRequest has already been sent and its request headers cannot be altered");
            reqHeaders[name] = value;
        }
        public string GetResponseHeader(string name) => respHeaders != null && respHeaders.TryGetValue(name, out var v) ? v : null;

        // A host named in Engine.HostMap is sent to its mapped base address, keeping path and query.
        internal static string Target(string url)
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out var u) || u.IsFile) return url;
            lock (Engine.HostMap)
                if (Engine.HostMap.TryGetValue(u.Host, out var b)) return b.TrimEnd('/') + u.PathAndQuery;
            return url;
        }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (op != null) throw new InvalidOperationException("UnityWebRequest has already been sent; cannot begin sending the request again");
            op = new UnityWebRequestAsyncOperation { webRequest = this };
            cts = timeout > 0 ? new CancellationTokenSource(TimeSpan.FromSeconds(timeout)) : new CancellationTokenSource();
            string target = Target(url), verb = method ?? kHttpVerbGET;
            var headers = new Dictionary<string, string>(reqHeaders, StringComparer.OrdinalIgnoreCase);
            byte[] body = uploadHandler?.bytes;
            string ctype = uploadHandler?.contentType;
            Engine.Busy(1);
            Task.Run(() => Run(target, verb, headers, body, ctype));
            return op;
        }

        async Task Run(string target, string verb, Dictionary<string, string> headers, byte[] body, string ctype)
        {
            long code = 0; byte[] data = null; string err = null; var res = Result.Success;
            var rh = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                if (Uri.TryCreate(target, UriKind.Absolute, out var fu) && fu.IsFile)
                {
                    if (File.Exists(fu.LocalPath)) data = File.ReadAllBytes(fu.LocalPath);
                    else { res = Result.ConnectionError; err = "Cannot connect to destination host"; }
                }
                else
                {
                    using var msg = new HttpRequestMessage(new HttpMethod(verb), target);
                    if (body != null)
                    {
                        msg.Content = new ByteArrayContent(body);
                        if (ctype != null) msg.Content.Headers.TryAddWithoutValidation("Content-Type", ctype);
                    }
                    foreach (var h in headers)
                    {
                        if (msg.Content != null && h.Key.StartsWith("Content-", StringComparison.OrdinalIgnoreCase))
                        { msg.Content.Headers.Remove(h.Key); msg.Content.Headers.TryAddWithoutValidation(h.Key, h.Value); }
                        else msg.Headers.TryAddWithoutValidation(h.Key, h.Value);
                    }
                    using var resp = await http.SendAsync(msg, cts.Token);
                    data = await resp.Content.ReadAsByteArrayAsync(cts.Token);
                    code = (long)resp.StatusCode;
                    foreach (var h in resp.Headers) rh[h.Key] = string.Join(", ", h.Value);
                    foreach (var h in resp.Content.Headers) rh[h.Key] = string.Join(", ", h.Value);
                    if (code >= 400) { res = Result.ProtocolError; err = "HTTP/1.1 " + code + " " + resp.ReasonPhrase; }
                }
            }
            catch (OperationCanceledException) { res = Result.ConnectionError; err = aborted ? "Request aborted" : "Request timeout"; data = null; }
            catch (HttpRequestException e)
            {
                res = Result.ConnectionError; data = null;
                err = e.InnerException is SocketException se && (se.SocketErrorCode == SocketError.HostNotFound || se.SocketErrorCode == SocketError.TryAgain)
                    ? "Cannot resolve destination host" : "Cannot connect to destination host";
            }
            catch (Exception e) { res = Result.ConnectionError; err = e.Message; data = null; }
            finally
            {
                Engine.Post(() =>
                {
                    responseCode = code; error = err; result = res; respHeaders = rh;
                    if (downloadHandler != null) { downloadHandler.bytes = data; downloadHandler.isDone = true; }
                    isDone = true;
                    op.Complete();
                });
                Engine.Busy(-1);
            }
        }

        public void Abort() { aborted = true; cts?.Cancel(); }
        /// <summary>
        /// Dispose only aborts a request that is still in flight and leaves downloadHandler and
        /// uploadHandler alone. Unity also disposes both handlers by default, because
        /// disposeDownloadHandlerOnDispose and disposeUploadHandlerOnDispose start out true.
        /// </summary>
        public void Dispose() { if (op != null && !isDone) Abort(); }
    }
}
