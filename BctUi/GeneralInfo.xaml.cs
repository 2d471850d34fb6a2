/*
 * Code-behind for the general info control: in application mode it creates and initializes a
 * SystemViewModel and binds it as DataContext before the XAML loads.
 */
using BctUi.ViewModels;
using System.Windows.Controls;

namespace BctUi
{
    /// <summary>
    /// Interaction logic for GeneralInfo.xaml
    /// </summary>
    public partial class GeneralInfo : UserControl
    {
        private SystemViewModel viewModel;
        public GeneralInfo()
        {
            if (DesignerManager.ApplicationMode)
            {
                viewModel = new SystemViewModel();
                viewModel.Initialize();
                DataContext = viewModel;
            }
            InitializeComponent();
        }
    }
}
