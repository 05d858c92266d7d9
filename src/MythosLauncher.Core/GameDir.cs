/*
 * Prepares a game directory before launch. It merges the given servers into servers.dat, ignoring
 * any failure, and writes a default options.txt only if none exists. For versions that map assets
 * to resources, it copies each indexed asset from the hash-named object store to resources/<name>.
 * Both the source and the target path are checked against their roots before copying.
 */
using System.Text.Json.Nodes;

namespace MythosLauncher.Core;

public static class GameDir
{
    /// <summary>Prepare the game directory: Mythos server list + resources/ for legacy asset indexes.</summary>
    public static void Prepare(InstalledVersion v, string gameDir, IEnumerable<ServerEntry> servers)
    {
        Directory.CreateDirectory(gameDir);
        // Merge Mythos servers into the game's servers.dat.
        try { ServersDat.Merge(Path.Combine(gameDir, "servers.dat"), servers); } catch { /* best-effort */ }
        // Light options.txt: skip the multiplayer safety warning, no first-launch tutorial.
        var opts = Path.Combine(gameDir, "options.txt");
        // Written only when absent, so a user's existing settings are never overwritten.
        if (!File.Exists(opts))
            File.WriteAllText(opts, string.Join("\n",
                "lang:en_us", "onboardAccessibility:false",
                "skipMultiplayerWarning:true", "joinedFirstServer:true", "tutorialStep:none") + "\n");
        // Legacy asset indexes expect assets mapped under resources/<path>.
        if (v.MapToResources && v.AssetIndexFile != null && File.Exists(v.AssetIndexFile))
        {
            var root = JsonUtil.ParseObject(File.ReadAllText(v.AssetIndexFile));
            // A missing or non-object "objects" node means there is nothing to copy.
            var objects = root["objects"] as JsonObject ?? new JsonObject();
            var resourcesRoot = Path.GetFullPath(Path.Combine(gameDir, "resources"));
            var objectsRoot = Path.GetFullPath(Path.Combine(v.AssetsRoot, "objects"));
            foreach (var (name, node) in objects)
            {
                var hash = JsonUtil.Str(node, "hash");
                if (hash == null) continue;
                // Objects sit under the first two characters of their hash, e.g. "ab12…" is stored
                // at objects/ab/ab12….
                var stored = Path.Combine(v.AssetsRoot, "objects", hash[..2], hash);
                // Skips entries whose hash or name resolves outside its root, such as ones
                // containing "..".
                if (!IsUnder(objectsRoot, stored)) continue;
                if (!File.Exists(stored)) continue;
                var target = Path.Combine(gameDir, "resources", name.Replace('/', Path.DirectorySeparatorChar));
                if (!IsUnder(resourcesRoot, target)) continue;
                // A missing size is passed as -1.
                GameInstaller.CopyIfDifferent(stored, target, JsonUtil.Long(node, "size", -1));
            }
        }
    }

    private static bool IsUnder(string fullBase, string path)
    {
        // The trailing separator keeps a sibling such as "resources2" from passing as under
        // "resources"; the comparison is case-sensitive.
        var prefix = Path.EndsInDirectorySeparator(fullBase) ? fullBase : fullBase + Path.DirectorySeparatorChar;
        return Path.GetFullPath(path).StartsWith(prefix, StringComparison.Ordinal);
    }
}
