using System.Text.Json.Nodes;

namespace MythosLauncher.Core;

/// Null-safe readers for the loosely typed json of Mojang and the edition API.
public static class JsonUtil
{
    public static JsonObject ParseObject(string json)
        => JsonNode.Parse(json) as JsonObject ?? throw new InvalidDataException("json is not an object");

    public static string? Str(JsonNode? node, string key)
        => node is JsonObject o && o[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    public static long Long(JsonNode? node, string key, long def)
    {
        if (node is not JsonObject o || o[key] is not JsonValue v) return def;
        if (v.TryGetValue<long>(out var l)) return l;
        return v.TryGetValue<double>(out var d) ? (long)d : def;
    }

    public static bool Bool(JsonNode? node, string key)
        => node is JsonObject o && o[key] is JsonValue v && v.TryGetValue<bool>(out var b) && b;
}
