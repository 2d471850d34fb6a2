/*
 * Code-behind for RealtimeAcpiView: after loading the XAML it creates, initializes and binds a
 * RealtimeAcpiViewModel in application mode, and a button click asks that same view model to
 * refresh its control values.
 */
using BctUi.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace BctUi
{
    /// <summary>
    /// Interaction logic for RealtimeAcpiView.xaml
    /// </summary>
    public partial class RealtimeAcpiView: UserControl
    {
        private RealtimeAcpiViewModel viewModel;
        public RealtimeAcpiView()
        {
            InitializeComponent();
            
            if (DesignerManager.ApplicationMode)
            {
                viewModel = new RealtimeAcpiViewModel();
                viewModel.Initialize();
                this.DataContext = viewModel;
            }
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            viewModel.RefreshControlValues();
        }
    }
}
