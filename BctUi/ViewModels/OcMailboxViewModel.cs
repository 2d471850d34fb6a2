namespace BctUi.ViewModels
{
    using System.Collections.Generic;
    using BctCore.DataStructures;
    using BctCore.Interfaces;
    using BravaRex.Common;

    /// <summary>
    /// The OC mailbox fields that answer on this platform.
    /// </summary>
    public class OcMailboxViewModel : ViewModelBase<OcMailboxViewModel>
    {
        public List<OcMailboxItem> OcMailboxItems { get; private set; } = new List<OcMailboxItem>();

        public void Initialize()
        {
            this.OcMailboxItems = IoC.Resolve<IOcMailboxModel>().OcMailboxItems;
        }
    }
}
