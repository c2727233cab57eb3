/*
 * Checks that the main view model reads its version and state from the core and that every page
 * name navigates. It then checks that font size, language and theme changes reach the window, the
 * localization, Avalonia's theme and the core, and that closing the window only hides it.
 * Loc.Instance is shared, so English is restored at the end.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Velberel.UI.Services;
using Xunit;

namespace Velberel.Tests;

public class StartTests
{
    // The window opens against the core; pages, font size, language, theme; close hides to the tray.
    [AvaloniaFact]
    public async Task Window_opens_against_the_core_and_follows_the_settings()
    {
        await using var rig = await Rig.StartAsync();
        var vm = rig.Main;
        Assert.Equal("2.4.0", vm.CoreVersion);
        Assert.Equal("disconnected", vm.State);

        var window = rig.Desktop();
        foreach (var page in new[] { "servers", "subscription", "settings", "diag", "connect" })
        {
            vm.NavigateCommand.Execute(page);
            Assert.Equal(page, vm.Page);
        }

        vm.SettingsPage.FontLarge = true;
        // The large font raises the window's minimum width to 1200.
        Assert.Equal(1200, window.MinWidth);
        vm.SettingsPage.English = false;
        Assert.Equal("ru", Loc.Instance.Language);
        Assert.Equal("Подключиться", window.FindControl<Button>("ConnectButton")!.Content);
        vm.SettingsPage.LightTheme = true;
        Assert.Equal(Avalonia.Styling.ThemeVariant.Light, Avalonia.Application.Current!.RequestedThemeVariant);
        // SettingAsync polls the core because settings are pushed in the background.
        Assert.Equal("large", (await rig.SettingAsync("font_size", v => v.GetString() == "large")).GetString());

        var closed = false;
        window.Closed += (_, _) => closed = true;
        window.Close();
        Assert.False(window.IsVisible);
        Assert.False(closed);   // hidden to the tray, not closed
        Loc.Instance.Language = "en";
    }
}
