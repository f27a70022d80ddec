/*
 * Drives radio-button groups bound to one value: Convert checks the bound value against the
 * button's parameter as case-insensitive text, and ConvertBack turns a checked button back into
 * its parameter as an enum or int.
 */
using System;
using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;

namespace SelmeRex.Converters;

/// <summary>
/// Two-way equality between a bound value and a literal parameter (string, enum, int...).
/// </summary>
public sealed class EqualsConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value == null || parameter == null) return false;
        // Compares text forms, so the enum value Draw matches the parameter "draw" and the int 3
        // matches "3".
        return string.Equals(value.ToString(), parameter.ToString(), StringComparison.OrdinalIgnoreCase);
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is bool b && b && parameter != null)
        {
            if (targetType.IsEnum)
                return Enum.Parse(targetType, parameter.ToString()!, ignoreCase: true);
            if (targetType == typeof(int) && int.TryParse(parameter.ToString(), out var n))
                return n;
        }
        // Unchecked buttons and target types other than enum or int leave the source untouched.
        return BindingOperations.DoNothing;
    }
}
