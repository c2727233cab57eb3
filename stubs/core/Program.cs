// Stand-in for the Velberel VPN core service, the separate program the app drives over a named
// pipe. It answers every method the app's CoreClient sends from state it keeps for the run and a
// plain backend read from backend.json; it makes no tunnel and reaches loopback addresses only.
// Payments stay unpaid and Telegram links unconfirmed until a test or a tester marks them: with
// the control calls standin.pay / standin.link / standin.push, or on the pages at /pay/… and /link/….
using System.IO.Pipes;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

namespace Velberel.StandIn;

public static class Program
{
    public static async Task Main(string[] args)
    {
        var pipe = Environment.GetEnvironmentVariable("VELBEREL_PIPE") is { Length: > 0 } n ? n : "velberel-core";
        var data = Environment.GetEnvironmentVariable("VELBEREL_CORE_DATA") is { Length: > 0 } d ? d
            : Path.Combine(Path.GetTempPath(), "velberel-core-" + pipe);
        var core = new CoreService(Path.Combine(AppContext.BaseDirectory, "backend.json"), data);
        var port = int.TryParse(Environment.GetEnvironmentVariable("VELBEREL_CORE_HTTP_PORT"), out var p) ? p : 0;
        using var pages = new Pages(core, port);
        Console.WriteLine($"velberel-core stand-in: pipe {pipe}, data {data}, pages {core.PagesBase}");
        await new PipeServer(pipe, core).RunAsync(CancellationToken.None);
    }
}

/// <summary>Serves the pipe: one JSON object per line each way, events to every client.</summary>
public sealed class PipeServer(string name, CoreService core)
{
    public async Task RunAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            var stream = new NamedPipeServerStream(name, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            try { await stream.WaitForConnectionAsync(ct); }
            catch (OperationCanceledException)
            {
                await stream.DisposeAsync();
                break;
            }
            _ = Task.Run(() => ServeAsync(stream, ct), CancellationToken.None);
        }
    }

    private async Task ServeAsync(NamedPipeServerStream stream, CancellationToken ct)
    {
        var writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true };
        var gate = new SemaphoreSlim(1, 1);
        async Task SendAsync(string line)
        {
            await gate.WaitAsync();
            try { await writer.WriteLineAsync(line); }
            catch (Exception e) when (e is IOException or ObjectDisposedException) { }
            finally { gate.Release(); }
        }
        Action<string> sink = line => _ = SendAsync(line);
        core.Subscribe(sink);
        try
        {
            using var reader = new StreamReader(stream, Encoding.UTF8);
            while (await reader.ReadLineAsync(ct) is { } line)
            {
                if (line.Length == 0) continue;
                _ = Task.Run(async () => await SendAsync(await core.HandleLineAsync(line)), CancellationToken.None);
            }
        }
        catch (Exception e) when (e is IOException or OperationCanceledException or ObjectDisposedException) { }
        finally
        {
            core.Unsubscribe(sink);
            await stream.DisposeAsync();
        }
    }
}

/// <summary>
/// The pages a tester uses on 127.0.0.1: /pay/{order} shows an order and pays it, /link/{code}
/// confirms or refuses a Telegram link. The app opens them as the payment and bot links.
/// </summary>
public sealed class Pages : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly CoreService _core;

    public Pages(CoreService core, int port)
    {
        _core = core;
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        core.PagesBase = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(core.PagesBase + "/");
        _listener.Start();
        _ = Task.Run(LoopAsync);
    }

    private async Task LoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch (Exception e) when (e is HttpListenerException or ObjectDisposedException) { return; }
            var parts = ctx.Request.Url!.AbsolutePath.Trim('/').Split('/');
            var post = ctx.Request.HttpMethod == "POST";
            string html;
            if (parts is ["pay", var order])
            {
                var reply = post ? await CallAsync("standin.pay", new JsonObject { ["id"] = order }) : "";
                html = $"<h1>Order {WebUtility.HtmlEncode(order)}</h1><p>{WebUtility.HtmlEncode(reply)}</p>"
                     + "<form method=post><button>Pay</button></form>";
            }
            else if (parts is ["link", var code])
            {
                var answer = ctx.Request.QueryString["answer"] ?? "confirm";
                var reply = post ? await CallAsync("standin.link", new JsonObject { ["answer"] = answer }) : "";
                html = $"<h1>Link code {WebUtility.HtmlEncode(code)}</h1><p>{WebUtility.HtmlEncode(reply)}</p>"
                     + "<form method=post action='?answer=confirm'><button>Confirm</button></form>"
                     + "<form method=post action='?answer=deny'><button>Deny</button></form>";
            }
            else
            {
                ctx.Response.StatusCode = 404;
                html = "not found";
            }
            var bytes = Encoding.UTF8.GetBytes("<!doctype html><meta charset=utf-8>" + html);
            ctx.Response.ContentType = "text/html; charset=utf-8";
            await ctx.Response.OutputStream.WriteAsync(bytes);
            ctx.Response.Close();
        }
    }

    private Task<string> CallAsync(string method, JsonObject p) =>
        _core.HandleLineAsync(new JsonObject { ["id"] = 0, ["method"] = method, ["params"] = p }.ToJsonString());

    public void Dispose() => _listener.Close();
}
