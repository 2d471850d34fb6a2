/*
 * Dialog showing one TunableControlViewModel, which becomes both Control and the data context; the
 * title takes its Name and the value list starts at the first entry. A null model returns before
 * InitializeComponent, so no XAML content is loaded.
 */
using BctUi.ViewModels;
using System.Windows;

namespace BctUi.Views
{
    /// <summary>
    /// Interaction logic for ModalControlInfo.xaml
    /// </summary>
    public partial class ModalControlInfo : Window
    {
        public ModalControlInfo(TunableControlViewModel vm)
        {
            if (null == vm)
            {
                return;
            }

            this.Control = vm;
            this.DataContext = this.Control;

            this.InitializeComponent();
            this.Title = vm.Name;

            this.ValuesCombo.SelectedIndex = 0;
        }

        public TunableControlViewModel Control { get; private set; }
    }
}
