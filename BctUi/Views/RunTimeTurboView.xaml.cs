/*
 * Control whose RunTimeTurboViewModel is created only when DesignerManager.ApplicationMode is
 * true. Its button sends the selected supported value to SetActiveValue and shows a failure
 * message when that call returns false or throws.
 */
using BctUi.ViewModels;
using System.Windows.Controls;
using System.Windows;

namespace BctUi.Views
{
    /// <summary>
    /// Interaction logic for RunTimeTurboView.xaml
    /// </summary>
    public partial class RunTimeTurboView : UserControl
    {
        private RunTimeTurboViewModel model;

        public RunTimeTurboView()
        {
            this.InitializeComponent();

            //
            // Handle design-mode.
            //
            if (DesignerManager.ApplicationMode)
            {
                this.model = new RunTimeTurboViewModel();
                this.DataContext = this.model;
            }
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            bool success = false;
            try
            {
                // With no selection, unboxing null to decimal throws, and a null model throws on
                // the call; both are caught and reported as a failure.
                success = this.model.SetActiveValue((decimal)this.SupportedVals.SelectedItem);
            }
            catch
            {
                success = false;
            }

            if (!success)
            {
                MessageBox.Show("Failed to set active run-time turbo value", "Failure", MessageBoxButton.OK, MessageBoxImage.Stop);
            }
        }
    }
}
