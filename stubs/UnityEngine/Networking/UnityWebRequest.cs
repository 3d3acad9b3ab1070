// Stand-in for UnityEngine.Networking.UnityWebRequest: real HTTP(S) through HttpClient, completed on the main thread.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        // the account server stand-in's certificate is self-signed: trusted on loopback only
        static readonly HttpClient s_Client = new HttpClient(new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = (req, cert, chain, errors) =>
                errors == SslPolicyErrors.None || req.RequestUri.IsLoopback,
        }) { Timeout = Timeout.InfiniteTimeSpan };

        readonly string m_Url, m_Method;
        readonly Dictionary<string, string> m_Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        readonly CancellationTokenSource m_Abort = new CancellationTokenSource();

        public UploadHandler uploadHandler { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        /// <summary>Seconds; 0 waits for ever.</summary>
        public int timeout { get; set; }
        public long responseCode { get; private set; }
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }

        public UnityWebRequest(string url, string method)
        {
            m_Url = url;
            m_Method = method;
        }

        public void SetRequestHeader(string name, string value) => m_Headers[name] = value;

        /// <summary>
        /// Unlike Unity, which throws InvalidOperationException when a request is sent a second
        /// time, each call here starts a new send on a pool thread, and the results are set on the
        /// main thread through EngineLoop.Post.
        /// </summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var op = new UnityWebRequestAsyncOperation();
            Task.Run(() => Send(op));
            return op;
        }

        async Task Send(UnityWebRequestAsyncOperation op)
        {
            long code = 0;
            byte[] body = null;
            Result res;
            string err = null;
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(m_Abort.Token);
            if (timeout > 0) cts.CancelAfter(TimeSpan.FromSeconds(timeout));
            try
            {
                using var msg = new HttpRequestMessage(new HttpMethod(m_Method), m_Url);
                if (uploadHandler != null)
                {
                    msg.Content = new ByteArrayContent(uploadHandler.m_Data);
                    m_Headers.TryGetValue("Content-Type", out var type);
                    msg.Content.Headers.TryAddWithoutValidation("Content-Type", type ?? uploadHandler.contentType ?? "application/octet-stream");
                }
                foreach (var h in m_Headers)
                    if (!h.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase)) msg.Headers.TryAddWithoutValidation(h.Key, h.Value);
                using var resp = await s_Client.SendAsync(msg, cts.Token);
                code = (long)resp.StatusCode;
                body = await resp.Content.ReadAsByteArrayAsync(cts.Token);
                res = code >= 400 ? Result.ProtocolError : Result.Success;
                if (code >= 400) err = "HTTP/1.1 " + code + " " + resp.ReasonPhrase;
            }
            catch (OperationCanceledException)
            {
                res = Result.ConnectionError;
                err = m_Abort.IsCancellationRequested ? "Request aborted" : "Request timeout";
            }
            catch (Exception e)
            {
                res = Result.ConnectionError;
                err = e.InnerException is AuthenticationException ? "Unable to complete SSL connection"
                    : e.InnerException is SocketException s && s.SocketErrorCode == SocketError.HostNotFound ? "Cannot resolve destination host"
                    : "Cannot connect to destination host";
            }
            EngineLoop.Post(() =>
            {
                responseCode = code;
                result = res;
                error = err;
                if (downloadHandler != null) downloadHandler.m_Data = body;
                op.Finish();
            });
        }

        /// <summary>Aborts the request if it is still under way.</summary>
        public void Dispose() => m_Abort.Cancel();
    }

    /// <summary>
    /// Unlike Unity's UnityWebRequestAsyncOperation, this stub has no webRequest property, so
    /// callers must keep their own reference to the request.
    /// </summary>
    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
    }
}
