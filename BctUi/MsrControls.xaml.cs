/*
 * Code-behind for the MSR control: in application mode it creates and initializes an MsrViewModel
 * and binds it as DataContext before the XAML loads.
 */
using BctUi.ViewModels;
using System.Windows.Controls;
namespace BctUi
{
    /// <summary>
    /// Interaction logic for MsrControls.xaml
    /// </summary>
    public partial class MsrControls : UserControl
    {
        private MsrViewModel viewModel;
        public MsrControls()
        {
            if (DesignerManager.ApplicationMode)
            {
                viewModel = new MsrViewModel();
                viewModel.Initialize();
                DataContext = viewModel;
            }

            InitializeComponent();
        }
    }
}
