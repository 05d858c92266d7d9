/*
 * Holds what is needed to start one installed version: its parsed version JSON, the client jar and
 * library paths, asset and natives locations, the Java executable and the main class. Classpath
 * lists the libraries in their stored order with the client jar appended last.
 */
namespace MythosLauncher.Core;

using System.Text.Json.Nodes;

/// A resolved, installed version ready to launch.
public sealed class InstalledVersion
{
    public required string Id { get; init; }
    public required string BaseId { get; init; }
    public required JsonObject Json { get; init; }
    public required string ClientJar { get; init; }
    public required List<string> Libraries { get; init; }
    public required string NativesDir { get; init; }
    public required string AssetIndexId { get; init; }
    public required string AssetsRoot { get; init; }
    public required string LibrariesRoot { get; init; }
    public string? VirtualAssetsDir { get; init; }
    public bool MapToResources { get; init; }
    public string? AssetIndexFile { get; init; }
    /// <summary>
    /// JavaPath is the only property with a setter, so it can be changed after the object is built.
    /// </summary>
    public required string JavaPath { get; set; }
    public required string MainClass { get; init; }
    public string? LoggingConfig { get; init; }
    public InstalledEdition Edition { get; init; }
    public string VersionType { get; init; } = "release";

    public IEnumerable<string> Classpath => Libraries.Append(ClientJar);
}
