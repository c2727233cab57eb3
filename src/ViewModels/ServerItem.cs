/*
 * Wraps a Server for display, passing its text through and adding an observable current flag and a
 * diagnostic verdict that ApplyDiag fills in.
 */
using System;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using Velberel.UI.Models;
using Velberel.UI.Services;

namespace Velberel.UI.ViewModels;

public sealed partial class ServerItem(Server server) : ObservableObject
{
    public Server Server { get; } = server;

    public string Title { get => Server.Title; }
    public string Badge => Server.Badge;
    public string LeftBadge => Server.LeftBadge;
    public string Kind => Server.Kind;
    public bool HasParams => Server.HasParams;
    public string ParamsLabel => Loc.Instance.T("server.params.open") + " — " + Title;
    [ObservableProperty] private bool _isCurrent;
    [ObservableProperty] private string _verdict = "";

    public override string ToString() { return Title; }
    public string CurrentMark => IsCurrent ? "●" : "";
    /// <summary>
    /// Also notifies CurrentMark, which is computed from IsCurrent and would otherwise stay stale
    /// in bindings.
    /// </summary>
    partial void OnIsCurrentChanged(bool value) { OnPropertyChanged(nameof(CurrentMark)); }

    public void ApplyDiag(JsonElement r, Loc loc)
    {
        var v = r.Str("verdict", "");
        // Timings are divided by one million, so 45000000 gives 45; an ok verdict shows the larger
        // one, so 45 and 120 give "120 ms".
        long tcp = r.Num("tcp_ms") / 1_000_000;
        long tls = r.Num("tls_ms") / 1_000_000;
        // Any other verdict leaves the text empty.
        Latency = v switch
        {
            "ok" => $"{Math.Max(tcp, tls)} ms",
            "tcp_only" => loc.T("servers.tcp_only"),
            "unreachable" => loc.T("servers.unreachable"),
            _ => "",
        };
        Verdict = v;
    }
}
