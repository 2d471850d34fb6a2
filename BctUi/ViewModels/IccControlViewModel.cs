/*
 * Exposes the clock items of the resolved clock controller model, and each get of ClockItems
 * copies them into a new list.
 */
namespace BctUi.ViewModels
{
    using System.Collections.Generic;
    using System.Linq;
    using BctCore.DataStructures;
    using BctCore.Interfaces;
    using BravaRex.Common;

    /// <summary>
    /// The integrated clock controller's clocks.
    /// </summary>
    public class IccControlViewModel : ViewModelBase<IccControlViewModel>
    {
        private readonly IIccControlsModel model = IoC.Resolve<IIccControlsModel>();

        public List<IccClockItem> ClockItems => this.model.ClockItems.ToList();
    }
}
