// Unity engine stand-in: UnityWebRequest, making real HTTP requests through HttpClient.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UploadHandler { internal byte[] Data; }
    public sealed class UploadHandlerRaw : UploadHandler { public UploadHandlerRaw(byte[] data) { Data = data; } }

    public class DownloadHandler
    {
        internal byte[] Data = Array.Empty<byte>();
        public byte[] data => Data;
        public string text => System.Text.Encoding.UTF8.GetString(Data);
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler { }

    public sealed class DownloadHandlerTexture : DownloadHandler
    {
        public static Texture2D GetContent(UnityWebRequest request)
        {
            var texture = new Texture2D(0, 0) { name = request.url };
            return texture.LoadImage(request.downloadHandler.data) ? texture : null;
        }
    }

    public sealed class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }
    }

    public static class UnityWebRequestTexture
    {
        public static UnityWebRequest GetTexture(string uri) =>
            new UnityWebRequest(uri, "GET") { downloadHandler = new DownloadHandlerTexture() };
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }
        /// <summary>
        /// Every request shares one client with a fixed ten-second timeout, whereas Unity's
        /// UnityWebRequest has no timeout unless its timeout property is set.
        /// </summary>
        private static readonly HttpClient Client = new() { Timeout = TimeSpan.FromSeconds(10) };
        private readonly Dictionary<string, string> _headers = new();

        public string url { get; set; }
        public string method { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public Result result { get; private set; } = Result.InProgress;
        public long responseCode { get; private set; }
        public string error { get; private set; }
        public bool isDone => result != Result.InProgress;

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        public static UnityWebRequest Get(string uri) => new(uri, "GET") { downloadHandler = new DownloadHandlerBuffer() };
        public void SetRequestHeader(string name, string value) => _headers[name] = value;

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var operation = new UnityWebRequestAsyncOperation { webRequest = this };
            Task.Run(async () =>
            {
                try
                {
                    using var message = new HttpRequestMessage(new HttpMethod(method), url);
                    if (uploadHandler != null)
                    {
                        message.Content = new ByteArrayContent(uploadHandler.Data);
                        if (_headers.TryGetValue("Content-Type", out var type))
                            message.Content.Headers.TryAddWithoutValidation("Content-Type", type);
                    }

                    foreach (var header in _headers)
                        if (header.Key != "Content-Type") message.Headers.TryAddWithoutValidation(header.Key, header.Value);

                    using var response = await Client.SendAsync(message);
                    responseCode = (long)response.StatusCode;
                    var body = await response.Content.ReadAsByteArrayAsync();
                    if (downloadHandler != null) downloadHandler.Data = body;
                    if (response.IsSuccessStatusCode) result = Result.Success;
                    else
                    {
                        error = $"HTTP/1.1 {responseCode} {response.ReasonPhrase}";
                        result = Result.ProtocolError;
                    }
                }
                catch (Exception e)
                {
                    error = e.InnerException?.Message ?? e.Message;
                    result = Result.ConnectionError;
                }
                finally
                {
                    operation.isDone = true;
                }
            });
            return operation;
        }

        /// <summary>
        /// Does nothing here, whereas Unity's Dispose releases the request's native resources and,
        /// by default, its handlers.
        /// </summary>
        public void Dispose() { }
    }
}
