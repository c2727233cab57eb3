using System.Text;
using System.Text.Json.Nodes;
using System.Web;

namespace Velberel.StandIn;

/// <summary>One server as the core keeps it; the app gets it through ToJson.</summary>
public sealed class Server
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string Badge { get; set; } = "";
    public string Kind { get; set; } = "direct";
    public string Country { get; set; } = "";
    public string CountryCode { get; set; } = "";
    public string Host { get; set; } = "";
    public int Port { get; set; }
    public List<(string Name, string Value)> Params { get; } = new();

    public JsonObject ToJson() => new()
    {
        ["id"] = Id,
        ["title"] = Title,
        ["badge"] = Badge,
        ["leftBadge"] = CountryCode,
        ["kind"] = Kind,
        ["country"] = Country,
        ["countryCode"] = CountryCode,
        ["label"] = string.IsNullOrEmpty(Country) ? Title : Country,
        ["params"] = new JsonArray(Params.Select(p => (JsonNode)new JsonObject { ["name"] = p.Name, ["value"] = p.Value }).ToArray()),
    };
}

/// <summary>Reads subscription bodies (share links, plain or base64) and WireGuard/AmneziaWG configs.</summary>
public static class ShareLinks
{
    private static readonly string[] Schemes = ["vless://", "vmess://", "trojan://", "ss://", "hysteria2://", "hy2://"];

    public static bool IsConfig(string text) => text.Contains("[Interface]", StringComparison.OrdinalIgnoreCase);

    /// <summary>Every share link in the text; a base64 body is decoded first.</summary>
    public static List<Server> ParseBody(string body)
    {
        var text = body.Trim();
        if (!Schemes.Any(s => text.Contains(s, StringComparison.OrdinalIgnoreCase)))
        {
            try { text = Encoding.UTF8.GetString(Convert.FromBase64String(text.Replace("\n", "").Replace("\r", ""))); }
            catch (FormatException) { }
        }
        var servers = new List<Server>();
        foreach (var line in text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            if (ParseLink(line, servers.Count) is { } s) servers.Add(s);
        return servers;
    }

    public static Server? ParseLink(string line, int index)
    {
        var scheme = Schemes.FirstOrDefault(s => line.StartsWith(s, StringComparison.OrdinalIgnoreCase));
        if (scheme == null || !Uri.TryCreate(line, UriKind.Absolute, out var uri)) return null;
        var protocol = scheme.TrimEnd(':', '/').ToLowerInvariant();
        var query = HttpUtility.ParseQueryString(uri.Query);
        var title = Uri.UnescapeDataString(uri.Fragment.TrimStart('#'));
        var server = new Server
        {
            Id = $"s{index + 1}",
            Host = uri.Host,
            Port = uri.Port > 0 ? uri.Port : 443,
            Title = title.Length > 0 ? title : uri.Host,
        };
        var transport = query["type"] ?? "tcp";
        (server.Kind, server.Badge) = protocol is "hysteria2" or "hy2" ? ("hysteria2", "Hysteria2")
            : transport == "ws" ? ("ws", "WebSocket")
            : transport is "xhttp" or "splithttp" ? ("bs", "XHTTP")
            : ("direct", "");
        (server.CountryCode, server.Country) = SplitFlag(server.Title);
        server.Params.Add(("Protocol", protocol.ToUpperInvariant()));
        server.Params.Add(("Address", uri.Host));
        server.Params.Add(("Port", server.Port.ToString()));
        if (uri.UserInfo.Length > 0) server.Params.Add((protocol == "vless" ? "UUID" : "Password", Uri.UnescapeDataString(uri.UserInfo)));
        foreach (var key in query.AllKeys.Where(k => k != null))
            server.Params.Add((key!, query[key] ?? ""));
        return server;
    }

    /// <summary>A WireGuard or AmneziaWG config as one server; null without a [Peer] endpoint.</summary>
    public static Server? ParseConfig(string text, string? name)
    {
        var values = new List<(string, string)>();
        string endpoint = "";
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim();
            var eq = line.IndexOf('=');
            if (line.StartsWith('#') || line.StartsWith('[') || eq < 0) continue;
            var key = line[..eq].Trim();
            var value = line[(eq + 1)..].Trim();
            if (key.Equals("Endpoint", StringComparison.OrdinalIgnoreCase)) endpoint = value;
            values.Add((key, value));
        }
        var colon = endpoint.LastIndexOf(':');
        if (colon <= 0 || !int.TryParse(endpoint[(colon + 1)..], out var port)) return null;
        var host = endpoint[..colon].Trim('[', ']');
        var server = new Server
        {
            Id = "s1",
            Host = host,
            Port = port,
            Title = string.IsNullOrEmpty(name) ? host : name,
            Kind = "awg",
            Badge = "AmneziaWG",
        };
        (server.CountryCode, server.Country) = SplitFlag(server.Title);
        server.Params.AddRange(values);
        return server;
    }

    /// <summary>"🇩🇪 Germany" gives ("DE", "Germany"); a title without a flag gives ("", "").</summary>
    public static (string Code, string Country) SplitFlag(string title)
    {
        var runes = title.EnumerateRunes().ToList();
        if (runes.Count < 2 || !IsRegional(runes[0]) || !IsRegional(runes[1])) return ("", "");
        var code = string.Concat((char)('A' + runes[0].Value - 0x1F1E6), (char)('A' + runes[1].Value - 0x1F1E6));
        var rest = string.Concat(runes.Skip(2).Select(r => r.ToString())).Trim();
        return (code, rest);
    }

    private static bool IsRegional(Rune r) => r.Value is >= 0x1F1E6 and <= 0x1F1FF;
}
