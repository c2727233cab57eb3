using System.Text.Json.Serialization;

namespace Velberel.UI.Models;

/// <summary>
/// One subscription as the core lists it. AccountName and LinkedToAccount are filled in by the
/// app from the Telegram account; the rest comes from the core.
/// </summary>
public sealed class SubscriptionView
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string SubTitle { get; set; } = "";
    /// <summary>"vless" | "awg" | "mixed".</summary>
    public string Format { get; set; } = "";
    public bool Local { get; set; }
    public bool Ours { get; set; }
    public bool Temp { get; set; }
    public bool IsExpired { get; set; }
    public string MaskedUrl { get; set; } = "";
    public List<Server> Servers { get; set; } = new();
    public SubscriptionMeta? Meta { get; set; }

    [JsonIgnore] public string? AccountName { get; set; }
    [JsonIgnore] public bool LinkedToAccount { get; set; }

    /// <summary>The account's name for this subscription wins over the stored one.</summary>
    public string DisplayName => string.IsNullOrEmpty(AccountName) ? Name : AccountName;
    public bool IsAwg => Format == "awg";
    public int ServerCount => Servers.Count;

    public override string ToString() => DisplayName;
}

/// <summary>Metadata the provider sends with the subscription body (headers of the link).</summary>
public sealed class SubscriptionMeta
{
    [JsonPropertyName("userinfo")] public SubscriptionUserinfo? Userinfo { get; set; }
    [JsonPropertyName("web_page_url")] public string? WebPageUrl { get; set; }
    [JsonPropertyName("support_url")] public string? SupportUrl { get; set; }
    [JsonPropertyName("sub_info")] public SubscriptionSubInfo? SubInfo { get; set; }
}

/// <summary>Traffic in bytes; Total 0 means unlimited.</summary>
public sealed class SubscriptionUserinfo
{
    [JsonPropertyName("upload")] public long Upload { get; set; }
    [JsonPropertyName("download")] public long Download { get; set; }
    [JsonPropertyName("total")] public long Total { get; set; }
    [JsonPropertyName("expire")] public DateTimeOffset? Expire { get; set; }
}

public sealed class SubscriptionSubInfo
{
    [JsonPropertyName("button_link")] public string? ButtonLink { get; set; }
}
