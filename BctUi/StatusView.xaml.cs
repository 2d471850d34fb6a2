/*
 * Code-behind for the status control: in application mode it gives a StatusViewModel this
 * control's Dispatcher, initializes it and binds it before the XAML loads.
 */
using BctUi.ViewModels;
using System.Windows.Controls;

namespace BctUi
{
    /// <summary>
    /// Interaction logic for StatusView.xaml
    /// </summary>
    public partial class StatusView : UserControl
    {
        private StatusViewModel viewModel;
        public StatusView()
        {
            if (DesignerManager.ApplicationMode)
            {
                viewModel = new StatusViewModel(this.Dispatcher);
                viewModel.Initialize();
                DataContext = viewModel;
            }
            InitializeComponent();
        }
    }
}
