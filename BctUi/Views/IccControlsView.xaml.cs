/*
 * Provides a control that creates an IccControlViewModel as its data context, logging construction
 * failures instead of throwing them. It also provides IntDataConverter, which shows ints as
 * uppercase hex with at least two digits and a trailing "h", and parses edited text back as a
 * decimal integer.
 */
using BctUi.ViewModels;
using BravaRex.Common;
using System;
using System.Windows.Controls;
using System.Windows.Data;

namespace BctUi.Views
{
    /// <summary>
    /// Interaction logic for IccControlsView.xaml
    /// </summary>
    public partial class IccControlsView : UserControl
    {
        private IccControlViewModel viewModel;

        public IccControlsView()
        {
            this.InitializeComponent();

            try
            {
                this.viewModel = new IccControlViewModel();
                this.DataContext = this.viewModel;
            }
            catch (Exception e)
            {
                // The exception is logged and the control is still shown, with no data context
                // set.
                Log.LogError(e + "Failed to connect to IccControlViewModel");
            }
        }
    }

    /// <summary>
    /// Represents an int-value for display as a hex string.
    /// </summary>
    [ValueConversion(typeof(int), typeof(string))]
    public class IntDataConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            try
            {
                if (null == value)
                {
                    // A null value displays as the literal marker "<NULL>" rather than an empty
                    // cell.
                    return "<NULL>";
                }

                // Unboxing throws for any boxed type other than int, such as long or uint; the
                // catch then logs the error and returns "<ERROR>".
                int intVal = (int)value;
                return CreateHexDisplay(intVal);
            }
            catch (Exception e)
            {
                Log.LogError(e + "Error converting object to hex string: ");
                return "<ERROR>";
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            string val = value as string;
            if (string.IsNullOrEmpty(val))
            {
                // Empty or non-string input becomes a null source value.
                return null;
            }

            int ret;
            // Parses decimal digits, so text such as "1Fh" fails and returns UnsetValue, which
            // leaves the source unchanged.
            if (int.TryParse(val, out ret))
            {
                return ret;
            }

            return System.Windows.DependencyProperty.UnsetValue;
        }

        private static string CreateHexDisplay(int value)
        {
            // Base 16 conversion gives lowercase digits, and negative numbers come out as 8-digit
            // two's complement. For example, -1 gives "FFFFFFFFh".
            string hexValue = System.Convert.ToString(value, 16).ToUpper();
            // Pads only single digits, so 10 gives "0Ah", 255 gives "FFh" and 4096 gives "1000h".
            if (hexValue.Length == 1) { hexValue = "0" + hexValue; }
            hexValue += "h";

            return hexValue;
        }
    }
}
