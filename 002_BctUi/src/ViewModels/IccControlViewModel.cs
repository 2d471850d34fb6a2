namespace BctUi.ViewModels
{
    using System.Collections.Generic;
    using System.Linq;
    using BctCore.DataStructures;
    using BctCore.Interfaces;
    using BravaRex.Common;

    /// <summary>
    /// The integrated clock controller's clocks, and writes of their frequencies.
    /// </summary>
    public class IccControlViewModel : ViewModelBase<IccControlViewModel>
    {
        private readonly IIccControlsModel model = IoC.Resolve<IIccControlsModel>();

        public List<IccClockItem> ClockItems => this.model.ClockItems.ToList();

        public bool Write(uint controlId, decimal value)
        {
            bool written = this.model.Write(controlId, value);
            this.NotifyPropertyChanged(p => p.ClockItems);
            return written;
        }
    }
}
