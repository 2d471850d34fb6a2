/*
 * Code-behind for the parsed ACPI control: after the XAML loads it creates and initializes a
 * ParsedAcpiViewModel and binds it as DataContext, only in application mode.
 */
using BctUi.ViewModels;
using System.Windows.Controls;
namespace BctUi
{
    /// <summary>
    /// Interaction logic for ParsedAcpiView.xaml
    /// </summary>
    public partial class ParsedAcpi : UserControl
    {
        private ParsedAcpiViewModel viewModel;
        public ParsedAcpi()
        {
            InitializeComponent();
            
            if (DesignerManager.ApplicationMode)
            {
                viewModel = new ParsedAcpiViewModel();
                viewModel.Initialize();
                this.DataContext = viewModel;
            }
        }
    }
}
