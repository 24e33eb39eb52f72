// The engine's plain stand-in: a web request; there is no network here, so every request ends at once with a connection error.
using System;
using System.Collections.Generic;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        private const string HttpVerbGet = "GET";
        public const string kHttpVerbPOST = "POST";

        private readonly Dictionary<string, string> _requestHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public enum Result
        {
            InProgress,
            Success,
            ConnectionError,
            ProtocolError,
            DataProcessingError
        }

        public UnityWebRequest()
        {
        }

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, HttpVerbGet) { downloadHandler = new DownloadHandlerBuffer() };

        public string url { get; set; }

        public string method { get; set; } = HttpVerbGet;

        public int timeout { get; set; }

        public UploadHandler uploadHandler { get; set; }

        public DownloadHandler downloadHandler { get; set; }

        public Result result { get; private set; } = Result.InProgress;

        public string error { get; private set; }

        public long responseCode { get; private set; }

        public bool isDone { get; private set; }

        public void SetRequestHeader(string name, string value)
        {
            _requestHeaders[name] = value;
        }

        public string GetResponseHeader(string name) => null;

        /// <summary>
        /// No request leaves the process: the result is set to ConnectionError with response code 0
        /// and isDone true before the operation is returned, where Unity sends the request and
        /// finishes it later.
        /// </summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            result = Result.ConnectionError;
            error = "Cannot connect to destination host";
            responseCode = 0;
            isDone = true;
            return new UnityWebRequestAsyncOperation(this);
        }

        public void Dispose()
        {
            uploadHandler?.Dispose();
            downloadHandler?.Dispose();
        }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal UnityWebRequestAsyncOperation(UnityWebRequest request)
        {
        }
    }

    public class DownloadHandler : IDisposable
    {
        /// <summary>
        /// Both always give null here, where Unity's buffer handler holds the downloaded body after
        /// a successful request.
        /// </summary>
        public byte[] data => null;

        public string text => null;

        public void Dispose()
        {
        }
    }

    public class DownloadHandlerBuffer : DownloadHandler
    {
    }

    public class UploadHandler : IDisposable
    {
        public byte[] data { get; protected set; }

        public void Dispose()
        {
        }
    }

    public class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data)
        {
            this.data = data;
        }
    }
}
