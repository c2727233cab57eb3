using System.Diagnostics;

namespace Velberel.UI.Services;

/// <summary>
/// The desktop's proxy setting. In proxy mode the core points it at its local HTTP proxy
/// (SettingsViewModel.HttpProxyPort); in TUN mode the app turns it off so nothing is left pointing
/// at a port no one listens on.
/// </summary>
public static class SystemProxy
{
    /// <summary>Turns the proxy off: the Internet Settings key on Windows, GNOME's proxy mode here.</summary>
    public static void Disable()
    {
        if (OperatingSystem.IsWindows())
        {
            Microsoft.Win32.Registry.SetValue(
                @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Internet Settings", "ProxyEnable", 0);
            return;
        }
        try
        {
            using var p = Process.Start(new ProcessStartInfo("gsettings", "set org.gnome.system.proxy mode none")
            {
                UseShellExecute = false,
                RedirectStandardError = true,
            });
            p?.WaitForExit(3000);
        }
        catch (System.ComponentModel.Win32Exception) { }   // no gsettings: no desktop proxy to clear
    }
}
