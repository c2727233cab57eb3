using System;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Graphics.Imaging;
using Windows.Media.Capture;
using Windows.Media.Capture.Frames;
using Windows.Media.MediaProperties;

namespace Velberel.UI.Services;

/// <summary>
/// Live QR scanner backed by the Windows.Media.Capture API.
/// Opens the camera, feeds BGRA frames into <see cref="QrScanner"/>,
/// and raises <see cref="Found"/> from the thread-pool when a payload is detected.
/// </summary>
public sealed class CameraQrScanner : IAsyncDisposable
{
    private MediaCapture? _capture;
    private MediaFrameReader? _reader;
    private int _busy;
    private volatile bool _stopped;

    /// <summary>
    /// Raised with the raw BGRA8 frame (before decode) so the view can render
    /// the camera feed behind the scanner reticle. pixels length = width*height*4.
    /// </summary>
    public event Action<byte[], int, int>? Frame;

    /// <summary>
    /// Fired once with the decoded QR text when a frame yields one.
    /// </summary>
    public event Action<string>? Found;

    /// <summary>True when at least one video-capture device is present.</summary>
    public static async Task<bool> HasCameraAsync()
    {
        try
        {
            // Enumeration failures are reported as "no camera" rather than thrown.
            var cams = await Windows.Devices.Enumeration.DeviceInformation.FindAllAsync(
                Windows.Devices.Enumeration.DeviceClass.VideoCapture);
            return cams.Count > 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Picks the source group that actually exposes a colour stream, preferring
    /// a preview stream over a record stream, instead of taking whatever is
    /// listed first. Returns null when no group exposes a colour source at all.
    /// </summary>
    private static async Task<(MediaFrameSourceGroup, MediaFrameSourceInfo)?> PickColorSourceAsync()
    {
        var groups = await MediaFrameSourceGroup.FindAllAsync();
        // The outer loop runs over stream types, so a preview stream in any group wins over a
        // record stream in an earlier group.
        foreach (var type in new[] { MediaStreamType.VideoPreview, MediaStreamType.VideoRecord })
            foreach (var g in groups)
                foreach (var info in g.SourceInfos)
                    if (info.SourceKind == MediaFrameSourceKind.Color
                        && info.MediaStreamType == type)
                        return (g, info);
        return null;
    }

    /// <summary>Opens the camera preview and begins scanning frames for QR codes.</summary>
    public async Task StartAsync()
    {
        // Pick the group exposing a colour stream instead of blindly taking index 0.
        var (group, info) = await PickColorSourceAsync()
            ?? throw new InvalidOperationException("no-camera");

        // Try exclusive control first; fall back to shared read-only access
        // when the camera is already held elsewhere.
        foreach (var mode in new[] { MediaCaptureSharingMode.ExclusiveControl, MediaCaptureSharingMode.SharedReadOnly })
        {
            var candidate = new MediaCapture();
            try
            {
                await candidate.InitializeAsync(new MediaCaptureInitializationSettings
                {
                    SourceGroup = group,
                    SharingMode = mode,
                    MemoryPreference = MediaCaptureMemoryPreference.Cpu,
                    StreamingCaptureMode = StreamingCaptureMode.Video
                });
                _capture = candidate;
                break;
            }
            catch (UnauthorizedAccessException)
            {
                // OS privacy policy says no — no sharing mode can help.
                candidate.Dispose();
                throw;
            }
            catch when (mode == MediaCaptureSharingMode.ExclusiveControl)
            {
                candidate.Dispose();
            }
            catch
            {
                // Shared access failed too: the candidate is released before the error goes on.
                candidate.Dispose();
                throw;
            }
        }
        // Reached only if both modes failed without throwing, which leaves _capture unset.
        if (_capture == null) throw new InvalidOperationException("busy");

        var source = _capture.FrameSources[info.Id];
        _reader = await _capture.CreateFrameReaderAsync(source, MediaEncodingSubtypes.Bgra8);
        // Realtime mode drops stale frames so the latest frame returned is current and the decoder
        // never works through a backlog.
        _reader.AcquisitionMode = MediaFrameReaderAcquisitionMode.Realtime;
        _reader.FrameArrived += OnFrameArrived;
        var status = await _reader.StartAsync();
        if (status != MediaFrameReaderStartStatus.Success)
            throw new InvalidOperationException(status.ToString());
    }

    private void OnFrameArrived(MediaFrameReader reader, MediaFrameArrivedEventArgs args)
    {
        // Frames arrive on a worker thread and can overlap; the _busy flag lets only one frame be
        // decoded at a time, and any frame that comes in while another is being processed is
        // dropped rather than queued.
        if (_stopped || Interlocked.Exchange(ref _busy, 1) == 1) return;
        try
        {
            using var frame = reader.TryAcquireLatestFrame();
            var soft = frame?.VideoMediaFrame?.SoftwareBitmap;
            if (soft is null) return;
            // Normalize to BGRA8 so DecodeBgra32 gets the contiguous
            // width*height*4 layout it requires.
            using var bmp = soft.BitmapPixelFormat == BitmapPixelFormat.Bgra8
                ? SoftwareBitmap.Copy(soft)
                : SoftwareBitmap.Convert(soft, BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied);

            int w = bmp.PixelWidth, h = bmp.PixelHeight;
            // Four bytes per BGRA8 pixel, e.g. 640x480 gives 1,228,800 bytes. A fresh array per
            // frame means the Frame handler can keep it.
            byte[] pixels = new byte[w * h * 4];
            bmp.CopyToBuffer(pixels.AsBuffer());
            // Raised before decode so the preview updates even on frames that hold no code;
            // handlers run on this worker thread.
            Frame?.Invoke(pixels, w, h);
            string? text = QrScanner.DecodeBgra32(pixels, w, h);
            if (!string.IsNullOrEmpty(text) && !_stopped)
            {
                // Set before raising Found so frames already in flight skip decoding, which keeps
                // Found to a single firing per scan.
                _stopped = true;
                Found?.Invoke(text);
            }
        }
        catch
        {
            // transient capture errors — drop the frame, keep scanning
        }
        finally
        {
            // Reset in finally so a thrown or empty frame never leaves the gate shut, which would
            // stall scanning for good.
            Interlocked.Exchange(ref _busy, 0);
        }
    }

    /// <summary>Stops the preview and releases all WinRT handles.</summary>
    public async ValueTask DisposeAsync()
    {
        _stopped = true;
        try
        {
            if (_reader != null)
            {
                // Unhooked before stopping so no new frame callbacks start during teardown;
                // _stopped already makes any late callback return early.
                _reader.FrameArrived -= OnFrameArrived;
                await _reader.StopAsync();
                _reader.Dispose();
            }
        }
        catch { }
        try { _capture?.Dispose(); } catch { }
        _reader = null;
        _capture = null;
    }
}
