// Stand-in for UnityEngine.Networking.UnityWebRequest: a real HTTP request (HttpClient), or a file:// read, whose
// answer is seen on the frame loop: isDone, result, responseCode, headers and the download handler's data.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using StandIn;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public const string kHttpVerbGET = "GET";
        public const string kHttpVerbHEAD = "HEAD";
        public const string kHttpVerbPOST = "POST";
        public const string kHttpVerbPUT = "PUT";
        public const string kHttpVerbDELETE = "DELETE";

        public enum Result
        {
            InProgress,
            Success,
            ConnectionError,
            ProtocolError,
            DataProcessingError
        }

        static readonly HttpClient s_Client = new HttpClient(new SocketsHttpHandler { UseCookies = false, PooledConnectionLifetime = TimeSpan.FromMinutes(1) })
        {
            Timeout = Timeout.InfiniteTimeSpan
        };

        readonly Dictionary<string, string> m_RequestHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, string> m_ResponseHeaders;
        UnityWebRequestAsyncOperation m_Operation;
        CancellationTokenSource m_Abort;
        bool m_Aborted;

        public UnityWebRequest() : this((string)null, kHttpVerbGET) { }

        public UnityWebRequest(string url) : this(url, kHttpVerbGET) { }

        public UnityWebRequest(Uri uri) : this(uri?.ToString(), kHttpVerbGET) { }

        public UnityWebRequest(string url, string method) : this(url, method, null, null) { }

        public UnityWebRequest(Uri uri, string method) : this(uri?.ToString(), method, null, null) { }

        public UnityWebRequest(string url, string method, DownloadHandler downloadHandler, UploadHandler uploadHandler)
        {
            this.url = url;
            this.method = method;
            this.downloadHandler = downloadHandler;
            this.uploadHandler = uploadHandler;
        }

        public UnityWebRequest(Uri uri, string method, DownloadHandler downloadHandler, UploadHandler uploadHandler)
            : this(uri?.ToString(), method, downloadHandler, uploadHandler) { }

        public string url { get; set; }

        public Uri uri
        {
            get => url == null ? null : new Uri(url);
            set => url = value?.ToString();
        }

        public string method { get; set; }

        public int timeout { get; set; }

        public DownloadHandler downloadHandler { get; set; }

        public UploadHandler uploadHandler { get; set; }

        public bool disposeDownloadHandlerOnDispose { get; set; } = true;

        public bool disposeUploadHandlerOnDispose { get; set; } = true;

        public Result result { get; private set; } = Result.InProgress;

        public string error { get; private set; }

        public long responseCode { get; private set; }

        public bool isDone { get; private set; }

        public bool isModifiable => m_Operation == null;

        public bool isNetworkError => result == Result.ConnectionError;

        public bool isHttpError => result == Result.ProtocolError;

        /// <summary>
        /// This and uploadedBytes are set only when Finish takes in the answer on the frame loop,
        /// so they stay 0 while the transfer runs. In Unity they grow as bytes move.
        /// </summary>
        public ulong downloadedBytes { get; private set; }

        public ulong uploadedBytes { get; private set; }

        public void SetRequestHeader(string name, string value)
        {
            if (!isModifiable) throw new InvalidOperationException("UnityWebRequest has already been sent; its request headers cannot be altered");
            m_RequestHeaders[name] = value;
        }

        public string GetRequestHeader(string name) => m_RequestHeaders.TryGetValue(name, out string v) ? v : null;

        public string GetResponseHeader(string name) =>
            m_ResponseHeaders != null && m_ResponseHeaders.TryGetValue(name, out string v) ? v : null;

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (m_Operation != null) throw new InvalidOperationException("UnityWebRequest has already been sent. You cannot send it again.");
            m_Operation = new UnityWebRequestAsyncOperation { webRequest = this };
            m_Abort = new CancellationTokenSource();
            Task<Answer> task = Send(m_Abort.Token);
            Scheduler.AddPoll(() =>
            {
                if (!task.IsCompleted) return false;
                Finish(task.Result);
                return true;
            });
            return m_Operation;
        }

        sealed class Answer
        {
            public long code;
            public Result result;
            public string error;
            public Dictionary<string, string> headers;
            public ulong downloaded, uploaded;
        }

        // Runs on a worker thread; never throws.
        async Task<Answer> Send(CancellationToken abort)
        {
            var answer = new Answer();
            CancellationTokenSource timeoutSource = timeout > 0 ? new CancellationTokenSource(TimeSpan.FromSeconds(timeout)) : new CancellationTokenSource();
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(abort, timeoutSource.Token);
            try
            {
                if (url.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
                {
                    // A file on this machine is the body of a successful answer.
                    byte[] file = await File.ReadAllBytesAsync(new Uri(url).LocalPath, linked.Token).ConfigureAwait(false);
                    answer.downloaded = (ulong)file.Length;
                    answer.result = Result.Success;
                    downloadHandler?.Receive(file, true);
                    return answer;
                }
                var message = new HttpRequestMessage(new HttpMethod(method ?? kHttpVerbGET), url);
                byte[] body = uploadHandler?.data;
                if (body != null)
                {
                    message.Content = new ByteArrayContent(body);
                    string type = GetRequestHeader("Content-Type") ?? uploadHandler.contentType ?? "application/octet-stream";
                    message.Content.Headers.TryAddWithoutValidation("Content-Type", type);
                    answer.uploaded = (ulong)body.Length;
                }
                foreach (var h in m_RequestHeaders)
                {
                    if (h.Key.StartsWith("Content-", StringComparison.OrdinalIgnoreCase))
                    {
                        message.Content ??= new ByteArrayContent(new byte[0]);
                        message.Content.Headers.Remove(h.Key);
                        message.Content.Headers.TryAddWithoutValidation(h.Key, h.Value);
                    }
                    else message.Headers.TryAddWithoutValidation(h.Key, h.Value);
                }
                using HttpResponseMessage response = await s_Client.SendAsync(message, linked.Token).ConfigureAwait(false);
                byte[] data = await response.Content.ReadAsByteArrayAsync(linked.Token).ConfigureAwait(false);
                answer.code = (long)response.StatusCode;
                answer.headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var h in response.Headers.Concat(response.Content.Headers))
                    answer.headers[h.Key] = string.Join(", ", h.Value);
                answer.downloaded = (ulong)data.Length;
                bool success = answer.code < 400;
                answer.result = success ? Result.Success : Result.ProtocolError;
                if (!success) answer.error = "HTTP/1.1 " + answer.code + " " + response.ReasonPhrase;
                try
                {
                    downloadHandler?.Receive(data, success);
                }
                catch (Exception e)
                {
                    answer.result = Result.DataProcessingError;
                    answer.error = e.Message;
                }
            }
            catch (OperationCanceledException)
            {
                answer.result = Result.ConnectionError;
                answer.error = abort.IsCancellationRequested ? "Request aborted" : "Request timeout";
            }
            catch (HttpRequestException e)
            {
                answer.result = Result.ConnectionError;
                answer.error = e.InnerException is System.Net.Sockets.SocketException s && s.SocketErrorCode == System.Net.Sockets.SocketError.HostNotFound
                    ? "Cannot resolve destination host"
                    : "Cannot connect to destination host";
            }
            catch (Exception e)
            {
                answer.result = Result.ConnectionError;
                answer.error = e.Message;
            }
            finally
            {
                timeoutSource.Dispose();
            }
            return answer;
        }

        void Finish(Answer answer)
        {
            if (isDone) return;
            responseCode = answer.code;
            result = m_Aborted ? Result.ConnectionError : answer.result;
            error = m_Aborted ? "Request aborted" : answer.error;
            m_ResponseHeaders = answer.headers;
            downloadedBytes = answer.downloaded;
            uploadedBytes = answer.uploaded;
            isDone = true;
            if (downloadHandler != null)
            {
                if (result == Result.ConnectionError) downloadHandler.Abort();
                downloadHandler.Complete();
            }
            m_Operation.SetDone();
        }

        public void Abort()
        {
            if (m_Operation == null || isDone) return;
            m_Aborted = true;
            m_Abort.Cancel();
        }

        public void Dispose()
        {
            Abort();
            if (disposeDownloadHandlerOnDispose) downloadHandler?.Dispose();
            if (disposeUploadHandlerOnDispose) uploadHandler?.Dispose();
        }

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, kHttpVerbGET, new DownloadHandlerBuffer(), null);

        public static UnityWebRequest Get(Uri uri) => Get(uri.ToString());

        public static UnityWebRequest Delete(string uri) => new UnityWebRequest(uri, kHttpVerbDELETE);

        public static UnityWebRequest Head(string uri) => new UnityWebRequest(uri, kHttpVerbHEAD);

        public static UnityWebRequest Put(string uri, byte[] bodyData) =>
            new UnityWebRequest(uri, kHttpVerbPUT, new DownloadHandlerBuffer(), new UploadHandlerRaw(bodyData));

        public static UnityWebRequest Put(string uri, string bodyData) => Put(uri, Encoding.UTF8.GetBytes(bodyData));

        static UnityWebRequest PostBytes(string uri, byte[] body, string contentType) =>
            new UnityWebRequest(uri, kHttpVerbPOST, new DownloadHandlerBuffer(), new UploadHandlerRaw(body) { contentType = contentType });

        // The text is sent URL-encoded as a form body.
        public static UnityWebRequest Post(string uri, string postData) =>
            PostBytes(uri, Encoding.UTF8.GetBytes(EscapeURL(postData ?? "")), "application/x-www-form-urlencoded");

        public static UnityWebRequest Post(string uri, string postData, string contentType) =>
            PostBytes(uri, Encoding.UTF8.GetBytes(postData ?? ""), contentType);

        public static UnityWebRequest Post(string uri, Dictionary<string, string> formFields) =>
            PostBytes(uri, SerializeSimpleForm(formFields), "application/x-www-form-urlencoded");

        public static byte[] SerializeSimpleForm(Dictionary<string, string> formFields) =>
            Encoding.UTF8.GetBytes(string.Join("&", formFields.Select(p => EscapeURL(p.Key) + "=" + EscapeURL(p.Value ?? ""))));

        /// <summary>
        /// Uri.EscapeDataString writes a space as %20, unlike Unity, which writes it as +. The form
        /// bodies built by Post(uri, postData) and SerializeSimpleForm differ from Unity's in the
        /// same way.
        /// </summary>
        public static string EscapeURL(string s) => s == null ? null : Uri.EscapeDataString(s);
    }
}
