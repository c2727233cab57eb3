/*
 * Runs a JSON-lines call protocol over a named pipe. ConnectAsync opens the pipe under a lock and
 * starts one read loop per connection; InvokeAsync takes a fresh id, parks a TaskCompletionSource
 * in _pending under it, writes the request line under the write lock and awaits the source. The
 * read loop routes each line to EventReceived or to the pending call with a matching id, and when
 * the pipe ends it fails the calls still waiting and raises Disconnected. InvokeAsync connects on
 * demand.
 */
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;

namespace Velberel.UI.Services;

/// <summary>
/// Line-delimited JSON over the core's named pipe. A request is {id, method, params}; a reply is
/// {id, result} or {id, error: {code, message}}; the core pushes {event, payload} at any time.
/// The pipe is "velberel-core" unless VELBEREL_PIPE names another.
/// </summary>
public sealed class PipeClient : IAsyncDisposable
{
    public const string DefaultName = "velberel-core";

    /// <summary>
    /// Calls awaiting a reply, by id; removed by InvokeAsync's finally or by the loop's cleanup,
    /// whichever comes first.
    /// </summary>
    private readonly ConcurrentDictionary<long, TaskCompletionSource<JsonElement>> _pending = new();
    private readonly SemaphoreSlim _connectLock = new(1, 1);
    /// <summary>
    /// Keeps concurrent writes from interleaving on the one StreamWriter, so each request stays a
    /// whole line.
    /// </summary>
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    private NamedPipeClientStream? _pipe;
    private StreamWriter? _writer;
    private long _nextId;
    private bool _disposed;

    /// <summary>
    /// An explicit name wins, then a non-empty VELBEREL_PIPE; an empty variable counts as unset.
    /// </summary>
    public PipeClient(string? name = null) =>
        Name = name ?? (Environment.GetEnvironmentVariable("VELBEREL_PIPE") is { Length: > 0 } env ? env : DefaultName);

    public string Name { get; }

    public bool IsConnected => _pipe is { IsConnected: true };

    /// <summary>Raised on the reader thread for each event the core pushes.</summary>
    public event Action<string, JsonElement>? EventReceived;

    /// <summary>Raised once when an open pipe breaks.</summary>
    public event Action? Disconnected;

    public async Task ConnectAsync(int timeoutMs = 3000, CancellationToken ct = default)
    {
        await _connectLock.WaitAsync(ct);
        try
        {
            if (IsConnected) return;
            if (_disposed) throw new CoreException("service.unavailable", "pipe client closed");
            var pipe = new NamedPipeClientStream(".", Name, PipeDirection.InOut, PipeOptions.Asynchronous);
            try { await pipe.ConnectAsync(timeoutMs, ct); }
            catch (Exception e) when (e is TimeoutException or IOException)
            {
                await pipe.DisposeAsync();
                throw new CoreException("service.unavailable", e.Message);
            }
            _pipe = pipe;
            _writer = new StreamWriter(pipe, new UTF8Encoding(false)) { AutoFlush = true };
            // The loop gets this pipe instance rather than the field, so its cleanup can tell
            // whether _pipe was replaced since.
            _ = Task.Run(() => ReadLoopAsync(pipe));
        }
        finally { _connectLock.Release(); }
    }

    /// <summary>
    /// Sends one call and waits for its reply. The result is Undefined when the reply carries
    /// none; an error reply throws CoreException with the core's code.
    /// </summary>
    public async Task<JsonElement> InvokeAsync(string method, object? @params = null, CancellationToken ct = default)
    {
        if (!IsConnected) await ConnectAsync(ct: ct);
        var id = Interlocked.Increment(ref _nextId);
        // Keeps the caller's continuation off the read loop, so a slow caller does not stall
        // reading later lines.
        var tcs = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        _pending[id] = tcs;
        // Null params become {}: id 7 with "vpn.status" gives
        // {"id":7,"method":"vpn.status","params":{}}.
        var line = JsonSerializer.Serialize(new { id, method, @params = @params ?? new { } });
        try
        {
            await _writeLock.WaitAsync(ct);
            try { await _writer!.WriteLineAsync(line.AsMemory(), ct); }
            finally { _writeLock.Release(); }
        }
        catch (IOException e)
        {
            _pending.TryRemove(id, out _);
            throw new CoreException("service.unavailable", e.Message);
        }
        using var reg = ct.Register(() => tcs.TrySetCanceled(ct));
        try { return await tcs.Task; }
        finally { _pending.TryRemove(id, out _); }
    }

    private async Task ReadLoopAsync(NamedPipeClientStream pipe)
    {
        using var reader = new StreamReader(pipe, Encoding.UTF8);
        try
        {
            while (await reader.ReadLineAsync() is { } line)
            {
                if (line.Length == 0) continue;
                using var doc = JsonDocument.Parse(line);
                var root = doc.RootElement;
                if (root.TryGetProperty("event", out var ev))
                {
                    // Cloned because the document is disposed after this iteration; a missing
                    // payload is a default element of kind Undefined.
                    var payload = root.TryGetProperty("payload", out var p) ? p.Clone() : default;
                    EventReceived?.Invoke(ev.GetString() ?? "", payload);
                    continue;
                }
                // Replies with no id or an id no longer pending, such as a cancelled call, are
                // dropped.
                if (!root.TryGetProperty("id", out var idEl) || !_pending.TryGetValue(idEl.GetInt64(), out var tcs))
                    continue;
                if (root.TryGetProperty("error", out var err) && err.ValueKind == JsonValueKind.Object)
                    tcs.TrySetException(new CoreException(err.Str("code", "error"), err.Str("message", "")));
                else if (root.TryGetProperty("result", out var res) && res.ValueKind != JsonValueKind.Null)
                    tcs.TrySetResult(res.Clone());
                else
                    tcs.TrySetResult(default);
            }
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException or JsonException) { }
        finally
        {
            // No reply can arrive on this pipe any more, so each waiting call fails; TryRemove
            // skips entries InvokeAsync already removed.
            foreach (var (key, tcs) in _pending)
                if (_pending.TryRemove(key, out _))
                    tcs.TrySetException(new CoreException("service.unavailable", "pipe closed"));
            // A newer pipe opened meanwhile is left in place.
            if (ReferenceEquals(_pipe, pipe)) _pipe = null;
            Disconnected?.Invoke();
        }
    }

    public async ValueTask DisposeAsync()
    {
        // A later ConnectAsync refuses; disposing the stream ends the read loop, which fails
        // pending calls and raises Disconnected.
        _disposed = true;
        if (_pipe is { } p)
        {
            _pipe = null;
            await p.DisposeAsync();
        }
    }
}
