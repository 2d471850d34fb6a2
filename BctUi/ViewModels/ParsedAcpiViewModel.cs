namespace BctUi.ViewModels
{
    using System.Collections.Generic;
    using BctCore.DataStructures;
    using BctCore.Interfaces;
    using BravaRex.Common;

    /// <summary>
    /// The controls as the BIOS lists them through ACPI, with their SMI values.
    /// </summary>
    public class ParsedAcpiViewModel : ViewModelBase<ParsedAcpiViewModel>
    {
        public List<BctKnob> Controls { get; private set; } = new List<BctKnob>();

        public void Initialize()
        {
            this.Controls = IoC.Resolve<ITunableControlsModel>().TunableControls;
        }
    }
}
