using BctUi.ViewModels;
using System.Collections.Generic;
using System.Windows;

namespace BctUi.Views
{
    /// <summary>
    /// Interaction logic for SmiResultWindow.xaml
    /// </summary>
    public partial class SmiResultWindow : Window
    {
        public SmiResultWindow()
        {
            this.InitializeComponent();

            //
            // Set ourselves as the data context so that the bindings work.
            //
            this.DataContext = this;
        }

        /// <summary>
        /// Success and ErrorList have no change notification, so both must be set before the window
        /// is shown.
        /// </summary>
        public bool Success { get; set; }
        public List<TunableControlsViewModel.SmiApplyError> ErrorList { get; private set; }

        public void SetErrors(List<TunableControlsViewModel.SmiApplyError> errors)
        {
            // The caller's list is stored by reference. Later changes to it show up here, but are
            // not announced to bindings.
            this.ErrorList = errors;
        }
    }
}
