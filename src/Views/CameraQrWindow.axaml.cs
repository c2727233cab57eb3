/*
 * Shows a live camera preview and closes with the decoded QR text as its result. The constructor
 * localizes the labels and subscribes to the scanner's frame and found events. Opening the window
 * starts the scanner, and closing it disposes the scanner. Frames are throttled, then copied into
 * a reusable bitmap on the UI thread. A found code or Cancel closes the window, with the text or
 * null as the result.
 */
using System;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using Velberel.UI.Services;

namespace Velberel.UI.Views;

public partial class CameraQrWindow : Window
{
    private readonly CameraQrScanner _scanner = new();
    private WriteableBitmap? _bitmap;
    private long _lastPaint;
    private string? _result;

    public CameraQrWindow()
    {
        InitializeComponent();

        var loc = Loc.Instance;
        Title = loc.T("camera.title");
        TitleText.Text = loc.T("camera.title");
        HintText.Text = loc.T("camera.hint");
        StatusText.Text = loc.T("camera.starting");
        CancelButton.Content = loc.T("cancel");

        _scanner.Frame += OnFrame;
        _scanner.Found += text =>
        {
            // _result is set before Close so that frame paints already queued see it and stop
            // drawing.
            Dispatcher.UIThread.Post(() => { _result = text; Close(text); });
        };

        Opened += async (_, _) => await StartAsync();
        // The scanner and the preview bitmap are released only when the window closes, whether by result or cancel.
        Closed += async (_, _) => { await _scanner.DisposeAsync(); _bitmap?.Dispose(); _bitmap = null; };
    }

    private async System.Threading.Tasks.Task StartAsync()
    {
        try
        {
            await _scanner.StartAsync();
            StatusText.Text = Loc.Instance.T("camera.looking");
        }
        catch (UnauthorizedAccessException)
        {
            StatusText.Text = Loc.Instance.T("camera.denied");
        }
        catch (InvalidOperationException e) when (e.Message == "no-camera")
        {
            StatusText.Text = Loc.Instance.T("camera.none");
        }
        catch (Exception e)
        {
            StatusText.Text = string.Format(Loc.Instance.T("camera.failed"), e.Message);
        }
    }

    private void OnFrame(byte[] bgra, int width, int height)
    {
        // Throttle paints to ~15 fps.
        long now = Environment.TickCount64;
        // With the 66 ms gap, frames arriving at 1000, 1040 and 1070 ms paint only the first and
        // the third.
        if (now - _lastPaint < 66) return;
        _lastPaint = now;

        Dispatcher.UIThread.Post(() =>
        {
            if (_result != null) return;
            // The bitmap is built on the first frame and rebuilt when the frame size changes;
            // otherwise it is reused.
            if (_bitmap is null ||
                _bitmap.PixelSize.Width != width ||
                _bitmap.PixelSize.Height != height)
            {
                _bitmap?.Dispose();
                _bitmap = new WriteableBitmap(
                    new PixelSize(width, height), new Avalonia.Vector(96, 96),
                    PixelFormat.Bgra8888, AlphaFormat.Premul);
                Preview.Source = _bitmap;
            }

            using (var fb = _bitmap.Lock())
            {
                // Source rows are packed at four bytes per pixel, so a 640-wide frame has
                // 2560-byte rows. The locked buffer's stride may differ, so each row is copied
                // separately.
                int rowBytes = width * 4;
                for (int row = 0; row < height; row++)
                {
                    Marshal.Copy(bgra, row * rowBytes,
                        fb.Address + row * fb.RowBytes, rowBytes);
                }
            }
            Preview.InvalidateVisual();
        });
    }

    /// <summary>
    /// A null result tells the caller the window was cancelled rather than a code being found.
    /// </summary>
    private void OnCancel(object? sender, RoutedEventArgs e) => Close(null);
}
