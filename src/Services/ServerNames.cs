using System.Text.Json;

namespace Velberel.UI.Services;

/// <summary>
/// Country and server names as the core sends them, with their English forms from the
/// "server_names" section of the i18n.dict reply.
/// </summary>
public static class ServerNames
{
    private static Dictionary<string, string> _en = new();

    public static void Load(JsonElement dict)
    {
        if (dict.Obj("server_names") is not { } names || names.Obj("en") is not { } en) return;
        var m = new Dictionary<string, string>();
        foreach (var p in en.EnumerateObject())
            if (p.Value.ValueKind == JsonValueKind.String) m[p.Name] = p.Value.GetString()!;
        _en = m;
    }

    /// <summary>The English name while the UI is in English; otherwise the name as given.</summary>
    public static string Localize(string? name)
    {
        if (string.IsNullOrEmpty(name)) return "";
        return Loc.Instance.Language == "en" && _en.TryGetValue(name.Trim(), out var v) ? v : name;
    }
}
