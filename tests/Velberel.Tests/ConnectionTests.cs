using Avalonia.Headless.XUnit;
using Xunit;

namespace Velberel.Tests;

public class ConnectionTests
{
    // Connect and disconnect, with the state the core reports.
    [AvaloniaFact]
    public async Task Connect_and_disconnect_follow_the_core_state()
    {
        await using var rig = await Rig.StartAsync();
        await rig.AddOursAsync();
        await rig.Main.ConnectCommand.ExecuteAsync(null);
        await Rig.Until(() => rig.Main.State == "connected");
        Assert.True(rig.Main.IsConnected);
        Assert.Equal("Connected", rig.Main.StateText);

        await rig.Main.DisconnectCommand.ExecuteAsync(null);
        await Rig.Until(() => rig.Main.State == "disconnected");
    }

    // Auto-connect at start when the setting is on.
    [AvaloniaFact]
    public async Task Start_connects_by_itself_when_auto_connect_is_on()
    {
        await using var rig = await Rig.StartAsync();
        // The app is started again against a core that has a subscription and auto_connect on.
        await rig.AddOursAsync();
        await rig.Call("settings.set", new { auto_connect = true });
        var second = new Velberel.UI.ViewModels.MainViewModel(new Velberel.UI.Services.CoreClient(new Velberel.UI.Services.PipeClient()));
        try
        {
            await second.StartAsync();
            await Rig.Until(() => second.State == "connected");
        }
        finally { await Rig.EndAsync(second.Core.Pipe); }
    }

    // Started before the core: the service is down, Connect pressed meanwhile fails, and the core is
    // picked up once it starts.
    [AvaloniaFact]
    public async Task Start_without_a_core_reports_the_service_down_until_it_starts()
    {
        await using var rig = new Rig();
        var vm = rig.Main;
        await Rig.Until(() => vm.State == "service_down");
        Assert.Equal("Cannot reach the Velberel service", vm.ToastText);
        Assert.False(vm.Settings.MinimizeToTray);
        await vm.ConnectCommand.ExecuteAsync(null);
        await Task.Delay(3500);   // longer than a retry's wait: the core comes after the next try

        await rig.StartCoreAsync();
        await Rig.Until(() => vm.State == "disconnected" && vm.CoreVersion == "2.4.0");
        Assert.True(vm.Settings.MinimizeToTray);   // the core's settings, read once it answered
        await rig.StartedAsync();
    }
}
