using System.Security.Cryptography;
using System.Text;
using MythosLauncher.Core;

namespace MythosLauncher.Core.Tests;

// Against the stand-in of resources.download.minecraft.net (stubs/start).
public sealed class DownloaderTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "mythos-dl-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        try { Directory.Delete(_dir, true); } catch { }
    }

    /// <summary>
    /// Progress&lt;T&gt; posts its callbacks to a context or the thread pool. This reports inline,
    /// so last holds the final report once RunAsync returns.
    /// </summary>
    private sealed class Sync<T>(Action<T> report) : IProgress<T>
    {
        public void Report(T value) => report(value);
    }

    [Fact]
    public async Task SkipsValidFilesRefetchesBrokenOnesAndFailsOnBadChecksumsOrHttpErrors()
    {
        var body = Encoding.UTF8.GetBytes("stand-in asset minecraft/lang/en_us.json");
        var sha = Convert.ToHexStringLower(SHA1.HashData(body));
        var url = $"https://resources.download.minecraft.net/{sha[..2]}/{sha}";
        var path = Path.Combine(_dir, "a", "en_us.json");
        var item = new DownloadItem { Url = url, Path = path, Sha1 = sha, Size = body.Length };
        var dl = new Downloader(4);
        DownloadProgress last = default;

        // The return value is the number of files fetched, and a duplicate target is fetched only
        // once.
        Assert.Equal(1, await dl.RunAsync([item, item], new Sync<DownloadProgress>(p => last = p), default)); // one target, once
        Assert.Equal(new DownloadProgress(1, 1, body.Length, body.Length), last);
        // A file already present with the right hash is not fetched again.
        Assert.Equal(0, await dl.RunAsync([item], null, default));
        File.WriteAllText(path, new string('x', body.Length));                        // right size, wrong content
        // With HashExisting off, only the size is checked, so the corrupt file is kept. The
        // default rehashes it and fetches it anew.
        Assert.Equal(0, await dl.RunAsync([new DownloadItem { Url = url, Path = path, Sha1 = sha, Size = body.Length, HashExisting = false }], null, default));
        Assert.Equal(1, await dl.RunAsync([item], null, default));
        Assert.Equal(body, File.ReadAllBytes(path));

        var bad = Path.Combine(_dir, "b", "bad.json");
        // On a checksum mismatch the error names both the file and the URL.
        var e = await Assert.ThrowsAsync<IOException>(() => dl.RunAsync([new DownloadItem { Url = url, Path = bad, Sha1 = new string('0', 40) }], null, default));
        Assert.Contains("bad.json", e.Message);
        Assert.Contains(url, e.Message);
        Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(bad)!)); // no half file left

        // A failing item among good ones fails the whole run, and the HTTP status code appears in
        // the message.
        e = await Assert.ThrowsAsync<IOException>(() => dl.RunAsync([item, new DownloadItem { Url = url + "0", Path = bad }], null, default));
        Assert.Contains("404", e.Message);
        // Without a URL, a missing file cannot be fetched and is reported as not found.
        await Assert.ThrowsAsync<FileNotFoundException>(() => dl.RunAsync([new DownloadItem { Path = bad }], null, default));
    }
}
