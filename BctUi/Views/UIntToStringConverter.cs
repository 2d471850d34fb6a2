/*
 * Converts a uint to eight uppercase hex digits, e.g. 255 becomes 000000FF, and parses text back
 * as decimal, returning UnsetValue when parsing fails.
 */
namespace BctUi.Views
{
    using System;
    using System.Globalization;
    using System.Windows;
    using System.Windows.Data;

    [ValueConversion(typeof(uint), typeof(string))]
    public class UIntToStringConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A null or non-uint value throws here, since nothing is caught.
            return ((uint)value).ToString("X8");
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            string convertedString = value as string;

            if (uint.TryParse(convertedString, out uint convertedValue))
            {
                return convertedValue;
            }

            return DependencyProperty.UnsetValue;
        }
    }
}
