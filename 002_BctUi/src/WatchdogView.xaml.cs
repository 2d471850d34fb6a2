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
                // Empty, non-numeric or out-of-range text throws here, and the empty catch drops
                // it along with any error from the view model, so the click shows nothing.
                int seconds = Convert.ToInt32(StartAfterPostSeconds.Text);
                viewModel.StartAfterPost(seconds);
            }
            catch
            { }
        }

        private void StartWatchdogImmediate_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Same as above: any parse or start error is silently ignored.
                int seconds = Convert.ToInt32(StartImmediatelySeconds.Text);
                viewModel.StartImmediately(seconds);
            }
            catch
            { }
        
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
