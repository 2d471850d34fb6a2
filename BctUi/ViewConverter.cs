/*
 * Converts a bound CurrentView value into a Visibility for one panel, whose name is given as the
 * converter parameter. Each fixed upper-case key is paired with one CurrentView value; the result
 * is Visible only when the parameter and bound value form one of those pairs, otherwise Collapsed.
 * The conversion is one-way only.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;

namespace BctUi
{
    /// <summary>
    /// ViewConverter converts the view data to a visibility state so that we can determine
    /// what type of screen to render.
    /// </summary>
    public class ViewConverter : IValueConverter
    {
        public object Convert(object value, System.Type targetType, object parameter, CultureInfo culture)
        {
            // The casts throw if the value isn't a CurrentView or the parameter isn't a string; a
            // null parameter matches no key and gives Collapsed.
            string paramName = (string)parameter;
            Visibility isVisible = Visibility.Collapsed;
            CurrentView view = (CurrentView)value;

            List<KeyValuePair<string, CurrentView>> keyValues = new List<KeyValuePair<string, CurrentView>>()
            {
                new KeyValuePair<string, CurrentView>("SYSTEM", CurrentView.System),
                new KeyValuePair<string, CurrentView>("TUNINGCONTROLS", CurrentView.TuningControls),
                new KeyValuePair<string, CurrentView>("XMPDATA", CurrentView.XmpData),
                new KeyValuePair<string, CurrentView>("MSRDATA", CurrentView.MsrData),
                new KeyValuePair<string, CurrentView>("OC_MAILBOX_DATA", CurrentView.MailboxData),
                new KeyValuePair<string, CurrentView>("STATUSVIEW", CurrentView.StatusLog),
                new KeyValuePair<string, CurrentView>("DRIVER_EVENT_VIEW", CurrentView.DriverEvents),
                new KeyValuePair<string, CurrentView>("SMI_VIEW", CurrentView.Smi),
                new KeyValuePair<string, CurrentView>("WATCHDOG_VIEW", CurrentView.Watchdog),
                new KeyValuePair<string, CurrentView>("ERRORS_VIEW",  CurrentView.ValidationErrors),
                new KeyValuePair<string, CurrentView>("RAW_SMI_VIEW", CurrentView.RawSmi),
                new KeyValuePair<string, CurrentView>("PARSED_ACPI_VIEW", CurrentView.ParsedAcpi),
                new KeyValuePair<string, CurrentView>("REALTIME_ACPI_VIEW", CurrentView.RealtimeAcpi),
                new KeyValuePair<string, CurrentView>("ACPI_MONITORING", CurrentView.AcpiMonitoring),
                new KeyValuePair<string, CurrentView>("ICC_CONTROLS", CurrentView.IccControls),
                new KeyValuePair<string, CurrentView>("RUN_TIME_TURBO", CurrentView.RunTimeTurbo)
            };
            // For example, "SMI_VIEW" with CurrentView.Smi gives Visible, while "SMI_VIEW" with
            // CurrentView.RawSmi, or lowercase "smi_view", gives Collapsed because matching is
            // exact.
            var match = keyValues.FirstOrDefault(p => p.Key == paramName && p.Value == view);
            
            // FirstOrDefault yields a default pair with a null Key when nothing matches, so a
            // non-null Key means a match.
            if (match.Key != null)
            {
                isVisible = Visibility.Visible;
            }

            return isVisible;   
        }

        public object ConvertBack(object value, System.Type targetType, object parameter, CultureInfo culture)
        {
            // A Visibility can't be mapped back to a view, so two-way bindings must not use this
            // converter.
            throw new System.NotSupportedException();
        }
    }
}
