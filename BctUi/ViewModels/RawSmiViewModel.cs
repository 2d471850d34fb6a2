namespace BctUi.ViewModels
{
    using System.Collections.Generic;
    using BctCore.DataStructures;
    using BctCore.Interfaces;
    using BravaRex.Common;

    /// <summary>
    /// The SMI calls made so far, with the data they carried.
    /// </summary>
    public class RawSmiViewModel : ViewModelBase<RawSmiViewModel>
    {
        public List<SmiRecord> SmiRecords { get; private set; } = new List<SmiRecord>();

        public void Initialize()
        {
            this.SmiRecords = IoC.Resolve<ISmiModel>().SmiRecords;
        }
    }
}
