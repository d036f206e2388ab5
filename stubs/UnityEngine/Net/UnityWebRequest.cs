// Stand-in for Unity's UnityWebRequest, its forms and handlers: real HTTP through one shared HttpClient on a
// background task (file:// URLs read the file); the result is published through AsyncOperation.Finish.
// STANDIN_HOSTS ("host=http://127.0.0.1:8100;host2=...") points outside hosts at local stand-ins, read per request.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine
{
    /// <summary>
    /// Builds requests whose bodies come from a URL-encoded WWWForm or from multipart sections,
    /// then SendWebRequest starts Run on a background task, unlike Unity, which works off the main
    /// loop. Map picks the address, Copy streams the body into the stream from the handler's Open
    /// while counting bytes, and Received or Failed lets the handler finish. The result and error
    /// are set before the operation's Finish in the finally block, and result and error are read
    /// only once isDone holds, so callers polling the operation see the outcome only after it is
    /// fully set.
    /// </summary>
    public class WWWForm
    {
        readonly List<string> m_fields = new List<string>();
        public void AddField(string fieldName, string value) => m_fields.Add(WebUtility.UrlEncode(fieldName) + "=" + WebUtility.UrlEncode(value ?? ""));
        public void AddField(string fieldName, int i) => AddField(fieldName, i.ToString());
        internal byte[] data => Encoding.UTF8.GetBytes(string.Join("&", m_fields));
    }
}

namespace UnityEngine.Networking
{
    public interface IMultipartFormSection
    {
        string sectionName { get; }
        byte[] sectionData { get; }
        string fileName { get; }
        string contentType { get; }
    }

    public class MultipartFormDataSection : IMultipartFormSection
    {
        public MultipartFormDataSection(string name, string data) { sectionName = name; sectionData = Encoding.UTF8.GetBytes(data ?? ""); }
        public string sectionName { get; }
        public byte[] sectionData { get; }
        public string fileName => null;
        public string contentType => "text/plain; charset=utf-8";
    }

    public class MultipartFormFileSection : IMultipartFormSection
    {
        public MultipartFormFileSection(string name, byte[] data, string fileName, string contentType)
        {
            sectionName = name; sectionData = data ?? new byte[0]; this.fileName = fileName ?? "file.dat";
            this.contentType = contentType ?? "application/octet-stream";
        }
        public string sectionName { get; }
        public byte[] sectionData { get; }
        public string fileName { get; }
        public string contentType { get; }
    }

    public class UploadHandler : IDisposable
    {
        internal byte[] m_data;
        internal string m_contentType;
        public void Dispose() { }
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) { m_data = data ?? new byte[0]; }
    }

    /// <summary>Receives the body on the request's background task: Open gives the sink, Received finishes a
    /// successful one (a handler that decodes does it there and returns an error text when it cannot).</summary>
    public class DownloadHandler : IDisposable
    {
        internal MemoryStream m_buffer;
        internal string m_charset;
        internal virtual Stream Open() => m_buffer = new MemoryStream();
        internal virtual string Received() => null;
        internal virtual void Failed() { }
        internal static T Handler<T>(UnityWebRequest www) where T : DownloadHandler
        {
            if (www?.downloadHandler is T h) return h;
            throw new InvalidOperationException("The UnityWebRequest has no " + typeof(T).Name);
        }
        public byte[] data => m_buffer?.ToArray();
        public string text
        {
            get
            {
                var b = data;
                if (b == null) return null;
                Encoding enc = Encoding.UTF8;
                try { if (!string.IsNullOrEmpty(m_charset)) enc = Encoding.GetEncoding(m_charset); } catch (ArgumentException) { }
                int skip = b.Length >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF ? 3 : 0;
                return enc.GetString(b, skip, b.Length - skip);
            }
        }
        public virtual void Dispose() { }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler { }

    /// <summary>Writes the body straight to its file; removeFileOnAbort deletes it when the request fails or is aborted.</summary>
    public sealed class DownloadHandlerFile : DownloadHandler
    {
        readonly string m_path;
        public DownloadHandlerFile(string path) { m_path = path; }
        public bool removeFileOnAbort { get; set; }
        internal override Stream Open() => new FileStream(m_path, FileMode.Create, FileAccess.Write, FileShare.Read);
        internal override void Failed()
        {
            if (removeFileOnAbort) try { File.Delete(m_path); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>Decodes the body by its own bytes (WAV, MP3, OGG) on the background task; the clip is made on first use.</summary>
    public sealed class DownloadHandlerAudioClip : DownloadHandler
    {
        AudioClip.Pcm m_pcm;
        AudioClip m_clip;
        /// <summary>
        /// The url, the AudioType and the streamAudio and compressed settings are ignored here, and
        /// the format is guessed from the bytes in Received, while Unity decodes by the AudioType
        /// it is given.
        /// </summary>
        public DownloadHandlerAudioClip(string url, AudioType audioType) { }
        public bool streamAudio { get; set; }
        public bool compressed { get; set; }
        internal override string Received()
        {
            m_pcm = AudioClip.Decode(m_buffer.ToArray());
            return m_pcm == null ? "Failed to decode audio data" : null;
        }
        public AudioClip audioClip
        {
            get
            {
                if (m_clip == null && m_pcm != null) m_clip = AudioClip.FromPcm(m_pcm);
                return m_clip;
            }
        }
        public static AudioClip GetContent(UnityWebRequest www) => Handler<DownloadHandlerAudioClip>(www).audioClip;
    }

    /// <summary>Decodes PNG/JPEG through StbImageSharp on the background task; the texture is made on first use.</summary>
    public sealed class DownloadHandlerTexture : DownloadHandler
    {
        StbImageSharp.ImageResult m_image;
        Texture2D m_texture;
        /// <summary>
        /// The readable argument is ignored here, while in Unity passing false leaves the texture
        /// without CPU-side pixel data.
        /// </summary>
        public DownloadHandlerTexture(bool readable) { }
        internal override string Received()
        {
            m_image = ImageConversion.Decode(m_buffer.ToArray());
            return m_image == null ? "Failed to decode the image" : null;
        }
        public Texture2D texture
        {
            get
            {
                if (m_texture == null && m_image != null)
                {
                    m_texture = new Texture2D(2, 2);
                    m_texture.LoadDecoded(m_image);
                }
                return m_texture;
            }
        }
        public static Texture2D GetContent(UnityWebRequest www) => Handler<DownloadHandlerTexture>(www).texture;
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation { }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        static readonly HttpClient s_http = new HttpClient(new SocketsHttpHandler
        {
            AllowAutoRedirect = true,
            AutomaticDecompression = DecompressionMethods.All,
        }) { Timeout = Timeout.InfiniteTimeSpan };

        readonly Dictionary<string, string> m_requestHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, string> m_responseHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        UnityWebRequestAsyncOperation m_op;
        CancellationTokenSource m_cts;
        volatile bool m_aborted;
        Result m_result = Result.InProgress;
        string m_error;
        long m_received, m_length = -1;

        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }
        public UnityWebRequest(string url, string method, DownloadHandler downloadHandler, UploadHandler uploadHandler)
            : this(url, method) { this.downloadHandler = downloadHandler; this.uploadHandler = uploadHandler; }

        public string url { get; set; }
        public string method { get; set; } = "GET";
        /// <summary>Seconds for the whole request; 0 means no limit.</summary>
        public int timeout { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public DownloadHandler downloadHandler { get; set; }

        public bool isDone => m_op != null && m_op.isDone;
        public Result result => isDone ? m_result : Result.InProgress;
        public string error => isDone ? m_error : null;
        public float downloadProgress
        {
            get
            {
                if (isDone) return 1f;
                long len = Interlocked.Read(ref m_length);
                return len > 0 ? Math.Min(1f, Interlocked.Read(ref m_received) / (float)len) : 0f;
            }
        }

        public void SetRequestHeader(string name, string value)
        {
            if (m_op != null) throw new InvalidOperationException("UnityWebRequest has already been sent; its request headers cannot be altered");
            m_requestHeaders[name] = value;
        }

        public string GetResponseHeader(string name)
        {
            lock (m_responseHeaders) return m_responseHeaders.TryGetValue(name, out var v) ? v : null;
        }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (m_op != null) throw new InvalidOperationException("UnityWebRequest has already been sent; cannot begin sending the request again");
            m_op = new UnityWebRequestAsyncOperation();
            m_cts = new CancellationTokenSource();
            if (timeout > 0) m_cts.CancelAfter(TimeSpan.FromSeconds(timeout));
            var token = m_cts.Token;
            Task.Run(() => Run(token));
            return m_op;
        }

        public void Abort()
        {
            if (m_op == null || m_op.isDone) return;
            m_aborted = true;
            try { m_cts.Cancel(); } catch (ObjectDisposedException) { }
        }

        public void Dispose()
        {
            Abort();
            downloadHandler?.Dispose();
            uploadHandler?.Dispose();
        }

        async Task Run(CancellationToken ct)
        {
            var handler = downloadHandler;
            try
            {
                var uri = Map(url);
                if (uri == null) { Fail(Result.ConnectionError, "Malformed URL"); return; }
                if (uri.IsFile)
                {
                    if (!File.Exists(uri.LocalPath)) { Fail(Result.ConnectionError, "Cannot connect to destination host"); return; }
                    using (var src = new FileStream(uri.LocalPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        Interlocked.Exchange(ref m_length, src.Length);
                        await Copy(src, handler, ct);
                    }
                }
                else
                {
                    using var msg = new HttpRequestMessage(new HttpMethod(method ?? "GET"), uri);
                    var up = uploadHandler;
                    if (up != null)
                    {
                        msg.Content = new ByteArrayContent(up.m_data ?? new byte[0]);
                        string type = m_requestHeaders.TryGetValue("Content-Type", out var ctype) ? ctype : up.m_contentType ?? "application/octet-stream";
                        msg.Content.Headers.TryAddWithoutValidation("Content-Type", type);
                    }
                    foreach (var kv in m_requestHeaders)
                        if (!msg.Headers.TryAddWithoutValidation(kv.Key, kv.Value) && msg.Content != null && !kv.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase))
                            msg.Content.Headers.TryAddWithoutValidation(kv.Key, kv.Value);
                    using var resp = await s_http.SendAsync(msg, HttpCompletionOption.ResponseHeadersRead, ct);
                    lock (m_responseHeaders)
                    {
                        foreach (var h in resp.Headers) m_responseHeaders[h.Key] = string.Join(", ", h.Value);
                        foreach (var h in resp.Content.Headers) m_responseHeaders[h.Key] = string.Join(", ", h.Value);
                    }
                    if (handler != null) handler.m_charset = resp.Content.Headers.ContentType?.CharSet?.Trim('"');
                    Interlocked.Exchange(ref m_length, resp.Content.Headers.ContentLength ?? -1);
                    using (var src = await resp.Content.ReadAsStreamAsync(ct))
                    {
                        await Copy(src, handler, ct);
                    }
                    int code = (int)resp.StatusCode;
                    if (code >= 400)
                    {
                        string phrase = new HttpResponseMessage(resp.StatusCode).ReasonPhrase ?? resp.ReasonPhrase;   // the standard phrase, as Unity gives
                        Fail(Result.ProtocolError, "HTTP/1.1 " + code + " " + phrase);
                        return;
                    }
                }
                string bad = handler?.Received();
                if (bad != null) { m_result = Result.DataProcessingError; m_error = bad; }
                else m_result = Result.Success;
            }
            catch (OperationCanceledException)
            {
                Fail(Result.ConnectionError, m_aborted ? "Request aborted" : "Request timeout");
            }
            catch (HttpRequestException e)
            {
                string why = e.HttpRequestError switch
                {
                    HttpRequestError.NameResolutionError => "Cannot resolve destination host",
                    HttpRequestError.ConnectionError => "Cannot connect to destination host",
                    HttpRequestError.SecureConnectionError => "Unable to complete SSL connection",
                    _ => "Failed to receive data",
                };
                Fail(Result.ConnectionError, why);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                Fail(Result.ConnectionError, "Failed to receive data");
            }
            catch (Exception e)
            {
                Fail(Result.ConnectionError, "Unknown Error: " + e.Message);
            }
            finally
            {
                m_cts.Dispose();
                m_op.Finish();
            }

            void Fail(Result r, string why)
            {
                m_result = r; m_error = why;
                handler?.Failed();
            }
        }

        async Task Copy(Stream src, DownloadHandler handler, CancellationToken ct)
        {
            using var dst = handler?.Open() ?? Stream.Null;
            var buf = new byte[81920];
            int n;
            while ((n = await src.ReadAsync(buf, 0, buf.Length, ct)) > 0)
            {
                await dst.WriteAsync(buf, 0, n, ct);
                Interlocked.Add(ref m_received, n);
            }
        }

        /// <summary>The address to call: a host listed in STANDIN_HOSTS goes to its local base, path and query kept.</summary>
        static Uri Map(string url)
        {
            if (string.IsNullOrEmpty(url) || !Uri.TryCreate(url, UriKind.Absolute, out var uri)) return null;
            var hosts = Environment.GetEnvironmentVariable("STANDIN_HOSTS");
            if (string.IsNullOrEmpty(hosts) || uri.IsFile) return uri;
            foreach (var pair in hosts.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                int eq = pair.IndexOf('=');
                if (eq <= 0 || !string.Equals(pair.Substring(0, eq).Trim(), uri.Host, StringComparison.OrdinalIgnoreCase)) continue;
                if (!Uri.TryCreate(pair.Substring(eq + 1).Trim(), UriKind.Absolute, out var b)) continue;
                // Only the base's scheme, host, port and path are kept, with its trailing slash
                // removed, and the request's path and query are appended: a base whose path is
                // /base/ and a request for /v1/x?q=1 go to /base/v1/x?q=1 on the base's host and
                // port. Unity never rewrites addresses like this.
                return new Uri(b.GetLeftPart(UriPartial.Authority) + b.AbsolutePath.TrimEnd('/') + uri.PathAndQuery);
            }
            return uri;
        }

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, "GET", new DownloadHandlerBuffer(), null);
        public static UnityWebRequest Delete(string uri) => new UnityWebRequest(uri, "DELETE");

        public static UnityWebRequest Post(string uri, WWWForm formData)
        {
            var up = new UploadHandlerRaw(formData?.data) { m_contentType = "application/x-www-form-urlencoded" };
            return new UnityWebRequest(uri, "POST", new DownloadHandlerBuffer(), up);
        }

        public static UnityWebRequest Post(string uri, List<IMultipartFormSection> multipartFormSections)
        {
            var boundary = GenerateBoundary();
            var body = new MemoryStream();
            void Put(string s) { var b = Encoding.UTF8.GetBytes(s); body.Write(b, 0, b.Length); }
            foreach (var s in multipartFormSections ?? new List<IMultipartFormSection>())
            {
                Put("\r\n--" + boundary + "\r\n");
                Put("Content-Disposition: form-data; name=\"" + s.sectionName + "\""
                    + (s.fileName != null ? "; filename=\"" + s.fileName + "\"" : "") + "\r\n");
                Put("Content-Type: " + s.contentType + "\r\n\r\n");
                var d = s.sectionData ?? new byte[0];
                body.Write(d, 0, d.Length);
            }
            Put("\r\n--" + boundary + "--");
            var up = new UploadHandlerRaw(body.ToArray()) { m_contentType = "multipart/form-data; boundary=" + boundary };
            return new UnityWebRequest(uri, "POST", new DownloadHandlerBuffer(), up);
        }

        static string GenerateBoundary()
        {
            const string chars = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz";
            var b = new char[40];
            for (int i = 0; i < b.Length; i++) b[i] = chars[System.Random.Shared.Next(chars.Length)];
            return new string(b);
        }

        /// <summary>Unity's escaping: space becomes '+', letters, digits and harmless marks stay, the rest is %xx of UTF-8.</summary>
        public static string EscapeURL(string s)
        {
            if (s == null) return null;
            const string forbidden = "@&;:<>=?\"'/\\!#%+$,{}|^[]`";
            var sb = new StringBuilder();
            foreach (byte b in Encoding.UTF8.GetBytes(s))
            {
                if (b == ' ') sb.Append('+');
                else if (b > 32 && b < 127 && forbidden.IndexOf((char)b) < 0) sb.Append((char)b);
                else sb.Append('%').Append(b.ToString("x2"));
            }
            return sb.ToString();
        }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType)
            => new UnityWebRequest(uri, "GET", new DownloadHandlerAudioClip(uri, audioType), null);
    }

    public static class UnityWebRequestTexture
    {
        public static UnityWebRequest GetTexture(string uri) => new UnityWebRequest(uri, "GET", new DownloadHandlerTexture(true), null);
    }
}
