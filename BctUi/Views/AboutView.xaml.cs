/*
 * Dialog that creates its AboutViewModel and sets it as the data context before the XAML loads, so
 * bindings resolve against it from the first layout.
 */
using BctUi.ViewModels;
using System.Windows;

namespace BctUi.Views
{
    /// <summary>
    /// Interaction logic for AboutView.xaml
    /// </summary>
    public partial class AboutView : Window
    {
        private AboutViewModel viewModel;

        public AboutView()
        {
            this.InitializeDataContext();
            this.InitializeComponent();
        }

        private void InitializeDataContext()
        {
            this.viewModel = new AboutViewModel();
            this.DataContext = this.viewModel;
        }
    }
}
