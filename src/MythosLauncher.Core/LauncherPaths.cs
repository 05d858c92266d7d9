namespace MythosLauncher.Core;

/// Where the launcher keeps its settings (Home) and game files (Data), in the official launcher's layout.
public sealed class LauncherPaths(string home, string? dataDir)
{
    public string Home { get; } = home;
    public string Data { get; } = Path.GetFullPath(string.IsNullOrWhiteSpace(dataDir) ? home : dataDir!); // the game runs in its own folder
    public string SettingsFile => Path.Combine(Home, "settings.json");
    public string Cache => Path.Combine(Data, "cache");
    public string Runtimes => Path.Combine(Data, "runtime");
    public string Versions => Path.Combine(Data, "versions");
    public string Libraries => Path.Combine(Data, "libraries");
    public string Assets => Path.Combine(Data, "assets");
    public string VersionDir(string id) => GameInstaller.Under(Versions, id);
    public string VersionJson(string id) => Path.Combine(VersionDir(id), id + ".json");
    public string VersionJar(string id) => Path.Combine(VersionDir(id), id + ".jar");
    public string NativesDir(string id) => Path.Combine(VersionDir(id), "natives");

    // beside the exe when a portable.txt stands there, else in the user's application data
    public static string DefaultHome()
    {
        var exeDir = AppContext.BaseDirectory;
        return File.Exists(Path.Combine(exeDir, "portable.txt"))
            ? exeDir
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MythosLauncher");
    }
}
