using System.Text.Json;
using System.Text.Json.Serialization;

namespace MythosLauncher.Core;

public enum VersionKind { Mythos, Release, Snapshot, OldBeta, OldAlpha }

/// Mojang's version_manifest_v2.json.
public sealed class VersionManifest
{
    public List<VersionEntry> Versions { get; set; } = [];

    public static VersionManifest Parse(string json)
        => JsonSerializer.Deserialize<VersionManifest>(json, new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase })
           ?? throw new InvalidDataException("empty version manifest");

    public VersionEntry? Find(string id) => Versions.FirstOrDefault(v => v.Id == id);
}

public sealed class VersionEntry
{
    public string Id { get; set; } = "";
    public string Type { get; set; } = "";
    public string Url { get; set; } = "";
    public string? Sha1 { get; set; }
    public DateTimeOffset ReleaseTime { get; set; }
}

/// The Mythos Edition API's answer: { "latest": id, "editions": [ { id, name, base, released, changelog, url, sha1, size } ] }.
public sealed class EditionManifest
{
    public string? Latest { get; set; }
    public List<EditionEntry> Editions { get; set; } = [];

    public static EditionManifest Parse(string json)
        => JsonSerializer.Deserialize<EditionManifest>(json, new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower })
           ?? throw new InvalidDataException("empty edition manifest");

    public EditionEntry? Find(string id) => Editions.FirstOrDefault(e => e.Id == id);
}

public sealed class EditionEntry
{
    public string Id { get; set; } = "";
    [JsonPropertyName("name")] public string DisplayName { get; set; } = "";
    public string Base { get; set; } = "";
    public DateTimeOffset Released { get; set; }
    public string Changelog { get; set; } = "";
    public string Url { get; set; } = "";
    public string Sha1 { get; set; } = "";
    public long Size { get; set; } = -1;
}

/// edition.json inside an overlay zip.
public sealed class EditionMeta
{
    [JsonPropertyName("base")] public string Base { get; set; } = "";
    [JsonPropertyName("base_sha1")] public string BaseSha1 { get; set; } = "";
    [JsonPropertyName("edition")] public string Edition { get; set; } = "";
    [JsonPropertyName("main")] public string? Main { get; set; }
}

/// Stamp of a patched edition jar (versions/<id>/edition-installed.json).
public sealed class InstalledEdition
{
    public string Id { get; set; } = "";
    public string Base { get; set; } = "";
    public string Edition { get; set; } = "";
    public string? Main { get; set; }
    public string OverlaySha1 { get; set; } = "";
    public string JarSha1 { get; set; } = "";
    public DateTimeOffset Released { get; set; }
    public DateTimeOffset Installed { get; set; }
    public string Changelog { get; set; } = "";
}

public readonly record struct PatchStats(int Copied, int Removed, int Replaced, int Added);
