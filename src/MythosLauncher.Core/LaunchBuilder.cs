/*
 * Turns an installed version plus user options into a java command line with offline
 * authentication. Build checks the username, derives the offline uuid, fills a table of ${var}
 * values, and expands the version json's rule-filtered argument arrays with a set of feature
 * flags. It produces JVM arguments first, then the main class, then game arguments. Versions
 * without a jvm section or using the older minecraftArguments string fall back to fixed defaults
 * and a space split. LaunchCommand keeps the argument list and renders a quoted command string for
 * display.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace MythosLauncher.Core;

public sealed class LaunchOptions
{
    public required string Username { get; init; }
    public required string GameDir { get; init; } // working dir; "resources" lives underneath
    public string? Server { get; init; }          // host[:port] for auto-join, or null
    public int RamMb { get; init; } = 4096;       // -Xmx; a default -Xms above it is lowered to it
    public string ExtraJvmArgs { get; init; } = "";
    public int Width { get; init; }               // 0 = default size
    public int Height { get; init; }
}

public sealed class LaunchCommand
{
    public required string Java { get; init; }
    public required List<string> Args { get; init; }  // without the java executable itself
    public required string WorkingDirectory { get; init; }

    /// <summary>
    /// tokens that are non-empty and free of whitespace, quotes, $, ;, &amp; and | pass unchanged;
    /// anything else is wrapped in double quotes with its inner quotes backslash-escaped, so `a b`
    /// becomes `"a b"` and an empty string becomes `""`.
    /// </summary>
    static public string Quote(string a)
    {
        if (a.Length > 0 && a.All(c => !char.IsWhiteSpace(c) && c != '"' && c != '\'' && c != '$' && c != ';' && c != '&' && c != '|'))
            return a;
        return '"' + a.Replace("\\\"", "\\\\\"").Replace("\"", "\\\"") + '"';
    }

    /// <summary>
    /// only a text rendering; Args itself stays an unquoted list.
    /// </summary>
    public override string ToString()
        => Quote(Java) + " " + string.Join(" ", Args.Select(Quote));
}

public static class OfflineAuth
{
    // offline uuid: md5("OfflinePlayer:" + name) formatted as a uuid
    public static Guid Uuid(string name)
    {
        var hash = MD5.HashData(Encoding.UTF8.GetBytes("OfflinePlayer:" + name));
        // the low nibble is kept and the high nibble forced to 3, e.g. 0xab becomes 0x3b; on byte
        // 8 the top two bits become 10, so 0xff becomes 0xbf.
        hash[6] = (byte)((hash[6] & 0x0f) | 0x30); // version 3
        hash[8] = (byte)((hash[8] & 0x3f) | 0x80); // variant
        // the 32 hex digits are split 8-4-4-4-12 to get the dashed form Guid.Parse accepts.
        var hex = Convert.ToHexString(hash).ToLowerInvariant();
        return Guid.Parse($"{hex[..8]}-{hex[8..12]}-{hex[12..16]}-{hex[16..20]}-{hex[20..]}");
    }
}

public static class LaunchBuilder
{
    // ${var} substitution done by hand instead of string.Replace; unknown variables are left as they are
    static readonly Regex Var = new(@"\$\{([A-Za-z0-9_]+)\}", RegexOptions.Compiled);

    public static LaunchCommand Build(InstalledVersion v, LaunchOptions o, Platform p)
    {
        if (!LauncherSettings.IsValidUsername(o.Username))
            throw new ArgumentException($"invalid username '{o.Username}' (3-16 letters, digits, _)");

        var json = v.Json;
        var gameDir = Path.GetFullPath(o.GameDir);
        // "N" gives the 32 hex digits without dashes, the form placed in auth_uuid.
        var uuid = OfflineAuth.Uuid(o.Username).ToString("N");

        // host or host:port; a trailing ']' is a bare IPv6 literal without a port
        string? serverName = null, port = "25565";
        if (!string.IsNullOrWhiteSpace(o.Server))
        {
            var raw = o.Server.Trim();
            // "mc.local:25566" gives name mc.local, port 25566; "[::1]" ends with ']' and stays
            // whole; "mc.local:abc" fails the number check and stays whole with port 25565; i > 0
            // rejects a leading colon.
            var i = raw.LastIndexOf(':');
            if (i > 0 && !raw.EndsWith(']') && int.TryParse(raw[(i + 1)..], out _))
            {
                serverName = raw[..i];
                port = raw[(i + 1)..];
            }
            else serverName = raw;
        }

        // the values Sub substitutes; access token and session are the fixed "0" of an offline
        // login.
        var vars = new Dictionary<string, string>
        {
            ["auth_player_name"] = o.Username,
            ["version_name"] = v.Id,
            ["game_directory"] = gameDir,
            ["assets_root"] = v.VirtualAssetsDir ?? v.AssetsRoot,
            // old versions that map their assets to resources get the folder in the game dir
            ["game_assets"] = v.MapToResources ? Path.Combine(gameDir, "resources") : v.VirtualAssetsDir ?? v.AssetsRoot,
            ["assets_index_name"] = v.AssetIndexId,
            ["auth_uuid"] = uuid,
            ["auth_access_token"] = "0",
            ["auth_session"] = "0",
            ["clientid"] = "",
            ["auth_xuid"] = "",
            ["user_type"] = "legacy",
            ["user_properties"] = "{}",
            ["version_type"] = v.VersionType,
            ["natives_directory"] = v.NativesDir,
            ["launcher_name"] = "MythosLauncher",
            ["launcher_version"] = "1.0.0",
            ["classpath"] = string.Join(p.ClasspathSeparator, v.Classpath),
            ["classpath_separator"] = p.ClasspathSeparator,
            ["library_directory"] = v.LibrariesRoot, // the libraries root: modded profiles name jars under it
            ["resolution_width"] = o.Width.ToString(),
            ["resolution_height"] = o.Height.ToString(),
            ["quickPlayMultiplayer"] = serverName is null ? "" : $"{serverName}:{port}",
            ["quickPlayPath"] = Path.Combine(gameDir, "quickPlay", "log.json"),
            ["quickPlaySingleplayer"] = "",
            ["quickPlayRealms"] = "",
        };

        // feature flags the manifest's rules can test
        var features = new HashSet<string> { "has_quick_plays_support" };
        if (o.Width > 0 && o.Height > 0) features.Add("has_custom_resolution");
        // quick play support is detected by searching the serialized game arguments for the
        // placeholder text; if a server is set and it is found, is_quick_play_multiplayer is
        // added, otherwise has_quick_plays_support is removed so rules needing it drop their
        // arguments.
        var usesQuickPlay = json["arguments"]?["game"]?.ToJsonString().Contains("${quickPlayMultiplayer}") ?? false;
        if (serverName is not null && usesQuickPlay)
            features.Add("is_quick_play_multiplayer");
        else
            features.Remove("has_quick_plays_support");

        var args = new List<string>();
        // -Xmx sits at index 0; every later insert goes to index 1, so it stays first.
        args.Add($"-Xmx{o.RamMb}M");

        // the json's own -Xmx is dropped in favour of RamMb; e.g. -Xms6G with RamMb 4096 parses to
        // 6144 and is capped to -Xms4096M.
        foreach (var a in Flatten(json["arguments"]?["default-user-jvm"], p, features))
            if (!a.StartsWith("-Xmx", StringComparison.Ordinal))
            {
                if (a.StartsWith("-Xms", StringComparison.Ordinal))
                    args.Add($"-Xms{Math.Min(ParseMb(a[4..]), o.RamMb)}M"); // launchers must not -Xmx below -Xms
                else
                    args.Add(Sub(a));
            }

        // when the jvm section exists it supplies the library path and classpath itself through
        // ${natives_directory} and ${classpath}.
        var jvm = json["arguments"]?["jvm"] as JsonArray;
        if (jvm is not null)
        {
            foreach (var a in Flatten(jvm, p, features))
                args.Add(Sub(a));
        }
        else
        {
            // pre-1.13 json has no jvm section
            if (p.Os == "osx") args.Add("-XstartOnFirstThread");
            if (p.IsWindows) args.Add("-XX:HeapDumpPath=MojangTricksIntelDriversForPerformance_javaw.exe_minecraft.exe.heapdump");
            if (p.Arch == "x86") args.Add("-Xss1M");
            args.Add(Sub("-Djava.library.path=${natives_directory}"));
            args.Add(Sub("-Dminecraft.launcher.brand=${launcher_name}"));
            args.Add(Sub("-Dminecraft.launcher.version=${launcher_version}"));
            args.Add("-cp");
            args.Add(Sub("${classpath}"));
        }

        // inserted at index 1, and the extra user arguments then go in ahead of it, giving -Xmx,
        // extra args, logging argument, then the rest.
        if (v.LoggingConfig is not null && json["logging"]?["client"] is { } log
            && JsonUtil.Str(log, "argument") is { } right)
            // the client's logging configuration file
            args.Insert(1, right.Replace("${path}", v.LoggingConfig));

        args.InsertRange(1, SplitArgs(o.ExtraJvmArgs));
        // the main class closes the JVM part; everything added after it is a game argument.
        args.Add(v.MainClass);

        var game = new List<string>();
        // the arguments.game array wins over minecraftArguments; with neither there are no game
        // arguments before the additions below.
        if (json["arguments"]?["game"] is JsonArray newer)
        {
            foreach (var a in Flatten(newer, p, features))
                game.Add(Sub(a));
        }
        else if (JsonUtil.Str(json, "minecraftArguments") is { } legacy)
        {
            foreach (var a in legacy.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                game.Add(Sub(a));
        }
        // drop options whose value came out empty
        for (var k = 0; k < game.Count; k++)
            if (game[k].StartsWith("--", StringComparison.Ordinal) && k + 1 < game.Count && game[k + 1].Length == 0)
            {
                game.RemoveAt(k + 1);
                game.RemoveAt(k);
                k--;
            }
        // auto-join the old way when the version has no quick play
        if (serverName is not null && !usesQuickPlay)
        {
            game.Add("--server");
            game.Add(serverName);
            game.Add("--port");
            game.Add(port);
        }
        // skipped when a rule (has_custom_resolution) already produced --width.
        if (o.Width > 0 && o.Height > 0 && !game.Contains("--width"))
        {
            game.Add("--width"); game.Add(o.Width.ToString());
            game.Add("--height"); game.Add(o.Height.ToString());
        }
        args.AddRange(game);

        // WorkingDirectory is the absolute game directory computed above.
        return new LaunchCommand { Java = v.JavaPath, Args = args, WorkingDirectory = gameDir };

        // local function over vars; a name absent from the table keeps its ${name} text.
        string Sub(string s) => Var.Replace(s, m => vars.TryGetValue(m.Groups[1].Value, out var x) ? x : m.Value);
    }

    // values of a rule-filtered json array (strings or { rules, value })
    static IEnumerable<string> Flatten(JsonNode? node, Platform p, ISet<string> features)
    {
        // plain strings pass unconditionally; objects pass only if Rules.Allowed accepts their
        // rules, and their value may be one string or an array whose non-string elements are
        // skipped; other item kinds are ignored.
        if (node is not JsonArray arr) yield break;
        foreach (var item in arr)
        {
            if (item is JsonValue v && v.TryGetValue<string>(out var s))
            {
                yield return s;
                continue;
            }
            if (item is not JsonObject o) continue;
            if (!Rules.Allowed(o["rules"], p, features)) continue;
            switch (o["value"])
            {
                case JsonValue one when one.TryGetValue<string>(out var single):
                    yield return single;
                    break;
                case JsonArray many:
                    foreach (var item2 in many)
                        if (item2 is JsonValue iv && iv.TryGetValue<string>(out var s2)) yield return s2;
                    break;
            }
        }
    }

    // "512M" / "4G" / "1024K" / "4194304" (bytes) -> megabytes
    static int ParseMb(string s)
    {
        // "512M" gives 512, "4G" 4096, "1.5G" 1536, "1024K" 1, "4194304" 4; an empty or
        // unparseable value gives 1024, and fractions are cut off by the int cast.
        s = s.Trim().ToUpperInvariant();
        if (s.Length == 0) return 1024;
        var unit = s[^1];
        var digits = char.IsDigit(unit) ? s : s[..^1];
        if (!double.TryParse(digits, System.Globalization.CultureInfo.InvariantCulture, out var n)) return 1024;
        return unit switch
        {
            'G' => (int)(n * 1024),
            'K' => (int)(n / 1024),
            'M' => (int)n,
            _ => (int)(n / 1024 / 1024),
        };
    }

    // split a command line on spaces, honouring "double quotes"
    public static List<string> SplitArgs(string s)
    {
        // `-Dfoo="a b" -Xss2M` gives ["-Dfoo=a b", "-Xss2M"]; quotes are removed, `""` alone
        // yields an empty argument because it marks a token as started, and an unclosed quote
        // keeps the rest of the line in one token.
        var result = new List<string>();
        if (string.IsNullOrWhiteSpace(s)) return result;
        var current = new System.Text.StringBuilder();
        var quoted = false;
        var tokenStarted = false;
        foreach (var c in s)
        {
            if (c == '"') { quoted = !quoted; tokenStarted = true; continue; }
            if (char.IsWhiteSpace(c) && !quoted)
            {
                if (tokenStarted) result.Add(current.ToString());
                current.Clear();
                tokenStarted = false;
                continue;
            }
            current.Append(c);
            tokenStarted = true;
        }
        if (tokenStarted) result.Add(current.ToString());
        return result;
    }
}
