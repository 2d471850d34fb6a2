using BctUi.ViewModels;
using System;
using System.Windows;
using System.Windows.Controls;

namespace BctUi
{
    /// <summary>
    /// Interaction logic for WatchdogView.xaml
    /// </summary>
    public partial class WatchdogView : UserControl
    {
        private WatchdogViewModel viewModel;
        public WatchdogView()
        {
            InitializeComponent();
            
            if (DesignerManager.ApplicationMode)
            {
                viewModel = new WatchdogViewModel();
                viewModel.Initialize();
                this.DataContext = viewModel;
            }
        }

        private void StartWatchdogAfterPost_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Empty, non-numeric or out-of-range text throws here, as does any error from the
                // view model; the catch tells the user that the watchdog did not start.
                int seconds = Convert.ToInt32(StartAfterPostSeconds.Text);
                viewModel.StartAfterPost(seconds);
            }
            catch
            {
                MessageBox.Show("Failed to start the watchdog", "Failure", MessageBoxButton.OK, MessageBoxImage.Stop);
            }
        }

        private void StartWatchdogImmediate_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Same as above: any parse or start error is shown to the user.
                int seconds = Convert.ToInt32(StartImmediatelySeconds.Text);
                viewModel.StartImmediately(seconds);
            }
            catch
            {
                MessageBox.Show("Failed to start the watchdog", "Failure", MessageBoxButton.OK, MessageBoxImage.Stop);
            }
        
        }

        /// <summary>
        /// viewModel exists only in application mode, so this assumes the running application.
        /// </summary>
        private void PingWatchdog_Click(object sender, RoutedEventArgs e)
        {
            viewModel.Ping();
        }

        private void StopWatchdog_Click(object sender, RoutedEventArgs e)
        {
            viewModel.Stop();
        }
    }
}
