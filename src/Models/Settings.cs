/*
 * Mirrors the core's settings object for System.Text.Json: each property carries the key the core
 * uses, and when a reply lacks a key the initializer value stays. MainViewModel.ConnectionKey
 * reads Mode, KillSwitch, Hysteria2 and every Routing field, so those are the settings that count
 * as changing a connection.
 */
using System.Text.Json.Serialization;

namespace Velberel.UI.Models;

/// <summary>
/// The core's settings, under the same snake_case keys that SettingsViewModel sends in its
/// patches, so settings.get and settings.set round-trip.
/// </summary>
public sealed class Settings
{
    /// <summary>
    /// Starts as an empty Routing; ConnectionKey reads its members without a null check.
    /// </summary>
    [JsonPropertyName("routing")] public Routing Routing { get; set; } = new();
    /// <summary>"tun" | "proxy".</summary>
    [JsonPropertyName("mode")] public string Mode { get; set; } = "tun";
    [JsonPropertyName("kill_switch")] public bool KillSwitch { get; set; }
    [JsonPropertyName("auto_start")] public bool AutoStart { get; set; }
    [JsonPropertyName("auto_connect")] public bool AutoConnect { get; set; }
    [JsonPropertyName("minimize_to_tray")] public bool MinimizeToTray { get; set; }
    [JsonPropertyName("notifications")] public bool Notifications { get; set; }
    [JsonPropertyName("hide_info_banners")] public bool HideInfoBanners { get; set; }
    [JsonPropertyName("show_diagnostics")] public bool ShowDiagnostics { get; set; }
    [JsonPropertyName("allow_foreign_subs")] public bool AllowForeignSubs { get; set; }
    [JsonPropertyName("hysteria2")] public bool Hysteria2 { get; set; }
    /// <summary>"ru" | "en" | "auto".</summary>
    [JsonPropertyName("language")] public string Language { get; set; } = "auto";
    [JsonPropertyName("theme")] public string Theme { get; set; } = "dark";
    [JsonPropertyName("font_size")] public string FontSize { get; set; } = "small";
}

public sealed class Routing
{
    [JsonPropertyName("simple")] public bool Simple { get; set; }
    [JsonPropertyName("ru_split")] public bool RuSplit { get; set; }
    [JsonPropertyName("ad_block")] public bool AdBlock { get; set; }
    [JsonPropertyName("block_ipv6")] public bool BlockIpv6 { get; set; }
    /// <summary>
    /// ConnectionKey joins this list with commas in order, so ["a","b"] gives "a,b" and the same
    /// apps reordered give a different key.
    /// </summary>
    [JsonPropertyName("bypass_apps")] public List<string> BypassApps { get; set; } = new();
    /// <summary>
    /// Null and "" both become "" in ConnectionKey, so they count as the same setting.
    /// </summary>
    [JsonPropertyName("custom_dns")] public string? CustomDns { get; set; }
}
