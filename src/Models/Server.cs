namespace Velberel.UI.Models;

/// <summary>One server of a subscription, as the core lists it.</summary>
public sealed class Server
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    /// <summary>Transport note shown after the title.</summary>
    public string Badge { get; set; } = "";
    /// <summary>Country code: the flag, or the code itself when there is no flag picture.</summary>
    public string LeftBadge { get; set; } = "";
    public string Kind { get; set; } = "";
    public string Country { get; set; } = "";
    public string CountryCode { get; set; } = "";
    public string Label { get; set; } = "";
    public List<ServerParam>? Params { get; set; }

    public bool HasParams => Params is { Count: > 0 };
}

/// <summary>One access value of a server (address, port, key…).</summary>
public sealed class ServerParam
{
    public string Name { get; set; } = "";
    public string Value { get; set; } = "";
}
