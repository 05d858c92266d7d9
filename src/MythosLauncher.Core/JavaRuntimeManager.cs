/*
 * Installs and locates Mojang's bundled Java runtimes: EnsureAsync fetches the runtime index (or
 * its cached copy), picks an entry for this platform, downloads that manifest's files into the
 * folder RuntimeDir names, and returns the path JavaExecutable gives. A `.mythos-runtime` marker
 * holding the manifest sha1 is what makes a later call return at once instead of reinstalling.
 * When the index names a new sha1, the same folder is refilled and the marker rewritten. Log, if
 * set, receives offline, fallback and install messages.
 */
using System.Text.Json.Nodes;

namespace MythosLauncher.Core;

// mojang's own java — identical on every PC, so "works on my machine" reports disappear. same
// mechanism mojang's launcher uses: per-platform index of manifests, files downloaded as-is, symlinks
// recreated (that's what makes the bundled java work on mac).
public sealed class JavaRuntimeManager(LauncherPaths paths, Downloader dl, Platform platform)
{
    private readonly LauncherPaths _paths = paths;
    private readonly Downloader _dl = dl;
    private readonly Platform _platform = platform;
    public Action<string>? Log { get; set; }

    /// <summary>
    /// runtimes/&lt;component&gt;/&lt;platform key&gt;, so several components and platforms sit
    /// side by side without clashing.
    /// </summary>
    public string RuntimeDir(string component) =>
        Path.Combine(_paths.Runtimes, component, _platform.JavaRuntimeKey);

    // the java binary inside the runtime folder (mac bundles it one level deeper)
    public string JavaExecutable(string component)
    {
        var dir = RuntimeDir(component);
        return _platform.Os == "osx"
            ? Path.Combine(dir, "jre.bundle", "Contents", "Home", "bin", "java")
            : Path.Combine(dir, "bin", _platform.IsWindows ? "java.exe" : "java");
    }

    /// <summary>
    /// the live index is always fetched first and copied to the cache; the cache is read only when
    /// that fetch throws something other than cancellation and a cached copy exists, otherwise the
    /// exception reaches EnsureAsync.
    /// </summary>
    private async Task<JsonObject> RuntimeIndex(CancellationToken ct)
    {
        var cache = Path.Combine(_paths.Cache, "java-runtime-all.json");
        try
        {
            var json = await _dl.GetStringAsync(
                "https://piston-meta.mojang.com/v1/products/java-runtime/2ec0cc96c44e5a76b9c8b7c39df7210883d12871/all.json", ct);
            Directory.CreateDirectory(_paths.Cache);
            await File.WriteAllTextAsync(cache, json, ct);
            return JsonUtil.ParseObject(json);
        }
        catch (Exception e) when (File.Exists(cache) && e is not OperationCanceledException)
        {
            Log?.Invoke("java runtime index offline, using cache (" + e.Message + ")");
            return JsonUtil.ParseObject(await File.ReadAllTextAsync(cache, ct));
        }
    }

    // every file of the component, downloaded; folders created; symlinks recreated; marker written last
    public async Task<string> EnsureAsync(string component, int majorVersion,
        IProgress<DownloadProgress>? progress, CancellationToken ct)
    {
        var dir = RuntimeDir(component);
        var marker = Path.Combine(dir, ".mythos-runtime");
        var java = JavaExecutable(component);

        JsonObject all;
        // with no index at all (no network and no cache) an already installed runtime is returned
        // without checking its revision; cancellation still propagates.
        try { all = await RuntimeIndex(ct); }
        catch (Exception e) when (e is not OperationCanceledException && File.Exists(marker) && File.Exists(java))
        {
            return java; // offline and already installed
        }

        var platforms = all[_platform.JavaRuntimeKey] as JsonObject
            ?? throw new PlatformNotSupportedException(
                $"Mojang has no Java runtimes for {_platform.JavaRuntimeKey}");

        // the requested component; if this platform dropped it, fall back to the first runtime whose
        // release belongs to the requested major version
        JsonObject? entry = (platforms[component] as JsonArray)?.FirstOrDefault() as JsonObject;
        var used = component;
        // a majorVersion of 0 or below turns the fallback off, so a missing component goes
        // straight to the exception.
        if (entry is null && majorVersion > 0)
        {
            // prefix check: majorVersion 17 matches a release name starting "17." such as
            // "17.0.8"; for 8 the prefix is just "8", with no dot; iteration stops at the first
            // match in index order.
            foreach (var (name, node) in platforms)
                if (node is JsonArray { Count: > 0 } arr && arr.FirstOrDefault() is JsonObject o
                    && (JsonUtil.Str(o["version"], "name") ?? "").StartsWith(
                        majorVersion == 8 ? "8" : majorVersion + ".", StringComparison.Ordinal))
                {
                    entry = o; used = name; break;
                }
        }
        if (entry is null)
            throw new PlatformNotSupportedException(
                $"No Java runtime '{component}' (Java {majorVersion}) for {_platform.JavaRuntimeKey}. Set a Java path in settings.");
        // after a fallback the folder, marker and executable all switch to the substitute, so it
        // gets its own marker and is not confused with the requested component.
        if (used != component)
        {
            Log?.Invoke($"runtime {component} not available for {_platform.JavaRuntimeKey}, using {used}");
            dir = RuntimeDir(used);
            marker = Path.Combine(dir, ".mythos-runtime");
            java = JavaExecutable(used);
        }

        var manifestUrl = JsonUtil.Str(entry["manifest"], "url")
            ?? throw new InvalidDataException("runtime entry without manifest");
        var manifestSha = JsonUtil.Str(entry["manifest"], "sha1") ?? ""; // marker content = installed revision
        var revision = JsonUtil.Str(entry["version"], "name") ?? "?";

        // a marker whose trimmed text differs from the index's current sha1 counts as outdated,
        // and the install below runs again over the same folder.
        if (File.Exists(marker) && File.Exists(java) && (await File.ReadAllTextAsync(marker, ct)).Trim() == manifestSha)
            return java;

        Log?.Invoke($"installing Java runtime {used} {revision} ({_platform.JavaRuntimeKey})");
        var doc = JsonUtil.ParseObject(await _dl.GetStringAsync(manifestUrl, ct));
        var files = doc["files"] as JsonObject
            ?? throw new InvalidDataException("runtime manifest without files");

        var items = new List<DownloadItem>();
        var links = new List<(string Path, string Target)>();
        // manifest keys are '/'-separated relative paths; directories are made at once, links are
        // only collected, files with a raw download become DownloadItems, and any other type or a
        // file without raw is skipped.
        foreach (var (rel, node) in files)
        {
            var path = GameInstaller.Under(dir, rel.Replace('/', Path.DirectorySeparatorChar));
            switch (JsonUtil.Str(node, "type"))
            {
                case "directory":
                    Directory.CreateDirectory(path);
                    break;
                case "link":
                    links.Add((path, JsonUtil.Str(node, "target") ?? ""));
                    break;
                case "file":
                    if (node?["downloads"]?["raw"] is { } raw)
                        items.Add(new DownloadItem
                        {
                            Url = JsonUtil.Str(raw, "url"),
                            Path = path,
                            Sha1 = JsonUtil.Str(raw, "sha1"),
                            Size = JsonUtil.Long(raw, "size", -1),
                            Executable = JsonUtil.Bool(node, "executable"),
                        });
                    break;
            }
        }
        // every file goes through a single RunAsync call, before any mode change or link.
        await _dl.RunAsync(items, progress, ct);

        // symlinks after the files: the real binaries have to be in place first
        if (!OperatingSystem.IsWindows() && !_platform.IsWindows && _platform == Platform.Current)
        {
            // adds execute bits for user, group and others on top of the file's existing mode, for
            // each file the manifest marks executable.
            foreach (var item in items.Where(i => i.Executable))
                File.SetUnixFileMode(item.Path,
                    File.GetUnixFileMode(item.Path)
                    | UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute);
            // a failing link is logged and skipped, so one bad link does not stop the install or
            // the marker write.
            foreach (var (path, target) in links)
            {
                try
                {
                    if (File.Exists(path) || Directory.Exists(path)) continue; // already in place from the file loop
                    Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                    File.CreateSymbolicLink(path, target);
                }
                catch (Exception e) { Log?.Invoke($"runtime link {path}: {e.Message}"); }
            }
        }
        // marker last: only a complete runtime counts, an interrupted install is redone next launch
        await File.WriteAllTextAsync(marker, manifestSha, ct);
        // this is the java of the runtime actually installed, which after a fallback belongs to a
        // different component than the one requested.
        return java;
    }
}
