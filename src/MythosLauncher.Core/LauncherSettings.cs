using System.Text.Json;
using System.Text.RegularExpressions;

namespace MythosLauncher.Core;

public sealed class ServerEntry
{
    public string Name { get; set; } = "";
    public string Address { get; set; } = "";

    public override string ToString()
        => Address.Length == 0 || Name.Length == 0 ? Name + Address : $"{Name}  ({Address})";
}

/// The launcher's settings.json.
public sealed class LauncherSettings
{
    public string Username { get; set; } = "";
    public int RamMb { get; set; } = 4096;
    public string JavaPath { get; set; } = "";
    public string ExtraJvmArgs { get; set; } = "";
    public bool PerVersionGameDir { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public bool CloseOnLaunch { get; set; }
    public List<ServerEntry> Servers { get; set; } = [];
    public string QuickJoin { get; set; } = "";
    public string DataDir { get; set; } = "";
    public int ParallelDownloads { get; set; } = 8;
    public string ApiUrl { get; set; } = "https://editions.example/api/edition/manifest";
    public bool ShowReleases { get; set; } = true;
    public bool ShowSnapshots { get; set; }
    public bool ShowOld { get; set; }
    public string LastVersion { get; set; } = "";

    public static bool IsValidUsername(string? name) => name != null && Regex.IsMatch(name, @"\A[A-Za-z0-9_]{3,16}\z");

    public static LauncherSettings Load(string path)
    {
        try { return JsonSerializer.Deserialize<LauncherSettings>(File.ReadAllText(path)) ?? new(); }
        catch { return new(); }
    }

    public void Save(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.WriteAllText(path, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }
}
