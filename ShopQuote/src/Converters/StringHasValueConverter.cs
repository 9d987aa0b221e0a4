/*
 * Turns a bound value into a boolean: true only for a string with a non-whitespace character, and
 * false for null or non-strings. Writing back throws.
 */
using System.Globalization;
using Avalonia.Data.Converters;

namespace ShopQuote.Converters;

/// <summary>True when a string binding holds anything but whitespace.</summary>
public sealed class StringHasValueConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is string s && !string.IsNullOrWhiteSpace(s);

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
