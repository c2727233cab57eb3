using System.Globalization;
using Avalonia.Data.Converters;

namespace Velberel.UI.Converters;

/// <summary>True when a flag picture exists for the country code; the parameter "not" inverts it.</summary>
public sealed class HasFlagConverter : IValueConverter
{
    public static readonly HasFlagConverter Instance = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var has = FlagImageConverter.Load(value as string) != null;
        return parameter as string == "not" ? !has : has;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
