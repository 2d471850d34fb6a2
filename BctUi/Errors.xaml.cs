/*
 * Code-behind for the errors control: after loading the XAML it creates and initializes an
 * ErrorsViewModel and binds it as DataContext, but only in application mode.
 */
using BctUi.ViewModels;
using System.Windows.Controls;

namespace BctUi
{
    /// <summary>
    /// Interaction logic for Errors.xaml
    /// </summary>
    public partial class Errors : UserControl
    {
        private ErrorsViewModel viewModel;
        public Errors()
        {
            InitializeComponent();

            if (DesignerManager.ApplicationMode)
            {
                viewModel = new ErrorsViewModel();
                viewModel.Initialize();
                this.DataContext = viewModel;
            }
        }
    }
}
