using System.Security.Cryptography;

namespace MythosLauncher.Core;

public sealed class DownloadItem
{
    public string? Url { get; init; }          // null: the file must already be there
    public required string Path { get; init; }
    public string? Sha1 { get; init; }         // null: no check
    public long Size { get; init; } = -1;      // -1 = unknown
    public bool Executable { get; init; }
    public bool HashExisting { get; init; } = true; // false: an existing file of the right size is taken as it is
}

public readonly record struct DownloadProgress(int FilesDone, int FilesTotal, long BytesDone, long BytesTotal);

/// Fetches files in parallel into temp files, checks sha1 and size, then moves them into place.
public sealed class Downloader(int parallel)
{
    private static readonly HttpClient Http = CreateHttp();
    /// <summary>
    /// Clamped to at least 1; a semaphore of 0 would never admit any job.
    /// </summary>
    private readonly int _parallel = Math.Max(1, parallel);
    public Action<string>? Log { get; set; }

    public static HttpClient CreateHttp()
    {
        var http = new HttpClient { Timeout = TimeSpan.FromMinutes(2) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("MythosLauncher/1.0.0");
        return http;
    }

    public async Task<string> GetStringAsync(string url, CancellationToken ct)
    {
        try
        {
            using var resp = await Http.GetAsync(url, ct);
            resp.EnsureSuccessStatusCode();
            return await resp.Content.ReadAsStringAsync();
        }
        catch (OperationCanceledException e) when (!ct.IsCancellationRequested) // the client's timeout: a failure, not a cancel
        {
            throw new TimeoutException(url + " did not answer in time", e);
        }
    }

    /// <summary>Downloads what is missing or invalid; returns the number of files fetched.</summary>
    public async Task<int> RunAsync(IEnumerable<DownloadItem> items, IProgress<DownloadProgress>? progress, CancellationToken ct)
    {
        // one job per target file (asset objects repeat when two names share a hash)
        var list = items.GroupBy(i => System.IO.Path.GetFullPath(i.Path)).Select(g => g.First()).ToList();
        // Files of unknown size count as 0 toward the total.
        long bytesTotal = list.Sum(i => Math.Max(0, i.Size)), bytesDone = 0;
        int filesDone = 0, fetched = 0;
        var lastReport = DateTime.MinValue;
        void Report(bool force)
        {
            // Throttled to one report per 100 ms unless forced; the final forced report makes sure
            // the last counts are shown.
            if (progress == null || (!force && (DateTime.UtcNow - lastReport).TotalMilliseconds < 100)) return;
            lastReport = DateTime.UtcNow;
            progress.Report(new DownloadProgress(Volatile.Read(ref filesDone), list.Count, Interlocked.Read(ref bytesDone), bytesTotal));
        }

        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        using var gate = new SemaphoreSlim(_parallel);
        async Task One(DownloadItem item)
        {
            // Waits on the linked token, not ct, so a failure elsewhere also releases jobs still
            // queued here.
            await gate.WaitAsync(cts.Token);
            try
            {
                // Hashing can be slow for big files, so the check runs off the calling thread.
                if (!await Task.Run(() => IsValid(item), cts.Token))
                {
                    if (item.Url == null) throw new FileNotFoundException($"{item.Path} is missing and has no download");
                    long mine = 0;
                    await FetchAsync(item, n => { mine += n; Interlocked.Add(ref bytesDone, n); Report(false); }, cts.Token);
                    // Offsets the streamed bytes so each file adds exactly its announced size,
                    // e.g. Size 1000 and 1000 bytes streamed adds 0 here; with Size -1 the
                    // streamed bytes are taken back out, since bytesTotal counted that file as 0.
                    Interlocked.Add(ref bytesDone, Math.Max(0, item.Size) - mine); // count the announced size once
                    Interlocked.Increment(ref fetched);
                }
                else Interlocked.Add(ref bytesDone, Math.Max(0, item.Size));
                Interlocked.Increment(ref filesDone);
                Report(false);
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                // Cancels the linked source so queued jobs stop waiting at the gate and running
                // ones abort; only the non-cancel exception is rethrown as the real failure.
                cts.Cancel(); // one failure ends the run
                throw;
            }
            finally { gate.Release(); }
        }
        // ToList starts every job at once; the semaphore is what limits how many actually fetch.
        await Task.WhenAll(list.Select(One).ToList());
        Report(true);
        return fetched;
    }

    private static bool IsValid(DownloadItem item)
    {
        var f = new FileInfo(item.Path);
        if (!f.Exists || (item.Size >= 0 && f.Length != item.Size)) return false;
        // With HashExisting false, a file of the right size is accepted without hashing it.
        return item.Sha1 == null || !item.HashExisting || Sha1Of(item.Path).Equals(item.Sha1, StringComparison.OrdinalIgnoreCase);
    }

    private async Task FetchAsync(DownloadItem item, Action<long> onBytes, CancellationToken ct)
    {
        // A random 8-hex-char suffix, e.g. "client.jar.3f9a1c2e.part", keeps temp names apart when
        // the same path is fetched from two places at once.
        var tmp = item.Path + "." + Guid.NewGuid().ToString("N")[..8] + ".part";
        try
        {
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(item.Path))!);
            using (var resp = await Http.GetAsync(item.Url, HttpCompletionOption.ResponseHeadersRead, ct))
            {
                if (!resp.IsSuccessStatusCode) throw new HttpRequestException($"HTTP {(int)resp.StatusCode} {resp.ReasonPhrase}");
                using var src = await resp.Content.ReadAsStreamAsync();
                using var dst = File.Create(tmp);
                var buf = new byte[81920];
                for (int n; (n = await src.ReadAsync(buf, 0, buf.Length, ct)) > 0;)
                {
                    await dst.WriteAsync(buf, 0, n, ct);
                    onBytes(n);
                }
            }
            var size = new FileInfo(tmp).Length;
            if (item.Size >= 0 && size != item.Size)
                throw new InvalidDataException($"size {size} instead of {item.Size}");
            if (item.Sha1 != null && Sha1Of(tmp) is var sha && !sha.Equals(item.Sha1, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException($"sha1 {sha} instead of {item.Sha1}");
            // The target is replaced only after size and sha1 passed, so a failed or cancelled
            // fetch never overwrites an existing file.
            File.Move(tmp, item.Path, true);
        }
        catch (Exception e)
        {
            try { File.Delete(tmp); } catch { /* best-effort */ }
            // Only a cancel from the caller's token passes through unwrapped; the client's own
            // timeout also surfaces as OperationCanceledException and is reported as an
            // IOException.
            if (e is OperationCanceledException && ct.IsCancellationRequested) throw;
            throw new IOException($"download of {System.IO.Path.GetFileName(item.Path)} from {item.Url} failed: {e.Message}", e);
        }
    }

    public static string Sha1Of(string path)
    {
        using var sha = SHA1.Create();
        using var s = File.OpenRead(path);
        return Convert.ToHexString(sha.ComputeHash(s)).ToLowerInvariant();
    }
}
