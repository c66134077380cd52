/*
 * Binding converter that maps a boxed true to Collapsed and anything else, including null or
 * non-bool values, to Visible. It works one way only, and converting back throws.
 */
using System.Windows;
using System.Windows.Data;

namespace Lanlevan.Core.Ui;

/// <summary>Обратный <see cref="System.Windows.Controls.BooleanToVisibilityConverter"/> — скрывает при true.</summary>
public sealed class HiddenWhenTrue : IValueConverter
{
	public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		=> value is true ? Visibility.Collapsed : Visibility.Visible;

	public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		=> throw new NotSupportedException();
}
