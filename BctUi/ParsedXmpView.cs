/*
 * Code-behind for the parsed XMP control: after the XAML loads it creates and initializes a
 * ParsedXmpViewModel and binds it as DataContext, only in application mode.
 */
using BctUi.ViewModels;
using System.Windows.Controls;
namespace BctUi
{
    /// <summary>
    /// Interaction logic for ParsedXmpView.xaml
    /// </summary>
    public partial class ParsedXmp : UserControl
    {
        private ParsedXmpViewModel viewModel;
        public ParsedXmp()
        {
            InitializeComponent();

            if (DesignerManager.ApplicationMode)
            {
                viewModel = new ParsedXmpViewModel();
                viewModel.Initialize();
                this.DataContext = viewModel;
            }
        }
    }
}
