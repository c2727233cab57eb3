/*
 * Holds a provider's branding, contact links and message as read from JSON with snake_case keys,
 * and picks one support link to offer.
 */
using System.Text.Json.Serialization;

namespace Velberel.UI.Models;

public sealed class ProviderProfile {
    [JsonPropertyName("name")]             public string Name { get; set; }
    [JsonPropertyName("logo_url")]         public string LogoUrl { get; set; }
    [JsonPropertyName("accent_color")]     public string AccentColor { get; set; }
    [JsonPropertyName("support_url")]      public string SupportUrl { get; set; }
    [JsonPropertyName("support_email")]    public string SupportEmail { get; set; }
    [JsonPropertyName("support_telegram")] public string SupportTelegram { get; set; }
    [JsonPropertyName("website_url")]      public string WebsiteUrl { get; set; }
    [JsonPropertyName("renew_url")]        public string RenewUrl { get; set; }
    [JsonPropertyName("branding")]         public bool Branding { get; set; }
    [JsonPropertyName("message")]          public ProviderMessage Message { get; set; }

    /// <summary>
    /// Precedence is SupportUrl, then SupportTelegram, then SupportEmail. The first non-null,
    /// non-empty one wins.
    /// </summary>
    public string SupportTarget {
        get {
            if (!string.IsNullOrEmpty(SupportUrl))      return SupportUrl;
            if (!string.IsNullOrEmpty(SupportTelegram)) return $"https://t.me/{SupportTelegram.TrimStart('@')}";
            if (!string.IsNullOrEmpty(SupportEmail))    return $"mailto:{SupportEmail}";
            // Returns an empty string rather than null when no contact is set.
            return "";
        }
    }
}
