using Avalonia.Headless.XUnit;
using Xunit;

namespace Velberel.Tests;

public class SettingsTests
{
    // Every change goes to the core; a connection setting changed while connected asks for a reconnect.
    [AvaloniaFact]
    public async Task Changes_are_pushed_and_connection_changes_ask_for_a_reconnect()
    {
        await using var rig = await Rig.StartAsync();
        var settings = rig.Main.SettingsPage;
        Assert.True(settings.KillSwitch);   // loaded from the core
        await rig.AddOursAsync();
        await rig.Main.ConnectCommand.ExecuteAsync(null);
        await Rig.Until(() => rig.Main.IsConnected);

        settings.KillSwitch = false;
        await Rig.Until(() => rig.Main.NeedsReconnect);
        Assert.False((await rig.SettingAsync("kill_switch", v => !v.GetBoolean())).GetBoolean());
        settings.KillSwitch = true;                      // back to what the tunnel runs with
        await Rig.Until(() => !rig.Main.NeedsReconnect);
        settings.AutoStart = true;                       // the session's autostart entry, then the core
        await rig.SettingAsync("auto_start", v => v.GetBoolean());
        Assert.True(Velberel.UI.Services.WindowsIntegration.IsAutostartEnabled());
        settings.MinimizeToTray = false;                 // not a connection setting
        await rig.SettingAsync("minimize_to_tray", v => !v.GetBoolean());
        Assert.False(rig.Main.NeedsReconnect);
        await Rig.Until(() => !rig.Main.Settings.MinimizeToTray);

        settings.UseCustomDns = true;
        settings.CustomDns = " 1.1.1.1 ";
        settings.ApplyDnsCommand.Execute(null);
        await rig.SettingAsync("routing", v => v.GetProperty("custom_dns").GetString() == "1.1.1.1");
        await Rig.Until(() => rig.Main.NeedsReconnect);
        settings.CustomDns = "";
        settings.ApplyDnsCommand.Execute(null);          // an empty address turns custom DNS off
        Assert.False(settings.UseCustomDns);
        await rig.SettingAsync("routing", v => v.GetProperty("custom_dns").GetString() == "");

        settings.NewApp = "\"C:\\Games\\CS2\"";
        settings.AddAppCommand.Execute(null);
        settings.NewApp = "c:/games/cs2.exe";            // the same program, other slashes
        settings.AddAppCommand.Execute(null);
        settings.NewApp = "C:\\Games\\";                 // a folder
        settings.AddAppCommand.Execute(null);
        Assert.Equal(["c:\\games\\cs2.exe"], settings.BypassApps);
        await rig.SettingAsync("routing", v => v.GetProperty("bypass_apps").GetArrayLength() == 1);

        settings.RemoveAppCommand.Execute("c:\\games\\cs2.exe");
        Assert.Empty(settings.BypassApps);

        // The hidden foreign-subscriptions switch opens after five diagnostics toggles.
        for (var i = 0; i < 4; i++) settings.ShowDiagnostics = !settings.ShowDiagnostics;
        Assert.False(settings.ShowForeignToggle);
        settings.ShowDiagnostics = !settings.ShowDiagnostics;
        Assert.True(settings.ShowForeignToggle);
        Assert.True(rig.Main.ShowDiagnostics);
        settings.AllowForeignSubs = true;
        await rig.SettingAsync("allow_foreign_subs", v => v.GetBoolean());
    }

    // Routing files status and refresh; update check and download progress.
    [AvaloniaFact]
    public async Task Geo_files_and_updates_are_reported()
    {
        await using var rig = await Rig.StartAsync();
        var settings = rig.Main.SettingsPage;
        rig.Desktop();
        rig.Main.NavigateCommand.Execute("settings");   // opening the page checks for an update quietly
        await Rig.Until(() => rig.Main.UpdateBannerText != "");
        await Rig.Until(() => settings.GeoText.StartsWith(settings.Loc.T("settings.geo.ok")));
        await settings.RefreshGeoCommand.ExecuteAsync(null);
        Assert.False(settings.GeoBusy);
        Assert.StartsWith(settings.Loc.T("settings.geo.ok"), settings.GeoText);

        await settings.CheckUpdateCommand.ExecuteAsync(null);
        Assert.Equal(settings.Loc.T("settings.update.available") + " 2.5.0", settings.UpdateText);
        Assert.True(settings.HasUpdate);
        Assert.Equal("Version 2.5.0 is available — click to update", rig.Main.UpdateBannerText);

        // A download that fails shows the core's error in place of the progress.
        var blocked = Directory.CreateDirectory(Path.Combine(Rig.Home, rig.Main.Core.Pipe.Name, "velberel-setup-2.5.0.exe"));
        await settings.DownloadUpdateCommand.ExecuteAsync(null);
        Assert.False(settings.UpdateDownloading);
        Assert.Contains("velberel-setup-2.5.0.exe", settings.UpdateText);
        blocked.Delete();

        var path = (await rig.Main.Core.UpdateDownloadAsync()).GetProperty("path").GetString()!;
        Assert.True(File.Exists(path));
        await Rig.Until(() => settings.UpdatePercent == 100);
        Assert.False(settings.UpdateDownloading);
        Assert.Equal("", rig.Main.UpdateProgressText);
    }

    // The diagnostics page shows the core's log.
    [AvaloniaFact]
    public async Task Diagnostics_show_the_core_log()
    {
        await using var rig = await Rig.StartAsync();
        await rig.Main.Diagnostics.LoadLogCommand.ExecuteAsync(null);
        Assert.Contains("call core.version", rig.Main.Diagnostics.LogText);
        Assert.Contains("call logs.tail", rig.Main.Diagnostics.LogText);
    }
}
