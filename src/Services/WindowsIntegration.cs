using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;

namespace Velberel.UI.Services;

/// <summary>
/// What the app asks of the desktop: open a link, pick a file, start with the session, and the
/// language it remembers before the core answers.
/// </summary>
public static class WindowsIntegration
{
    private const string AppName = "Velberel";

    /// <summary>The app's settings folder (%APPDATA%\Velberel, ~/.config/Velberel).</summary>
    private static string SettingsDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), AppName);

    /// <summary>Opens the link in the default browser; a desktop that cannot open it is left alone.</summary>
    public static void OpenUrl(string? url)
    {
        if (string.IsNullOrEmpty(url)) return;
        try
        {
            var psi = OperatingSystem.IsWindows()
                ? new ProcessStartInfo(url) { UseShellExecute = true }
                : new ProcessStartInfo(OperatingSystem.IsMacOS() ? "open" : "xdg-open", url) { UseShellExecute = false };
            Process.Start(psi)?.Dispose();
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException) { }
    }

    /// <summary>
    /// Asks for one file through the main window; patterns such as "*.png" name the filter.
    /// Returns null when the user cancels or there is no window.
    /// </summary>
    public static async Task<string?> PickFileAsync(string title, string filterName, params string[] patterns)
    {
        if (Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime { MainWindow: { } win }
            || TopLevel.GetTopLevel(win)?.StorageProvider is not { CanOpen: true } storage)
            return null;
        var files = await storage.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = title,
            AllowMultiple = false,
            FileTypeFilter = [new FilePickerFileType(filterName) { Patterns = patterns }],
        });
        return files.Count > 0 ? files[0].TryGetLocalPath() : null;
    }

    /// <summary>The session's autostart entry (an XDG autostart file).</summary>
    private static string AutostartFile =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "autostart", "velberel.desktop");

    public static bool IsAutostartEnabled() => File.Exists(AutostartFile);

    public static void SetAutostart(bool enabled)
    {
        if (!enabled)
        {
            File.Delete(AutostartFile);
            return;
        }
        Directory.CreateDirectory(Path.GetDirectoryName(AutostartFile)!);
        var exe = Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, AppName);
        File.WriteAllText(AutostartFile,
            "[Desktop Entry]\nType=Application\nName=Velberel VPN App\nExec=\"" + exe + "\"\nX-GNOME-Autostart-enabled=true\n");
    }

    private static string LanguageFile => Path.Combine(SettingsDir, "language");

    /// <summary>The last language chosen, so the window opens in it before the core answers; "auto" when none.</summary>
    public static string GetLanguageCache()
    {
        try { return File.Exists(LanguageFile) ? File.ReadAllText(LanguageFile).Trim() : "auto"; }
        catch (IOException) { return "auto"; }
    }

    public static void SetLanguageCache(string language)
    {
        Directory.CreateDirectory(SettingsDir);
        File.WriteAllText(LanguageFile, language);
    }
}
