/*
 * Backs the settings screen. Each observable toggle's change handler builds an anonymous patch
 * object and hands it to Push. Push sends the patch to the core on a background task, then on the
 * UI thread stores the returned settings in MainViewModel and decides whether a live connection
 * needs a reconnect. Load copies core settings into the properties with _loading set, so Push
 * returns early and several handlers skip their side effects while values are filled in. Routing
 * changes resend one combined object built by RoutingPatch. The class also runs update checking,
 * download and installer launch, and reports the status of the geosite/geoip routing files.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Styling;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Velberel.UI.Models;
using Velberel.UI.Services;

namespace Velberel.UI.ViewModels;

/// ViewModel настроек. Каждое переключение отправляет патч в ядро (set_settings).
public sealed partial class SettingsViewModel : ViewModelBase
{
    public MainViewModel Main { get; }
    /// Локальный порт HTTP-proxy.
    public const int HttpProxyPort = 10809;

    /// <summary>
    /// These defaults apply until Load fills the properties from the core. Assigning backing fields
    /// directly bypasses the generated change handlers, so nothing is pushed during construction.
    /// </summary>
    public SettingsViewModel(MainViewModel main)
    {
        Main = main;
        _smartRouting = true;
        _ruSplit = true;
        _adBlock = true;
        _blockIpv6 = true;
        BypassApps = new ObservableCollection<string>();
        _newApp = "";
        _tunMode = true;
        _killSwitch = true;
        _minimizeToTray = true;
        _notifications = true;
        _customDns = "";
        _savedDns = "";
        _updateText = "";
        _updateUrl = "";
        _message = "";
    }

    /// <summary>
    /// Holds the application entries sent whole as bypass_apps in every routing patch. AddApp
    /// stores them lowercased, and Load replaces them from the core.
    /// </summary>
    public ObservableCollection<string> BypassApps { get; }
    /// Кнопка «Установить» появляется только когда ядро нашло версию новее.
    public bool HasUpdate => !string.IsNullOrEmpty(UpdateUrl);

    /// Прогресс скачивания обновления; отрицательный процент — скачивание прервано.
    /// Текст прогресса дублируется в MainViewModel.
    public void OnUpdateProgress(int percent, long done, long total)
    {
        // An aborted download (below 0) and a finished one (100) clear the duplicated text in MainViewModel.
        if (percent < 0) { UpdateDownloading = false; Main.UpdateProgressText = ""; return; }
        // Example: percent 40 with done 20971520 and total 52428800 sets UpdatePercent to 40 and
        // formats the sizes as 20 and 50 after dividing by 1048576. Percent 100 ends the
        // downloading state, so the progress bar gives way to text again.
        UpdateDownloading = percent < 100;
        UpdatePercent = Math.Clamp(percent, 0, 100);
        UpdateText = total > 0
            ? string.Format(Loc.T("settings.update.progress"), UpdatePercent, done / 1048576.0, total / 1048576.0)
            : Loc.T("settings.update.downloading");
        // The progress text is mirrored to MainViewModel only while the download runs, and it is
        // cleared there once it ends.
        Main.UpdateProgressText = UpdateDownloading ? UpdateText : "";
    }

    [RelayCommand]
    private async Task DownloadUpdateAsync()
    {
        // Guarded by HasUpdate, so the command does nothing until CheckUpdateCoreAsync has set
        // UpdateUrl.
        if (!HasUpdate) return;
        try
        {
            UpdateText = Loc.T("settings.update.downloading");
            UpdateDownloading = true;
            UpdatePercent = 0;
            var info = await Main.Core.UpdateDownloadAsync();
            UpdateDownloading = false;
            Main.UpdateProgressText = "";
            var path = JsonExt.Str(info, "path");
            // The path field of the core's reply must name an existing file. Otherwise the failure
            // text is shown and the app keeps running instead of shutting down.
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                UpdateText = Loc.T("settings.update.failed");
                return;
            }
            UpdateText = Loc.T("settings.update.installing");
            // An .msi package goes through a PowerShell script, while any other file is launched
            // directly, elevated, with silent-install switches.
            if (path.EndsWith(".msi", StringComparison.OrdinalIgnoreCase))
            {
                // msiexec не запускаем напрямую: отдельный скрипт ждёт конца
                // установки и затем снова запускает приложение.
                var exe = Environment.ProcessPath
                          ?? Path.Combine(AppContext.BaseDirectory, "Velberel.exe");
                // The script lands at a fixed name in the temp folder, replacing any earlier one.
                // It runs msiexec elevated and waits for it, ignores any error, and then starts
                // the app executable with --updated whatever the install result.
                var script = Path.Combine(Path.GetTempPath(), "velberel-apply-msi.ps1");
                // LAUNCHUI=0: установщик сам UI не запускает — это делает скрипт,
                // от имени пользователя, как обычный ярлык.
                File.WriteAllText(script,
                    "try { Start-Process msiexec.exe -Verb RunAs -ArgumentList '/i','\"" + PsQuote(path) + "\"','/qn','/norestart','LAUNCHUI=0' -Wait } catch {}\r\n" +
                    "Start-Process '" + PsQuote(exe) + "' -ArgumentList '--updated'\r\n");
                // The process runs without shell execution and with CreateNoWindow, so no console
                // appears. Elevation is requested inside the script by Start-Process -Verb RunAs,
                // not here.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("powershell.exe")
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    Arguments = "-NoProfile -NonInteractive -ExecutionPolicy Bypass -WindowStyle Hidden -File \"" + script + "\"",
                });
            }
            else
            {
                // UseShellExecute must be true here, because the runas verb is honoured only
                // through the shell.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path)
                {
                    UseShellExecute = true,
                    Verb = "runas",
                    Arguments = "/SILENT /NORESTART /SUPPRESSMSGBOXES /CLOSEAPPLICATIONS",
                });
            }
            // даём установщику время стартовать, затем выходим сами
            await Task.Delay(800);
            (Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Shutdown();
        }
        catch (CoreException ex) { UpdateDownloading = false; Main.UpdateProgressText = ""; UpdateText = Loc.Error(ex.Code, ex.Message); }
        catch (Exception ex) { UpdateDownloading = false; Main.UpdateProgressText = ""; UpdateText = ex.Message; }
    }

    /// Строка в одинарных кавычках PowerShell: кавычка внутри удваивается.
    private static string PsQuote(string s) => s.Replace("'", "''");

    /// Версия UI + версия движка.
    public string VersionText =>
        $"{Loc.T("settings.version")}: UI {typeof(SettingsViewModel).Assembly.GetName().Version?.ToString(3)} · core {Main.CoreVersion}";

    /// <summary>
    /// The core stores this inverted as routing.simple. SimpleRouting is its negation for bindings
    /// and is re-raised in OnSmartRoutingChanged and at the end of Load.
    /// </summary>
    [ObservableProperty] private bool _smartRouting;
    public bool SimpleRouting => !SmartRouting;

    [ObservableProperty] private bool _ruSplit;
    [ObservableProperty] private bool _adBlock;
    [ObservableProperty] private bool _blockIpv6;
    [ObservableProperty] private string _newApp;
    [ObservableProperty] private bool _tunMode;
    [ObservableProperty] private bool _killSwitch;
    [ObservableProperty] private bool _autoStart;
    [ObservableProperty] private bool _autoConnect;
    [ObservableProperty] private bool _minimizeToTray;
    [ObservableProperty] private bool _notifications;
    [ObservableProperty] private bool _hideInfoBanners;
    [ObservableProperty] private bool _showDiagnostics;
    [ObservableProperty] private string _customDns;
    [ObservableProperty] private bool _useCustomDns;
    /// <summary>
    /// Holds the DNS address last applied. Only this value, never the live text box, goes into
    /// routing patches, so typing without applying changes nothing in the core. An empty string
    /// means no custom DNS.
    /// </summary>
    private string _savedDns;
    /// Скрытый тумблер иностранных подписок — открывается пятью переключениями
    /// диагностики за 10 секунд или если он уже включён в конфиге.
    [ObservableProperty] private bool _showForeignToggle;
    /// <summary>
    /// Timestamps of recent diagnostics toggles, pruned to the last 10 seconds on each toggle.
    /// </summary>
    private readonly List<DateTime> _diagClicks = new();

    /// <summary>
    /// True only during Load's property assignments. Push and several handlers return early while
    /// it is set, so loaded values are not echoed back to the core.
    /// </summary>
    private bool _loading;
    [ObservableProperty] private bool _allowForeignSubs;
    [ObservableProperty] private bool _hysteria2;
    [ObservableProperty] private bool _english;
    [ObservableProperty] private bool _lightTheme;
    /// Обновление: известна ли версия новее. Кнопка «Установить» — когда ссылка
    /// есть; нажатие скачивает файл и запускает установку без вопросов.
    [ObservableProperty] private string _updateText;
    [ObservableProperty] private string _updateUrl;
    /// Идёт скачивание обновления — заменяет текст полосой прогресса.
    [ObservableProperty] private bool _updateDownloading;
    /// Процент скачивания (0..100).
    [ObservableProperty] private int _updatePercent;

    partial void OnSmartRoutingChanged(bool value)
    {
        OnPropertyChanged(nameof(SimpleRouting));
        Push(RoutingPatch());
    }

    partial void OnRuSplitChanged(bool value) => Push(RoutingPatch());

    partial void OnAdBlockChanged(bool value) => Push(RoutingPatch());

    partial void OnBlockIpv6Changed(bool value) => Push(RoutingPatch());

    partial void OnTunModeChanged(bool value)
    {
        // During Load this Push call is skipped inside Push itself. Only a real user change
        // updates Main.Settings.Mode, and switching to tun also turns off the system proxy. If
        // disabling the proxy fails, the error is shown in Message and the toggle keeps its new
        // value.
        Push(new { mode = value ? "tun" : "proxy" });
        if (_loading) return;
        Main.Settings.Mode = value ? "tun" : "proxy";
        try
        {
            if (value) SystemProxy.Disable();
        }
        catch (Exception ex) { Message = ex.Message; }
    }

    partial void OnKillSwitchChanged(bool value) => Push(new { kill_switch = value });

    partial void OnAutoStartChanged(bool value)
    {
        // Load reconciles the registry itself, so this handler acts only on user changes. The
        // autostart entry is written first, and the push happens only if that succeeds. On failure
        // the toggle stays as set and the error is shown.
        if (_loading) return;
        try
        {
            WindowsIntegration.SetAutostart(value);
            Push(new { auto_start = value }, affectsConnection: false);
        }
        catch (Exception ex) { Message = ex.Message; }
    }

    partial void OnAutoConnectChanged(bool value) => Push(new { auto_connect = value }, affectsConnection: false);

    partial void OnMinimizeToTrayChanged(bool value) => Push(new { minimize_to_tray = value }, affectsConnection: false);

    partial void OnNotificationsChanged(bool value) => Push(new { notifications = value }, affectsConnection: false);

    partial void OnHideInfoBannersChanged(bool value)
    {
        Main.HideInfoBanners = value;
        Push(new { hide_info_banners = value }, affectsConnection: false);
    }

    partial void OnShowDiagnosticsChanging(bool value)
    {
        // Runs before each real value change, including during Load, where clicks are recorded but
        // cannot unlock anything. Example: toggles at 0, 2, 4, 6 and 8 seconds leave five entries
        // within 10 seconds, so the fifth unlocks the foreign-subscriptions toggle. If the fifth
        // came at 11 seconds, the entry at 0 would be pruned first and only four would remain.
        var now = DateTime.UtcNow;
        _diagClicks.RemoveAll(t => (now - t).TotalSeconds > 10);
        _diagClicks.Add(now);
        if (_loading || ShowForeignToggle || _diagClicks.Count < 5) return;
        ShowForeignToggle = true;
        Message = Loc.T("settings.foreign.unlocked");
    }

    partial void OnShowDiagnosticsChanged(bool value)
    {
        Main.ShowDiagnostics = value;
        Push(new { show_diagnostics = value }, affectsConnection: false);
    }

    partial void OnUseCustomDnsChanged(bool value)
    {
        // Unticking clears the applied address and pushes routing. Ticking pushes nothing until
        // ApplyDns runs, and unticking when no address was applied does nothing.
        if (value || _savedDns == "") return;
        _savedDns = "";
        Push(RoutingPatch());
    }

    partial void OnAllowForeignSubsChanged(bool value) => Push(new { allow_foreign_subs = value }, affectsConnection: false);

    partial void OnHysteria2Changed(bool value) => Push(new { hysteria2 = value });

    partial void OnEnglishChanged(bool value)
    {
        // During Load nothing happens here, so the language cache is not rewritten while values
        // are loaded.
        if (_loading) return;
        Loc.Language = value ? "en" : "ru";
        WindowsIntegration.SetLanguageCache(Loc.Language);
        Push(new { language = value ? "en" : "ru" }, affectsConnection: false);
    }

    partial void OnLightThemeChanged(bool value)
    {
        // Unlike language, the theme is applied even during Load, where only Push is skipped. The
        // loaded theme therefore takes effect at once.
        Push(new { theme = value ? "light" : "dark" }, affectsConnection: false);
        var app = Avalonia.Application.Current;
        if (app != null)
            app.RequestedThemeVariant = value ? ThemeVariant.Light : ThemeVariant.Dark;
    }

    /// <summary>
    /// HasUpdate is derived from UpdateUrl, so its change has to be raised by hand.
    /// </summary>
    partial void OnUpdateUrlChanged(string value) => OnPropertyChanged(nameof(HasUpdate));

    /// Применить DNS: пустое поле — галка снимается.
    [RelayCommand]
    private void ApplyDns()
    {
        var value = CustomDns.Trim();
        // A blank field unticks UseCustomDns instead of saving an empty address. Through
        // OnUseCustomDnsChanged, that also clears any previously applied address.
        if (value == "")
        {
            UseCustomDns = false;
            return;
        }
        _savedDns = value;
        Push(RoutingPatch());
        Message = Loc.T("settings.dns.saved");
    }
    /// <summary>
    /// The status line shared by settings actions. Push clears it or fills in applied or error text
    /// once the core answers.
    /// </summary>
    [ObservableProperty] private string _message;

    /// Размер шрифта UI: по свойству на каждую радиокнопку.
    public bool FontSmall
    {
        // These are radio-button adapters over Main.FontSize. A false assignment is ignored,
        // because deselection happens when a sibling is set to true.
        get => Main.FontSize == "small";
        set { if (value) ChangeFontSize("small"); }
    }
    public bool FontMedium
    {
        get => Main.FontSize == "medium";
        set { if (value) ChangeFontSize("medium"); }
    }
    public bool FontLarge
    {
        get => Main.FontSize == "large";
        set { if (value) ChangeFontSize("large"); }
    }
    private void ChangeFontSize(string size)
    {
        // An unchanged size returns early, which avoids a second push when a radio button
        // reasserts the current choice. All three properties are re-raised because selecting one
        // changes the others.
        if (Main.FontSize == size) return;
        Main.FontSize = size;
        OnPropertyChanged(nameof(FontSmall));
        OnPropertyChanged(nameof(FontMedium));
        OnPropertyChanged(nameof(FontLarge));
        Push(new { font_size = size }, affectsConnection: false);
    }

    /// Загрузить значения из ядра (при открытии раздела).
    public void Load(Settings s)
    {
        // An assignment equal to the current value raises no handler at all. Handlers that do fire
        // see _loading as true and do not push.
        _loading = true;
        SmartRouting = !s.Routing.Simple;
        RuSplit = s.Routing.RuSplit;
        AdBlock = s.Routing.AdBlock;
        BlockIpv6 = s.Routing.BlockIpv6;
        BypassApps.Clear();
        foreach (var a in s.Routing.BypassApps) BypassApps.Add(a);
        // Any mode other than proxy, including a missing one, is treated as tun.
        TunMode = s.Mode != "proxy";
        KillSwitch = s.KillSwitch;
        AutoConnect = s.AutoConnect;
        MinimizeToTray = s.MinimizeToTray;
        Notifications = s.Notifications;
        HideInfoBanners = s.HideInfoBanners;
        ShowDiagnostics = s.ShowDiagnostics;
        CustomDns = s.Routing.CustomDns ?? "";
        // The stored address counts as already applied, so UseCustomDns is ticked exactly when it
        // is non-blank.
        _savedDns = CustomDns.Trim();
        UseCustomDns = _savedDns != "";
        AllowForeignSubs = s.AllowForeignSubs;
        // A config that already allows foreign subscriptions reveals the hidden toggle. Nothing
        // here hides it again.
        if (AllowForeignSubs) ShowForeignToggle = true;
        Hysteria2 = s.Hysteria2;
        English = Loc.Resolve(s.Language) == "en";
        LightTheme = s.Theme == "light";
        AutoStart = s.AutoStart;
        // Ключ автозапуска в реестре приводится к значению из конфига.
        if (WindowsIntegration.IsAutostartEnabled() != s.AutoStart)
        {
            // The AutoStart handler ignores Load, so the registry is brought in line with the
            // config here, and a failure is silently ignored.
            try { WindowsIntegration.SetAutostart(s.AutoStart); } catch { }
        }
        _loading = false;
        // Fire-and-forget. Core errors are caught inside LoadGeoAsync and shown in GeoText.
        _ = LoadGeoAsync();
        OnPropertyChanged(nameof(VersionText));
        OnPropertyChanged(nameof(SimpleRouting));
    }

    /// <summary>
    /// Every routing change carries all routing fields, including the whole bypass list, not only
    /// the field that changed.
    /// </summary>
    private object RoutingPatch() => new
    {
        routing = new
        {
            ru_split = RuSplit, ad_block = AdBlock,
            block_ipv6 = BlockIpv6,
            simple = !SmartRouting,
            bypass_apps = BypassApps.ToArray(),
            // применённый адрес, а не текущий текст поля
            custom_dns = _savedDns,
        },
    };

    [RelayCommand]
    private void AddApp()
    {
        // Example: the input "C:/Games/CS2" with quotes becomes c:/games/cs2. It then gains .exe
        // because the file name has no dot, and is stored as c:/games/cs2.exe. A value ending in a
        // slash names a folder and is rejected.
        var v = NewApp.Trim().Trim('"').ToLowerInvariant();
        if (string.IsNullOrEmpty(v) || v.EndsWith('\\') || v.EndsWith('/')) return;
        if (!Path.GetFileName(v).Contains('.')) v += ".exe"; // «cs2» → «cs2.exe»
        // Слэши \ и / считаются равными — иначе запись дублировалась бы
        // с точностью до слэша.
        var key = v.Replace('/', '\\');
        // An entry that differs from an existing one only by slash direction is not added, but the
        // field is still cleared and routing is still pushed.
        if (!BypassApps.Any(a => a.Replace('/', '\\') == key)) BypassApps.Add(v);
        NewApp = "";
        Push(RoutingPatch());
    }

    [RelayCommand]
    private async Task PickAppAsync()
    {
        // Cancelling the dialog yields an empty path and adds nothing. A chosen path goes through
        // AddApp's normalization like typed input.
        var path = await WindowsIntegration.PickFileAsync(Loc.T("settings.apps.pick"), Loc.T("files.programs"), "*.exe");
        if (string.IsNullOrEmpty(path)) return;
        NewApp = path;
        AddApp();
    }

    [RelayCommand]
    private void RemoveApp(string name)
    {
        // Removal needs an exact string match, so an unknown or null name pushes nothing.
        if (name == null || !BypassApps.Remove(name)) return;
        Push(RoutingPatch());
    }

    /// Патч уходит в ядро. Если он влияет на подключение и туннель поднят,
    /// MainViewModel сверяет ключ настроек подключения и помечает, что нужно
    /// переподключиться. Автозапуск, трей и прочее подключение не трогают.
    private void Push(object patch, bool affectsConnection = true)
    {
        if (_loading) return;
        // The state is captured before the background call, so the reconnect decision reflects the
        // connection at the moment of the change.
        var connected = Main.State is "connected" or "connecting" or "reconnecting";
        _ = Task.Run(async () =>
        {
            try
            {
                // The core call runs off the UI thread, and results and messages are posted back
                // through Dispatcher.UIThread.
                var saved = await Main.Core.SetSettingsAsync(patch);
                Dispatcher.UIThread.Post(() =>
                {
                    // The window reads settings such as the tray choice from Main.Settings.
                    if (saved != null) Main.Settings = saved;
                    if (affectsConnection && connected)
                    {
                        // A reconnect is flagged when the core returned nothing, when no
                        // connection key was recorded, or when the saved settings yield a
                        // different connection key. An equal key clears the flag.
                        Main.NeedsReconnect = saved == null || Main.ConnectedSettingsKey == "" ||
                            MainViewModel.ConnectionKey(saved) != Main.ConnectedSettingsKey;
                        Message = "";
                    }
                    else
                        Message = affectsConnection ? Loc.T("settings.applied") : "";
                });
            }
            catch (CoreException ex)
            {
                Dispatcher.UIThread.Post(() => Message = Loc.Error(ex.Code, ex.Message));
            }
        });
    }

    // ---------- файлы маршрутизации (geosite/geoip) ----------
    [ObservableProperty] private string _geoText = "";
    [ObservableProperty] private bool _geoBusy;

    /// Строка состояния: есть ли файлы, их размеры и когда обновлялись.
    public async Task LoadGeoAsync()
    {
        try
        {
            var st = await Main.Core.GeoStatusAsync();
            // OK is reported only when both files are present. The size is the sum of both divided
            // by 1048576 and shown with at most one decimal.
            var present = JsonExt.Bool(st, "geosite_present") && JsonExt.Bool(st, "geoip_present");
            var size = (JsonExt.Num(st, "geosite_size") + JsonExt.Num(st, "geoip_size")) / 1048576.0;
            string date;
            var iso = JsonExt.Str(st, "fetched_at");
            // A timestamp without an offset is read as UTC. A parsed year of 2000 or earlier is
            // treated as unknown, so no date is shown.
            if (DateTimeOffset.TryParse(iso, CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal, out var at) && at.Year > 2000)
            {
                date = at.ToLocalTime().ToString(Loc.Language == "en" ? "yyyy-MM-dd HH:mm" : "dd.MM.yyyy HH:mm");
            }
            else date = "";
            GeoText = present
                ? Loc.T("settings.geo.ok") + (date == "" ? "" : " · " + date)
                  + (size > 0 ? $" · {size:0.#} {Loc.T("unit.mb")}" : "")
                : Loc.T("settings.geo.missing");
        }
        catch (CoreException ex) { GeoText = Loc.Error(ex.Code, ex.Message); }
    }

    public void OnGeoProgress(string file, string stage)
    {
        // Any stage other than downloading clears the busy flag and keeps the current text. The
        // done stage also re-reads the status.
        GeoBusy = stage == "downloading";
        GeoText = stage == "downloading"
            ? $"{Loc.T("settings.geo.downloading")}: {file}"
            : GeoText;
        if (stage == "done") _ = LoadGeoAsync();
    }

    [RelayCommand]
    private async Task RefreshGeoAsync()
    {
        try
        {
            // GeoBusy is reset in finally on both success and core error.
            GeoBusy = true;
            GeoText = Loc.T("settings.geo.downloading");
            await Main.Core.GeoRefreshAsync();
            await LoadGeoAsync();
        }
        catch (CoreException ex) { GeoText = Loc.Error(ex.Code, ex.Message); }
        finally { GeoBusy = false; }
    }

    [RelayCommand]
    private async Task CheckUpdateAsync() => await CheckUpdateCoreAsync(false);

    /// Тихая проверка при открытии вкладки «О приложении»: текст меняется
    /// только когда есть обновление.
    public Task CheckUpdateQuietlyAsync() => CheckUpdateCoreAsync(true);

    private async Task CheckUpdateCoreAsync(bool quiet)
    {
        try
        {
            var ans = await Main.Core.UpdateCheckAsync();
            var avail = JsonExt.Bool(ans, "available");
            // Quiet mode leaves the text unchanged when no update exists and hides errors, yet it
            // still updates UpdateUrl and Main.UpdateLatest.
            if (!quiet || avail)
                UpdateText = avail
                    ? Loc.T("settings.update.available") + " " + JsonExt.Str(ans, "latest")
                    : Loc.T("settings.update.none");
            var file = JsonExt.Obj(ans, "file");
            var name = (file.HasValue ? JsonExt.Str(file.Value, "name") : null) ?? "";
            // UpdateUrl is set only when an update exists and the reply names a file. Otherwise it
            // is emptied, which hides the install button through HasUpdate.
            UpdateUrl = avail && name.Length > 0 ? "https://updates.example/app/windows/" + name : "";
            Main.UpdateLatest = avail ? JsonExt.Str(ans, "latest") : "";
        }
        catch (CoreException ex) { if (!quiet) UpdateText = Loc.Error(ex.Code, ex.Message); }
    }
}
