/*
 * Wraps the server's HTTP API for one server address and API key. Every JSON call goes through
 * SendJsonAsync and then SendAsync, which applies a per-call timeout, reads the whole body and
 * turns transport, proxy and HTTP failures into PeldeFen exceptions. File bytes go through
 * PutChunkAsync, which streams a chunk with ProgressContent and cancels only when the transfer
 * stalls. All calls share one HttpClient, built with fixed headers by NewHttpClient;
 * ResetConnections replaces it with a fresh one. The static constructor runs Tls.Ensure once,
 * before any client exists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace PeldeFen.Connect.Core
{
    public sealed class PeldeFenClient : IDisposable
    {
        public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(30);

        // Geen bytes onderweg binnen deze termijn = weg. Géén looptijdgrens: goed verbonden
        // duurt een groot model alsnog minuten.
        public static readonly TimeSpan DefaultStallTimeout = TimeSpan.FromMinutes(2);

        /// <summary>
        /// Normalized by ServerAddress.Normalize; every request URL is built by appending a path to
        /// this value.
        /// </summary>
        public string ServerUrl { get; }

        /// <summary>
        /// A caller-supplied handler becomes a factory that returns that same instance, with
        /// disposeHandler false. Resets therefore reuse it and never dispose it, so the caller
        /// keeps ownership. A null handler becomes a null factory, so the other constructor picks
        /// the default handler.
        /// </summary>
        public PeldeFenClient(string serverUrl, string apiKey, HttpMessageHandler? handler = null)
            : this(serverUrl, apiKey, handler == null ? (Func<HttpMessageHandler>?)null : () => handler, disposeHandler: false) { }

        static PeldeFenClient() => Tls.Ensure();

        /// <summary>
        /// Applies per JSON call through a linked token, not through HttpClient.Timeout, which
        /// NewHttpClient sets to infinite.
        /// </summary>
        public TimeSpan Timeout { get; set; } = DefaultTimeout;

        /// <summary>
        /// Read again at each CancelAfter in PutChunkAsync, so a change takes effect for later
        /// writes.
        /// </summary>
        public TimeSpan StallTimeout { get; set; } = DefaultStallTimeout;

        /// <summary>
        /// Throws for a blank key before any HttpClient is built. Without a factory, a new default
        /// handler is created for each HttpClient and disposed with it, whatever disposeHandler
        /// says.
        /// </summary>
        public PeldeFenClient(string serverUrl, string apiKey, Func<HttpMessageHandler> handlerFactory, bool disposeHandler = true)
        {
            ServerUrl = ServerAddress.Normalize(serverUrl);
            if (string.IsNullOrWhiteSpace(apiKey)) throw new PeldeFenException(Tx.T("client.noKey"));
            _apiKey = apiKey.Trim();
            _handlerFactory = handlerFactory ?? CreateDefaultHandler;
            _disposeHandler = handlerFactory == null || disposeHandler;
            _http = NewHttpClient();
        }

        public static HttpClientHandler CreateDefaultHandler()
        {
            // Redirects are not followed, so a 3xx status reaches SendAsync as a non-success and
            // becomes a PeldeFenApiException.
            var handler = new HttpClientHandler { AllowAutoRedirect = false };
            try
            {
                // Lets an authenticating system proxy receive the current user's credentials.
                // Platforms without support keep the handler as it is.
                handler.DefaultProxyCredentials = CredentialCache.DefaultCredentials;
            }
            catch (PlatformNotSupportedException) { }
            return handler;
        }

        readonly string _apiKey;
        readonly Func<HttpMessageHandler> _handlerFactory;
        readonly bool _disposeHandler;
        /// <summary>
        /// Volatile because ResetConnections can swap it while requests on other threads read it.
        /// </summary>
        volatile HttpClient _http;

        HttpClient NewHttpClient()
        {
            // The infinite timeout leaves all time limits to the linked tokens in SendJsonAsync
            // and PutChunkAsync, so long uploads are not cut off by the library default.
            var http = new HttpClient(_handlerFactory(), _disposeHandler)
            {
                Timeout = System.Threading.Timeout.InfiniteTimeSpan
            };
            // Default headers are sent on every request from this HttpClient, including chunk
            // PUTs.
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _apiKey);
            http.DefaultRequestHeaders.UserAgent.ParseAdd("PeldeFen-Connect/" + Version);
            http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            // Taal.Current is read only when the HttpClient is built, so a language change reaches
            // requests only after ResetConnections.
            http.DefaultRequestHeaders.AcceptLanguage.Add(new StringWithQualityHeaderValue(Taal.Current));
            http.DefaultRequestHeaders.TryAddWithoutValidation("X-PeldeFen-Machine", ClientIdentity.Machine);
            // Only added when ClientIdentity.Header returns a non-null value for the raw value;
            // otherwise the header is omitted.
            AddHeader(http, "X-PeldeFen-Machine-Name", ClientIdentity.MachineName);
            AddHeader(http, "X-PeldeFen-Revit-User", ClientIdentity.RevitUser);
            if (ClientIdentity.Autodesk != null)
                http.DefaultRequestHeaders.TryAddWithoutValidation("X-PeldeFen-Autodesk", ClientIdentity.Autodesk);
            return http;
        }

        static void AddHeader(HttpClient http, string name, string value)
        {
            var safe = ClientIdentity.Header(value);
            if (safe != null) http.DefaultRequestHeaders.TryAddWithoutValidation(name, safe);
        }

        /// <summary>
        /// The new client is published before the old one is disposed, so later calls never pick up
        /// a disposed instance.
        /// </summary>
        public void ResetConnections()
        {
            var old = _http;
            _http = NewHttpClient();
            old.Dispose();
        }

        public static string Version
        {
            get
            {
                var v = typeof(PeldeFenClient).GetTypeInfo().Assembly.GetName().Version;
                return v == null ? "0" : v.Major + "." + v.Minor + "." + v.Build;
            }
        }

        /// <summary>
        /// Both ids are escaped, so characters such as '/' or '&amp;' cannot change the path or the
        /// query.
        /// </summary>
        public string ViewerUrl(string projectId, string modelId) =>
            ServerUrl + "/projecten/" + Uri.EscapeDataString(projectId) + "/viewer?modellen=" + Uri.EscapeDataString(modelId);

        public Task<UserInfo> GetMeAsync(CancellationToken ct = default) =>
            SendJsonAsync<UserInfo>(HttpMethod.Get, "/api/auth/me", null, ct);

        public Task<List<ProjectInfo>> GetProjectsAsync(CancellationToken ct = default) =>
            SendJsonAsync<List<ProjectInfo>>(HttpMethod.Get, "/api/projects", null, ct);

        public Task<ProjectInfo> GetProjectAsync(string projectId, CancellationToken ct = default) =>
            SendJsonAsync<ProjectInfo>(HttpMethod.Get, "/api/projects/" + Esc(projectId), null, ct);

        public Task<UploadInitResponse> InitUploadAsync(string projectId, UploadInitRequest req, CancellationToken ct = default) =>
            SendJsonAsync<UploadInitResponse>(HttpMethod.Post, "/api/projects/" + Esc(projectId) + "/uploads/init",
                Json.Serialize(req), ct);

        /// <summary>
        /// The server may take a while to finish a large file, so this call gets 5 minutes instead
        /// of Timeout.
        /// </summary>
        public Task<CompleteResponse> CompleteUploadAsync(string uploadId, CancellationToken ct = default) =>
            SendJsonAsync<CompleteResponse>(HttpMethod.Post, "/api/uploads/" + Esc(uploadId) + "/complete",
                "{}", ct, TimeSpan.FromMinutes(5));

        /// <summary>
        /// Typed as object, so SendJsonAsync skips parsing and any response body is ignored.
        /// </summary>
        public Task CancelUploadAsync(string uploadId, CancellationToken ct = default) =>
            SendJsonAsync<object>(HttpMethod.Delete, "/api/uploads/" + Esc(uploadId), null, ct);

        public Task<VersionInfo> GetVersionAsync(string versionId, CancellationToken ct = default) =>
            SendJsonAsync<VersionInfo>(HttpMethod.Get, "/api/versions/" + Esc(versionId), null, ct);

        public Task<PublishCheckResponse> CheckPublishAsync(string projectId, PublishCheckRequest req, CancellationToken ct = default) =>
            SendJsonAsync<PublishCheckResponse>(HttpMethod.Post, "/api/projects/" + Esc(projectId) + "/publish/check",
                Json.Serialize(req), ct);

        public Task SendPublishSignalAsync(string projectId, PublishSignalRequest req, CancellationToken ct = default) =>
            SendJsonAsync<object>(HttpMethod.Post, "/api/projects/" + Esc(projectId) + "/publish/signal",
                Json.Serialize(req), ct);

        // Herhalingen hier = duplicaten (gevoelig voor connectiepools); de aanroeper (Uploader) regelt retries.
        public async Task<long> PutChunkAsync(string uploadId, long offset, byte[] buffer, int count,
            Action<long>? onBytesSent, CancellationToken ct)
        {
            // Linked to ct, so both user cancellation and the stall timer below end the request.
            using (var cts = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                // Covers the time until the first 64 KB step has been written.
                cts.CancelAfter(StallTimeout);
                var content = new ProgressContent(buffer, count, n =>
                {
                    // Every written step restarts the timer. After the last step, the wait for the
                    // reply scales with chunk size. A 64 MiB chunk gets 67108864 / 51200 ≈ 1311 s,
                    // about 22 minutes; a 1 MiB chunk gets 20.5 s, so StallTimeout's 2 minutes
                    // applies.
                    cts.CancelAfter(n < count ? StallTimeout : Max(StallTimeout, TimeSpan.FromSeconds(count / MinBytesPerSecond)));
                    // n counts bytes of this chunk only; the caller adds the chunk's offset.
                    onBytesSent?.Invoke(n);
                });
                content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");

                // The offset tells the server where this chunk belongs in the file, so a resent
                // chunk lands in the same place.
                var req = new HttpRequestMessage(HttpMethod.Put, ServerUrl + "/api/uploads/" + Esc(uploadId) + "?offset=" + offset)
                {
                    Content = content
                };
                // Sends the body at once instead of waiting for a 100-continue reply first.
                req.Headers.ExpectContinue = false;

                // Passing ct separately lets SendAsync tell user cancellation apart from a stall,
                // which it reports as a timeout connection failure.
                var json = await SendAsync(req, cts.Token, ct).ConfigureAwait(false);
                // Returns the server's count of received bytes; Uploader uses it as the new resume
                // position.
                return Json.Deserialize<ChunkResponse>(json).Received;
            }
        }

        // 50 kB/s: ondergrens voor de wachttijd op het antwoord na een volledig verstuurde chunk.
        const double MinBytesPerSecond = 50 * 1024;

        static TimeSpan Max(TimeSpan a, TimeSpan b) => a > b ? a : b;

        /// <summary>
        /// Null becomes an empty path segment instead of an exception.
        /// </summary>
        static string Esc(string s) => Uri.EscapeDataString(s ?? "");

        async Task<T> SendJsonAsync<T>(HttpMethod method, string path, string? jsonBody, CancellationToken ct,
            TimeSpan? timeout = null)
        {
            using (var cts = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                // Each call gets its own deadline, by default Timeout, 30 seconds.
                cts.CancelAfter(timeout ?? Timeout);
                var req = new HttpRequestMessage(method, ServerUrl + path);
                if (jsonBody != null) req.Content = new StringContent(jsonBody, Encoding.UTF8, "application/json");
                var body = await SendAsync(req, cts.Token, ct).ConfigureAwait(false);
                // Calls with no useful result return null without parsing, so an empty or non-JSON
                // body is not an error.
                if (typeof(T) == typeof(object)) return default!;
                try
                {
                    return Json.Deserialize<T>(body);
                }
                catch (Exception e)
                {
                    // A body that cannot be read as T becomes a PeldeFenException, with the parse
                    // error kept as the inner exception.
                    throw new PeldeFenException(Tx.T("client.unexpectedResponse"), e);
                }
            }
        }

        /// <summary>
        /// requestCt carries the deadline; userCt is the caller's own token, used only to classify
        /// a cancellation.
        /// </summary>
        async Task<string> SendAsync(HttpRequestMessage req, CancellationToken requestCt, CancellationToken userCt)
        {
            HttpResponseMessage resp;
            try
            {
                // ResponseContentRead buffers the whole body before this returns, so requestCt's
                // deadline also covers the body download.
                resp = await _http.SendAsync(req, HttpCompletionOption.ResponseContentRead, requestCt).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (userCt.IsCancellationRequested)
            {
                // A cancellation the caller asked for propagates unchanged.
                throw;
            }
            catch (OperationCanceledException e)
            {
                // Any other cancellation came from a deadline or stall timer and is reported as a
                // timeout.
                throw new PeldeFenConnectionException(e, Tx.T("client.timeout"));
            }
            catch (HttpRequestException e) when (PeldeFenProxyException.IsProxyAuthFailure(e))
            {
                throw new PeldeFenProxyException(Host, e);
            }
            catch (HttpRequestException e)
            {
                throw new PeldeFenConnectionException(e);
            }
            catch (IOException e)
            {
                throw new PeldeFenConnectionException(e);
            }
            finally
            {
                // The request is disposed whatever the outcome, together with its content buffer
                // wrapper.
                req.Dispose();
            }

            using (resp)
            {
                string body;
                try
                {
                    // The body is already buffered, but reading can still fail; a missing Content
                    // counts as an empty body.
                    body = resp.Content == null ? "" : await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                }
                catch (Exception e) when (e is HttpRequestException || e is IOException)
                {
                    throw new PeldeFenConnectionException(e);
                }

                if (resp.IsSuccessStatusCode) return body;

                var status = resp.StatusCode;
                // A 407 is checked before the body is parsed, so proxy login problems always get
                // their own exception.
                if (status == HttpStatusCode.ProxyAuthenticationRequired) throw new PeldeFenProxyException(Host);
                // Whatever detail Json.TryDetail finds in the error body goes into the exception
                // with the status code.
                var detail = Json.TryDetail(body);
                throw new PeldeFenApiException((int)status, detail);
            }
        }

        string Host
        {
            // Null when ServerUrl cannot be parsed as a URI; used only to name the host in proxy
            // errors.
            get { try { return new Uri(ServerUrl).Host; } catch (UriFormatException) { return null; } }
        }

        public void Dispose()
        {
            // Only the current HttpClient is disposed; clients replaced earlier were disposed in
            // ResetConnections.
            _http.Dispose();
        }
    }

    // Zet TLS 1.2 (en waar mogelijk 1.3) aan naast wat de runtime al toestaat.
    internal static class Tls
    {
        internal const int Tls12 = (int)SecurityProtocolType.Tls12;          // 0x0C00
        internal const int Tls13 = (int)SecurityProtocolType.Tls13;          // Windows 11 / Server 2022 en nieuwer

        /// <summary>
        /// Makes Ensure run its body at most once, even when called again.
        /// </summary>
        static bool _done;

        public static void Ensure()
        {
            if (_done) return;
            _done = true;
            try
            {
                // The value the runtime currently allows, as an int so that bits can be combined.
                var current = (int)ServicePointManager.SecurityProtocol;
                var desired = Desired(current, Tls13Supported());
                // Nothing is written when the desired set equals the current one, which includes
                // SystemDefault (0).
                if (desired == current) return;
                try
                {
                    ServicePointManager.SecurityProtocol = (SecurityProtocolType)desired;
                }
                catch (NotSupportedException)
                {
                    // If the runtime refuses the set that includes TLS 1.3, TLS 1.2 is still added
                    // on its own.
                    ServicePointManager.SecurityProtocol = (SecurityProtocolType)(desired & ~Tls13); // Tls13 niet ondersteund
                }
            }
            catch (Exception) { }
        }

        // SystemDefault (0) laten we met rust: dan kiest het besturingssysteem de protocollen.
        internal static int Desired(int current, bool tls13) =>
            current == 0 ? 0 : current | Tls12 | (tls13 && Enum.IsDefined(typeof(SecurityProtocolType), Tls13) ? Tls13 : 0);

        static bool Tls13Supported()
        {
            // Only the reported OS version decides whether TLS 1.3 is requested.
            var v = Environment.OSVersion.Version;    // .NET 4.7.2: geen app.manifest-garantie — GetVersionEx liegt op 8.1
            // True only for major versions above 10, or major 10 with build 20348 or higher; any
            // lower reported version keeps TLS 1.3 off.
            return v.Major > 10 || (v.Major == 10 && v.Build >= 20348);
        }
    }

    /// <summary>
    /// Sends a byte range from a caller-owned array and reports progress as it goes; the array is
    /// not copied, so it must stay unchanged until the send ends.
    /// </summary>
    internal sealed class ProgressContent : HttpContent
    {
        /// <summary>
        /// Progress, and with it the stall timer in PutChunkAsync, advances in 64 KB steps.
        /// </summary>
        const int Step = 64 * 1024;

        readonly byte[] _buffer;
        readonly int _count;
        readonly Action<long> _onSent;

        public ProgressContent(byte[] buffer, int count, Action<long> onSent)
        {
            _buffer = buffer;
            _count = count;
            _onSent = onSent;
        }

        /// <summary>
        /// Each callback gets the running total. For count 153600 the writes are 65536, 65536 and
        /// 22528 bytes, with callbacks at 65536, 131072 and 153600.
        /// </summary>
        protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context)
        {
            long sent = 0;
            while (sent < _count)
            {
                int n = (int)Math.Min(Step, _count - sent);
                await stream.WriteAsync(_buffer, (int)sent, n).ConfigureAwait(false);
                sent += n;
                _onSent?.Invoke(sent);
            }
        }

        /// <summary>
        /// A known length lets HttpClient send a Content-Length header instead of chunked transfer
        /// encoding.
        /// </summary>
        protected override bool TryComputeLength(out long length)
        {
            length = _count;
            return true;
        }
    }
}
