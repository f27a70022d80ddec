/*
 * Turns whether a value is present into a bool for bindings, with an optional inversion.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;

namespace SelmeRex.Converters;

/// <summary>Is-not-null presence converter.</summary>
public sealed class NotNullConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var result = value != null;
        // The parameter "invert" in any letter case flips the result, so null then gives true.
        if (parameter is string p && p.Equals("invert", StringComparison.OrdinalIgnoreCase))
            result = !result;
        return result;
    }

    /// <summary>
    /// One-way only, so a binding that writes back throws.
    /// </summary>
    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
