/*
 * Serves a two-link subscription from a loopback host. The first link points at a local TCP
 * listener and the second at a remote name. The test then selects the remote server, runs
 * diagnostics and copies the first server's parameters from its window. The listener accepts
 * connections but never speaks TLS, so diagnostics rate that server tcp_only.
 */
using System.Net;
using System.Net.Sockets;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Velberel.UI.Views;
using Xunit;

namespace Velberel.Tests;

public class ServerTests
{
    // Select a server, check latency through diag.run, open the parameters window and copy.
    [AvaloniaFact]
    public async Task Servers_are_selected_checked_and_their_parameters_copied()
    {
        // Port 0 lets the system pick a free port, which is read back two lines below and put into
        // the first link.
        var open = new TcpListener(IPAddress.Loopback, 0);
        open.Start();
        var port = ((IPEndPoint)open.LocalEndpoint).Port;
        var body = $"vless://u1@127.0.0.1:{port}?type=tcp#%F0%9F%87%A9%F0%9F%87%AA%20Berlin\nvless://u2@de.example.net:443?type=ws#Far";
        using var host = new SubscriptionHost(body);
        // The host's address is not the account backend's, so foreign subscriptions are turned on
        // in the core before it starts serving.
        await using var rig = await Rig.StartAsync(new { allow_foreign_subs = true });
        await rig.Main.Subscription.AddAsync(host.Url);
        Assert.Equal(2, rig.Main.Servers.Count);

        var far = rig.Main.Servers[1];
        await rig.Main.SelectServerCommand.ExecuteAsync(far);
        Assert.True(far.IsCurrent);
        Assert.Same(far, rig.Main.SelectedServer);

        await rig.Main.Diagnostics.RunCommand.ExecuteAsync(null);
        Assert.Equal("tcp_only", rig.Main.Servers[0].Verdict);   // TCP answers, no TLS behind it
        Assert.Equal("TLS blocked", rig.Main.Servers[0].Latency);
        Assert.Equal("unreachable", far.Verdict);                  // not loopback: never contacted
        open.Stop();

        var window = rig.Desktop();
        ServerParamsWindow.Show(window, rig.Main.Servers[0].Server);
        var dialog = window.OwnedWindows.Single();
        var buttons = dialog.GetLogicalDescendants().OfType<Button>().ToList();
        // Raising Click directly stands in for a pointer press. The copy then finishes
        // asynchronously, hence the wait for the Copied label before reading the clipboard.
        buttons.Single(b => b.Content as string == "Copy all").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await Rig.Until(() => dialog.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == "Copied"));
        var copied = await TopLevel.GetTopLevel(dialog)!.Clipboard!.TryGetTextAsync();
        Assert.Equal($"Protocol: VLESS\nAddress: 127.0.0.1\nPort: {port}\nUUID: u1\ntype: tcp", copied);
    }
}
