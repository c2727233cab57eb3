using System.Net;
using System.Net.Sockets;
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
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Velberel.Tests;

public static class TestApp
{
    /// <summary>The program's own App (styles, brushes) on Avalonia's headless platform.</summary>
    public static AppBuilder BuildAvaloniaApp()
    {
        var builder = AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
        // What SetupWithLifetime would do, on the setup the headless session runs itself.
        typeof(AppBuilder).GetField("_lifetime", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
            .SetValue(builder, Lifetime);
        return builder;
    }

    /// <summary>The program's desktop lifetime, never started: a test sets its main window; App starts on it.</summary>
    public static readonly ClassicDesktopStyleApplicationLifetime Lifetime = new() { ShutdownMode = ShutdownMode.OnExplicitShutdown };
}

/// <summary>
/// A stand-in core on a pipe of the test's own (VELBEREL_PIPE), the app's MainViewModel over a real
/// PipeClient to it, and a control client for the calls only a test makes.
/// </summary>
public sealed class Rig : IAsyncDisposable
{
    public static readonly string Home = Path.Combine(Path.GetTempPath(), "velberel-tests-" + Environment.ProcessId);
    public static string OpenedLog => Path.Combine(Home, "opened.txt");

    private readonly CancellationTokenSource _stop = new();
    private readonly Pages _pages;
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

    public Rig()
    {
        File.Delete(OpenedLog);
        var pipe = "velberel-test-" + Guid.NewGuid().ToString("N")[..8];
        Environment.SetEnvironmentVariable("VELBEREL_PIPE", pipe);
        var core = new CoreService(Path.Combine(AppContext.BaseDirectory, "backend.json"), Path.Combine(Home, pipe));
        _pages = new Pages(core, 0);
        _ = new PipeServer(pipe, core).RunAsync(_stop.Token);
        Control = new PipeClient(pipe);
        Main = new MainViewModel(new CoreClient(new PipeClient()));
        Loc.Instance.Language = "en";
    }

    /// <summary>Starts the app's view model as App does, optionally after setting core settings.</summary>
    public static async Task<Rig> StartAsync(object? settings = null)
    {
        var rig = new Rig();
        if (settings != null) await rig.Control.InvokeAsync("settings.set", settings);
        await rig.Main.StartAsync();
        return rig;
    }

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

    public async ValueTask DisposeAsync()
    {
        await Main.Core.Pipe.DisposeAsync();
        await Control.DisposeAsync();
        _pages.Dispose();
        _stop.Cancel();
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

    /// <summary>Makes the window the desktop main window, as the program's lifetime does.</summary>
    public static Window Desktop(Window window)
    {
        TestApp.Lifetime.MainWindow = window;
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
