/*
 * Code-behind for the OC mailbox control: in application mode it creates and initializes an
 * OcMailboxViewModel and binds it as DataContext before the XAML loads.
 */
using BctUi.ViewModels;
using System.Windows.Controls;
namespace BctUi
{
    /// <summary>
    /// Interaction logic for OcMailboxControls.xaml
    /// </summary>
    public partial class OcMailboxControls : UserControl
    {
        private OcMailboxViewModel viewModel;
        public OcMailboxControls()
        {
            if (DesignerManager.ApplicationMode)
            {
                viewModel = new OcMailboxViewModel();
                viewModel.Initialize();
                DataContext = viewModel;
            }

            InitializeComponent();
        }
    }
}
