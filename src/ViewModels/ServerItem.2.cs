using System.Text.Json;
using Velberel.UI.Models;
using Velberel.UI.Services;

namespace Velberel.UI.ViewModels;

/// Server item: the model + the result of the latest probe.
public sealed partial class ServerItem(Server server) : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    public Server Server { get; } = server;
    public string Title => Server.Title;
    public string Badge => Server.Badge;
    public string LeftBadge => Server.LeftBadge;
    public string Kind => Server.Kind;
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private bool _isCurrent;
    public string CurrentMark => IsCurrent ? "●" : "";

    /// "58 ms" or a localized status. The latency = the maximum of TCP and TLS.
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private string _latency = "";
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private string _verdict = "";   // "ok" | "tcp_only" | "unreachable" | ""

    /// <summary>
    /// CurrentMark is computed from IsCurrent, so it must be re-raised whenever IsCurrent changes
    /// or the mark goes stale.
    /// </summary>
    partial void OnIsCurrentChanged(bool value) => OnPropertyChanged(nameof(CurrentMark));

    public void ApplyDiag(JsonElement r, Loc loc)
    {
        var verdict = r.Str("verdict");
        // Despite the _ms names these fields carry nanoseconds; dividing by 1,000,000 gives
        // milliseconds, e.g. 58,000,000 becomes 58.
        var tcp = r.Num("tcp_ms") / 1_000_000;  // nanosecond fields
        var tls = r.Num("tls_ms") / 1_000_000;
        // Any verdict other than the three known ones, including a missing one, clears the latency
        // text.
        Latency = verdict switch
        {
            "ok" => $"{Math.Max(tcp, tls)} ms",          // max(TCP, TLS)
            "tcp_only" => loc.T("servers.tcp_only"),
            "unreachable" => loc.T("servers.unreachable"),
            _ => "",
        };
        Verdict = verdict;
    }
}
