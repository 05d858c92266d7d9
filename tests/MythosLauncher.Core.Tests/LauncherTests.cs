using System.IO.Compression;
using MythosLauncher.Core;

namespace MythosLauncher.Core.Tests;

// Runs against the stand-ins of stubs/ (stubs/start): the launcher joined the way MainForm joins it.
public sealed class LauncherTests : IDisposable
{
    private readonly string _home = Path.Combine(Path.GetTempPath(), "mythos-test-" + Guid.NewGuid().ToString("N"));
    private readonly Launcher _launcher;

    public LauncherTests()
    {
        _launcher = new Launcher(new LauncherPaths(_home, null), Platform.Current, new LauncherSettings().ApiUrl, 8);
    }

    public void Dispose()
    {
        try { Directory.Delete(_home, true); } catch { }
    }

    private LauncherPaths Paths => _launcher.Paths;

    [Fact]
    public async Task ListsEditionsFirstThenMojangVersionsWithKindsAndInstalledFlags()
    {
        var list = await _launcher.ListAsync(false);
        // Editions come first, newest first, then the versions in the Mojang manifest's order.
        Assert.Equal(["mythos-2", "mythos-1", "26w14a", "26.3", "b1.7.3", "a1.0.4"], list.Select(v => v.Id));
        Assert.Equal([VersionKind.Mythos, VersionKind.Mythos, VersionKind.Snapshot, VersionKind.Release, VersionKind.OldBeta, VersionKind.OldAlpha],
            list.Select(v => v.Kind));
        Assert.Equal("Mythos Edition 2", list[0].Title);
        Assert.DoesNotContain(list, v => v.Installed);

        await _launcher.InstallAsync("mythos-1");
        list = await _launcher.ListAsync(false);
        // Installing an edition also installs its base version, which then lists as installed.
        Assert.Equal(["mythos-1", "26.3"], list.Where(v => v.Installed).Select(v => v.Id));
    }

    [Fact]
    public async Task ListsFromTheCacheWhenTheEditionApiDoesNotAnswer()
    {
        // This first listing fills the cache. The second launcher shares Paths, so it can list
        // from that cache.
        await _launcher.ListAsync(false);
        using var silent = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        silent.Start(); // takes the connection, never answers: the client's timeout (2 min) ends the wait
        var list = await new Launcher(Paths, Platform.Current, $"http://{silent.LocalEndpoint}/manifest", 8).ListAsync(false);
        Assert.Equal(["mythos-2", "mythos-1", "26w14a", "26.3", "b1.7.3", "a1.0.4"], list.Select(v => v.Id));
    }

    [Fact]
    public async Task ListsAndInstallsAProfileThatIsOnlyOnDisk()
    {
        // a modded profile: no manifest names it, it inherits the game from a vanilla version
        Directory.CreateDirectory(Paths.VersionDir("a1.0.4-modded"));
        File.WriteAllText(Paths.VersionJson("a1.0.4-modded"),
            """{ "id": "a1.0.4-modded", "inheritsFrom": "a1.0.4", "type": "release", "mainClass": "modded.Main" }""");

        // A profile found only on disk is listed with the type from its own JSON.
        var listed = (await _launcher.ListAsync(false)).Single(v => v.Id == "a1.0.4-modded");
        Assert.Equal(VersionKind.Release, listed.Kind);
        Assert.False(listed.Installed);

        var v = await _launcher.InstallAsync("a1.0.4-modded");
        Assert.Equal("modded.Main", v.MainClass);
        // The main class comes from the profile, and the asset index from the version it inherits
        // from.
        Assert.Equal("pre-1.6", v.AssetIndexId);
        Assert.True((await _launcher.ListAsync(false)).Single(x => x.Id == "a1.0.4-modded").Installed);
    }

    [Fact]
    public async Task InstallsAReleaseWithItsLibrariesLoggingAndJavaRuntime()
    {
        var v = await _launcher.InstallAsync("26.3");

        Assert.True(File.Exists(Paths.VersionJar("26.3")));
        Assert.Contains(v.Libraries, l => l.EndsWith("core-1.0.jar") && File.Exists(l));
        Assert.DoesNotContain(v.Libraries, l => l.Contains("macos-only")); // rules: osx only
        Assert.False(Directory.Exists(Path.Combine(Paths.Libraries, "com", "standin", "macos-only")));
        Assert.True(File.Exists(v.LoggingConfig));
        // Every asset object is stored under objects/, in a folder named by the first two hex
        // characters of its hash.
        foreach (var (_, o) in JsonUtil.ParseObject(File.ReadAllText(v.AssetIndexFile!))["objects"]!.AsObject())
            Assert.True(File.Exists(Path.Combine(Paths.Assets, "objects", JsonUtil.Str(o, "hash")![..2], JsonUtil.Str(o, "hash")!)));

        // Mojang's runtime for this machine, with its executable bit and link
        Assert.StartsWith(Paths.Runtimes, v.JavaPath);
        Assert.True(File.GetUnixFileMode(v.JavaPath).HasFlag(UnixFileMode.UserExecute));
        // lib/java is a relative link to ../bin/java.
        var link = new FileInfo(Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(v.JavaPath))!, "lib", "java"));
        Assert.Equal("../bin/java", link.LinkTarget);
        Assert.True(_launcher.Installer.IsInstalled("26.3"));
        // a cancel while the runtime index loads stays a cancel, though the runtime is installed
        await Assert.ThrowsAnyAsync<OperationCanceledException>(
            () => _launcher.Installer.Java.EnsureAsync("java-runtime-delta", 21, null, new CancellationToken(true)));
    }

    [Fact]
    public async Task InstallsOldVersionsWithNativesLegacyLibrariesAndLegacyAssets()
    {
        var beta = await _launcher.InstallAsync("b1.7.3");
        Assert.True(File.Exists(Path.Combine(beta.NativesDir, "liblwjgl.so")));
        Assert.False(Directory.Exists(Path.Combine(beta.NativesDir, "META-INF")));  // extract.exclude
        Assert.Contains(beta.Libraries, l => l.EndsWith("legacy-util-1.0.jar") && File.Exists(l)); // from libraries.minecraft.net
        Assert.True(File.Exists(Path.Combine(beta.VirtualAssetsDir!, "sound", "step", "grass1.ogg")));
        // Old versions get the jre-legacy runtime for this platform.
        Assert.EndsWith(Path.Combine("jre-legacy", Platform.Current.JavaRuntimeKey, "bin", "java"), beta.JavaPath);

        var alpha = await _launcher.InstallAsync("a1.0.4");
        var s = new LauncherSettings { Username = "Steve", PerVersionGameDir = true };
        // An empty server string means no server to join.
        var cmd = _launcher.BuildCommand(alpha, s, "");
        // With PerVersionGameDir set, the game runs in instances/<id> under Data.
        Assert.Equal(Path.Combine(Paths.Data, "instances", "a1.0.4"), cmd.WorkingDirectory);
        // Pre-1.6 assets are copied into resources under the game folder.
        Assert.Equal("stand-in asset music/calm1.ogg", File.ReadAllText(Path.Combine(cmd.WorkingDirectory, "resources", "music", "calm1.ogg")));
        Assert.Contains(Path.Combine(cmd.WorkingDirectory, "resources"), cmd.Args); // ${game_assets}
    }

    [Fact]
    public async Task InstallsAnEditionAsAPatchedJarAndReportsTheNewerBuild()
    {
        await _launcher.ListAsync(false);
        var v = await _launcher.InstallAsync("mythos-1");

        Assert.Equal(Paths.VersionJar("mythos-1"), v.ClientJar);
        using (var jar = ZipFile.OpenRead(v.ClientJar))
        {
            Assert.Equal("Mythos Edition 1", new StreamReader(jar.GetEntry("standin/edition.txt")!.Open()).ReadToEnd());
            Assert.NotNull(jar.GetEntry("standin/mythos.txt"));
            Assert.NotNull(jar.GetEntry("net/minecraft/client/main/Main.class"));
            Assert.Null(jar.GetEntry("standin/remove-me.txt"));
        }
        Assert.Equal("mythos-2", _launcher.Editions.UpdateAvailable()?.Id);

        await _launcher.InstallAsync("mythos-2");
        Assert.Null(_launcher.Editions.UpdateAvailable());
        Assert.Equal(["mythos-2", "mythos-1"], _launcher.Editions.AllInstalled().Select(e => e.Id));
    }

    [Fact]
    public async Task RefusesAnOverlayWhoseBaseJarDoesNotMatch()
    {
        var dir = Paths.VersionDir("bad-edition");
        Directory.CreateDirectory(dir);
        var overlay = Path.Combine(dir, "overlay.zip");
        using (var zip = ZipFile.Open(overlay, ZipArchiveMode.Create))
        using (var w = new StreamWriter(zip.CreateEntry("edition.json").Open()))
            w.Write("""{ "base": "26.3", "base_sha1": "0000000000000000000000000000000000000000", "edition": "Bad" }""");
        // The entry's SHA-1 matches the overlay already on disk, so only the base_sha1 check can
        // fail.
        var entry = new EditionEntry { Id = "bad-edition", DisplayName = "Bad", Base = "26.3", Sha1 = Downloader.Sha1Of(overlay), Url = null! };

        var e = await Assert.ThrowsAsync<InvalidDataException>(() => _launcher.Editions.InstallAsync(entry));
        Assert.Contains("base_sha1", e.Message);
        // A refused overlay leaves no client jar behind.
        Assert.False(File.Exists(Paths.VersionJar("bad-edition")));
    }

    /// <summary>
    /// Handlers are attached right after Start. Output events can arrive on other threads, hence
    /// the lock. A run that takes longer than 60 s fails the test.
    /// </summary>
    private static async Task<(List<string> Output, int Code, bool Crashed, GameProcess Game)> Run(LaunchCommand cmd)
    {
        var output = new List<string>();
        var exited = new TaskCompletionSource<(int, bool)>();
        var game = GameProcess.Start(cmd, null);
        game.Output += l => { lock (output) output.Add(l); };
        game.Exited += (code, crashed) => exited.TrySetResult((code, crashed));
        var (code, crashed) = await exited.Task.WaitAsync(TimeSpan.FromSeconds(60));
        return (output, code, crashed, game);
    }

    [Fact]
    public async Task PlaysAnEditionToANormalExitJoiningAServer()
    {
        await _launcher.ListAsync(false);
        var v = await _launcher.InstallAsync("mythos-2");
        var s = new LauncherSettings
        {
            Username = "Steve", Width = 1280, Height = 720, ExtraJvmArgs = "-Dstandin.seconds=0",
            Servers = [new ServerEntry { Name = "Mythos", Address = "play.mythos.example:25566" }],
        };
        var cmd = _launcher.BuildCommand(v, s, "play.mythos.example:25566");
        // BuildCommand writes servers.dat into the game folder from the settings' servers.
        Assert.True(File.Exists(Path.Combine(cmd.WorkingDirectory, "servers.dat")));

        var (output, code, crashed, game) = await Run(cmd);
        Assert.Equal((0, false), (code, crashed));
        Assert.Contains(output, l => l.EndsWith("[main/INFO]: Setting user: Steve"));
        // The offline UUID is derived from the name alone.
        Assert.Contains(output, l => l.EndsWith("UUID: " + OfflineAuth.Uuid("Steve").ToString("N")));
        Assert.Contains(output, l => l.EndsWith("Joining server: play.mythos.example:25566"));
        Assert.Contains(output, l => l.EndsWith("Window size: 1280x720"));
        Assert.Contains(output, l => l.EndsWith("Edition: Mythos Edition 2"));
        Assert.Null(game.LatestCrashReport());
    }

    [Fact]
    public async Task PlaysFromADataFolderGivenAsARelativePath()
    {
        // This relative path resolves against the process's working folder, and the finally block
        // removes it.
        var rel = "mythos-data-" + Guid.NewGuid().ToString("N"); // beside the tests' working folder
        try
        {
            var launcher = new Launcher(new LauncherPaths(_home, rel), Platform.Current, new LauncherSettings().ApiUrl, 8);
            var v = await launcher.InstallAsync("26.3");
            var (_, code, crashed, _) = await Run(launcher.BuildCommand(v, new LauncherSettings { Username = "Alex", ExtraJvmArgs = "-Dstandin.seconds=0" }, ""));
            Assert.Equal((0, false), (code, crashed)); // the game runs in its own folder: paths to the data are whole
        }
        finally { Directory.Delete(rel, true); }
    }

    [Fact]
    public async Task ReportsACrashAndFindsItsReport()
    {
        var v = await _launcher.InstallAsync("b1.7.3");
        var cmd = _launcher.BuildCommand(v, new LauncherSettings { Username = "Alex", ExtraJvmArgs = "-Dstandin.crash=true" }, "old.example");

        var (output, code, crashed, game) = await Run(cmd);
        Assert.True(crashed);
        Assert.NotEqual(0, code);
        // A server without a port is joined on 25565.
        Assert.Contains(output, l => l.EndsWith("Joining server: old.example:25565")); // --server/--port
        var report = game.LatestCrashReport();
        Assert.NotNull(report);
        // The crash report is looked up in the version's game folder under crash-reports.
        Assert.StartsWith(Path.Combine(_launcher.GameDirFor("b1.7.3", new LauncherSettings()), "crash-reports"), report);
        Assert.StartsWith("---- Minecraft Crash Report ----", File.ReadAllText(report));
    }

    [Fact]
    public async Task StoppingTheGameIsNotACrash()
    {
        var v = await _launcher.InstallAsync("26.3");
        var cmd = _launcher.BuildCommand(v, new LauncherSettings { Username = "Alex", ExtraJvmArgs = "-Dstandin.seconds=60" }, "");
        var exited = new TaskCompletionSource<(int, bool)>();
        var game = GameProcess.Start(cmd, null);
        game.Exited += (code, crashed) => exited.TrySetResult((code, crashed));
        // Gives the process time to start before it is killed.
        await Task.Delay(500);

        // A kill ends with a nonzero code but is not counted as a crash.
        game.Kill();
        var (code, crashed) = await exited.Task.WaitAsync(TimeSpan.FromSeconds(30));
        Assert.NotEqual(0, code);
        Assert.False(crashed);
        Assert.True(game.HasExited);
    }
}
