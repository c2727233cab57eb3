using Avalonia.Headless.XUnit;
using Xunit;

namespace Velberel.Tests;

public class ConnectionTests
{
    // Job 2: connect and disconnect, with the state the core reports.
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

    // Job 2: auto-connect at start when the setting is on.
    [AvaloniaFact]
    public async Task Start_connects_by_itself_when_auto_connect_is_on()
    {
        await using (var first = await Rig.StartAsync())
        {
            // The app is started against a core that has a subscription and auto_connect on.
            await first.AddOursAsync();
            await first.Call("settings.set", new { auto_connect = true });
            var second = new Velberel.UI.ViewModels.MainViewModel(new Velberel.UI.Services.CoreClient(new Velberel.UI.Services.PipeClient()));
            await second.StartAsync();
            await Rig.Until(() => second.State == "connected");
            await second.Core.Pipe.DisposeAsync();
        }
    }

    // Started before the core: the service is down, then the core is picked up once it starts.
    [AvaloniaFact]
    public async Task Start_without_a_core_reports_the_service_down_until_it_starts()
    {
        var pipe = "velberel-late-" + Guid.NewGuid().ToString("N")[..8];
        var vm = new Velberel.UI.ViewModels.MainViewModel(new Velberel.UI.Services.CoreClient(new Velberel.UI.Services.PipeClient(pipe)));
        await vm.StartAsync();
        Assert.Equal("service_down", vm.State);
        Assert.Equal("Cannot reach the Velberel service", vm.ToastText);
        Assert.False(vm.Settings.MinimizeToTray);

        using var stop = new CancellationTokenSource();
        var core = new Velberel.StandIn.CoreService(Path.Combine(AppContext.BaseDirectory, "backend.json"), Path.Combine(Rig.Home, pipe));
        _ = new Velberel.StandIn.PipeServer(pipe, core).RunAsync(stop.Token);
        await Rig.Until(() => vm.State == "disconnected" && vm.CoreVersion == "2.4.0");
        Assert.True(vm.Settings.MinimizeToTray);   // the core's settings, read once it answered
        await vm.Core.Pipe.DisposeAsync();
    }
}
