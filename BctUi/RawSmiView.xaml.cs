/*
 * Code-behind for the raw SMI control; its view model is created in every mode, but only
 * initialized and bound in application mode.
 */
using BctUi.ViewModels;
using System.Windows.Controls;
namespace BctUi
{
    /// <summary>
    /// Interaction logic for RawSmiView.xaml
    /// </summary>
    public partial class RawSmiView : UserControl
    {
        private RawSmiViewModel viewModel = new RawSmiViewModel();
        public RawSmiView()
        {
            InitializeComponent();

            if (DesignerManager.ApplicationMode)
            {
                viewModel.Initialize();
                this.DataContext = viewModel;
            }
        }
    }
}
