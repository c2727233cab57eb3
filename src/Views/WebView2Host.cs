/*
 * Navigate starts StartAsync once. StartAsync creates the WebView2 environment, then waits for the
 * native window handle that CreateNativeControlCore hands over through _handle. It builds the
 * controller in that window, forwards its NavigationStarting URIs, sizes it and raises Ready
 * before it loads the URL. Later Navigate calls go straight to the controller, ArrangeOverride
 * keeps its bounds matched to the control, and DestroyNativeControlCore closes it.
 */
using Avalonia.Controls;
using Avalonia.Platform;
using Microsoft.Web.WebView2.Core;

namespace Velberel.UI.Views;

/// <summary>
/// Hosts a WebView2 browser in a native child window. The browser environment is started on the
/// first Navigate; when it cannot start (no WebView2 runtime, or not Windows) Failed is raised
/// and the owner falls back to the system browser.
/// </summary>
public sealed class WebView2Host : NativeControlHost
{
    /// <summary>
    /// Lets StartAsync wait for a handle that may not exist yet; continuations run asynchronously,
    /// so StartAsync does not resume inside CreateNativeControlCore.
    /// </summary>
    private readonly TaskCompletionSource<IntPtr> _handle = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private CoreWebView2Controller? _controller;
    private bool _started;

    public event Action? Ready;
    public event Action<Exception>? Failed;
    public event Action<string>? NavigationStarting;

    public void Navigate(string url)
    {
        if (_controller != null) { _controller.CoreWebView2.Navigate(url); return; }
        // Once started, the host ignores further URLs until the controller exists, and for good
        // after a failure or after the native control is destroyed.
        if (_started) return;
        _started = true;
        _ = StartAsync(url);
    }

    private async Task StartAsync(string url)
    {
        try
        {
            var env = await CoreWebView2Environment.CreateAsync();
            var parent = await _handle.Task;
            _controller = await env.CreateCoreWebView2ControllerAsync(parent);
            _controller.CoreWebView2.NavigationStarting += (_, e) => NavigationStarting?.Invoke(e.Uri);
            Resize();
            Ready?.Invoke();
            _controller.CoreWebView2.Navigate(url);
        }
        catch (Exception e)
        {
            Failed?.Invoke(e);
        }
    }

    protected override IPlatformHandle CreateNativeControlCore(IPlatformHandle parent)
    {
        var handle = base.CreateNativeControlCore(parent);
        _handle.TrySetResult(handle.Handle);
        return handle;
    }

    protected override void DestroyNativeControlCore(IPlatformHandle control)
    {
        _controller?.Close();
        _controller = null;
        base.DestroyNativeControlCore(control);
    }

    protected override Avalonia.Size ArrangeOverride(Avalonia.Size finalSize)
    {
        var size = base.ArrangeOverride(finalSize);
        Resize();
        return size;
    }

    private void Resize()
    {
        if (_controller != null)
            _controller.Bounds = new System.Drawing.Rectangle(0, 0, (int)Bounds.Width, (int)Bounds.Height);
    }
}
