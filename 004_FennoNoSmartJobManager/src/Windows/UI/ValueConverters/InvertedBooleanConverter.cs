/*
 * Negates a bool in both binding directions, so a true source shows as false and a false target
 * writes back true. A null or non-bool value makes the unboxing cast throw.
 */
using System;
using System.Windows.Data;

namespace FennoNo.SmartJobManager.Windows.UI.ValueConverters
{
    public class InvertedBooleanConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return !(bool)value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return !(bool)value;
        }
    }
}
