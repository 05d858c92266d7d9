namespace MythosLauncher.Core;

/// What the window works with: the version list, installs of both kinds and launch commands.
public sealed class Launcher
{
    public LauncherPaths Paths { get; }
    public Platform Platform { get; }
    public GameInstaller Installer { get; }
    public EditionService Editions { get; }

    public Action<string>? Log
    {
        get => Installer.Log;
        set => Installer.Log = value;
    }

    public Launcher(LauncherPaths paths, Platform platform, string apiUrl, int parallel)
    {
        Paths = paths;
        Platform = platform;
        Installer = new GameInstaller(paths, platform, new Downloader(parallel));
        Editions = new EditionService(Installer, apiUrl);
    }

    /// <summary>Mythos Edition builds, then Mojang's versions, then versions that are only on disk.</summary>
    public async Task<List<ListedVersion>> ListAsync(bool refresh, CancellationToken ct = default)
    {
        var list = new List<ListedVersion>();
        foreach (var e in (await Editions.FetchAsync(ct)).Editions)
            list.Add(new ListedVersion
            {
                Id = e.Id, Title = e.DisplayName, Kind = VersionKind.Mythos, Released = e.Released, Edition = e,
                Installed = Editions.GetInstalled(e.Id) != null, UpdateAvailable = Editions.NeedsUpdate(e),
            });
        try
        {
            foreach (var v in (await Installer.GetManifestAsync(refresh, ct)).Versions)
                list.Add(new ListedVersion
                {
                    Id = v.Id, Title = v.Id, Kind = KindOf(v.Type), Released = v.ReleaseTime, Official = v,
                    Installed = Installer.IsInstalled(v.Id),
                });
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            Log?.Invoke("version manifest unavailable (" + e.Message + ")");
        }

        // modded profiles and versions of a manifest that can't be had right now
        if (Directory.Exists(Paths.Versions))
            foreach (var dir in Directory.EnumerateDirectories(Paths.Versions))
            {
                var id = Path.GetFileName(dir);
                // an edition's folder holds no version json of its own
                if (list.Any(v => v.Id == id) || !File.Exists(Paths.VersionJson(id))) continue;
                try
                {
                    var json = JsonUtil.ParseObject(File.ReadAllText(Paths.VersionJson(id)));
                    list.Add(new ListedVersion
                    {
                        Id = id, Title = id, Kind = KindOf(JsonUtil.Str(json, "type")),
                        Released = DateTimeOffset.TryParse(JsonUtil.Str(json, "releaseTime"), out var t) ? t : default,
                        Installed = Installer.IsInstalled(id),
                    });
                }
                catch (Exception e) { Log?.Invoke($"{id}: unreadable version json ({e.Message})"); }
            }
        return list;
    }

    private static VersionKind KindOf(string? type) => type switch
    {
        "snapshot" => VersionKind.Snapshot,
        "old_beta" => VersionKind.OldBeta,
        "old_alpha" => VersionKind.OldAlpha,
        _ => VersionKind.Release,
    };

    public Task<InstalledVersion> InstallAsync(string id, IProgress<InstallProgress>? progress = null,
        string? java = null, CancellationToken ct = default)
        => Editions.Manifest?.Find(id) is { } e
            ? Editions.InstallAsync(e, progress, java, ct)
            : Installer.InstallAsync(id, progress, java, ct);

    /// <summary>Prepares the game folder (servers.dat, legacy resources) and builds the java command.</summary>
    public LaunchCommand BuildCommand(InstalledVersion v, LauncherSettings s, string join)
    {
        var dir = GameDirFor(v.Id, s);
        GameDir.Prepare(v, dir, s.Servers);
        return LaunchBuilder.Build(v, new LaunchOptions
        {
            Username = s.Username,
            GameDir = dir,
            Server = string.IsNullOrWhiteSpace(join) ? null : join,
            RamMb = s.RamMb,
            ExtraJvmArgs = s.ExtraJvmArgs,
            Width = s.Width,
            Height = s.Height,
        }, Platform);
    }

    public string GameDirFor(string id, LauncherSettings s)
        => s.PerVersionGameDir ? GameInstaller.Under(Path.Combine(Paths.Data, "instances"), id) : Path.Combine(Paths.Data, "game");
}
