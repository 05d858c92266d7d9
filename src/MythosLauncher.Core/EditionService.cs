/*
 * Downloads a manifest of editions, each an overlay zip applied to an official base version, and
 * installs an edition by rebuilding the base client jar into a per-edition jar. FetchAsync fills
 * Manifest, falling back to a cached copy, and UpdateAvailable reads it. Each edition's installed
 * state lives in a JSON stamp beside its jar: GetInstalled reads it, and InstallAsync writes it
 * after patching. InstallAsync downloads the overlay, reads its edition.json, has GameInstaller
 * install the base version, checks the base jar's SHA-1, and runs PatchJar only when the stamp,
 * overlay hash or jar hash no longer match. Launchable then reuses the base version's launch data
 * with the patched jar and the edition's main class.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace MythosLauncher.Core;

/// <summary>Fetches &amp; installs API editions (overlay zips on an official version.json).</summary>
public sealed class EditionService
{
    private readonly GameInstaller _installer;
    private LauncherPaths Paths => _installer.Paths;
    public string ApiUrl { get; set; }
    public EditionManifest? Manifest { get; private set; }

    public EditionService(GameInstaller installer, string apiUrl)
    {
        _installer = installer;
        // A null, empty or whitespace apiUrl falls back to the built-in default endpoint.
        ApiUrl = string.IsNullOrWhiteSpace(apiUrl) ? "https://editions.example/api/edition/manifest" : apiUrl;
    }

    // ---------------------------------------------------------------- fetch

    public async Task<EditionManifest> FetchAsync(CancellationToken ct = default)
    {
        // Holds the raw manifest JSON from the last successful fetch, so an offline start parses
        // the same text.
        var cache = Path.Combine(Paths.Cache, "editions.json");
        try
        {
            // The cache directory is created and written only after Parse succeeds, so JSON that
            // fails to parse never replaces a good cache.
            var json = await _installer.Downloader.GetStringAsync(ApiUrl, ct);
            Manifest = EditionManifest.Parse(json);
            Directory.CreateDirectory(Paths.Cache);
            await File.WriteAllTextAsync(cache, json, ct);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            _installer.Log?.Invoke($"edition API unavailable ({e.Message})" + (File.Exists(cache) ? ", using cache" : ""));
            // Any failure except cancellation leads here: the cache is used if present, otherwise
            // an empty manifest.
            Manifest = File.Exists(cache) ? EditionManifest.Parse(await File.ReadAllTextAsync(cache, ct)) : new EditionManifest();
        }
        // Newest Released first; UpdateAvailable relies on Editions[0] being the newest when
        // Latest is unset or unknown.
        Manifest.Editions.Sort((a, b) => b.Released.CompareTo(a.Released));
        return Manifest;
    }

    // -------------------------------------------------------------- status

    private string StampFile(string id) => Path.Combine(Paths.VersionDir(id), "edition-installed.json");

    /// <summary>Installed edition state, or null if not installed / not patched.</summary>
    public InstalledEdition? GetInstalled(string id)
    {
        try
        {
            var f = StampFile(id);
            // Both the stamp and the patched jar must exist. A stamp left after the jar is deleted
            // yields null, which makes InstallAsync repatch.
            if (!File.Exists(f) || !File.Exists(Paths.VersionJar(id))) return null;
            return JsonSerializer.Deserialize<InstalledEdition>(File.ReadAllText(f));
        }
        catch
        {
            // A malformed or unreadable stamp counts as not installed.
            return null;
        }
    }

    public List<InstalledEdition> AllInstalled()
    {
        var list = new List<InstalledEdition>();
        if (!Directory.Exists(Paths.Versions)) return list;
        // Every version directory is probed; only directories holding both stamp and jar are
        // listed, so plain official versions are skipped.
        foreach (var d in Directory.EnumerateDirectories(Paths.Versions))
            if (GetInstalled(Path.GetFileName(d)!) is { } i) list.Add(i);
        return list.OrderByDescending(e => e.Released).ToList();
    }

    /// <summary>Edition has an update available (installed build differs from manifest entry).</summary>
    public bool NeedsUpdate(EditionEntry e)
    {
        var i = GetInstalled(e.Id);
        // A missing install returns false, so only installed editions can need an update. Case is
        // ignored because the stamp stores the hash lowercased.
        return i != null && !i.OverlaySha1.Equals(e.Sha1, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Latest edition if there is something new to install, else null.</summary>
    public EditionEntry? UpdateAvailable()
    {
        if (Manifest == null || Manifest.Editions.Count == 0) return null;
        // Prefers the manifest's Latest id; if it is missing or unknown, takes the first entry,
        // the newest after FetchAsync's sort.
        var latest = Manifest.Find(Manifest.Latest ?? "") ?? Manifest.Editions[0];
        if (NeedsUpdate(latest)) return latest;
        // A not-installed latest edition is only offered when some other edition is installed;
        // with no editions installed this returns null.
        if (GetInstalled(latest.Id) == null && AllInstalled().Count > 0) return latest;
        return null;
    }

    // ------------------------------------------------------------- install

    public async Task<InstalledVersion> InstallAsync(EditionEntry e,
        IProgress<InstallProgress>? progress = null, string? javaOverride = null, CancellationToken ct = default)
    {
        var vdir = Paths.VersionDir(e.Id);
        Directory.CreateDirectory(vdir);
        var overlay = Path.Combine(vdir, "overlay.zip");

        progress?.Report(new InstallProgress($"Downloading {e.DisplayName}"));
        // The overlay goes into the edition's own version directory; its Sha1 and Size come from
        // the manifest entry.
        await _installer.Downloader.RunAsync(new[]
        {
            new DownloadItem { Url = e.Url, Path = overlay, Sha1 = e.Sha1, Size = e.Size },
        }, new Progress<DownloadProgress>(d => progress?.Report(new InstallProgress($"Downloading {e.DisplayName}", d))), ct);

        var meta = ReadMeta(overlay);
        // An empty Base in the manifest skips this check and takes the base from the overlay's
        // edition.json.
        if (!string.IsNullOrEmpty(e.Base) && meta.Base != e.Base)
            throw new InvalidDataException($"overlay is for {meta.Base}, API says {e.Base}");

        // installs + verifies the base version; also yields base path info
        var baseV = await _installer.InstallAsync(meta.Base, progress, javaOverride, ct);

        var jar = Paths.VersionJar(e.Id);
        var installed = GetInstalled(e.Id);
        // Patching is needed if there is no stamp, the overlay hash changed, the jar is missing,
        // or the jar's hash differs from the recorded JarSha1. Otherwise the existing jar is
        // reused and the base check below is skipped.
        var needPatch = installed == null
                        || !installed.OverlaySha1.Equals(e.Sha1, StringComparison.OrdinalIgnoreCase)
                        || !File.Exists(jar)
                        || !Downloader.Sha1Of(jar).Equals(installed.JarSha1, StringComparison.OrdinalIgnoreCase);
        if (needPatch)
        {
            progress?.Report(new InstallProgress("Verifying base client.jar"));
            var baseSha = Downloader.Sha1Of(baseV.ClientJar);
            // The overlay's remove and replace lists refer to one exact base jar, so any other jar
            // content aborts before patching.
            if (!baseSha.Equals(meta.BaseSha1, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException($"official {meta.Base} client.jar sha1 {baseSha} does not match the edition's base_sha1 {meta.BaseSha1}");

            progress?.Report(new InstallProgress($"Patching {e.DisplayName}"));
            // PatchJar is synchronous zip I/O run on the thread pool; the token only stops it from
            // starting.
            var stats = await Task.Run(() => PatchJar(baseV.ClientJar, overlay, jar), ct);
            _installer.Log?.Invoke($"{e.Id}: patched jar (copied {stats.Copied}, removed {stats.Removed}, replaced {stats.Replaced}, added {stats.Added})");

            installed = new InstalledEdition
            {
                Id = e.Id,
                Base = meta.Base,
                Edition = meta.Edition,
                Main = meta.Main,
                OverlaySha1 = e.Sha1.ToLowerInvariant(),
                JarSha1 = Downloader.Sha1Of(jar),
                Released = e.Released,
                Installed = DateTimeOffset.UtcNow,
                Changelog = e.Changelog,
            };
            // The stamp is written only after the jar is in place; if patching throws, no new
            // stamp is written.
            File.WriteAllText(StampFile(e.Id), JsonSerializer.Serialize(installed, new JsonSerializerOptions { WriteIndented = true }));
        }
        progress?.Report(new InstallProgress("Ready"));
        // installed is non-null here: the patch branch assigns it, and skipping that branch
        // requires installed to be non-null.
        return Launchable(baseV, installed!);
    }

    /// <summary>InstalledVersion that launches the patched jar with the edition's main class.</summary>
    public InstalledVersion Launchable(InstalledVersion baseV, InstalledEdition inst) => new()
    {
        Id = inst.Id,
        BaseId = baseV.BaseId,
        Json = baseV.Json,
        ClientJar = Paths.VersionJar(inst.Id),
        Libraries = baseV.Libraries,
        NativesDir = baseV.NativesDir,
        AssetIndexId = baseV.AssetIndexId,
        AssetsRoot = baseV.AssetsRoot,
        LibrariesRoot = baseV.LibrariesRoot,
        VirtualAssetsDir = baseV.VirtualAssetsDir,
        MapToResources = baseV.MapToResources,
        AssetIndexFile = baseV.AssetIndexFile,
        JavaPath = baseV.JavaPath,
        MainClass = string.IsNullOrEmpty(inst.Main) ? baseV.MainClass : inst.Main,
        VersionType = baseV.VersionType,
        LoggingConfig = baseV.LoggingConfig,
        Edition = inst,
    };

    // ------------------------------------------------------ overlay format

    /// <summary>Parse edition.json out of an overlay zip.</summary>
    public static EditionMeta ReadMeta(string overlayZip)
    {
        using var zip = ZipFile.OpenRead(overlayZip);
        using var s = (zip.GetEntry("edition.json") ?? throw new InvalidDataException("overlay has no edition.json")).Open();
        // Missing edition.json, a null result, or empty base/base_sha1 all throw
        // InvalidDataException.
        var meta = JsonSerializer.Deserialize<EditionMeta>(s) ?? throw new InvalidDataException("bad edition.json");
        if (string.IsNullOrEmpty(meta.Base) || string.IsNullOrEmpty(meta.BaseSha1))
            throw new InvalidDataException("edition.json lacks base/base_sha1");
        return meta;
    }

    /// <summary>
    /// Overlay format (consumed by this launcher): a zip with
    ///   edition.json   base version and base jar sha1                             required
    ///   remove.txt     one jar-relative path per line                             optional
    ///   overlay/**     files put into the patched jar. Same entry name = replace;
    ///                  new name = add; '/' as last char = dir.
    /// The result jar is the base jar rebuilt in base entry order without removed
    /// and replaced entries, followed by the overlay dirs and then the overlay files.
    /// </summary>
    public static PatchStats PatchJar(string baseJar, string overlayZip, string outJar)
    {
        // Ordinal match on trimmed lines with leading slashes stripped, e.g.
        // "/META-INF/MANIFEST.MF" becomes "META-INF/MANIFEST.MF", matching zip entry names.
        var remove = new HashSet<string>(StringComparer.Ordinal);
        using (var zip = ZipFile.OpenRead(overlayZip))
        {
            var rmEntry = zip.GetEntry("remove.txt");
            if (rmEntry != null)
            {
                using var r = new StreamReader(rmEntry.Open());
                for (string? line; (line = r.ReadLine()) != null;)
                {
                    var t = line.Trim();
                    if (t.Length > 0) remove.Add(t.TrimStart('/'));
                }
            }
            // Length > 8 drops the bare "overlay/" entry; [8..] strips the prefix, so
            // "overlay/a/b.class" maps to "a/b.class".
            var overlay = zip.Entries.Where(x => x.FullName.StartsWith("overlay/", StringComparison.Ordinal) && x.FullName.Length > 8).ToList();
            // ToDictionary throws if two overlay entries share a name.
            var files = overlay.Where(x => !x.FullName.EndsWith('/')).ToDictionary(x => x.FullName[8..], x => x, StringComparer.Ordinal);
            var dirs = overlay.Where(x => x.FullName.EndsWith('/')).Select(x => x.FullName[8..]).ToList();

            // The jar is built in a .tmp file and then moved over outJar, so a failure partway
            // leaves any previous jar untouched.
            var tmp = outJar + ".tmp";
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(outJar))!);
            int copied = 0, removed = 0, replaced = 0;
            // Tracks written names: repeated base entries keep only the first, and overlay
            // directories already copied from the base are not created again.
            var done = new HashSet<string>(StringComparer.Ordinal);
            using (var outFs = new FileStream(tmp, FileMode.Create, FileAccess.Write))
            using (var outZip = new ZipArchive(outFs, ZipArchiveMode.Create))
            using (var baseZip = ZipFile.OpenRead(baseJar))
            {
                foreach (var e in baseZip.Entries)
                {
                    // Removal is checked first: a name both in remove.txt and in the overlay
                    // counts as removed and is still written from the overlay below, counted as
                    // added.
                    if (remove.Contains(e.FullName)) { removed++; continue; }
                    if (files.ContainsKey(e.FullName)) { replaced++; continue; } // written in new position below
                    if (done.Add(e.FullName))
                    {
                        CopyEntry(e, outZip, e.FullName);
                        copied++;
                    }
                }
                foreach (var d in dirs)
                    if (done.Add(d)) outZip.CreateEntry(d, CompressionLevel.NoCompression);
                foreach (var (name, e) in files)
                    if (done.Add(name)) CopyEntry(e, outZip, name);
            }
            File.Move(tmp, outJar, overwrite: true);
            // Added is overlay files minus replacements, e.g. 5 overlay files with 2 matching base
            // entries gives replaced 2 and added 3.
            return new PatchStats(copied, removed, replaced, files.Count - replaced);
        }
    }

    private static void CopyEntry(ZipArchiveEntry src, ZipArchive dst, string name)
    {
        // Directory entries are stored uncompressed with no data; files are recompressed at
        // Fastest. Both keep the source timestamp.
        var e = dst.CreateEntry(name, name.EndsWith('/') ? CompressionLevel.NoCompression : CompressionLevel.Fastest);
        e.LastWriteTime = src.LastWriteTime;
        if (name.EndsWith('/')) return;
        using var i = src.Open();
        using var o = e.Open();
        i.CopyTo(o);
    }
}
