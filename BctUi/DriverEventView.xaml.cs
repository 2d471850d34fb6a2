/*
 * Code-behind for a user control that, only in application mode, creates a DriverEventsViewModel,
 * sets it as DataContext, then initializes it, all before the XAML loads.
 */
using BctUi.ViewModels;
using System.Windows.Controls;

namespace BctUi
{
    /// <summary>
    /// Interaction logic for DriverEventView.xaml
    /// </summary>
    public partial class DriverEventView : UserControl
    {
        private DriverEventsViewModel viewModel;
        public DriverEventView()
        {
            if (DesignerManager.ApplicationMode)
            {
                viewModel = new DriverEventsViewModel();
                DataContext = viewModel;
                viewModel.Initialize();
            }

            InitializeComponent();
        }
    }
}
