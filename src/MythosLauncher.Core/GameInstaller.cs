/*
 * Prepares one game version for launch. It reads the version list, caching it in memory and on
 * disk, then loads the version's json, merged over its parent's json when it inherits from one.
 * From that json it builds a single list of downloads (client jar, libraries, native jars, log
 * config, asset objects) and hands the list to the shared Downloader in one run. Once the
 * downloads finish it lays out legacy virtual assets, unpacks native jars, finds or installs a
 * Java runtime, and writes a marker file. It returns the paths a launch plan needs.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace MythosLauncher.Core;

/// <summary>Turns "1.21.1" into files on disk and a launch plan, the way the
/// official launcher does: fetch the version json, resolve libraries for this
/// OS, pull the asset index, extract natives, make sure Java is there.</summary>
public sealed class GameInstaller
{
    public LauncherPaths Paths { get; }
    public Platform Platform { get; }
    public Downloader Downloader { get; }
    public JavaRuntimeManager Java { get; }

    /// <summary>
    /// Backing field for Log. Say reads it directly, so assigning Log reaches this class and both
    /// helpers at once.
    /// </summary>
    private Action<string>? _log;
    public Action<string>? Log
    {
        get => _log;
        // Forwards the same callback to the Java manager and the downloader so their messages land
        // in one log; Java exists from the constructor, so this is safe to set at any time.
        set { _log = value; Java.Log = value; Downloader.Log = value; }
    }

    /// <summary>
    /// In-memory copy of the parsed manifest, reused by later calls until a refresh is requested.
    /// </summary>
    private VersionManifest? _manifest;

    public GameInstaller(LauncherPaths paths, Platform platform, Downloader dl)
    {
        Paths = paths; Platform = platform; Downloader = dl;
        Java = new JavaRuntimeManager(paths, dl, platform);
    }

    private void Say(string s) => _log?.Invoke(s);

    /// <summary>
    /// Returns the cached manifest unless refresh is set. Otherwise it downloads and parses it and
    /// writes the raw json to the cache.
    /// </summary>
    public async Task<VersionManifest> GetManifestAsync(bool refresh = false, CancellationToken ct = default)
    {
        if (_manifest != null && !refresh) return _manifest;
        var cache = Path.Combine(Paths.Cache, "version_manifest_v2.json");
        // Any failure except cancellation falls back to the cached file, but only when that file
        // exists. With no cache the error propagates.
        try
        {
            var json = await Downloader.GetStringAsync("https://piston-meta.mojang.com/mc/game/version_manifest_v2.json", ct);
            _manifest = VersionManifest.Parse(json);
            Directory.CreateDirectory(Paths.Cache);
            await File.WriteAllTextAsync(cache, json, ct);
        }
        catch (Exception e) when (e is not OperationCanceledException && File.Exists(cache))
        {
            Say("version manifest offline, using cache (" + e.Message + ")");
            _manifest = VersionManifest.Parse(await File.ReadAllTextAsync(cache, ct));
        }
        return _manifest;
    }

    /// <summary>
    /// A version counts as installed only once InstallAsync has written its marker at the very end.
    /// An install that stopped partway leaves no marker.
    /// </summary>
    public bool IsInstalled(string id) => File.Exists(Path.Combine(Paths.VersionDir(id), ".installed"));

    /// <summary>Version json for a version id, downloaded when the manifest knows it,
    /// otherwise read from disk.</summary>
    public async Task<JsonObject> GetVersionJsonAsync(string id, CancellationToken ct = default)
    {
        var path = Paths.VersionJson(id);
        VersionEntry? entry = null;
        // A manifest failure is ignored only when a local json exists. The null entry then routes
        // to the disk copy, so locally added versions still work offline.
        try { entry = (await GetManifestAsync(false, ct)).Find(id); }
        catch (Exception e) when (e is not OperationCanceledException && File.Exists(path)) { }
        if (entry == null)
        {
            if (File.Exists(path)) return JsonUtil.ParseObject(await File.ReadAllTextAsync(path, ct));
            throw new KeyNotFoundException($"Unknown Minecraft version '{id}'");
        }
        // Versions the manifest knows are always run through the downloader with the manifest's
        // sha1, so the file on disk tracks the manifest.
        await Downloader.RunAsync(new[] { new DownloadItem { Url = entry.Url, Path = path, Sha1 = entry.Sha1 } }, null, ct);
        return JsonUtil.ParseObject(await File.ReadAllTextAsync(path, ct));
    }

    /// <summary>Install everything needed to run a release. Returns what the
    /// launch plan needs. Blocking no user prompts.</summary>
    public async Task<InstalledVersion> InstallAsync(
        string id,
        IProgress<InstallProgress>? progress = null,
        string? javaOverride = null,
        CancellationToken ct = default)
    {
        progress?.Report(new InstallProgress($"Fetching {id} info"));
        var json = await GetVersionJsonAsync(id, ct);

        // modded versions inherit from a vanilla release whose jar does not
        // carry their entry point
        if (JsonUtil.Str(json, "inheritsFrom") is { } parentId)
            json = Merge(await GetVersionJsonAsync(parentId, ct), json);

        // items gathers every download for one batch run. libs is the classpath in json order.
        // nativeJars pairs each native jar with the entry prefixes that must not be unpacked.
        var items = new List<DownloadItem>();
        var libs = new List<string>();
        var nativeJars = new List<(string path, List<string> exclude)>();

        var jar = Paths.VersionJar(id);
        // Without a client download entry the jar must already be on disk, as for a locally
        // supplied version; otherwise installing cannot continue.
        if (json["downloads"]?["client"] is JsonObject c)
            items.Add(new DownloadItem { Url = JsonUtil.Str(c, "url"), Path = jar, Sha1 = JsonUtil.Str(c, "sha1"), Size = JsonUtil.Long(c, "size", -1) });
        else if (!File.Exists(jar))
            throw new InvalidDataException(id + " has no client download");

        var libraries = json["libraries"] as JsonArray ?? new JsonArray();
        foreach (var node in libraries)
        {
            // Non-object entries and libraries whose rules reject this platform are skipped
            // entirely, including their natives.
            if (node is not JsonObject lib || !Rules.Allowed(lib["rules"], Platform)) continue;
            var name = JsonUtil.Str(lib, "name") ?? "";
            var downloads = lib["downloads"] as JsonObject;

            if (downloads?["artifact"] is JsonObject artifact)
            {
                // Under rejects a json path that would resolve outside the libraries root.
                var dest = Under(Paths.Libraries, (JsonUtil.Str(artifact, "path") ?? MavenPath(name)).Replace('/', Path.DirectorySeparatorChar));
                // An artifact with an empty url is not downloaded but still goes on the classpath,
                // so it must be provided by other means.
                if (!string.IsNullOrEmpty(JsonUtil.Str(artifact, "url")))
                    items.Add(new DownloadItem { Url = JsonUtil.Str(artifact, "url"), Path = dest, Sha1 = JsonUtil.Str(artifact, "sha1"), Size = JsonUtil.Long(artifact, "size", -1) });
                libs.Add(dest);
            }
            else if (downloads == null && lib["natives"] == null && name.Length > 0)
            {
                // bare maven lib with no download info (old-style)
                var rel = MavenPath(name);
                // For example, name a.b:c:1.0 with no url resolves against the default repository
                // to a/b/c/1.0/c-1.0.jar.
                var dest = Under(Paths.Libraries, rel.Replace('/', Path.DirectorySeparatorChar));
                var baseUrl = JsonUtil.Str(lib, "url") ?? "https://libraries.minecraft.net/";
                // Ensures a separator, so a base url without a trailing slash still joins
                // correctly with the relative path.
                if (!baseUrl.EndsWith('/')) baseUrl += "/";
                items.Add(new DownloadItem { Url = baseUrl + rel, Path = dest, Sha1 = JsonUtil.Str(lib, "sha1") });
                libs.Add(dest);
            }

            // classic native jars (<= 1.18 era)
            if (lib["natives"] is JsonObject nat && JsonUtil.Str(nat, Platform.Os) is { } classifier)
            {
                // For example, classifier natives-windows-${arch} with ArchBits 64 becomes
                // natives-windows-64, which then selects the matching classifiers entry.
                classifier = classifier.Replace("${arch}", Platform.ArchBits);
                if (downloads?["classifiers"]?[classifier] is JsonObject njar)
                {
                    var dest = Under(Paths.Libraries, (JsonUtil.Str(njar, "path") ?? MavenPath(name, classifier)).Replace('/', Path.DirectorySeparatorChar));
                    items.Add(new DownloadItem { Url = JsonUtil.Str(njar, "url"), Path = dest, Sha1 = JsonUtil.Str(njar, "sha1"), Size = JsonUtil.Long(njar, "size", -1) });
                    // Empty or null exclude entries are dropped, because an empty prefix would
                    // match every entry and suppress extraction.
                    var exclude = (lib["extract"]?["exclude"] as JsonArray)?.Select(x => (string?)x ?? "").Where(x => x.Length > 0).ToList() ?? new List<string>();
                    nativeJars.Add((dest, exclude));
                }
            }
        }
        // Merged profiles can list the same file twice. Distinct keeps the first occurrence, so
        // the child's order from Merge is preserved.
        libs = libs.Distinct().ToList();

        // log config (log4j)
        string? logCfg = null;
        // Only a log config that has an id is fetched. Its id becomes the file name under
        // log_configs.
        if (json["logging"]?["client"]?["file"] is JsonObject log && JsonUtil.Str(log, "id") is { } logId)
        {
            logCfg = Under(Path.Combine(Paths.Assets, "log_configs"), logId);
            items.Add(new DownloadItem { Url = JsonUtil.Str(log, "url"), Path = logCfg, Sha1 = JsonUtil.Str(log, "sha1"), Size = JsonUtil.Long(log, "size", -1) });
        }

        // asset index + objects
        var ai = json["assetIndex"] as JsonObject ?? throw new InvalidDataException("version has no assetIndex");
        // The index id prefers assetIndex.id, then the top-level assets field, then legacy. It
        // names both the index file and the virtual directory.
        var indexId = JsonUtil.Str(ai, "id") ?? JsonUtil.Str(json, "assets") ?? "legacy";
        var indexFile = Under(Path.Combine(Paths.Assets, "indexes"), indexId + ".json");
        progress?.Report(new InstallProgress("Fetching asset index"));
        // The index is fetched on its own, ahead of the main batch, because the asset object list
        // can only be built after it is read.
        await Downloader.RunAsync(new[] { new DownloadItem { Url = JsonUtil.Str(ai, "url"), Path = indexFile, Sha1 = JsonUtil.Str(ai, "sha1"), Size = JsonUtil.Long(ai, "size", -1) } }, null, ct);
        var index = JsonUtil.ParseObject(await File.ReadAllTextAsync(indexFile, ct));
        bool isVirtual = JsonUtil.Bool(index, "virtual"), mapRes = JsonUtil.Bool(index, "map_to_resources");

        var assetObjects = new List<(string path, string sha1, long size)>();
        // Each key is the asset's logical path, kept only for the virtual layout. The download is
        // addressed purely by hash.
        foreach (var (key, node) in (index["objects"] as JsonObject ?? new JsonObject()))
        {
            var hash = JsonUtil.Str(node, "hash");
            // The first two hash characters form the bucket directory, so shorter hashes cannot be
            // placed and are skipped. For example, hash ab12… goes to objects/ab/ab12….
            if (hash == null || hash.Length < 2) continue;
            var size = JsonUtil.Long(node, "size", -1);
            assetObjects.Add((key, hash, size));
            items.Add(new DownloadItem
            {
                Url = $"https://resources.download.minecraft.net/{hash[..2]}/{hash}",
                Path = Under(Path.Combine(Paths.Assets, "objects"), Path.Combine(hash[..2], hash)),
                Sha1 = hash, Size = size, HashExisting = false,
            });
        }

        progress?.Report(new InstallProgress("Checking game files"));
        Say($"{id}: {libs.Count} libraries, {assetObjects.Count} assets, {nativeJars.Count} native jars ({Platform})");
        // RunAsync returns a count of fetched files, used here only for logging. Download progress
        // is rewrapped as install progress.
        var fetched = await Downloader.RunAsync(items, new Progress<DownloadProgress>(d => progress?.Report(new InstallProgress("Downloading game files", d))), ct);
        if (fetched > 0) Say($"{id}: downloaded {fetched} file(s)");

        // virtual/legacy asset layout
        string? virtualDir = null;
        // Virtual indexes also need each object copied to its logical path. The copy uses the
        // hash-named file downloaded above, so it must come after the batch run.
        if (isVirtual)
        {
            virtualDir = Under(Path.Combine(Paths.Assets, "virtual"), indexId);
            progress?.Report(new InstallProgress("Preparing legacy assets"));
            foreach (var (vpath, hash, size) in assetObjects)
                CopyIfDifferent(Path.Combine(Paths.Assets, "objects", hash[..2], hash), Under(virtualDir, vpath.Replace('/', Path.DirectorySeparatorChar)), size);
        }

        // natives
        var nativesDir = Paths.NativesDir(id);
        // The natives directory is created even when no native jars exist, so the launch plan
        // always gets a valid path.
        Directory.CreateDirectory(nativesDir);
        if (nativeJars.Count > 0)
        {
            progress?.Report(new InstallProgress("Extracting natives"));
            foreach (var (nativeJar, exclude) in nativeJars)
                ExtractNatives(nativeJar, nativesDir, exclude);
        }

        string java;
        // An override path is used as given, and the json's Java requirement is not consulted.
        if (!string.IsNullOrWhiteSpace(javaOverride))
        {
            java = javaOverride!;
        }
        else
        {
            var javaInfo = json["javaVersion"];
            // A json without javaVersion defaults to the jre-legacy component and major version 8.
            var comp = JsonUtil.Str(javaInfo, "component") ?? "jre-legacy";
            var major = (int)JsonUtil.Long(javaInfo, "majorVersion", 8);
            progress?.Report(new InstallProgress($"Installing Java {major}"));
            java = await Java.EnsureAsync(comp, major, new Progress<DownloadProgress>(
                d => progress?.Report(new InstallProgress($"Downloading Java {major}", d))), ct);
        }

        // Written last, so IsInstalled reports true only after every earlier step has succeeded.
        File.WriteAllText(Path.Combine(Paths.VersionDir(id), ".installed"), DateTimeOffset.UtcNow.ToString("o"));
        progress?.Report(new InstallProgress("Ready"));

        // BaseId equals Id here. MainClass and VersionType fall back to fixed defaults when the
        // merged json omits them.
        return new InstalledVersion
        {
            Id = id,
            BaseId = id,
            Json = json,
            ClientJar = jar,
            Libraries = libs,
            NativesDir = nativesDir,
            AssetIndexId = indexId,
            AssetsRoot = Paths.Assets,
            LibrariesRoot = Paths.Libraries,
            VirtualAssetsDir = virtualDir,
            MapToResources = mapRes,
            AssetIndexFile = indexFile,
            JavaPath = java,
            MainClass = JsonUtil.Str(json, "mainClass") ?? "net.minecraft.client.main.Main",
            VersionType = JsonUtil.Str(json, "type") ?? "release",
            LoggingConfig = logCfg,
        };
    }

    /// <summary>Maven coordinates -> repo-relative jar path. Name may carry an
    /// explicit extension (group:artifact:version@ext). Not restricted to
    /// jar/zip: Forge ships its binary patch data as a .lzma library entry.</summary>
    public static string MavenPath(string name, string? classifier = null)
    {
        // For example, a.b:c:1.0:natives@zip gives extension zip and classifier natives, producing
        // a/b/c/1.0/c-1.0-natives.zip.
        var ext = "jar";
        var at = name.IndexOf('@');
        if (at >= 0) { ext = name[(at + 1)..]; name = name[..at]; }
        var p = name.Split(':');
        if (p.Length < 3) throw new InvalidDataException("bad maven name '" + name + "'");
        // An explicit classifier argument overrides any fourth coordinate. With neither, the file
        // name has no classifier suffix.
        var cls = classifier ?? (p.Length > 3 ? p[3] : null) ?? "";
        var file = $"{p[1]}-{p[2]}{(cls.Length > 0 ? "-" + cls : "")}.{ext}";
        return $"{p[0].Replace('.', '/')}/{p[1]}/{p[2]}/{file}";
    }

    /// <summary>
    /// Unpacks the jar's files flat against dir, keeping their inner folders. Directory entries end
    /// in a slash and are skipped, since parents are created per file.
    /// </summary>
    private static void ExtractNatives(string jar, string dir, List<string> exclude)
    {
        using var zip = ZipFile.OpenRead(jar);
        foreach (var e in zip.Entries)
        {
            if (e.FullName.EndsWith('/')) continue;
            if (exclude.Any(x => e.FullName.StartsWith(x, StringComparison.Ordinal))) continue;
            var dest = Path.GetFullPath(Path.Combine(dir, e.FullName.Replace('/', Path.DirectorySeparatorChar)));
            // Entries whose resolved path would leave the natives directory are silently skipped.
            if (!IsInside(dir, dest)) continue;
            // skip if already there with same size
            var existing = new FileInfo(dest);
            // A file of matching size is treated as current, so repeated installs skip it. A
            // different size is overwritten.
            if (existing.Exists && existing.Length == e.Length) continue;
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            e.ExtractToFile(dest, overwrite: true);
        }
    }

    /// <summary>
    /// Compares via a relative path. For example, base /n and path /n/../x give ../x, which is
    /// outside. A rooted result means another drive. The base itself gives ".", which counts as
    /// inside.
    /// </summary>
    private static bool IsInside(string baseDir, string path)
    {
        var rel = Path.GetRelativePath(Path.GetFullPath(baseDir), Path.GetFullPath(path));
        return rel != ".." && !rel.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal) && !Path.IsPathRooted(rel);
    }

    /// <summary>
    /// Used for every path built from json or index data. It throws rather than skipping, so the
    /// whole install stops on a bad path.
    /// </summary>
    internal static string Under(string baseDir, string relative)
    {
        var path = Path.Combine(baseDir, relative);
        if (!IsInside(baseDir, path)) throw new InvalidDataException("path '" + relative + "' is outside " + baseDir);
        return path;
    }

    /// <summary>
    /// A negative size means unknown, and then any existing file is kept. Otherwise only a length
    /// mismatch triggers a copy.
    /// </summary>
    internal static void CopyIfDifferent(string src, string dst, long size)
    {
        var di = new FileInfo(dst);
        if (di.Exists && (size < 0 || di.Length == size)) return;
        Directory.CreateDirectory(Path.GetDirectoryName(dst)!);
        File.Copy(src, dst, overwrite: true);
    }

    /// <summary>Child wins for simple keys; libraries concatenate child first,
    /// arguments concatenate parent first. Good enough for Forge/Fabric/Quilt/NeoForge profiles.</summary>
    private static JsonObject Merge(JsonObject parent, JsonObject child)
    {
        // The parent is deep-cloned so the cached parent json is never altered. Child values are
        // cloned too, so the result shares no nodes with either input.
        var merged = (JsonObject)parent.DeepClone();
        foreach (var (key, val) in child)
        {
            if (val == null) continue;
            // For example, child libraries [A] and parent [B, C] merge to [A, B, C].
            if (key == "libraries" && val is JsonArray cl)
            {
                var arr = new JsonArray();
                foreach (var x in cl) arr.Add(x!.DeepClone());
                foreach (var x in merged["libraries"] as JsonArray ?? new JsonArray()) arr.Add(x!.DeepClone());
                merged["libraries"] = arr;
                continue;
            }
            // pa points into merged, so appending child game and jvm arguments after the parent's
            // updates the result in place. If the parent has no arguments object, the child's
            // replaces it through the generic path below.
            if (key == "arguments" && val is JsonObject ca && merged["arguments"] is JsonObject pa)
            {
                foreach (var side in new[] { "game", "jvm" })
                {
                    var arr = (pa[side] as JsonArray)?.DeepClone() as JsonArray ?? new JsonArray();
                    if (ca[side] is JsonArray cs) foreach (var x in cs) arr.Add(x!.DeepClone());
                    pa[side] = arr;
                }
                continue;
            }
            // Dropped so the merged json no longer names a parent.
            if (key == "inheritsFrom") continue;
            merged[key] = val.DeepClone();
        }
        return merged;
    }
}
