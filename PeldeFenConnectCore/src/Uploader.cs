/*
 * Runs a resumable, chunked file upload with retries, and then waits for the server to finish
 * processing. StartAsync registers the file with the server and fixes chunk size and resume offset
 * in an UploadState. SendAsync reads the file from the confirmed offset and sends chunks through
 * PeldeFenClient.PutChunkAsync, moving Confirmed forward from the server's replies. CompleteAsync
 * is allowed only once everything is confirmed. WaitForProcessingAsync polls the version until it
 * is finished. The UploadState is the only state shared between these steps, so passing the same
 * state back into SendAsync continues where the last attempt stopped.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace PeldeFen.Connect.Core
{
    public sealed class UploadState
    {
        public string? ProjectId { get; set; }
        public string? UploadId { get; set; }
        public string? FilePath { get; set; }
        public long Size { get; set; }
        public long ChunkSize { get; set; }
        /// <summary>
        /// Bytes the server has confirmed, and the file position the next chunk is read from.
        /// </summary>
        public long Confirmed { get; set; }
        /// <summary>
        /// An empty file (Size 0) counts as complete straight away.
        /// </summary>
        public bool IsComplete => Confirmed >= Size;
    }

    public struct UploadProgress
    {
        public UploadProgress(long sent, long total) { Sent = sent; Total = total; }
        public long Sent { get; }
        public long Total { get; }
        /// <summary>
        /// Clamped to 1; a zero total reports 0 instead of dividing by zero.
        /// </summary>
        public double Fraction => Total > 0 ? Math.Min(1, Sent / (double)Total) : 0;
    }

    public sealed class UploadOptions
    {
        public TimeSpan PollInterval { get; set; } = TimeSpan.FromSeconds(3);
        /// <summary>
        /// Number of polls in a row that may fail before WaitForProcessingAsync gives up.
        /// </summary>
        public int MaxPollFailures { get; set; } = 20;

        // De complete kan minuten duren bij grote bestanden; opnieuw dan idempotent doen.
        public int MaxCompleteRetries { get; set; } = 4;

        /// <summary>
        /// Number of connection failures in a row SendAsync tolerates before it throws
        /// UploadInterruptedException.
        /// </summary>
        public int MaxRetries { get; set; } = 6;

        public long? ChunkSizeOverride { get; set; }

        /// <summary>
        /// Attempt 1 waits 2 s, 2 waits 4 s, 3 waits 8 s, 4 waits 15 s, and every later attempt
        /// waits 30 s.
        /// </summary>
        public Func<int, TimeSpan> RetryDelay { get; set; } = attempt =>
            TimeSpan.FromSeconds(Math.Min(30, attempt <= 3 ? Math.Pow(2, attempt) : attempt == 4 ? 15 : 30));

        /// <summary>
        /// Every wait goes through this delegate, so it can be replaced, for example by one that
        /// returns at once.
        /// </summary>
        public Func<TimeSpan, CancellationToken, Task> Delay { get; set; } = (t, ct) => Task.Delay(t, ct);

        public Action<string>? OnNotice { get; set; }

        /// <summary>
        /// Zero or a negative value turns off the local size check in CheckSize.
        /// </summary>
        public long MaxFileBytes { get; set; } = Uploader.DefaultMaxFileBytes;
    }

    public sealed class Uploader
    {
        public const long MaxChunk = 64L * 1024 * 1024;

        public const long DefaultMaxFileBytes = 1000L * 1024 * 1024;

        const long MB = 1024L * 1024;

        /// <summary>
        /// More than this many consecutive API conflicts in SendAsync rethrows the last one.
        /// </summary>
        const int MaxConflictsInARow = 5;

        readonly PeldeFenClient _client;
        readonly UploadOptions _opt;

        public Uploader(PeldeFenClient client, UploadOptions? options = null)
        {
            _client = client;
            _opt = options ?? new UploadOptions();
        }

        public async Task<CompleteResponse> UploadAsync(string projectId, string filePath, PublishMeta meta,
            IProgress<UploadProgress>? progress, CancellationToken ct)
        {
            var state = await StartAsync(projectId, filePath, meta, ct).ConfigureAwait(false);
            await SendAsync(state, progress, ct).ConfigureAwait(false);
            return await CompleteAsync(state, ct).ConfigureAwait(false);
        }

        public static void CheckSize(long size, long maxBytes)
        {
            if (maxBytes > 0 && size > maxBytes)
                throw new PeldeFenException(TooLargeMessage(size, maxBytes));
        }

        public static string TooLargeMessage(long size, long maxBytes)
        {
            var c = Taal.Culture;
            // The size is rounded up and the limit down to whole MiB. Size 1,050,000,000 with
            // limit 1000 MiB shows "1002" against "1000".
            var want = Math.Ceiling(size / (double)MB).ToString("0", c);
            var limit = Math.Floor(maxBytes / (double)MB).ToString("0", c);
            return Tx.F("upload.tooLarge", want, limit);
        }

        internal static long? ServerLimitMb(string? detail)
        {
            // Takes the first number that is followed by "MB" in the detail, for example 500 from
            // "max 500 MB"; no match or zero gives null.
            var m = Regex.Match(detail ?? "", @"(\d+)\s*MB");
            return m.Success && long.TryParse(m.Groups[1].Value, out var mb) && mb > 0 ? mb : null;
        }

        public async Task<UploadState> StartAsync(string projectId, string filePath, PublishMeta meta, CancellationToken ct)
        {
            var fi = new FileInfo(filePath);
            // Checks against the local limit before anything is sent to the server.
            CheckSize(fi.Length, _opt.MaxFileBytes);

            var init = await _client.InitUploadAsync(projectId, new UploadInitRequest
            {
                FileName = fi.Name,
                Size = fi.Length,
                Meta = meta
            }, ct).ConfigureAwait(false);

            // Starts from the server's chunk size or 64 MiB, then applies each positive server
            // limit and the local override as an upper bound.
            var chunk = init.ChunkSize > 0 ? init.ChunkSize : MaxChunk;
            if (init.MaxChunk > 0) chunk = Math.Min(chunk, init.MaxChunk);
            if (init.MaxUpload > 0) chunk = Math.Min(chunk, init.MaxUpload);
            chunk = _opt.ChunkSizeOverride is long o && o > 0 ? Math.Min(chunk, o) : chunk;
            // Rounds up to whole MiB and keeps the result between 1 and 64 MiB. A server value of
            // 10,000,000 becomes 10 MiB (10,485,760).
            chunk = Math.Max(MB, Math.Min(MaxChunk, (chunk + MB - 1) / MB * MB));

            // The server's Size, if given, wins over the local file length. Received is clamped to
            // 0..Size, so a session the server already knows resumes from there.
            return new UploadState
            {
                ProjectId = projectId,
                UploadId = init.UploadId,
                FilePath = filePath,
                Size = init.Size ?? fi.Length,
                ChunkSize = chunk,
                Confirmed = Math.Max(0, Math.Min(init.Received, init.Size ?? fi.Length))
            };
        }

        // Weigert de server de .zip als IFC-container, dan het losse .ifc-bestand uploaden.
        public async Task<UploadState> StartPreferZipAsync(string projectId, string zipPath, string? ifcPath,
            PublishMeta meta, CancellationToken ct)
        {
            // Tries the zip first; only a rejection that mentions IFC, with an existing IFC file,
            // leads to a second init for that file.
            try
            {
                return await StartAsync(projectId, zipPath, meta, ct).ConfigureAwait(false);
            }
            catch (PeldeFenApiException e) when (RejectsZip(e) && !string.IsNullOrEmpty(ifcPath) && File.Exists(ifcPath))
            {
                _opt.OnNotice?.Invoke(Tx.T("upload.noIfczip"));
                return await StartAsync(projectId, ifcPath!, meta, ct).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// True only for status 400, 415 or 422 whose detail contains "ifc" in any case.
        /// </summary>
        internal static bool RejectsZip(PeldeFenApiException e) =>
            (e.StatusCode == 400 || e.StatusCode == 415 || e.StatusCode == 422)
            && (e.Detail ?? "").IndexOf("ifc", StringComparison.OrdinalIgnoreCase) >= 0;

        public async Task SendAsync(UploadState state, IProgress<UploadProgress>? progress, CancellationToken ct)
        {
            // One buffer for the whole upload. ChunkSize is at most 64 MiB, so the int cast of
            // toSend below cannot overflow.
            var buffer = new byte[state.ChunkSize];
            using (var fs = new FileStream(state.FilePath!, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, true))
            {
                int conflicts = 0, failures = 0;
                while (state.Confirmed < state.Size)
                {
                    ct.ThrowIfCancellationRequested();
                    // Seeks to the confirmed position on every pass, so after a retry or conflict
                    // the bytes are read again from where the server stands.
                    fs.Position = state.Confirmed;

                    var remaining = state.Size - state.Confirmed;
                    var toSend = (int)Math.Min(state.ChunkSize, remaining);
                    await ReadExactlyAsync(fs, buffer, toSend, ct).ConfigureAwait(false);

                    var offset = state.Confirmed;
                    try
                    {
                        var received = await _client.PutChunkAsync(state.UploadId!, offset, buffer, toSend,
                            n => progress?.Report(new UploadProgress(offset + n, state.Size)), ct).ConfigureAwait(false);

                        // Confirmed never moves backwards; a reply below offset leaves it
                        // unchanged.
                        state.Confirmed = Math.Max(state.Confirmed, Math.Max(offset, received));
                        conflicts = 0;
                        // A success resets both counters, so the limits count only failures in a
                        // row.
                        failures = 0;
                    }
                    catch (PeldeFenConnectionException e)
                    {
                        // Verbinding weg: dezelfde chunk opnieuw vanaf wat het platform bevestigde, met een
                        // verse verbinding. Blijft hij wegvallen, dan kan de gebruiker later hervatten.
                        conflicts = 0;
                        // With the default of 6, the seventh consecutive connection failure ends
                        // the send. The exception carries the state so the caller can resume
                        // later.
                        failures++;
                        if (failures > _opt.MaxRetries) throw new UploadInterruptedException(state, e);
                        var wait = _opt.RetryDelay(failures);
                        _opt.OnNotice?.Invoke(Tx.F("upload.chunkRetry", FriendlyError.Message(e), failures, _opt.MaxRetries, (int)wait.TotalSeconds));
                        // The pool is replaced before waiting, so the retry uses fresh
                        // connections.
                        _client.ResetConnections();
                        await _opt.Delay(wait, ct).ConfigureAwait(false);
                        continue;
                    }
                    catch (PeldeFenApiException e)
                    {
                        // Uploadsessie onbekend of te oud (BE restart): opgeven.
                        if (e.StatusCode == 404 || e.StatusCode == 410) throw;

                        // The server reported how much it holds, so the loop continues from there.
                        // An API error without that count is rethrown.
                        if (e.Received != null)
                            state.Confirmed = Math.Max(state.Confirmed, Math.Max(offset, e.Received.Value));
                        else
                            throw;

                        conflicts++;
                        if (conflicts > MaxConflictsInARow) throw;
                        continue;
                    }

                    // After each accepted chunk, progress is reported from the confirmed position,
                    // not from the bytes written.
                    progress?.Report(new UploadProgress(Math.Min(state.Confirmed, state.Size), state.Size));
                }
            }
        }

        public async Task<CompleteResponse> CompleteAsync(UploadState state, CancellationToken ct)
        {
            // Stops before any server call when not every byte is confirmed.
            if (!state.IsComplete)
                throw new PeldeFenException(Tx.T("upload.incomplete"));

            int failures = 0;
            while (true)
            {
                try
                {
                    return await _client.CompleteUploadAsync(state.UploadId!, ct).ConfigureAwait(false);
                }
                catch (Exception e) when (IsTransient(e) && !ct.IsCancellationRequested)
                {
                    if (e is PeldeFenConnectionException) _client.ResetConnections();   // pool opruimen, anders falen alle retries
                    failures++;
                    // With the default of 4, the fifth consecutive failure is rethrown.
                    if (failures > _opt.MaxCompleteRetries) throw;
                    var wait = _opt.RetryDelay(failures);
                    _opt.OnNotice?.Invoke(Tx.F("upload.completeRetry", FriendlyError.Message(e), failures, _opt.MaxCompleteRetries, (int)wait.TotalSeconds));
                    await _opt.Delay(wait, ct).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Best effort: a missing state or upload id does nothing, and any failure is swallowed.
        /// </summary>
        public async Task CancelAsync(UploadState state)
        {
            if (state?.UploadId == null) return;
            try
            {
                // Uses its own 10-second deadline, not linked to any caller token, so it can run
                // after the caller has already cancelled.
                using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10)))
                    await _client.CancelUploadAsync(state.UploadId, cts.Token).ConfigureAwait(false);
            }
            catch (Exception) { }
        }

        public async Task<VersionInfo> WaitForProcessingAsync(string versionId, IProgress<VersionInfo>? progress, CancellationToken ct)
        {
            int failures = 0;
            while (true)
            {
                ct.ThrowIfCancellationRequested();
                try
                {
                    // A successful poll resets the failure count and is reported even when
                    // processing is not finished yet.
                    var info = await _client.GetVersionAsync(versionId, ct).ConfigureAwait(false);
                    failures = 0;
                    progress?.Report(info);
                    if (info.IsFinished) return info;
                }
                catch (Exception e) when (IsTransient(e) && !ct.IsCancellationRequested)
                {
                    failures++;
                    // Uses >=, so with the default of 20 the twentieth failure in a row is
                    // rethrown.
                    if (failures >= _opt.MaxPollFailures) throw;
                    _opt.OnNotice?.Invoke(Tx.T("upload.statusRetry"));
                }

                // Waits PollInterval after every unfinished or failed poll before trying again.
                await _opt.Delay(_opt.PollInterval, ct).ConfigureAwait(false);
            }
        }

        internal static bool IsTransient(Exception e) =>
            e is PeldeFenConnectionException ||
            (e is PeldeFenApiException api && api.IsTransient);

        /// <summary>
        /// ReadAsync may return fewer bytes than asked for, so the loop repeats until count bytes
        /// are read. A zero-byte read means the file is shorter than the expected size.
        /// </summary>
        static async Task ReadExactlyAsync(Stream s, byte[] buffer, int count, CancellationToken ct)
        {
            int read = 0;
            while (read < count)
            {
                int n = await s.ReadAsync(buffer, read, count - read, ct).ConfigureAwait(false);
                if (n == 0) throw new PeldeFenException(Tx.T("upload.shorter"));
                read += n;
            }
        }

        static string? Blank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s!.Trim();

        /// <summary>
        /// Trims the string, gives null for blank input and cuts it to max characters; Cut("
        /// abcdef ", 3) gives "abc".
        /// </summary>
        internal static string? Cut(string? s, int max)
        {
            s = Blank(s);
            return s != null && s.Length > max ? s.Substring(0, max) : s;
        }
    }
}
