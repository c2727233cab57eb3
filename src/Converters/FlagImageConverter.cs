using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace Velberel.UI.Converters;

/// <summary>
/// Country code → flag picture from Assets/flags/{code}.png, or null when there is none, so the
/// row shows the code as a text badge instead.
/// </summary>
public sealed class FlagImageConverter : IValueConverter
{
    public static readonly FlagImageConverter Instance = new();

    private static readonly Dictionary<string, Bitmap?> Cache = new(StringComparer.OrdinalIgnoreCase);

    public static Bitmap? Load(string? code)
    {
        if (string.IsNullOrWhiteSpace(code)) return null;
        lock (Cache)
        {
            if (Cache.TryGetValue(code, out var cached)) return cached;
            var uri = new Uri($"avares://Velberel/Assets/flags/{code.ToLowerInvariant()}.png");
            Bitmap? bitmap = null;
            try
            {
                if (AssetLoader.Exists(uri)) bitmap = new Bitmap(AssetLoader.Open(uri));
            }
            catch (InvalidOperationException) { }   // no Avalonia platform (plain unit code)
            return Cache[code] = bitmap;
        }
    }

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => Load(value as string);

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
