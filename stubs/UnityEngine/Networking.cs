// Stands in for the engine's web requests: real HTTP(S) through HttpClient, finished on the frame loop.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class DownloadHandler : IDisposable
    {
        public byte[] data { get; internal set; }
        /// <summary>
        /// Always decodes the bytes as UTF-8, and gives an empty string when no body arrived. Unity
        /// chooses the decoder from the charset in the Content-Type response header when the header
        /// gives one.
        /// </summary>
        public string text => data == null ? string.Empty : Encoding.UTF8.GetString(data);

        public void Dispose()
        {
        }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler
    {
    }

    public class UploadHandler : IDisposable
    {
        public byte[] data { get; protected set; }
        public string contentType { get; set; }

        public void Dispose()
        {
        }
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) => this.data = data;
    }

    public sealed class UnityWebRequestAsyncOperation : AsyncOperation
    {
    }

    public sealed class UnityWebRequest : IDisposable
    {
        public const string kHttpVerbPOST = "POST";

        public enum Result
        {
            InProgress,
            Success,
            ConnectionError,
            ProtocolError
        }

        /// <summary>A certificate that fails validation is trusted only for a loopback host (a local test listener).</summary>
        private static readonly HttpClient Client = new HttpClient(new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = (request, certificate, chain, errors) =>
                errors == SslPolicyErrors.None || IsLoopback(request.RequestUri?.Host)
        })
        {
            Timeout = System.Threading.Timeout.InfiniteTimeSpan
        };

        private readonly Dictionary<string, string> _requestHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, string> _responseHeaders;
        private readonly CancellationTokenSource _cancel = new CancellationTokenSource();

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        public string url { get; set; }
        public string method { get; set; }
        /// <summary>Seconds; 0 means no timeout.</summary>
        public int timeout { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public long responseCode { get; private set; }
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }

        public void SetRequestHeader(string name, string value) => _requestHeaders[name] = value;

        public string GetResponseHeader(string name) => _responseHeaders != null && _responseHeaders.TryGetValue(name, out string value) ? value : null;

        /// <summary>
        /// Starts a new send on every call. Unity throws InvalidOperationException when
        /// SendWebRequest is called on a request that has already been sent.
        /// </summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            UnityWebRequestAsyncOperation operation = new UnityWebRequestAsyncOperation();
            Task.Run(Send).ContinueWith(task => FrameLoop.Post(() =>
            {
                operation.isDone = true;
            }));
            return operation;
        }

        private async Task Send()
        {
            using HttpRequestMessage message = new HttpRequestMessage(new HttpMethod(method), url);
            if (uploadHandler?.data != null)
            {
                message.Content = new ByteArrayContent(uploadHandler.data);
                if (uploadHandler.contentType != null) message.Content.Headers.TryAddWithoutValidation("Content-Type", uploadHandler.contentType);
            }
            foreach (KeyValuePair<string, string> header in _requestHeaders)
            {
                if (message.Headers.TryAddWithoutValidation(header.Key, header.Value)) continue;
                if (message.Content == null) continue;
                message.Content.Headers.Remove(header.Key);
                message.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }
            using CancellationTokenSource limit = CancellationTokenSource.CreateLinkedTokenSource(_cancel.Token);
            if (timeout > 0) limit.CancelAfter(TimeSpan.FromSeconds(timeout));
            try
            {
                using HttpResponseMessage response = await Client.SendAsync(message, limit.Token);
                byte[] body = await response.Content.ReadAsByteArrayAsync(limit.Token);
                Dictionary<string, string> headers = response.Headers.Concat(response.Content.Headers)
                    .GroupBy(h => h.Key, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => string.Join(", ", g.SelectMany(h => h.Value)), StringComparer.OrdinalIgnoreCase);
                int code = (int)response.StatusCode;
                FrameLoop.Post(() =>
                {
                    responseCode = code;
                    _responseHeaders = headers;
                    if (downloadHandler != null) downloadHandler.data = body;
                    result = code >= 400 ? Result.ProtocolError : Result.Success;
                    error = code >= 400 ? "HTTP/1.1 " + code + " " + response.ReasonPhrase : null;
                });
            }
            catch (Exception e)
            {
                string reason = limit.IsCancellationRequested ? "Request timeout" : "Cannot connect to destination host: " + (e.InnerException?.Message ?? e.Message);
                FrameLoop.Post(() =>
                {
                    result = Result.ConnectionError;
                    error = reason;
                });
            }
        }

        private static bool IsLoopback(string host)
        {
            if (string.IsNullOrEmpty(host)) return false;
            if (string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase)) return true;
            return IPAddress.TryParse(host.Trim('[', ']'), out IPAddress address) && IPAddress.IsLoopback(address);
        }

        public void Dispose()
        {
            _cancel.Cancel();
            uploadHandler?.Dispose();
            downloadHandler?.Dispose();
        }
    }
}
