/*
 * Hosts the application shell: the constructor creates a MainWindowViewModel, keeps it as the data
 * context, selects the first navigation entry and maximizes the window. Selection changes in the
 * navigation list pass the chosen index to the view model. The menu handlers close the window,
 * open the log data directory in Explorer, and show the About, ASL generator and dump dialogs
 * modally. The dump dialog's text comes from a static view-model call made before the dialog
 * opens.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using BctUi.ViewModels;
using BctUi.Views;

namespace BctUi
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        // We need to keep a reference to vm so that it doesn't get garbage collected.
        private MainWindowViewModel viewModel = null;

        public MainWindow()
        {
            this.InitializeComponent();

            this.viewModel = new MainWindowViewModel();
            this.DataContext = this.viewModel;

            // Runs only after viewModel is assigned, because ListBox_SelectionChanged calls
            // NavigateToIndex on it whenever the selection changes.
            this.NavList.SelectedIndex = 0;
            this.WindowState = WindowState.Maximized;
        }

        private void ListBox_SelectionChanged(
            object sender, SelectionChangedEventArgs e)
        {
            // The navigation list's selected index picks the view; any other sender is ignored.
            ListBox navList = sender as ListBox;
            if (null != navList) {
                this.viewModel.NavigateToIndex(navList.SelectedIndex);
            }
        }

        private void ExitMenuItem_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void LogMenuItem_Click(object sender, RoutedEventArgs e)
        {
            var windir = Environment.GetEnvironmentVariable("WINDIR");

            using (Process explorer = new Process())
            {
                // The Explorer path is built from the WINDIR environment variable, and the log
                // directory is passed as the argument so Explorer opens that folder.
                explorer.StartInfo.FileName = windir + @"\explorer.exe";
                explorer.StartInfo.Arguments = BravaRex.Common.FileSystemCommon.BetLogDataDirectory;
                // Disposing the Process object at the end of the using block releases only its
                // handle; the started Explorer keeps running.
                explorer.Start();
            }
        }

        private void Window_Activated(object sender, EventArgs e)
        {
            // Window is brought into foreground after having been minimized, show
            // in the last known size.
            if (this.WindowState == WindowState.Minimized)
            {
                this.WindowState = WindowState.Normal;
            }
        }

        private void AboutMenuItem_Click(object sender, RoutedEventArgs e)
        {
            AboutView aboutView = new AboutView();
            // Owner ties the dialog to the main window, and ShowDialog blocks here until the
            // dialog closes.
            aboutView.Owner = this;
            aboutView.ShowDialog();
        }

        private void DumpMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // DumpToFile is static, so it needs no view-model instance; the string it returns
            // becomes the dialog's displayed text.
            var data = MainWindowViewModel.DumpToFile();
            var dumpView = new DumpView();
            dumpView.Data = data;
            dumpView.ShowDialog();
        }

        private void AslGenMenuItem_Click(object sender, RoutedEventArgs e)
        {
            AslGeneratorView aslGeneratorView = new AslGeneratorView();
            aslGeneratorView.Owner = this;
            aslGeneratorView.ShowDialog();
        }
    }
}
