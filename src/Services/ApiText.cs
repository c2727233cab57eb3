using System.Collections.Generic;
using System.Text.Json;

namespace Velberel.UI.Services;

/// <summary>
/// English text for runtime values the API streams at us (STATUS_TEXT,
/// API_TEXT). Exact phrase map + variable patterns live in
/// the core's i18n.dict reply under "api_text" and are loaded from there.
/// </summary>
public static class ApiText
{
    private static Dictionary<string, string> _en = new();

    // Applied in sequence (separate patterns can each match part of one string:
    // "Created 1234 objects in 56us" hits both created and in).
    private static (System.Text.RegularExpressions.Regex Re, string En)[] _patterns
        = Array.Empty<(System.Text.RegularExpressions.Regex, string)>();

    // Phases get a " - ..." suffix the API can't localize back; one regex
    // splits the phase from its runtime suffix.
    private static System.Text.RegularExpressions.Regex? _tail;

    public static void Load(JsonElement dict)
    {
        try
        {
            if (!dict.TryGetProperty("api_text", out var ob)) return;
            if (ob.TryGetProperty("en", out var en) && en.ValueKind == JsonValueKind.Object)
            {
                var m = new Dictionary<string, string>();
                foreach (var p in en.EnumerateObject()) m[p.Name] = p.Value.GetString() ?? "";
                // Each section swaps in a complete new collection, so a missing section keeps
                // whatever was loaded before.
                _en = m;
            }
            if (ob.TryGetProperty("patterns", out var ps) && ps.ValueKind == JsonValueKind.Array)
            {
                var list = new List<(System.Text.RegularExpressions.Regex, string)>();
                foreach (var p in ps.EnumerateArray())
                {
                    var pat = p.TryGetProperty("pattern", out var pp) ? pp.GetString() : null;
                    var enText = p.TryGetProperty("en", out var pe) ? pe.GetString() ?? "" : "";
                    if (string.IsNullOrEmpty(pat)) continue;
                    // A pattern that fails to compile is dropped alone; the rest still load.
                    try { list.Add((new System.Text.RegularExpressions.Regex(pat), enText)); } catch { }
                }
                _patterns = list.ToArray();
            }
            var tail = ob.TryGetProperty("tail_pattern", out var tp) ? tp.GetString() : null;
            _tail = string.IsNullOrEmpty(tail) ? null
                : new System.Text.RegularExpressions.Regex(tail);
        }
        catch { }
    }

    public static string Localize(string? text)
    {
        // Only English triggers translation; null becomes empty, other text is returned untrimmed.
        if (string.IsNullOrEmpty(text) || Loc.Instance.Language != "en") return text ?? "";
        var t = text.Trim();
        // Exact match is tried on the trimmed text first and returns the mapped value whole, so
        // the later stages never run for a known phrase.
        if (_en.TryGetValue(t, out var v)) return v;
        // Known phase + runtime suffix (" - 42 sec...", " - 8 clues remaining").
        var tm = _tail?.Match(t);
        // Group 1 must be a known phrase on its own; group 2 is appended untouched, e.g. a known
        // phase plus " - 42 sec..." keeps " - 42 sec..." after the English phase.
        if (tm != null && tm.Success && _en.TryGetValue(tm.Groups[1].Value.Trim(), out var tv))
            return tv + tm.Groups[2].Value;
        // Every map key is replaced as a substring, in dictionary order, so a short key can
        // rewrite part of a longer one before the longer key is tried.
        foreach (var (phrase, en) in _en)
            t = t.Replace(phrase, en, StringComparison.Ordinal);  // substrings inside sentences
        foreach (var (re, en) in _patterns)
            t = re.Replace(t, en);
        return t;
    }
}
