using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace CytaNia.TriggerPicker.Controls;

/// <summary>
/// Converts a width to its negative half; any value that is not a <c>double</c> gives <c>0</c>.
/// </summary>
public sealed class HalfNegativeConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is not double width)
            return 0.0;

        // A width of 120 gives -60, which shifts an element left by half its own width so it sits
        // centred on its anchor.
        return -width / 2.0;
    }

    /// <summary>
    /// The conversion only runs one way; a two-way binding that writes back through this converter
    /// throws.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
