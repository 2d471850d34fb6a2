/*
 * Dialog around an AslGenerationViewModel that is initialized and set as the data context before
 * InitializeComponent. Load sends a chosen .txt path to LoadTable, Generate calls OnUpdate, and
 * Save sends the chosen target path to SaveFile, so all file work is done by the view model.
 */
using BctUi.Properties;
using BctUi.ViewModels;
using Microsoft.Win32;
using System.Windows;

namespace BctUi.Views
{
    /// <summary>
    /// Interaction logic for AslGeneratorView.xaml
    /// </summary>
    public partial class AslGeneratorView : Window
    {
        private AslGenerationViewModel viewModel = new AslGenerationViewModel();

        public AslGeneratorView()
        {
            this.viewModel.Initialize();
            this.DataContext = this.viewModel;

            this.InitializeComponent();
        }

        private void LoadFileButton_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog fileSearchWindow = new OpenFileDialog();
            fileSearchWindow.Filter = "Text Document|*.txt";
            // FileOk fires only when the user confirms a file, so cancelling the dialog leaves the
            // view model untouched.
            fileSearchWindow.FileOk += (s, c) => this.viewModel.LoadTable(fileSearchWindow.FileName);
            fileSearchWindow.ShowDialog();
        }

        private void GenerateButton_Click(object sender, RoutedEventArgs e)
        {
            this.viewModel.OnUpdate();
        }

        private void SaveFileButton_Click(object sender, RoutedEventArgs e)
        {
            SaveFileDialog fileSaveWindow = new SaveFileDialog();
            fileSaveWindow.FileName = "ptmd.asl";
            fileSaveWindow.Filter = "Text Document|*.txt";
            // As with loading, SaveFile runs only after the user confirms a name in the dialog.
            fileSaveWindow.FileOk += (s, c) => this.viewModel.SaveFile(fileSaveWindow.FileName);
            fileSaveWindow.ShowDialog();
        }
    }

}
