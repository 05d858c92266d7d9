using System.Text.Json.Nodes;
using MythosLauncher.Core;

namespace MythosLauncher.Core.Tests;

public sealed class CoreTests
{
    private static readonly Platform Linux64 = new("linux", "x64", "6.1.0");
    private static readonly Platform Win10x86 = new("windows", "x86", "10.0.19045.0");
    private static readonly Platform Win7 = new("windows", "x64", "6.1.7601.0");

    [Fact]
    public void RulesLetTheLastMatchingRuleDecide()
    {
        // Helper that turns a JSON text into the rule array that Rules.Allowed reads.
        static JsonNode R(string json) => JsonNode.Parse(json)!;
        // A missing rule list allows everything. An empty list allows nothing, because no allow
        // rule ever matched.
        Assert.True(Rules.Allowed(null, Linux64));
        Assert.False(Rules.Allowed(R("[]"), Linux64));

        // A rule that names an os only matches that os, so an allow for osx alone leaves every
        // other platform disallowed.
        var osxOnly = R("""[{ "action": "allow", "os": { "name": "osx" } }]""");
        Assert.False(Rules.Allowed(osxOnly, Linux64));
        // The last matching rule decides: the general allow matches everywhere, and on osx the
        // later disallow overrides it.
        var allButOsx = R("""[{ "action": "allow" }, { "action": "disallow", "os": { "name": "osx" } }]""");
        Assert.True(Rules.Allowed(allButOsx, Linux64));
        Assert.False(Rules.Allowed(allButOsx, new Platform("osx", "arm64", "15.0")));

        var x86 = R("""[{ "action": "allow", "os": { "arch": "x86" } }]""");
        Assert.True(Rules.Allowed(x86, Win10x86));
        Assert.False(Rules.Allowed(x86, Linux64));
        // The os version is a regular expression tested against OsVersion. "10.0.19045.0" matches
        // "^10\." while "6.1.7601.0" does not.
        var win10 = R("""[{ "action": "allow", "os": { "name": "windows", "version": "^10\\." } }]""");
        Assert.True(Rules.Allowed(win10, Win10x86));
        Assert.False(Rules.Allowed(win10, Win7));

        // A feature set to true must be in the given set, and one set to false must be absent.
        // Every listed feature has to agree, so no set at all fails.
        var resolution = R("""[{ "action": "allow", "features": { "has_custom_resolution": true, "is_demo_user": false } }]""");
        Assert.False(Rules.Allowed(resolution, Linux64));
        Assert.True(Rules.Allowed(resolution, Linux64, new HashSet<string> { "has_custom_resolution" }));
        Assert.False(Rules.Allowed(resolution, Linux64, new HashSet<string> { "has_custom_resolution", "is_demo_user" }));
    }

    [Fact]
    public void PlatformsNameMojangsJavaRuntimesAndNativeArch()
    {
        // On Linux x64 the key is plain "linux", and x86 is named "i386". On osx, x64 is plain
        // "mac-os".
        Assert.Equal("linux", Linux64.JavaRuntimeKey);
        Assert.Equal("linux-i386", new Platform("linux", "x86", "").JavaRuntimeKey);
        Assert.Equal("linux-arm64", new Platform("linux", "arm64", "").JavaRuntimeKey);
        Assert.Equal("windows-x86", Win10x86.JavaRuntimeKey);
        Assert.Equal("mac-os", new Platform("osx", "x64", "").JavaRuntimeKey);
        Assert.Equal("mac-os-arm64", new Platform("osx", "arm64", "").JavaRuntimeKey);
        // Windows joins the classpath with ';' and the others use ':'. ArchBits follows the arch.
        Assert.Equal(("32", ";"), (Win10x86.ArchBits, Win10x86.ClasspathSeparator));
        Assert.Equal(("64", ":"), (Linux64.ArchBits, Linux64.ClasspathSeparator));
        // Platform compares by value, so the three fields alone fix equality.
        Assert.Equal(Platform.Current, new Platform(Platform.Current.Os, Platform.Current.Arch, Platform.Current.OsVersion));
    }

    [Fact]
    public void SettingsRoundTripThroughAFileAndFallBackToDefaults()
    {
        // A fresh folder that does not exist yet, so Save has to create it. It is removed in the
        // finally block.
        var file = Path.Combine(Path.GetTempPath(), "mythos-settings-" + Guid.NewGuid().ToString("N"), "settings.json");
        try
        {
            // A missing file yields the defaults, for example 4096 MB of RAM.
            Assert.Equal(4096, LauncherSettings.Load(file).RamMb);
            var s = new LauncherSettings { Username = "Steve", RamMb = 6144, PerVersionGameDir = true, ShowOld = true,
                Servers = [new ServerEntry { Name = "Hub", Address = "hub.example:25570" }] };
            s.Save(file);
            var back = LauncherSettings.Load(file);
            Assert.Equal(("Steve", 6144, true, true), (back.Username, back.RamMb, back.PerVersionGameDir, back.ShowOld));
            // A server shows as its name, two spaces, then the address in parentheses.
            Assert.Equal("Hub  (hub.example:25570)", back.Servers.Single().ToString());

            // Text that is not JSON also falls back to the defaults instead of throwing.
            File.WriteAllText(file, "{ not json");
            Assert.Equal("https://editions.example/api/edition/manifest", LauncherSettings.Load(file).ApiUrl);
        }
        finally { Directory.Delete(Path.GetDirectoryName(file)!, true); }
    }

    /// <summary>
    /// The rule is 3 to 16 ASCII letters, digits or underscores. A trailing newline or an accented
    /// letter fails.
    /// </summary>
    [Theory]
    [InlineData("Steve", true)]
    [InlineData("a_1", true)]
    [InlineData("Sixteen_chars_16", true)]
    [InlineData("ab", false)]
    [InlineData("Seventeen_chars17", false)]
    [InlineData("bad-name", false)]
    [InlineData("Steve\n", false)]
    [InlineData("Stévé", false)]
    [InlineData("", false)]
    public void UsernamesAreThreeToSixteenLettersDigitsOrUnderscores(string name, bool valid)
        => Assert.Equal(valid, LauncherSettings.IsValidUsername(name));

    [Fact]
    public void ParsesMojangsAndTheEditionApisManifests()
    {
        var mojang = VersionManifest.Parse("""
            { "latest": { "release": "1.2", "snapshot": "1.3-pre" },
              "versions": [ { "id": "1.3-pre", "type": "snapshot", "url": "https://x/1.3-pre.json", "sha1": "ab", "releaseTime": "2024-06-13T08:24:03+00:00" },
                            { "id": "1.2", "type": "release", "url": "https://x/1.2.json", "sha1": "cd", "releaseTime": "2024-01-01T00:00:00+00:00" } ] }
            """);
        // Versions keep the manifest's order; they are not sorted.
        Assert.Equal(["1.3-pre", "1.2"], mojang.Versions.Select(v => v.Id));
        var v12 = mojang.Find("1.2")!;
        // releaseTime is read with its offset into a DateTimeOffset.
        Assert.Equal(("release", "https://x/1.2.json", "cd", 2024), (v12.Type, v12.Url, v12.Sha1, v12.ReleaseTime.Year));
        Assert.Null(mojang.Find("9.9"));

        var editions = EditionManifest.Parse("""
            { "latest": "m2", "editions": [ { "id": "m2", "name": "Mythos 2", "base": "1.2", "released": "2026-12-01T12:00:00+00:00",
              "changelog": "- new", "url": "https://e/m2.zip", "sha1": "ef", "size": 664 } ] }
            """);
        // Latest holds an edition id that Find resolves. "name" becomes DisplayName and "size" a
        // long.
        var m2 = editions.Find(editions.Latest!)!;
        Assert.Equal(("Mythos 2", "1.2", "- new", "https://e/m2.zip", "ef", 664L), (m2.DisplayName, m2.Base, m2.Changelog, m2.Url, m2.Sha1, m2.Size));
        Assert.Equal(new DateTimeOffset(2026, 12, 1, 12, 0, 0, TimeSpan.Zero), m2.Released);
        // An unparsed manifest has an empty edition list, not null.
        Assert.Empty(new EditionManifest().Editions);
    }

    /// <summary>
    /// Fixed paths and a one-library classpath, so the expected argument list can be written out in
    /// full.
    /// </summary>
    private static InstalledVersion Version(string json) => new()
    {
        Id = "1.2", BaseId = "1.2", Json = JsonUtil.ParseObject(json), ClientJar = "/mc/1.2.jar", Libraries = ["/mc/lib/a.jar"],
        NativesDir = "/mc/natives", AssetIndexId = "12", AssetsRoot = "/mc/assets", LibrariesRoot = "/mc/libraries", JavaPath = "/java/bin/java", MainClass = "Main",
    };

    [Fact]
    public void BuildsTheCommandFromJvmAndGameArgumentsAndTheirRules()
    {
        var v = Version("""
            { "arguments": {
                "default-user-jvm": [ "-Xms2G", "-Xmx9G" ],
                "jvm": [ { "rules": [ { "action": "allow", "os": { "name": "osx" } } ], "value": "-XstartOnFirstThread" }, "-DlibraryDirectory=${library_directory}", "-cp", "${classpath}" ],
                "game": [ "--username", "${auth_player_name}", "--clientId", "${clientid}", "--unknown", "${not_a_var}",
                          { "rules": [ { "action": "allow", "features": { "is_quick_play_multiplayer": true } } ], "value": [ "--quickPlayMultiplayer", "${quickPlayMultiplayer}" ] } ] } }
            """);
        // RamMb replaces the default-user-jvm memory flags. The quoted extra argument stays as one
        // argument, and the quotes are removed.
        var cmd = LaunchBuilder.Build(v, new LaunchOptions { Username = "Steve", GameDir = "/mc/game", RamMb = 1024, Server = "[::1]:25570", ExtraJvmArgs = "-Da=\"b c\"" }, Linux64);

        // The osx-only flag is dropped on Linux, and the classpath is the libraries followed by
        // the client jar. --clientId and its value are left out, an unknown placeholder stays as
        // written, and the server address goes through whole, brackets included.
        Assert.Equal(["-Xmx1024M", "-Da=b c", "-Xms1024M", "-DlibraryDirectory=/mc/libraries", "-cp", "/mc/lib/a.jar:/mc/1.2.jar", "Main",
            "--username", "Steve", "--unknown", "${not_a_var}", "--quickPlayMultiplayer", "[::1]:25570"], cmd.Args);
        // A name that fails IsValidUsername is refused before any command is built.
        Assert.Throws<ArgumentException>(() => LaunchBuilder.Build(v, new LaunchOptions { Username = "x y", GameDir = "/mc/game" }, Linux64));

        // The legacy string is split on spaces. A server without a port becomes --server plus
        // --port 25565, and width and height are appended.
        var legacy = LaunchBuilder.Build(Version("""{ "minecraftArguments": "--username ${auth_player_name} --session ${auth_session}" }"""),
            new LaunchOptions { Username = "Alex", GameDir = "/mc/game", Server = "[::1]", Width = 800, Height = 600 }, Win10x86);
        Assert.Equal(["--username", "Alex", "--session", "0", "--server", "[::1]", "--port", "25565", "--width", "800", "--height", "600"],
            legacy.Args.SkipWhile(a => a != "Main").Skip(1));
        // Only this legacy command is checked for -Xss1M.
        Assert.Contains("-Xss1M", legacy.Args);
        Assert.Contains("/mc/lib/a.jar;/mc/1.2.jar", legacy.Args);
    }

    [Fact]
    public void MergesServersIntoServersDatKeepingWhatIsThere()
    {
        var file = Path.Combine(Path.GetTempPath(), "mythos-servers-" + Guid.NewGuid().ToString("N") + ".dat");
        try
        {
            // The file does not exist yet; the first merge creates it.
            ServersDat.Merge(file, [new ServerEntry { Name = "Mine \U0001F332", Address = "mine.example" }]);
            var first = File.ReadAllBytes(file);
            // Addresses are compared trimmed and without regard to case, and an empty address is
            // skipped. With nothing new, the file's bytes stay the same.
            ServersDat.Merge(file, [new ServerEntry { Name = "Again", Address = " MINE.example " }, new ServerEntry { Name = "Empty", Address = "" }]);
            Assert.Equal(first, File.ReadAllBytes(file)); // nothing new: untouched

            ServersDat.Merge(file, [new ServerEntry { Name = "Hub", Address = "hub.example:25570" }, new ServerEntry { Name = "Hub again", Address = "HUB.example:25570 " }]);
            var text = System.Text.Encoding.UTF8.GetString(File.ReadAllBytes(file));
            // New entries go after the ones already in the file.
            Assert.True(text.IndexOf("mine.example") < text.IndexOf("hub.example:25570"));
            Assert.DoesNotContain("Again", text);
            Assert.DoesNotContain("Hub again", text); // the same address twice in one merge is written once
            byte[] tree = [0xED, 0xA0, 0xBC, 0xED, 0xBC, 0xB2]; // U+1F332 as Java's NBT strings hold it: two 3-byte surrogates
            Assert.True(File.ReadAllBytes(file).AsSpan().IndexOf(tree) > 0);
        }
        finally { File.Delete(file); }
    }
}
