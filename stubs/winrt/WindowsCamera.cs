// Stand-in for the Windows camera API (Windows.Media.Capture and the WinRT types around it),
// which exists only on Windows. It holds just the types and members CameraQrScanner calls. The
// one "camera" it offers shows the picture named by the VELBEREL_CAMERA_IMAGE environment
// variable, frame after frame; without the variable there is no camera.
using SkiaSharp;
using Windows.Foundation;
using Windows.Graphics.Imaging;
using Windows.Media.Capture;
using Windows.Media.Capture.Frames;
using Windows.Storage.Streams;

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}

namespace Windows.Storage.Streams
{
    public interface IBuffer
    {
        byte[] Data { get; }
    }
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
    public static class WindowsRuntimeBufferExtensions
    {
        private sealed class ArrayBuffer(byte[] data) : IBuffer
        {
            public byte[] Data { get; } = data;
        }

        public static IBuffer AsBuffer(this byte[] source) => new ArrayBuffer(source);
    }
}

namespace Windows.Devices.Enumeration
{
    public enum DeviceClass { VideoCapture }

    public sealed class DeviceInformation
    {
        public static Task<IReadOnlyList<DeviceInformation>> FindAllAsync(DeviceClass deviceClass) =>
            Task.FromResult<IReadOnlyList<DeviceInformation>>(
                StandInCamera.ImagePath is null ? [] : [new DeviceInformation()]);
    }
}

namespace Windows.Graphics.Imaging
{
    public enum BitmapPixelFormat { Unknown, Rgba8, Bgra8 }

    public enum BitmapAlphaMode { Premultiplied, Straight, Ignore }

    public sealed class SoftwareBitmap : IDisposable
    {
        private readonly byte[] _pixels;

        public SoftwareBitmap(BitmapPixelFormat format, int width, int height, byte[] pixels)
        {
            BitmapPixelFormat = format;
            PixelWidth = width;
            PixelHeight = height;
            _pixels = pixels;
        }

        public BitmapPixelFormat BitmapPixelFormat { get; }
        public int PixelWidth { get; }
        public int PixelHeight { get; }

        public static SoftwareBitmap Copy(SoftwareBitmap source) =>
            new(source.BitmapPixelFormat, source.PixelWidth, source.PixelHeight, (byte[])source._pixels.Clone());

        /// <summary>Swaps the red and blue bytes between RGBA and BGRA.</summary>
        public static SoftwareBitmap Convert(SoftwareBitmap source, BitmapPixelFormat format, BitmapAlphaMode alpha)
        {
            var pixels = (byte[])source._pixels.Clone();
            // The alpha argument is ignored and any change of format only swaps the first and
            // third byte of each four, unlike Windows, which converts to the requested pixel
            // format and alpha mode.
            if (format != source.BitmapPixelFormat)
                for (var i = 0; i < pixels.Length; i += 4) (pixels[i], pixels[i + 2]) = (pixels[i + 2], pixels[i]);
            return new SoftwareBitmap(format, source.PixelWidth, source.PixelHeight, pixels);
        }

        public void CopyToBuffer(IBuffer buffer) => _pixels.CopyTo(buffer.Data, 0);

        /// <summary>
        /// An empty body, unlike Windows, where disposing a SoftwareBitmap releases its pixel
        /// memory.
        /// </summary>
        public void Dispose() { }
    }
}

namespace Windows.Media.MediaProperties
{
    public static class MediaEncodingSubtypes
    {
        public static string Bgra8 => "BGRA8";
    }
}

namespace Windows.Media.Capture
{
    public enum MediaStreamType { VideoPreview, VideoRecord, Audio, Photo }

    public enum MediaCaptureSharingMode { ExclusiveControl, SharedReadOnly }

    public enum MediaCaptureMemoryPreference { Auto, Cpu }

    public enum StreamingCaptureMode { AudioAndVideo, Audio, Video }

    public sealed class MediaCaptureInitializationSettings
    {
        public MediaFrameSourceGroup? SourceGroup { get; set; }
        public MediaCaptureSharingMode SharingMode { get; set; }
        public MediaCaptureMemoryPreference MemoryPreference { get; set; }
        public StreamingCaptureMode StreamingCaptureMode { get; set; }
    }

    public sealed class MediaCapture : IDisposable
    {
        private readonly Dictionary<string, MediaFrameSource> _sources = new();

        public IReadOnlyDictionary<string, MediaFrameSource> FrameSources => _sources;

        /// <summary>Opens the picture once; every frame the reader hands out is a copy of it.</summary>
        public Task InitializeAsync(MediaCaptureInitializationSettings settings)
        {
            // A null SourceGroup throws here, unlike Windows, where InitializeAsync falls back to
            // the default camera; the sharing mode, memory preference and capture mode settings
            // are ignored.
            var group = settings.SourceGroup ?? throw new InvalidOperationException("no-camera");
            using var bitmap = SKBitmap.Decode(StandInCamera.ImagePath ?? "")
                ?? throw new InvalidOperationException("camera image unreadable");
            using var bgra = bitmap.Copy(SKColorType.Bgra8888);
            var frame = new SoftwareBitmap(BitmapPixelFormat.Bgra8, bgra.Width, bgra.Height, bgra.Bytes);
            foreach (var info in group.SourceInfos) _sources[info.Id] = new MediaFrameSource(frame);
            return Task.CompletedTask;
        }

        /// <summary>
        /// The subtype argument is ignored, so frames stay in the BGRA layout set at
        /// initialisation, unlike Windows, where the reader delivers frames in the requested
        /// subtype.
        /// </summary>
        public Task<MediaFrameReader> CreateFrameReaderAsync(MediaFrameSource source, string subtype) =>
            Task.FromResult(new MediaFrameReader(source));

        public void Dispose() => _sources.Clear();
    }
}

namespace Windows.Media.Capture.Frames
{
    public enum MediaFrameSourceKind { Custom, Color, Infrared, Depth }

    public enum MediaFrameReaderAcquisitionMode { Realtime, Buffered }

    public enum MediaFrameReaderStartStatus { Success, UnknownFailure, DeviceNotAvailable }

    public sealed class MediaFrameSourceInfo
    {
        public string Id { get; init; } = "";
        public MediaFrameSourceKind SourceKind { get; init; }
        public MediaStreamType MediaStreamType { get; init; }
    }

    public sealed class MediaFrameSourceGroup
    {
        public IReadOnlyList<MediaFrameSourceInfo> SourceInfos { get; private init; } = [];

        /// <summary>One group with a colour preview stream while the picture exists.</summary>
        public static Task<IReadOnlyList<MediaFrameSourceGroup>> FindAllAsync() =>
            Task.FromResult<IReadOnlyList<MediaFrameSourceGroup>>(StandInCamera.ImagePath is null ? [] :
            [
                new MediaFrameSourceGroup
                {
                    SourceInfos = [new MediaFrameSourceInfo { Id = "image#0", SourceKind = MediaFrameSourceKind.Color, MediaStreamType = MediaStreamType.VideoPreview }],
                },
            ]);
    }

    public sealed class MediaFrameSource(SoftwareBitmap frame)
    {
        internal SoftwareBitmap Frame { get; } = frame;
    }

    public sealed class MediaFrameArrivedEventArgs;

    public sealed class VideoMediaFrame(SoftwareBitmap bitmap)
    {
        public SoftwareBitmap SoftwareBitmap { get; } = bitmap;
    }

    public sealed class MediaFrameReference(SoftwareBitmap bitmap) : IDisposable
    {
        public VideoMediaFrame VideoMediaFrame { get; } = new(bitmap);
        public void Dispose() { }
    }

    /// <summary>Raises FrameArrived about ten times a second until stopped.</summary>
    public sealed class MediaFrameReader(MediaFrameSource source) : IDisposable
    {
        private CancellationTokenSource? _run;

        public MediaFrameReaderAcquisitionMode AcquisitionMode { get; set; }

        public event TypedEventHandler<MediaFrameReader, MediaFrameArrivedEventArgs>? FrameArrived;

        public Task<MediaFrameReaderStartStatus> StartAsync()
        {
            var run = _run = new CancellationTokenSource();
            _ = Task.Run(async () =>
            {
                while (!run.IsCancellationRequested)
                {
                    FrameArrived?.Invoke(this, new MediaFrameArrivedEventArgs());
                    try { await Task.Delay(100, run.Token); } catch (OperationCanceledException) { }
                }
            });
            return Task.FromResult(MediaFrameReaderStartStatus.Success);
        }

        public MediaFrameReference? TryAcquireLatestFrame() =>
            _run is { IsCancellationRequested: false } ? new MediaFrameReference(SoftwareBitmap.Copy(source.Frame)) : null;

        public Task StopAsync()
        {
            _run?.Cancel();
            return Task.CompletedTask;
        }

        public void Dispose() => _run?.Cancel();
    }
}

namespace Windows.Media.Capture
{
    /// <summary>Where the stand-in camera's picture comes from.</summary>
    internal static class StandInCamera
    {
        public static string? ImagePath =>
            Environment.GetEnvironmentVariable("VELBEREL_CAMERA_IMAGE") is { Length: > 0 } p && File.Exists(p) ? p : null;
    }
}
