using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Avalonia.Threading;
using Velberel.StandIn;
using Velberel.UI;
using Velberel.UI.Services;
using Velberel.UI.ViewModels;

[assembly: Avalonia.Headless.AvaloniaTestApplication(typeof(Velberel.Tests.TestApp))]
// Each test gets an App and a UI dispatcher of its own; the Rig ends what the App started before the test returns.
[assembly: Avalonia.Headless.AvaloniaTestIsolation(Avalonia.Headless.AvaloniaTestIsolationLevel.PerTest)]
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Velberel.Tests;

public static class TestApp
{
    /// <summary>The program's own App (styles, brushes) on Avalonia's headless platform.</summary>
    public static AppBuilder BuildAvaloniaApp()
    {
        // Before App joins its parts, the pipe its PipeClient takes from VELBEREL_PIPE is a new one:
        // only the core this test starts serves it.
        var builder = AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions())
            .AfterSetup(_ => Environment.SetEnvironmentVariable("VELBEREL_PIPE", Rig.NewPipeName()));
        // What SetupWithLifetime would do, on the setup the headless session runs itself.
        typeof(AppBuilder).GetField("_lifetime", BindingFlags.NonPublic | BindingFlags.Instance)!
            .SetValue(builder, Lifetime);
        return builder;
    }

    /// <summary>The program's desktop lifetime, never started: App sets its main window on it.</summary>
    public static readonly ClassicDesktopStyleApplicationLifetime Lifetime = new() { ShutdownMode = ShutdownMode.OnExplicitShutdown };
}

/// <summary>
/// The App's own MainViewModel (over the PipeClient App gave it), a stand-in core that serves that
/// pipe, and a control client for the calls only a test makes. Disposing it ends them all.
/// </summary>
public sealed class Rig : IAsyncDisposable
{
    public static readonly string Home = Path.Combine(Path.GetTempPath(), "velberel-tests-" + Environment.ProcessId);
    public static string OpenedLog => Path.Combine(Home, "opened.txt");

    private readonly CancellationTokenSource _stop = new();
    private readonly CoreService _core;
    private readonly Pages _pages;
    private Task? _server;
    public readonly PipeClient Control;
    public readonly MainViewModel Main;

    static Rig()
    {
        // Settings folder, and an xdg-open that writes down what the app asks it to open.
        Directory.CreateDirectory(Path.Combine(Home, "bin"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Home, "config"));
        var opener = Path.Combine(Home, "bin", "xdg-open");
        File.WriteAllText(opener, $"#!/bin/sh\necho \"$1\" >> '{OpenedLog}'\n");
        File.SetUnixFileMode(opener, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        Environment.SetEnvironmentVariable("PATH", Path.Combine(Home, "bin") + ":" + Environment.GetEnvironmentVariable("PATH"));
    }

    public static string NewPipeName() => "velberel-test-" + Guid.NewGuid().ToString("N")[..8];

    /// <summary>Takes the App's view model; its core is made, but serves the pipe only from StartCoreAsync.</summary>
    public Rig()
    {
        File.Delete(OpenedLog);
        Main = (MainViewModel)TestApp.Lifetime.MainWindow!.DataContext!;
        _core = new CoreService(Path.Combine(AppContext.BaseDirectory, "backend.json"), Path.Combine(Home, Main.Core.Pipe.Name));
        _pages = new Pages(_core, 0);
        Control = new PipeClient(Main.Core.Pipe.Name);
        Loc.Instance.Language = "en";
    }

    /// <summary>The core starts serving the App's pipe, with the settings given already set in it.</summary>
    public async Task StartCoreAsync(object? settings = null)
    {
        if (settings != null) await _core.HandleLineAsync(JsonSerializer.Serialize(new { id = 0, method = "settings.set", @params = settings }));
        _server = new PipeServer(Main.Core.Pipe.Name, _core).RunAsync(_stop.Token);
    }

    /// <summary>Serves the App's pipe and waits until the App's start has read the core.</summary>
    public static async Task<Rig> StartAsync(object? settings = null)
    {
        var rig = new Rig();
        await rig.StartCoreAsync(settings);
        await rig.StartedAsync();
        return rig;
    }

    /// <summary>The App's start is over once its last call (geo.ensure) has reached the core and been answered.</summary>
    public Task StartedAsync() => UntilAsync(async () =>
        (await _core.HandleLineAsync("""{"id":0,"method":"logs.tail"}""")).Contains("call geo.ensure") && Idle(Main.Core.Pipe));

    /// <summary>True when every call made over the client has had its answer.</summary>
    public static bool Idle(PipeClient pipe) =>
        ((System.Collections.ICollection)typeof(PipeClient).GetField("_pending", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(pipe)!).Count == 0;

    public Task<JsonElement> Call(string method, object? p = null) => Control.InvokeAsync(method, p);

    /// <summary>Adds the backend's account VLESS subscription through the add panel.</summary>
    public async Task AddOursAsync(string token = "k7Qm2xVb9TnR4wLp")
    {
        Main.Subscription.NewUrl = "https://api.velberel.example/api/v1/sub/" + token;
        await Main.Subscription.AddCommand.ExecuteAsync(null);
    }

    /// <summary>Links Telegram as a user would: start the link, then the bot confirms it.</summary>
    public async Task LinkTelegramAsync()
    {
        await Main.Subscription.LinkTelegramCommand.ExecuteAsync(null);
        await Call("standin.link", new { answer = "confirm" });
        await Until(() => Main.Subscription.TgLinked && Main.Subscription.TgName != "");
    }

    public static string[] Opened() => File.Exists(OpenedLog) ? File.ReadAllLines(OpenedLog) : [];

    /// <summary>Waits for the desktop to be asked to open a link that fits, and returns it.</summary>
    public static async Task<string> OpenedAsync(Func<string, bool> fits)
    {
        await Until(() => Opened().Any(fits));
        return Opened().Last(fits);
    }

    /// <summary>
    /// Ends what the test and its App started, on this test's dispatcher: the calls still under way
    /// are answered, windows that close themselves have closed, the clients are closed and their
    /// read loops over, the core stops, and the App's and its windows' handlers leave Loc.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await Until(() => Idle(Main.Core.Pipe) && !TestApp.Lifetime.Windows.OfType<Velberel.UI.Views.PaymentWindow>().Any());
        await EndAsync(Main.Core.Pipe);
        await EndAsync(Control);
        _stop.Cancel();
        if (_server != null) await _server;
        _pages.Dispose();
        Dispatcher.UIThread.RunJobs();
        var handlers = (System.ComponentModel.PropertyChangedEventHandler?)typeof(CommunityToolkit.Mvvm.ComponentModel.ObservableObject)
            .GetField("PropertyChanged", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(Loc.Instance);
        foreach (var handler in handlers?.GetInvocationList() ?? [])
            if ((handler.Target?.GetType() ?? handler.Method.DeclaringType)!.Assembly == typeof(App).Assembly)
                Loc.Instance.PropertyChanged -= (System.ComponentModel.PropertyChangedEventHandler)handler;
        Loc.Instance.Language = "en";
    }

    /// <summary>
    /// Closes a client while its core still serves it: the view model's handlers let go first, so
    /// nothing is posted to the dispatcher after the test; returns once its read loop has ended.
    /// </summary>
    public static async Task EndAsync(PipeClient pipe)
    {
        foreach (var name in new[] { nameof(PipeClient.EventReceived), nameof(PipeClient.Disconnected) })
            typeof(PipeClient).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(pipe, null);
        var ended = new TaskCompletionSource();
        pipe.Disconnected += () => ended.TrySetResult();
        var open = pipe.IsConnected;
        await pipe.DisposeAsync();
        if (open) await ended.Task.WaitAsync(TimeSpan.FromSeconds(15));
    }

    /// <summary>Runs the UI dispatcher until the condition holds (events arrive through it).</summary>
    public static async Task Until(Func<bool> condition, int timeoutMs = 15000)
    {
        var end = Environment.TickCount64 + timeoutMs;
        while (!condition())
        {
            if (Environment.TickCount64 > end) throw new TimeoutException("condition not reached");
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(25);
        }
    }

    /// <summary>The core's setting once it has the value expected (pushes go out in the background).</summary>
    public async Task<JsonElement> SettingAsync(string key, Func<JsonElement, bool> expected)
    {
        JsonElement value = default;
        await UntilAsync(async () => expected(value = (await Call("settings.get")).GetProperty(key)));
        return value;
    }

    /// <summary>Until, for a condition that has to ask something asynchronously.</summary>
    public static async Task UntilAsync(Func<Task<bool>> condition, int timeoutMs = 15000)
    {
        var end = Environment.TickCount64 + timeoutMs;
        while (!await condition())
        {
            if (Environment.TickCount64 > end) throw new TimeoutException("condition not reached");
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(25);
        }
    }

    /// <summary>Shows the App's main window, as the program's lifetime does at start.</summary>
    public Window Desktop()
    {
        var window = TestApp.Lifetime.MainWindow!;
        window.Show();
        return window;
    }
}

/// <summary>A subscription provider on loopback: serves the body and headers given.</summary>
public sealed class SubscriptionHost : IDisposable
{
    private readonly HttpListener _listener = new();

    public SubscriptionHost(string body, Dictionary<string, string>? headers = null)
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/sub";
        probe.Stop();
        _listener.Prefixes.Add(Url[..^3]);
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await _listener.GetContextAsync(); } catch { return; }
                foreach (var (k, v) in headers ?? new()) ctx.Response.Headers[k] = v;
                var bytes = Encoding.UTF8.GetBytes(body);
                await ctx.Response.OutputStream.WriteAsync(bytes);
                ctx.Response.Close();
            }
        });
    }

    public string Url { get; }

    public void Dispose() => _listener.Close();
}
