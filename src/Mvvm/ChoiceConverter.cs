/*
 * Three one-way WPF value converters. The first picks between two configured strings by a boolean.
 * The second hides an element when its value is null or empty text. The third shows an element
 * only when value and parameter are equal as text. ConvertBack always throws.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Lanvonex.Setup.Mvvm;

public sealed class ChoiceConverter : IValueConverter
{
    public string WhenTrue { get; set; } = "";

    public string WhenFalse { get; set; } = "";

    public object Convert(object Value, Type TargetType, object Parameter, CultureInfo Culture) =>
        Value is true ? WhenTrue : WhenFalse;

    public object ConvertBack(object Value, Type TargetType, object Parameter, CultureInfo Culture) =>
        throw new NotSupportedException();
}

public sealed class NullToCollapsedConverter : IValueConverter
{
    public object Convert(object Value, Type TargetType, object Parameter, CultureInfo Culture) =>
        Value is null or "" ? Visibility.Collapsed : Visibility.Visible;

    public object ConvertBack(object Value, Type TargetType, object Parameter, CultureInfo Culture) =>
        throw new NotSupportedException();
}

public sealed class EqualsVisibilityConverter : IValueConverter
{
    public object Convert(object Value, Type TargetType, object Parameter, CultureInfo Culture) =>
        string.Equals(Value?.ToString(), Parameter?.ToString(), StringComparison.Ordinal)
            ? Visibility.Visible
            : Visibility.Collapsed;

    public object ConvertBack(object Value, Type TargetType, object Parameter, CultureInfo Culture) =>
        throw new NotSupportedException();
}
