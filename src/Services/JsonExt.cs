using System.Text.Json;

namespace Velberel.UI.Services;

/// <summary>
/// Tolerant readers for the core's JSON replies: a missing member, a member of another kind or a
/// reply that is not an object gives the default instead of throwing.
/// </summary>
public static class JsonExt
{
    private static bool Member(JsonElement e, string name, out JsonElement v)
    {
        v = default;
        return e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out v);
    }

    /// <summary>A string member; numbers and booleans come back as their JSON text.</summary>
    public static string Str(this JsonElement e, string name, string def = "")
    {
        if (!Member(e, name, out var v)) return def;
        return v.ValueKind switch
        {
            JsonValueKind.String => v.GetString() ?? def,
            JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False => v.GetRawText(),
            _ => def,
        };
    }

    /// <summary>A whole number; a fractional one is truncated, a numeric string is parsed.</summary>
    public static long Num(this JsonElement e, string name)
    {
        if (!Member(e, name, out var v)) return 0;
        if (v.ValueKind == JsonValueKind.Number)
            return v.TryGetInt64(out var l) ? l : (long)v.GetDouble();
        return v.ValueKind == JsonValueKind.String && long.TryParse(v.GetString(), out var s) ? s : 0;
    }

    public static bool Bool(this JsonElement e, string name) =>
        Member(e, name, out var v) && v.ValueKind == JsonValueKind.True;

    public static JsonElement? Obj(this JsonElement e, string name) =>
        Member(e, name, out var v) && v.ValueKind == JsonValueKind.Object ? v : null;

    public static IEnumerable<JsonElement> Arr(this JsonElement e, string name) =>
        Member(e, name, out var v) && v.ValueKind == JsonValueKind.Array ? v.EnumerateArray() : [];
}
