/*
 * WPF value converter that shows a uint as uppercase hex with an h suffix, padded to at least two
 * digits, and reads text back as a plain decimal number, so hex text such as 1Fh yields
 * UnsetValue.
 */
namespace BctUi.Views
{
    using System;
    using System.Globalization;
    using System.Windows;
    using System.Windows.Data;
    using BravaRex.Common;

    [ValueConversion(typeof(UInt32), typeof(string))]
    public class UIntDataConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            try
            {
                if (value == null)
                {
                    return "<NULL>";
                }

                // Unboxing requires the value to be exactly a uint; another boxed type such as int
                // throws and is shown as <ERROR>.
                uint convertedValue = (uint)value;

                return CreateHexDisplay(convertedValue);
            }
            catch (Exception exception)
            {
                Log.LogError(exception + "Error converting object to hex string: ");
                return "<ERROR>";
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var convertedString = value as string;

            if (string.IsNullOrEmpty(convertedString))
            {
                // Empty or non-string input returns null rather than UnsetValue.
                return null;
            }

            if (uint.TryParse(convertedString, out uint convertedValue))
            {
                return convertedValue;
            }

            return DependencyProperty.UnsetValue;
        }

        private static string CreateHexDisplay(uint value)
        {
            // For example 10 gives A, padded below to 0Ah, while 255 gives FFh.
            string valueString = System.Convert.ToString(value, 16).ToUpper();

            // Ensure our value has at least 2 digits
            if (valueString.Length == 1)
            {
                valueString = "0" + valueString;
            }

            valueString += "h";

            return valueString;
        }
    }
}
