using System.Windows.Controls;
using BctUi.ViewModels;

namespace BctUi.Views
{
    /// <summary>
    /// Interaction logic for AcpiMonitoringView.xaml
    /// </summary>
    public partial class AcpiMonitoringView : UserControl
    {
        // We need to keep a reference to vm so that it doesn't get garbage collected.
        private AcpiMonitoringViewModel viewModel;

        public AcpiMonitoringView()
        {
            this.InitializeComponent();

            //
            // Handle design-mode.
            //
            if (DesignerManager.ApplicationMode)
            {
                this.viewModel = new AcpiMonitoringViewModel();
                // Initialize runs before the view model becomes the data context, so bindings
                // first see initialized values.
                this.viewModel.Initialize();

                this.DataContext = this.viewModel;
            }
        }

        private void RefreshButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            this.viewModel.RefreshMonitors();
        }
    }
}
