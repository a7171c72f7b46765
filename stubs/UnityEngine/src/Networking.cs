// Stands in for Unity's web requests (UnityEngine.Networking): UnityWebRequest sends real HTTP
// with HttpClient; its completion is reported on the host's frame, as the engine does.
using System.Net.Http.Headers;
using System.Text;

namespace UnityEngine.Networking
{
    /// <summary>
    /// Form sections become multipart content. A sent request runs on HttpClient until
    /// FinishAnswered copies its status, body and error into the request and completes its
    /// operation.
    /// </summary>
    public interface IMultipartFormSection
    {
        string sectionName { get; }
        byte[] sectionData { get; }
        string fileName { get; }
        string contentType { get; }
    }

    public class MultipartFormDataSection : IMultipartFormSection
    {
        public MultipartFormDataSection(string name, string data, Encoding encoding, string contentType)
        { sectionName = name; sectionData = (encoding ?? Encoding.UTF8).GetBytes(data ?? ""); this.contentType = contentType; }
        public MultipartFormDataSection(string name, string data) : this(name, data, Encoding.UTF8, "text/plain; charset=utf-8") { }
        public MultipartFormDataSection(string name, byte[] data, string contentType = null) { sectionName = name; sectionData = data; this.contentType = contentType; }
        public string sectionName { get; }
        public byte[] sectionData { get; }
        public string fileName => null;
        public string contentType { get; }
    }

    public class MultipartFormFileSection : IMultipartFormSection
    {
        public MultipartFormFileSection(string name, byte[] data, string fileName, string contentType)
        { sectionName = name; sectionData = data; this.fileName = fileName; this.contentType = contentType ?? "application/octet-stream"; }
        public MultipartFormFileSection(string name, string data, Encoding encoding, string fileName)
            : this(name, (encoding ?? Encoding.UTF8).GetBytes(data ?? ""), fileName, "text/plain; charset=utf-8") { }
        public string sectionName { get; }
        public byte[] sectionData { get; }
        public string fileName { get; }
        public string contentType { get; }
    }

    public abstract class DownloadHandler : IDisposable
    {
        internal byte[] Data;
        public byte[] data => Data;
        public virtual string text => Data is null ? null : Encoding.UTF8.GetString(Data);
        public bool isDone { get; internal set; }
        public void Dispose() { }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler { }

    public abstract class UploadHandler : IDisposable
    {
        internal HttpContent Content;
        public void Dispose() { }
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) => Content = new ByteArrayContent(data ?? Array.Empty<byte>());
        public string contentType { get => Content.Headers.ContentType?.ToString(); set => Content.Headers.ContentType = MediaTypeHeaderValue.Parse(value); }
    }

    public sealed class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }
        public const string kHttpVerbGET = "GET", kHttpVerbPOST = "POST";
        static readonly HttpClient Client = new();
        internal static readonly List<UnityWebRequest> Pending = new();

        readonly Dictionary<string, string> _headers = new();
        CancellationTokenSource _cancel;
        Task<(long Status, byte[] Body, Result Result, string Error)> _task;
        UnityWebRequestAsyncOperation _operation;

        public UnityWebRequest() { }
        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }
        public UnityWebRequest(string url, string method, DownloadHandler downloadHandler, UploadHandler uploadHandler)
            : this(url, method) { this.downloadHandler = downloadHandler; this.uploadHandler = uploadHandler; }

        public string url { get; set; }
        public string method { get; set; } = kHttpVerbGET;
        public int timeout { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public bool disposeDownloadHandlerOnDispose { get; set; } = true;
        public long responseCode { get; private set; }
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        public bool isDone => result != Result.InProgress;
        /// <summary>
        /// Progress is only ever 0 or 1 here, unlike Unity, which reports partial progress while
        /// data moves.
        /// </summary>
        public float uploadProgress => isDone ? 1f : 0f;
        public float downloadProgress => isDone ? 1f : 0f;

        public static UnityWebRequest Get(string uri) => new(uri, kHttpVerbGET) { downloadHandler = new DownloadHandlerBuffer() };
        public static UnityWebRequest Post(string uri, List<IMultipartFormSection> multipartFormSections)
        {
            var form = new MultipartFormDataContent();
            foreach (var s in multipartFormSections)
            {
                var part = new ByteArrayContent(s.sectionData ?? Array.Empty<byte>());
                if (s.contentType != null) part.Headers.ContentType = MediaTypeHeaderValue.Parse(s.contentType);
                // Quoted, as browsers send them.
                part.Headers.ContentDisposition = new ContentDispositionHeaderValue("form-data")
                { Name = $"\"{s.sectionName}\"", FileName = s.fileName is null ? null : $"\"{s.fileName}\"" };
                form.Add(part);
            }
            return new UnityWebRequest(uri, kHttpVerbPOST) { uploadHandler = new UploadHandlerRaw(Array.Empty<byte>()) { Content = form }, downloadHandler = new DownloadHandlerBuffer() };
        }
        public static UnityWebRequest Post(string uri, string postData, string contentType)
        {
            var up = new UploadHandlerRaw(Encoding.UTF8.GetBytes(postData ?? "")) { contentType = contentType };
            return new UnityWebRequest(uri, kHttpVerbPOST) { uploadHandler = up, downloadHandler = new DownloadHandlerBuffer() };
        }

        public void SetRequestHeader(string name, string value) => _headers[name] = value;

        /// <summary>
        /// A second send is not refused here, while Unity throws InvalidOperationException when a
        /// request is sent twice.
        /// </summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            _operation = new UnityWebRequestAsyncOperation { webRequest = this };
            // With timeout 0, the shared HttpClient still gives up after its default 100 seconds
            // and reports "Request timeout", whereas Unity sets no limit.
            _cancel = timeout > 0 ? new CancellationTokenSource(TimeSpan.FromSeconds(timeout)) : new CancellationTokenSource();
            var message = new HttpRequestMessage(new HttpMethod(method), url) { Content = uploadHandler?.Content };
            foreach (var h in _headers)
                if (!message.Headers.TryAddWithoutValidation(h.Key, h.Value)) message.Content?.Headers.TryAddWithoutValidation(h.Key, h.Value);
            _task = Send(message, _cancel.Token);
            lock (Pending) Pending.Add(this);
            return _operation;
        }

        static async Task<(long, byte[], Result, string)> Send(HttpRequestMessage message, CancellationToken token)
        {
            try
            {
                using var response = await Client.SendAsync(message, token).ConfigureAwait(false);
                var body = await response.Content.ReadAsByteArrayAsync(token).ConfigureAwait(false);
                long code = (long)response.StatusCode;
                return (code, body, response.IsSuccessStatusCode ? Result.Success : Result.ProtocolError,
                        response.IsSuccessStatusCode ? null : $"HTTP/1.1 {code} {response.ReasonPhrase}");
            }
            catch (OperationCanceledException) { return (0, null, Result.ConnectionError, "Request timeout"); }
            catch (Exception e) { return (0, null, Result.ConnectionError, e.Message); }
        }

        /// <summary>Finishes the requests whose answers came, on the host's frame.</summary>
        internal static void FinishAnswered()
        {
            UnityWebRequest[] done;
            lock (Pending) { done = Pending.Where(r => r._task.IsCompleted).ToArray(); foreach (var r in done) Pending.Remove(r); }
            foreach (var r in done) r.Finish();
        }

        void Finish()
        {
            if (isDone) return;
            var (status, body, res, err) = _task.Result;
            responseCode = status; error = err; result = res;
            if (downloadHandler != null) { downloadHandler.Data = body; downloadHandler.isDone = true; }
            _operation.Complete();
        }

        public void Abort()
        {
            _cancel?.Cancel();
            lock (Pending) Pending.Remove(this);
            if (!isDone) { result = Result.ConnectionError; error = "Request aborted"; }
        }

        /// <summary>
        /// Handlers are not disposed and disposeDownloadHandlerOnDispose is ignored, unlike Unity,
        /// which disposes them with the request.
        /// </summary>
        public void Dispose()
        {
            lock (Pending) Pending.Remove(this);
            _cancel?.Dispose();
        }
    }
}
