/*
 * Avalonia binding converter: EqualsConverter links a value to the converter parameter in both
 * directions. NotNullConverter lives in NotNullConverter.cs.
 */
using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;

namespace SelmeRex.Converters;

public sealed class EqualsConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value == null || parameter == null) return false;
        // String forms are compared case-insensitively, so an enum value Left matches a parameter
        // written as "left".
        return string.Equals(value.ToString(), parameter.ToString(), StringComparison.OrdinalIgnoreCase);
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Only a true value writes back; false or null returns DoNothing, so the source keeps its
        // value.
        if (value is not true || parameter == null) return BindingOperations.DoNothing;
        var s = parameter.ToString() ?? "";
        // Nullable targets are unwrapped, so an int? or nullable enum parses like its base type;
        // enum names ignore case.
        var t = Nullable.GetUnderlyingType(targetType) ?? targetType;
        if (t.IsEnum) return Enum.Parse(t, s, true);
        if (t == typeof(int)) return int.Parse(s, CultureInfo.InvariantCulture);
        return System.Convert.ChangeType(s, t, CultureInfo.InvariantCulture);
    }
}
