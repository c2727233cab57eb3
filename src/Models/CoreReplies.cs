namespace Velberel.UI.Models;

/// <summary>vpn.status: the tunnel state.</summary>
public sealed class VpnStatus
{
    /// <summary>"disconnected" | "connecting" | "connected" | "reconnecting" | "disconnecting".</summary>
    public string State { get; set; } = "disconnected";
}

/// <summary>subscription.list: every subscription and the active one.</summary>
public sealed class Snapshot
{
    public List<SubscriptionView> Subscriptions { get; set; } = new();
    public string ActiveId { get; set; } = "";
}

/// <summary>core.version.</summary>
public sealed class CoreVersion
{
    public string Version { get; set; } = "";
}

/// <summary>geo.ensure: whether the routing files are on disk after the check.</summary>
public sealed class GeoEnsure
{
    public bool Present { get; set; }
}

/// <summary>feedback.topics.</summary>
public sealed class FeedbackTopics
{
    public string[]? Topics { get; set; }
}

/// <summary>A notice the provider shows with its profile.</summary>
public sealed class ProviderMessage
{
    [System.Text.Json.Serialization.JsonPropertyName("text")] public string Text { get; set; } = "";
}
