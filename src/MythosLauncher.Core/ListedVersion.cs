/*
 * One row of a version list: id, kind and release date with an optional edition and official
 * entry; only Installed and UpdateAvailable stay settable.
 */
using System.Text.Json.Nodes;

namespace MythosLauncher.Core;

public sealed class ListedVersion
{
    public required string Id { get; init; }
    public string Title { get; init; } = "";
    public required VersionKind Kind { get; init; }
    public required DateTimeOffset Released { get; init; }
    public EditionEntry? Edition { get; init; }
    public VersionEntry? Official { get; init; }
    public bool Installed { get; set; }
    public bool UpdateAvailable { get; set; }
}
