// Stand-in for Unity's UnityWebRequest and its handlers (UnityEngine.Networking). There is no network and no socket is ever
// opened: every request to a host fails at once as an offline request does (ConnectionError, "Cannot connect to destination host",
// responseCode 0, empty download), so the game's own fallback runs. A file:// request reads the local file, as Unity does.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress = 0, Success = 1, ConnectionError = 2, ProtocolError = 3, DataProcessingError = 4 }

        internal const string OfflineError = "Cannot connect to destination host";

        readonly Dictionary<string, string> _headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        UnityWebRequestAsyncOperation _operation;
        bool _disposed;

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }
        internal UnityWebRequest(string url, string method, DownloadHandler downloadHandler, UploadHandler uploadHandler) : this(url, method)
        {
            this.downloadHandler = downloadHandler;
            this.uploadHandler = uploadHandler;
        }

        public string url { get; set; }
        public string method { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        public long responseCode { get; private set; } = -1;

        public void SetRequestHeader(string name, string value)
        {
            if (string.IsNullOrEmpty(name)) throw new ArgumentException("Cannot set a request header with a null or empty name");
            _headers[name] = value;
        }

        /// <summary>Completes at once: a file:// URL is read from disk; any other URL fails as an offline request.</summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (_disposed) throw new ObjectDisposedException(nameof(UnityWebRequest));
            if (_operation != null) throw new InvalidOperationException("UnityWebRequest has already been sent; cannot begin request");
            _operation = new UnityWebRequestAsyncOperation(this);
            byte[] data = null;
            if (TryLocalFile(url, out var path) && File.Exists(path) && string.Equals(method, "GET", StringComparison.OrdinalIgnoreCase))
            {
                data = File.ReadAllBytes(path);
                result = Result.Success;
                error = null;
                responseCode = 0;
            }
            else
            {
                result = Result.ConnectionError;
                error = OfflineError;
                responseCode = 0;
            }
            downloadHandler?.Receive(data ?? Array.Empty<byte>(), url, result == Result.Success);
            _operation.Complete();
            return _operation;
        }

        static bool TryLocalFile(string url, out string path)
        {
            path = null;
            if (string.IsNullOrEmpty(url) || !url.StartsWith("file:", StringComparison.OrdinalIgnoreCase)) return false;
            string rest = Uri.UnescapeDataString(url.Substring(5)).TrimStart('/');
            // "file:///C:/x" → "C:/x"; "file:///home/x" or "file:////home/x" → "/home/x"
            path = rest.Length > 1 && rest[1] == ':' ? rest : "/" + rest;
            return true;
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            // Both handlers are disposed on the first Dispose, every time. Unity disposes them
            // only while disposeDownloadHandlerOnDispose and disposeUploadHandlerOnDispose are
            // true, which is their default.
            downloadHandler?.Dispose();
            uploadHandler?.Dispose();
        }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal UnityWebRequestAsyncOperation(UnityWebRequest request) { webRequest = request; }
        public UnityWebRequest webRequest { get; }
    }

    public abstract class UploadHandler : IDisposable
    {
        /// <summary>
        /// This is empty, as is DownloadHandler.Dispose, because no native buffer is held in this
        /// stub. Unity's handlers release their native memory when disposed.
        /// </summary>
        public virtual void Dispose() { }
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        readonly byte[] _data;
        public UploadHandlerRaw(byte[] data) { _data = data ?? Array.Empty<byte>(); }
    }

    public abstract class DownloadHandler : IDisposable
    {
        byte[] _data = Array.Empty<byte>();

        /// <summary>The bytes received (empty when the request failed).</summary>
        public byte[] data => _data;
        /// <summary>The bytes received, read as UTF-8.</summary>
        public string text => Encoding.UTF8.GetString(_data);

        internal virtual void Receive(byte[] bytes, string url, bool success) => _data = bytes ?? Array.Empty<byte>();
        public virtual void Dispose() { }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler { }

    public sealed class DownloadHandlerAudioClip : DownloadHandler
    {
        readonly AudioType _audioType;
        AudioClip _clip;

        public DownloadHandlerAudioClip(string url, AudioType audioType) { _audioType = audioType; }

        internal override void Receive(byte[] bytes, string url, bool success)
        {
            base.Receive(bytes, url, success);
            _clip = success ? AudioClip.FromFile(Path.GetFileNameWithoutExtension(url ?? ""), bytes, _audioType) : null;
        }

        /// <summary>The clip of a finished request (null when the request failed).</summary>
        public static AudioClip GetContent(UnityWebRequest www)
        {
            if (!(www?.downloadHandler is DownloadHandlerAudioClip handler))
                throw new NullReferenceException("The UnityWebRequest has no DownloadHandlerAudioClip");
            return handler._clip;
        }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) =>
            new UnityWebRequest(uri, "GET", new DownloadHandlerAudioClip(uri, audioType), null);
    }
}
