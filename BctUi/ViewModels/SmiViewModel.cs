/*
 * Shows the SMI model's items, copied into a new list on each get, and forwards raw writes to the
 * model.
 */
namespace BctUi.ViewModels
{
    using System.Collections.Generic;
    using System.Linq;
    using BctCore.DataStructures;
    using BctCore.Interfaces;
    using BravaRex.Common;

    /// <summary>
    /// The parsed SMI settings block, and raw writes into it.
    /// </summary>
    public class SmiViewModel : ViewModelBase<SmiViewModel>
    {
        private readonly ISmiModel model = IoC.Resolve<ISmiModel>();

        public List<SmiItem> SmiItems => this.model.SmiItems.ToList();

        public void WriteRawChange(uint id, uint value)
        {
            // WriteDirectChange throws on an id the block lacks, and then no change notice is
            // raised.
            this.model.WriteDirectChange(id, value);
            this.NotifyPropertyChanged(p => p.SmiItems);
        }
    }
}
