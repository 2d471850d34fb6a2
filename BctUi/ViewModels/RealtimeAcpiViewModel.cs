namespace BctUi.ViewModels
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using BctCore.DataStructures;
    using BctCore.Interfaces;
    using BravaRex.Common;

    /// <summary>
    /// The controls that ACPI reads and writes at once.
    /// </summary>
    public class RealtimeAcpiViewModel : ViewModelBase<RealtimeAcpiViewModel>
    {
        private readonly IAcpiRealtimeControlsModel model = IoC.Resolve<IAcpiRealtimeControlsModel>();

        public List<AcpiRealtimeControl> Controls => this.model.Controls.ToList();

        public void Initialize()
        {
            this.RefreshControlValues();
        }

        /// <summary>
        /// Reads each control's value again; one that fails keeps its last value.
        /// </summary>
        public void RefreshControlValues()
        {
            foreach (var control in this.model.Controls)
            {
                try
                {
                    control.ActiveValue = this.model.RefreshValue(control.Id);
                }
                catch (Exception e)
                {
                    Log.LogError(e + "Exception refreshing ACPI control " + control.Id);
                }
            }

            this.NotifyPropertyChanged(p => p.Controls);
        }
    }
}
