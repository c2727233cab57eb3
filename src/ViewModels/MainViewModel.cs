using System.Collections.ObjectModel;
using System.Text.Json;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Velberel.UI.Models;
using Velberel.UI.Services;

namespace Velberel.UI.ViewModels;

/// <summary>
/// The main window: connection state, subscriptions and servers, the page shown, and the core's
/// events handed to the page view models that take them.
/// </summary>
public sealed partial class MainViewModel : ViewModelBase
{
    public MainViewModel(CoreClient core)
    {
        Core = core;
        Subscription = new SubscriptionViewModel(this);
        SettingsPage = new SettingsViewModel(this);
        AccountDeletion = new AccountDeletionViewModel(this);
        Diagnostics = new DiagnosticsViewModel(this);
        Core.Pipe.EventReceived += (name, payload) => Dispatcher.UIThread.Post(() => _ = OnCoreEventAsync(name, payload));
        Core.Pipe.Disconnected += () => Dispatcher.UIThread.Post(() => State = "service_down");
    }

    public CoreClient Core { get; }
    public SubscriptionViewModel Subscription { get; }
    public SettingsViewModel SettingsPage { get; }
    public AccountDeletionViewModel AccountDeletion { get; }
    public DiagnosticsViewModel Diagnostics { get; }

    /// <summary>The core's settings as last read or saved.</summary>
    [ObservableProperty] private Settings _settings = new();

    public ObservableCollection<SubscriptionView> Subscriptions { get; } = new();
    /// <summary>Subscriptions without the one-hour temporary keys.</summary>
    public IEnumerable<SubscriptionView> RealSubscriptions => Subscriptions.Where(s => !s.Temp);
    /// <summary>Names the Telegram account gives subscriptions, by masked link.</summary>
    public Dictionary<string, string> AccountNames { get; } = new();

    [ObservableProperty] private SubscriptionView? _activeSubscription;
    public ObservableCollection<ServerItem> Servers { get; } = new();
    [ObservableProperty] private ServerItem? _selectedServer;
    /// <summary>The only server of a one-server subscription, whose parameters the connect page offers.</summary>
    [ObservableProperty] private Server? _singleServer;

    // ---- connection ----
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsConnected), nameof(IsBusyState), nameof(StateText))]
    private string _state = "disconnected";
    public bool IsConnected => State == "connected";
    public bool IsBusyState => State is "connecting" or "reconnecting" or "disconnecting";
    public string StateText => Loc.T("state." + State);
    [ObservableProperty] private string _toastText = "";
    /// <summary>Connection settings changed while connected: a reconnect applies them.</summary>
    [ObservableProperty] private bool _needsReconnect;
    /// <summary>ConnectionKey of the settings the running connection was made with.</summary>
    public string ConnectedSettingsKey { get; private set; } = "";

    // ---- window ----
    /// <summary>"connect" | "servers" | "subscription" | "settings" | "diag".</summary>
    [ObservableProperty] private string _page = "connect";
    /// <summary>"small" | "medium" | "large".</summary>
    [ObservableProperty] private string _fontSize = "small";
    [ObservableProperty] private bool _hideInfoBanners;
    [ObservableProperty] private bool _showDiagnostics;
    [ObservableProperty] private string _updateProgressText = "";
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(UpdateBannerText))]
    private string _updateLatest = "";
    public string UpdateBannerText => UpdateLatest == "" ? "" : string.Format(Loc.T("update.banner"), UpdateLatest);
    [ObservableProperty] private string _coreVersion = "";

    /// <summary>The settings that change how a connection is made; other settings leave it alone.</summary>
    public static string ConnectionKey(Settings s) => string.Join("|",
        s.Mode, s.KillSwitch, s.Hysteria2, s.Routing.Simple, s.Routing.RuSplit, s.Routing.AdBlock,
        s.Routing.BlockIpv6, string.Join(",", s.Routing.BypassApps), s.Routing.CustomDns ?? "");

    /// <summary>Bytes in the units of "units.bytes": 1536 gives "1.5 KB".</summary>
    public static string Human(long bytes)
    {
        var units = Loc.Instance.T("units.bytes").Split(' ');
        double value = bytes;
        var i = 0;
        while (value >= 1024 && i < units.Length - 1) { value /= 1024; i++; }
        return $"{value.ToString(i == 0 ? "0" : "0.#", System.Globalization.CultureInfo.InvariantCulture)} {units[i]}";
    }

    /// <summary>
    /// Start: reach the core, then read its version, settings, subscriptions and dictionaries, make
    /// sure the routing files are there, and connect when auto-connect is on.
    /// </summary>
    public async Task StartAsync()
    {
        try
        {
            await Core.Pipe.ConnectAsync();
            CoreVersion = (await Core.VersionAsync())?.Version ?? "";
            Settings = await Core.SettingsAsync() ?? new Settings();
            FontSize = Settings.FontSize;
            SettingsPage.Load(Settings);
            await Core.LoadDictionariesAsync();
            await ReloadAsync();
            State = (await Core.StatusAsync())?.State ?? "disconnected";
            var geo = await Core.GeoEnsureAsync();
            if (geo is { Present: false }) ToastText = Loc.T("connect.geo_failed");
            if (Settings.AutoConnect && State == "disconnected" && ActiveSubscription != null)
            {
                State = "connecting";
                await Core.ConnectAutoAsync(ActiveSubscription.Id);
                ConnectedSettingsKey = ConnectionKey(Settings);
            }
        }
        catch (CoreException e)
        {
            State = "service_down";
            ToastText = Loc.Error(e.Code, e.Message);
        }
    }

    /// <summary>
    /// While the core is down, tries to reach it every few seconds, whatever a failed call sets
    /// State to meanwhile; once it answers, starts again as at launch, so the window shows the
    /// core's real state.
    /// </summary>
    partial void OnStateChanged(string value)
    {
        if (value != "service_down" || _retrying) return;
        _retrying = true;
        _ = RetryStartAsync();
    }

    private bool _retrying;

    private async Task RetryStartAsync()
    {
        while (true)
        {
            await Task.Delay(3000);
            try { await Core.Pipe.ConnectAsync(500); }
            catch (CoreException) { continue; }
            await StartAsync();
            if (State != "service_down") break;
        }
        _retrying = false;
    }

    /// <summary>A toast clears itself after a few seconds; a newer toast replaces it.</summary>
    partial void OnToastTextChanged(string value)
    {
        if (value != "") _ = ClearToastAsync(value);
    }

    private async Task ClearToastAsync(string text)
    {
        await Task.Delay(6000);
        Dispatcher.UIThread.Post(() => { if (ToastText == text) ToastText = ""; });
    }

    /// <summary>Reads the subscription list again and rebuilds the active one's servers.</summary>
    public async Task ReloadAsync()
    {
        var snap = await Core.SubscriptionsAsync() ?? new Snapshot();
        Subscriptions.Clear();
        foreach (var s in snap.Subscriptions)
        {
            if (AccountNames.TryGetValue(s.MaskedUrl, out var name)) { s.AccountName = name; s.LinkedToAccount = true; }
            Subscriptions.Add(s);
        }
        ActiveSubscription = Subscriptions.FirstOrDefault(s => s.Id == snap.ActiveId) ?? Subscriptions.FirstOrDefault();
        Subscription.RebuildRows();
    }

    partial void OnActiveSubscriptionChanged(SubscriptionView? value)
    {
        var keep = SelectedServer?.Server.Id;
        Servers.Clear();
        foreach (var s in value?.Servers ?? [])
            Servers.Add(new ServerItem(s) { IsCurrent = s.Id == keep });
        SelectedServer = Servers.FirstOrDefault(s => s.IsCurrent);
        SingleServer = Servers.Count == 1 ? Servers[0].Server : null;
        Subscription.RaiseAwgTexts();
    }

    /// <summary>Makes the subscription active in the core without touching a running tunnel.</summary>
    public void PickSubscriptionWithoutReconnect(SubscriptionView sub)
    {
        _ = SelectInCoreAsync(sub.Id);
        ActiveSubscription = sub;
        foreach (var row in Subscription.Rows) row.IsActive = row.View.Id == sub.Id;
    }

    private async Task SelectInCoreAsync(string id)
    {
        try { await Core.SelectAsync(id); }
        catch (CoreException e) { ToastText = Loc.Error(e.Code, e.Message); }
    }

    [RelayCommand]
    private void Navigate(string page) => Page = page;

    [RelayCommand]
    public async Task ConnectAsync()
    {
        try
        {
            State = "connecting";
            await Core.ConnectAsync(ActiveSubscription?.Id, SelectedServer?.Server.Id);
            ConnectedSettingsKey = ConnectionKey(Settings);
            NeedsReconnect = false;
        }
        catch (CoreException e)
        {
            State = "disconnected";
            ToastText = Loc.Error(e.Code, e.Message);
        }
    }

    [RelayCommand]
    public async Task DisconnectAsync()
    {
        try
        {
            await Core.DisconnectAsync();
            NeedsReconnect = false;
        }
        catch (CoreException e) { ToastText = Loc.Error(e.Code, e.Message); }
    }

    [RelayCommand]
    private async Task ReconnectAsync()
    {
        await DisconnectAsync();
        await ConnectAsync();
    }

    /// <summary>Marks the server as current; a running tunnel moves to it.</summary>
    [RelayCommand]
    private async Task SelectServerAsync(ServerItem? item)
    {
        if (item == null || item == SelectedServer) return;
        foreach (var s in Servers) s.IsCurrent = s == item;
        SelectedServer = item;
        if (IsConnected || IsBusyState) await ConnectAsync();
    }

    private static readonly HashSet<string> LinkEvents =
    [
        "subscriptionChanged", "tgLinkedChanged", "tgUnlinked", "accessRevoked", "accessBlocked",
        "accessApproved", "claimApproved", "expiryNotice", "telegramExpiring",
    ];

    /// <summary>Hands each pushed event to the view model that takes it.</summary>
    private async Task OnCoreEventAsync(string name, JsonElement payload)
    {
        switch (name)
        {
            case "vpn.state":
                State = payload.Str("state", "disconnected");
                break;
            case "update.progress":
                SettingsPage.OnUpdateProgress((int)payload.Num("percent"), payload.Num("done"), payload.Num("total"));
                break;
            case "geo.progress":
                SettingsPage.OnGeoProgress(payload.Str("file"), payload.Str("stage"));
                break;
            case "checkout.finished":
                Subscription.OnCheckoutFinished(payload.Bool("paid"));
                break;
            case "link.done" or "link.failed" or "link.required":
                await Subscription.OnEventAsync(name, payload);
                break;
            default:
                if (LinkEvents.Contains(name)) await Subscription.OnLinkEventAsync(name, payload);
                break;
        }
    }
}
