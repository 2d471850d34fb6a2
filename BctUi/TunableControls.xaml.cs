/*
 * Code-behind for the tunable controls view: it forwards button clicks to TunableControlsViewModel
 * and shows its results in modal windows. While constructing, it also asks the view model for a
 * reboot-test result and, when one is reported, shows it in a modal SmiResultWindow before the
 * constructor returns.
 */
using BctUi.ViewModels;
using BctUi.Views;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using static BctUi.ViewModels.TunableControlsViewModel;
namespace BctUi
{
    /// <summary>
    /// Interaction logic for TunableControls.xaml
    /// </summary>
    public partial class TunableControls: UserControl
    {
        /// <summary>
        /// Created in every mode, so the event hookup and CheckRebootTest below run even when
        /// ApplicationMode is false.
        /// </summary>
        TunableControlsViewModel viewModel = new TunableControlsViewModel();
        public TunableControls()
        {
            if (DesignerManager.ApplicationMode)
            {
                viewModel.Initialize();
                this.DataContext = viewModel;
            }
            InitializeComponent();
            // When the view model raises this with a control, that control is shown in a modal
            // ModalControlInfo window.
            viewModel.OnDisplayControlModal += OnDisplayControlModal;

            List<SmiApplyError> errors = new List<SmiApplyError>();
            int pass = viewModel.CheckRebootTest(ref errors);

            // -1 skips the dialog; 1 shows success and any other value shows failure, each with
            // the errors CheckRebootTest filled in.
            if (pass != -1)
            {
                SmiResultWindow smiResultWindow = new SmiResultWindow();
                smiResultWindow.SetErrors(errors);
                smiResultWindow.Success = pass == 1;

                smiResultWindow.ShowDialog();
            }
        }

        private void OnDisplayControlModal(TunableControlViewModel control)
        {
            ModalControlInfo info = new ModalControlInfo(control);
            info.ShowDialog();
        }

        private void WriteSmi_Click(object sender, RoutedEventArgs e)
        {
            List<SmiApplyError> errors;
            // A result window opens after every write, successful or not, listing the errors the
            // view model returned.
            bool success = viewModel.WriteProposedSmi(out errors);

            SmiResultWindow smiResultWindow = new SmiResultWindow();
            smiResultWindow.SetErrors(errors);
            smiResultWindow.Success = success;

            smiResultWindow.ShowDialog();
        }

        private void DiscardAllSmi_Click(object sender, RoutedEventArgs e)
        {
            viewModel.ClearSmi();
        }

        private void RebootTest_Click(object sender, RoutedEventArgs e)
        {
            viewModel.RebootTest();
        }
    }
}
