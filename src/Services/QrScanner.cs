using System.Runtime.InteropServices;
using SkiaSharp;
using ZXing;
using ZXing.Common;

namespace Velberel.UI.Services;

/// <summary>
/// Finds a QR code in pixels, an image file or on the screens, and returns its text (null when
/// there is none). Decoding is ZXing's; screens are read from the X11 display.
/// </summary>
public static class QrScanner
{
    /// <summary>Decodes a frame of width*height BGRA pixels, 4 bytes each, rows without padding.</summary>
    public static string? DecodeBgra32(byte[] bgra, int width, int height)
    {
        var source = new RGBLuminanceSource(bgra, width, height, RGBLuminanceSource.BitmapFormat.BGRA32);
        var reader = new BarcodeReaderGeneric
        {
            AutoRotate = true,
            Options = new DecodingOptions { TryHarder = true, PossibleFormats = [BarcodeFormat.QR_CODE] },
        };
        return reader.Decode(source)?.Text;
    }

    /// <summary>Decodes a PNG (or any format Skia reads) held in memory.</summary>
    public static string? ScanPng(byte[] png)
    {
        using var bitmap = SKBitmap.Decode(png) ?? throw new InvalidDataException("not an image");
        return DecodeBitmap(bitmap);
    }

    public static string? ScanFile(string path)
    {
        using var bitmap = SKBitmap.Decode(path) ?? throw new InvalidDataException("not an image: " + path);
        return DecodeBitmap(bitmap);
    }

    private static string? DecodeBitmap(SKBitmap bitmap)
    {
        using var bgra = bitmap.Copy(SKColorType.Bgra8888);
        return DecodeBgra32(bgra.Bytes, bgra.Width, bgra.Height);
    }

    /// <summary>
    /// Grabs each screen rectangle (the whole display when the list is empty) and returns the
    /// first QR text found.
    /// </summary>
    public static string? ScanScreens(IReadOnlyList<(int X, int Y, int W, int H)> screens)
    {
        var display = XOpenDisplay(null);
        if (display == IntPtr.Zero) throw new InvalidOperationException("no display");
        try
        {
            var root = XDefaultRootWindow(display);
            var areas = screens.Count > 0
                ? screens
                : [(0, 0, XDisplayWidth(display, 0), XDisplayHeight(display, 0))];
            foreach (var (x, y, w, h) in areas)
            {
                var pixels = Grab(display, root, x, y, w, h);
                if (pixels != null && DecodeBgra32(pixels, w, h) is { } text) return text;
            }
            return null;
        }
        finally { XCloseDisplay(display); }
    }

    /// <summary>One rectangle of the root window as BGRA (a 24/32-bit TrueColor display).</summary>
    private static byte[]? Grab(IntPtr display, IntPtr root, int x, int y, int w, int h)
    {
        const int ZPixmap = 2;
        var image = XGetImage(display, root, x, y, (uint)w, (uint)h, ~0UL, ZPixmap);
        if (image == IntPtr.Zero) return null;
        try
        {
            var ximage = Marshal.PtrToStructure<XImage>(image);
            if (ximage.bits_per_pixel != 32) throw new InvalidOperationException("unsupported screen depth");
            var pixels = new byte[w * h * 4];
            for (var row = 0; row < h; row++)
                Marshal.Copy(ximage.data + row * ximage.bytes_per_line, pixels, row * w * 4, w * 4);
            for (var i = 3; i < pixels.Length; i += 4) pixels[i] = 255;   // X leaves the pad byte undefined
            return pixels;
        }
        finally
        {
            var data = Marshal.PtrToStructure<XImage>(image).data;
            XFree(data);
            XFree(image);
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct XImage
    {
        public int width, height, xoffset, format;
        public IntPtr data;
        public int byte_order, bitmap_unit, bitmap_bit_order, bitmap_pad, depth, bytes_per_line, bits_per_pixel;
    }

    private const string LibX11 = "libX11.so.6";
    [DllImport(LibX11)] private static extern IntPtr XOpenDisplay(string? name);
    [DllImport(LibX11)] private static extern int XCloseDisplay(IntPtr display);
    [DllImport(LibX11)] private static extern IntPtr XDefaultRootWindow(IntPtr display);
    [DllImport(LibX11)] private static extern int XDisplayWidth(IntPtr display, int screen);
    [DllImport(LibX11)] private static extern int XDisplayHeight(IntPtr display, int screen);
    [DllImport(LibX11)] private static extern IntPtr XGetImage(IntPtr display, IntPtr drawable, int x, int y,
        uint width, uint height, ulong planeMask, int format);
    [DllImport(LibX11)] private static extern int XFree(IntPtr data);
}
