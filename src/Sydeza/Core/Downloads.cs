/*
 * Downloads a file of known size and SHA-256 hash from up to four candidate addresses, verifying
 * it before it replaces the destination. Fetch checks the target folder and files for reparse
 * points and holds an exclusive lock file for the whole download. It returns early if the
 * destination already matches. It then makes up to three attempts, rotating through the sources.
 * Large HTTP(S) files go through FetchPieces as parallel ranged pieces joined into a ".part" file;
 * other files stream into the ".part" file and resume it with a Range header. Every result is
 * hashed by Matches before the move, and failures are turned into user-facing text by Advice.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace Sydeza.Core;

public static class Downloads
{
    /// <summary>
    /// Thrown from the piece read loop to abandon a piece that is far below the typical rate; it
    /// has its own catch so the restart does not count as a failed attempt.
    /// </summary>
    private sealed class SlowPieceException : Exception { }
    /// <summary>
    /// Upper bound on concurrent piece workers; FetchPieces starts fewer when fewer pieces remain.
    /// </summary>
    private const int PieceStreams = 8;
    /// <summary>
    /// 32 MiB. Files smaller than this always use the single-stream path.
    /// </summary>
    public const long PiecesFrom = 32L << 20;

    public static string Advice(Exception error)
    {
        // For IO errors the Win32 error code sits in the low 16 bits of HResult, e.g. 32 for a
        // sharing violation and 112 for a full disk.
        int code = error.HResult & 0xffff;
        if (error is UnauthorizedAccessException)
            return "This folder is not writable. Choose another location with Browse, such as a folder in your user account.";
        if (error is IOException && code is 32 or 33 or 996 or 997)
            return "Another operation is using this file. Let the other download or setup finish, then retry, or choose a different folder.";
        if (error is IOException && code is 112 or 39)
            return "There is not enough free disk space. Free some space or choose another drive, then retry.";
        if (error is HttpRequestException lookup && lookup.HttpRequestError == HttpRequestError.NameResolutionError)
            return "The download address could not be found. Check the address and connection, or try the publisher's alternate address.";
        if (error is HttpRequestException tls && tls.HttpRequestError == HttpRequestError.SecureConnectionError)
            return "A secure connection could not be established. Check your computer's clock and network, then retry.";
        if (error is HttpRequestException gone && gone.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.Gone)
            return "This download address is no longer available. Check for a newer link or use the publisher's alternate address.";
        if (error is HttpRequestException denied && denied.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            return "The download server refused access. Check whether this link needs sign-in or use another publisher-provided address.";
        if (error is HttpRequestException busy && busy.StatusCode is HttpStatusCode.TooManyRequests or HttpStatusCode.ServiceUnavailable)
            return "The download server is busy. Wait a moment and retry, or use the publisher's alternate address.";
        // Must stay below the status-specific checks, which also match HttpRequestException.
        // OperationCanceledException here includes the 45-second idle timeouts used by the read
        // loops.
        if (error is HttpRequestException or HttpIOException or OperationCanceledException)
            return "The connection was interrupted. Check the network and retry; a saved partial download will resume when supported.";
        if (error is ArgumentException or NotSupportedException or PathTooLongException)
            return "This location or address is not valid. Choose a shorter folder path with Browse or check the download address.";
        return "Could not finish. Retry, or choose a different folder or publisher-provided address. Details: " + error.Message;
    }

    /// <summary>
    /// Returns false without hashing when the file is missing or has the wrong length. A reparse
    /// point throws rather than returning false. The hex comparison ignores case.
    /// </summary>
    public static async Task<bool> Matches(string path, long size, string hash, CancellationToken ct)
    {
        if (!File.Exists(path) || new FileInfo(path).Length != size)
            return false;
        if (File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint))
            throw new IOException("Download path is a reparse point.");
        await using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, FileOptions.Asynchronous);
        var digest = await SHA256.HashDataAsync(input, ct);
        return Convert.ToHexString(digest).Equals(hash, StringComparison.OrdinalIgnoreCase);
    }

    public static async Task<DownloadResult> Fetch(
        HttpClient http,
        IEnumerable<string> addresses,
        string destination,
        long size,
        string hash,
        CancellationToken ct,
        Action<long>? progress = null,
        bool httpsOnly = false)
    {
        // Blank and duplicate addresses are dropped and at most four are kept. Fetch advances
        // index through this array after each failed attempt.
        var sources = addresses.Where(s => !string.IsNullOrWhiteSpace(s)).Distinct(StringComparer.Ordinal).Take(4).ToArray();
        // A SHA-256 digest in hex is exactly 64 characters, so any other length or a non-hex
        // character is rejected before the disk is touched.
        if (sources.Length == 0 || size <= 0 || hash.Length != 64 || !hash.All(Uri.IsHexDigit))
            return new DownloadResult(false, "invalid", "The download description is incomplete. Check for a newer publisher-provided link.");
        FileStream gate;
        string final;
        string part;
        try
        {
            final = Path.GetFullPath(destination);
            var finalDirectory = Path.GetDirectoryName(final)!;
            // Walks from the target folder up to the drive root and refuses the location if any
            // existing ancestor is a reparse point.
            for (var current = new DirectoryInfo(finalDirectory); current != null; current = current.Parent)
            {
                if (current.Exists && current.Attributes.HasFlag(FileAttributes.ReparsePoint))
                    throw new IOException("Download folder is a reparse point.");
            }
            Directory.CreateDirectory(finalDirectory);
            part = final + ".part";
            foreach (var path in new[] { final, part, final + ".download-lock" })
            {
                if (File.Exists(path) && File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint))
                    throw new IOException("Download path is a reparse point.");
            }
            // FileShare.None makes a second Fetch for the same destination fail here with a
            // sharing violation, which Advice reports as another operation using the file.
            gate = new FileStream(final + ".download-lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }
        catch (Exception preflight)
        {
            return new DownloadResult(false, "location", Advice(preflight));
        }
        // The lock is released on every return path, including the catch-all below.
        using (gate)
        {
        try
        {
        if (await Matches(final, size, hash, ct))
        {
            progress?.Invoke(size);
            return new DownloadResult(true, "ready", "Already downloaded and verified.");
        }
        var lastFailure = new DownloadResult(false, "network", "Check the connection and download address, then retry.");
        var index = 0;
        // Cleared once FetchPieces reports that the server ignores ranges, so later attempts go
        // straight to the single-stream path.
        var partialSafe = true;
        for (var attempt = 1; attempt <= 3; attempt++)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                // Pieces are only tried for files of at least PiecesFrom whose current source is
                // HTTP(S) and allowed by httpsOnly.
                if (partialSafe && size >= PiecesFrom && Uri.TryCreate(sources[index], UriKind.Absolute, out var pieceUri) &&
                    (pieceUri.Scheme is "http" or "https") && (!httpsOnly || pieceUri.Scheme == "https"))
                {
                    // True means the pieces were joined into part. An exception from FetchPieces
                    // lands in the same catch as a single-stream failure.
                    if (await FetchPieces(http, pieceUri, part, size, ct, progress))
                    {
                        if (!await Matches(part, size, hash, ct))
                        {
                            File.Delete(part);
                            throw new InvalidDataException("The downloaded file did not match its expected SHA256.");
                        }
                        File.Move(part, final, true);
                        return new DownloadResult(true, "ready", "Downloaded and verified.", attempt);
                    }
                    partialSafe = false;
                }
                // A part file left at full size or larger, for example by an earlier attempt, is
                // hashed first. On a mismatch it is deleted so the download restarts from zero.
                if (File.Exists(part) && new FileInfo(part).Length >= size)
                {
                    if (await Matches(part, size, hash, ct))
                    {
                        File.Move(part, final, true);
                        progress?.Invoke(size);
                        return new DownloadResult(true, "ready", "Downloaded and verified.", attempt);
                    }
                    File.Delete(part);
                }
                var offset = File.Exists(part) ? new FileInfo(part).Length : 0;
                var source = sources[index];
                HttpResponseMessage? download = null;
                Stream stream;
                // Absolute non-file URIs are fetched over HTTP. File URIs and plain paths are read
                // from disk.
                if (Uri.TryCreate(source, UriKind.Absolute, out var uri) && !uri.IsFile)
                {
                    var unsafeScheme = uri.Scheme is not ("http" or "https") || (httpsOnly && uri.Scheme != "https");
                    if (unsafeScheme)
                        return new DownloadResult(false, "address", "Use an HTTPS download address supplied by the publisher.", attempt);
                    using var request = new HttpRequestMessage(HttpMethod.Get, uri);
                    // Open-ended range "bytes=offset-", asking only for the bytes not yet in the
                    // part file.
                    if (offset > 0) request.Headers.Range = new RangeHeaderValue(offset, null);
                    download = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
                    if (!download.IsSuccessStatusCode)
                    {
                        var status = download.StatusCode;
                        download.Dispose();
                        // Carries the status code so Advice and the retry rule below can inspect
                        // it.
                        throw new HttpRequestException($"Download server returned HTTP {(int)status}", null, status);
                    }
                    if (download.StatusCode == HttpStatusCode.PartialContent)
                    {
                        var range = download.Content.Headers.ContentRange;
                        // A 206 must start exactly at the resume offset and report the full size.
                        // For example, offset 1000 with size 5000 needs "bytes 1000-…/5000". A
                        // missing header fails the first comparison.
                        if (range?.From != offset || range.Length != size)
                        {
                            download.Dispose();
                            File.Delete(part);
                            throw new InvalidDataException("The server returned a conflicting download range.");
                        }
                    }
                    else if (download.StatusCode == HttpStatusCode.OK)
                    {
                        // A 200 means the server ignored the Range header. Resetting the offset
                        // makes the FileStream below use Create, so the old part bytes are
                        // overwritten.
                        offset = 0;
                    }
                    else
                    {
                        download.Dispose();
                        throw new InvalidDataException("The server returned an unexpected response.");
                    }
                    // Rejects a body announced as longer than the bytes still missing, before any
                    // of it is read.
                    if (download.Content.Headers.ContentLength is { } remainingBytes && remainingBytes > size - offset)
                    {
                        download.Dispose();
                        File.Delete(part);
                        throw new InvalidDataException("Download exceeds the expected size.");
                    }
                    try { stream = await download.Content.ReadAsStreamAsync(ct); }
                    catch { download.Dispose(); throw; }
                }
                else
                {
                    if (httpsOnly)
                        return new DownloadResult(false, "address", "Use an HTTPS download address supplied by the publisher.", attempt);
                    // Local sources are always copied from the start.
                    stream = File.OpenRead(uri?.LocalPath ?? source);
                    offset = 0;
                }
                using (download)
                await using (stream)
                await using (var output = new FileStream(part, offset > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20, FileOptions.Asynchronous))
                {
                    var bytes = new byte[1 << 20];
                    using var idle = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    progress?.Invoke(offset);
                    while (true)
                    {
                        // The idle timer is reset before each read. A read that stalls for 45
                        // seconds is cancelled without ct being cancelled, so it is handled as a
                        // retryable failure rather than a user cancel.
                        idle.CancelAfter(TimeSpan.FromSeconds(45));
                        var read = await stream.ReadAsync(bytes, idle.Token);
                        if (read == 0) break;
                        if (offset + read > size) throw new InvalidDataException("Download exceeds the expected size.");
                        await output.WriteAsync(bytes.AsMemory(0, read), ct);
                        offset += read;
                        progress?.Invoke(offset);
                    }
                    await output.FlushAsync(ct);
                }
                // The short part file is kept, so the next attempt resumes from its length.
                if (offset != size)
                {
                    throw new EndOfStreamException("The connection ended before the download was complete.");
                }
                if (!await Matches(part, size, hash, ct))
                {
                    File.Delete(part);
                    throw new InvalidDataException("The downloaded file did not match its expected SHA256.");
                }
                File.Move(part, final, true);
                return new DownloadResult(true, "ready", "Downloaded and verified.", attempt);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception failure)
            {
                // Range and hash mismatches make the saved bytes untrustworthy, so both the part
                // file and the pieces folder are removed and the next attempt starts fresh.
                var verification = failure is InvalidDataException;
                if (verification)
                {
                    try { File.Delete(part); } catch { }
                    try { if (Directory.Exists(part + ".pieces")) Directory.Delete(part + ".pieces", true); } catch { }
                }
                lastFailure = new DownloadResult(false, verification ? "verification" : "download",
                    verification ? "The file or download range did not match. The existing file was kept. Retry or use another publisher-provided address." : Advice(failure), attempt);
                // After any failure the next attempt uses the next source, if one remains.
                var hasAlternative = index + 1 < sources.Length;
                if (hasAlternative) index++;
                // Retryable means connection errors without a status, 5xx, 408 and 429 responses
                // (but not DNS or TLS failures), plus truncated streams, HTTP IO errors and idle
                // timeouts.
                var retryable = failure is HttpRequestException httpError && httpError.HttpRequestError is not HttpRequestError.NameResolutionError and not HttpRequestError.SecureConnectionError
                    && (httpError.StatusCode is null || (int)httpError.StatusCode >= 500 || httpError.StatusCode is HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests)
                    || failure is EndOfStreamException or HttpIOException or OperationCanceledException;
                // With a single source, a 404 ends the download after attempt 1. With two sources,
                // the second one still gets tried.
                if ((!hasAlternative && !retryable) || attempt == 3)
                    return lastFailure;
                // Backoff of 300 ms after the first failure and 600 ms after the second.
                await Task.Delay(attempt * 300, ct);
            }
        }
        return lastFailure;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception unexpected)
        {
            // Errors outside the attempt loop, such as the early Matches failing, are reported as
            // location problems.
            return new DownloadResult(false, "location", Advice(unexpected));
        }
        }
    }

    /// <summary>
    /// Aims for 64 pieces, clamped to 4–32 MiB. A 1 GiB file gives 16 MiB pieces (64 pieces), a 32
    /// MiB file gives 4 MiB (8 pieces), and a 10 GiB file is capped at 32 MiB (320 pieces).
    /// </summary>
    public static long PieceSizeFor(long size) => Math.Clamp(size / 64 >> 20, 4L, 32L) << 20;

    /// <summary>
    /// Returns false when the server answers a range request with 200, and true once all pieces are
    /// joined into part; other failures throw.
    /// </summary>
    private static async Task<bool> FetchPieces(HttpClient http, Uri uri, string part, long size, CancellationToken ct, Action<long>? progress)
    {
        var pieceSize = PieceSizeFor(size);
        // Ceiling division, so a final partial piece gets its own slot.
        var count = (int)((size + pieceSize - 1) / pieceSize);
        // Shared by all workers. It is moved to a redirect target so later pieces skip the
        // redirect, and reset to uri when that target refuses a request.
        var where = uri;
        var dir = part + ".pieces";
        if (Directory.Exists(dir) && File.GetAttributes(dir).HasFlag(FileAttributes.ReparsePoint))
            throw new IOException("Download folder is a reparse point.");
        Directory.CreateDirectory(dir);
        // Every piece is pieceSize long except the last, which holds the remainder.
        long Length(int i) => Math.Min(pieceSize, size - i * pieceSize);
        string Piece(int i) => Path.Combine(dir, i.ToString("D5"));
        long done = 0;
        var todo = new ConcurrentQueue<int>();
        // Resume scan. Pieces already at their exact length are kept and counted; any other piece
        // file is deleted and queued. Unfinished ".tmp" files are never counted.
        for (var i = 0; i < count; i++)
        {
            var piece = Piece(i);
            if (File.Exists(piece) && new FileInfo(piece).Length == Length(i)) done += Length(i);
            else { if (File.Exists(piece)) File.Delete(piece); todo.Enqueue(i); }
        }
        var shown = -1L;
        var shownGate = new object();
        // Serializes progress callbacks and reports only increases, because done drops when a
        // piece attempt is rolled back.
        void Show(long v)
        {
            if (progress == null) return;
            lock (shownGate) { if (v <= shown) return; shown = v; progress(v); }
        }
        Show(done);
        var whole = false;
        // Moving average of whole-piece rates in bytes per second. It stays 0 until the first
        // piece finishes, which disables slow-piece detection until then.
        var typical = 0.0;
        var rateGate = new object();
        // Cancelled to halt every worker when one fails fatally or the server turns out to ignore
        // ranges.
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(ct);
        async Task Worker(int _)
        {
            var bytes = new byte[64 << 10];
            while (!stop.IsCancellationRequested && todo.TryDequeue(out var i))
            {
                var offset = i * pieceSize;
                var need = Length(i);
                var slow = 0;
                var attempt = 1;
                while (true)
                {
                    // Bytes from this try only, subtracted from done if the try is abandoned.
                    var persisted = 0L;
                    var timer = Stopwatch.StartNew();
                    var target = where;
                    var retry = false;
                    try
                    {
                        using var request = new HttpRequestMessage(HttpMethod.Get, target);
                        // Inclusive end. With 4 MiB pieces, piece 2 asks for bytes
                        // 8388608-12582911.
                        request.Headers.Range = new RangeHeaderValue(offset, offset + need - 1);
                        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, stop.Token);
                        // Retries the same piece at the original address without using up an
                        // attempt. Because target then equals uri, this cannot repeat.
                        if (target != uri && response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden or HttpStatusCode.NotFound or HttpStatusCode.Gone) { where = uri; continue; }
                        // A 200 means ranges are unsupported. stop ends the other workers, and
                        // break leaves this piece, after which the queue loop exits.
                        if (response.StatusCode == HttpStatusCode.OK) { whole = true; stop.Cancel(); break; }
                        if (response.RequestMessage?.RequestUri is { } responded && responded != target && responded.Scheme == uri.Scheme) where = responded;
                        if (response.StatusCode != HttpStatusCode.PartialContent)
                            throw new HttpRequestException($"Download server returned HTTP {(int)response.StatusCode}", null, response.StatusCode);
                        var r = response.Content.Headers.ContentRange;
                        if (r == null || r.From != offset || r.To != offset + need - 1 || r.Length != size)
                            throw new InvalidDataException("The server returned a conflicting download range.");
                        var piece = Piece(i);
                        // Writing to a temp file and renaming means only complete pieces carry the
                        // final name, which the resume scan relies on.
                        var temp = piece + ".tmp";
                        await using (var body = await response.Content.ReadAsStreamAsync(stop.Token))
                        await using (var output = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None, 64 << 10, FileOptions.Asynchronous))
                        {
                            using var slowWatch = CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
                            while (true)
                            {
                                slowWatch.CancelAfter(TimeSpan.FromSeconds(45));
                                var read = await body.ReadAsync(bytes, slowWatch.Token);
                                if (read == 0) break;
                                if (persisted + read > need) throw new InvalidDataException("Download exceeds the expected size.");
                                await output.WriteAsync(bytes.AsMemory(0, read), stop.Token);
                                persisted += read;
                                Show(Interlocked.Add(ref done, read));
                                var elapsedSeconds = timer.Elapsed.TotalSeconds;
                                bool reassign;
                                // Restarts a piece that has run over 3 seconds at under a quarter
                                // of the typical rate, at most 4 times per piece. For example,
                                // with a typical 8 MB/s, a piece at 1.5 MB/s after 4 s is
                                // restarted.
                                lock (rateGate) reassign = slow < 4 && elapsedSeconds > 3 && typical > 0 && persisted / elapsedSeconds < typical / 4;
                                if (reassign) throw new SlowPieceException();
                            }
                        }
                        if (persisted != need)
                            throw new EndOfStreamException("The connection ended before the piece was complete.");
                        File.Move(temp, piece, true);
                        // The 0.05-second floor keeps a near-instant piece from dividing by zero.
                        var observed = need / Math.Max(0.05, timer.Elapsed.TotalSeconds);
                        // The first finished piece seeds the average; later pieces are weighted
                        // 80/20 old to new.
                        lock (rateGate) typical = typical == 0 ? observed : typical * 0.8 + observed * 0.2;
                        break;
                    }
                    catch (SlowPieceException)
                    {
                        Interlocked.Add(ref done, -persisted);
                        slow++;
                        // Offsets the attempt++ below, so a slow restart keeps its count and skips
                        // the delay.
                        attempt--;
                    }
                    catch (Exception failure) when (failure is not InvalidDataException && !stop.IsCancellationRequested && attempt < 4) { retry = true; }
                    catch
                    {
                        // A fatal piece error rolls back its bytes and cancels all other workers
                        // before surfacing to Fetch.
                        Interlocked.Add(ref done, -persisted);
                        stop.Cancel();
                        throw;
                    }
                    if (retry)
                    {
                        Interlocked.Add(ref done, -persisted);
                        // Waits 500, 1000 or 1500 ms depending on the attempt number.
                        await Task.Delay(attempt * 500, ct);
                    }
                    attempt++;
                }
            }
        }
        // Eight workers at most, fewer when fewer pieces are queued, and at least one so the join
        // below always runs.
        var tasks = Enumerable.Range(0, Math.Min(PieceStreams, Math.Max(1, todo.Count))).Select(Worker).ToArray();
        try { await Task.WhenAll(tasks); }
        catch (OperationCanceledException) when (whole && !ct.IsCancellationRequested) { }
        // The pieces folder stays on disk; Fetch falls back to a single stream.
        if (whole) return false;
        ct.ThrowIfCancellationRequested();
        await using (var output = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20, FileOptions.Asynchronous))
        {
            for (var i = 0; i < count; i++)
            {
                await using var input = new FileStream(Piece(i), FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, FileOptions.Asynchronous);
                // Checks each piece length again before joining, since a short piece would shift
                // every later byte.
                if (input.Length != Length(i)) throw new InvalidDataException("A downloaded piece has the wrong size.");
                await input.CopyToAsync(output, ct);
            }
        }
        // Cleanup failures are ignored because part is already complete; leftover pieces are
        // checked again by the resume scan.
        try { Directory.Delete(dir, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        return true;
    }
}
