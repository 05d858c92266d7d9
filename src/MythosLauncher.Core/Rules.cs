using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace MythosLauncher.Core;

/// Mojang's rule lists on libraries and arguments: the last matching rule decides, nothing matching = disallowed.
public static class Rules
{
    public static bool Allowed(JsonNode? rules, Platform p, ISet<string>? features = null)
    {
        // A missing or non-array rules value allows everything, but an empty array matches nothing
        // and so disallows.
        if (rules is not JsonArray list) return true;
        var allowed = false;
        foreach (var rule in list)
            if (Matches(rule, p, features))
                allowed = JsonUtil.Str(rule, "action") == "allow";
        return allowed;
    }

    private static bool Matches(JsonNode? rule, Platform p, ISet<string>? features)
    {
        if (rule?["os"] is JsonObject os)
        {
            if (JsonUtil.Str(os, "name") is { } name && name != p.Os) return false;
            if (JsonUtil.Str(os, "arch") is { } arch && arch != p.Arch) return false;
            // The rule's version is a regular expression matched anywhere in the OS version
            // string, not an exact comparison.
            if (JsonUtil.Str(os, "version") is { } version && !Regex.IsMatch(p.OsVersion, version)) return false;
        }
        if (rule?["features"] is JsonObject wanted)
            foreach (var (flag, value) in wanted)
                if ((value?.GetValue<bool>() ?? false) != (features?.Contains(flag) ?? false)) return false;
        return true;
    }
}
