using BctCore.DataStructures;
using BctCore.Interfaces;
using BravaRex.Common;
using BravaRex.HardwareAccessInterfaces;
using BravaRex.HardwareServices;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BctCore.Models
{
    /// <summary>
    /// Model data for the system to read acpi data
    /// </summary>
    public class AcpiRealtimeControlsModel : IAcpiRealtimeControlsModel
    {
        /// <summary>
        /// Acpi device Tuning access
        /// </summary>
        private IHardwareAccessDevice acpiRealtimeDevice;

        /// <summary>
        /// Handles the details of serialization
        /// </summary>
        private IAcpiHardwareService acpiHardwareService;

        /// <summary>
        /// Initializes a new instance of the AcpiRealtimeControlsModel class
        /// </summary>
        /// <param name="acpiDevice">To control how to call into the acpi interface </param>
        /// <param name="acpiHardwareService">Provides the ability to read and serialize/deserialize acpi data</param>
        public AcpiRealtimeControlsModel([Unity.Dependency("Acpi")] IHardwareAccessDevice acpiDevice, IAcpiHardwareService acpiHardwareService)
        {
            this.acpiRealtimeDevice = acpiDevice;
            this.acpiHardwareService = acpiHardwareService;
            this.Controls = new List<AcpiRealtimeControl>();
        }

        /// <summary>
        /// Gets a collection of all of the ControlItems that represent available controls
        /// </summary>
        public List<AcpiRealtimeControl> Controls { get; private set; }

        /// <summary>
        /// Reads the value for a given control id
        /// </summary>
        /// <param name="id">control to read</param>
        /// <returns>value read from control</returns>
        public uint RefreshValue(uint id)
        {
            Log.LogInformation("Refresh Value for Realtime device called for id {0}", ControlIdHelper.ControlIdToString(id));

            uint status;
            byte[] acpiBytes = this.acpiHardwareService.Read(id, out status);

            // A nonzero status or missing buffer is treated as failure and raised rather than
            // returning a default value.
            if (status != 0 || acpiBytes == null)
            {
                throw new System.InvalidOperationException(string.Format("Failed to ACPI read control {0}", ControlIdHelper.ControlIdToString(id)));
            }

            // Reads go through the hardware service, while writes go through the device.
            return AcpiHardwareSerialization.FromReadBiosSetting(acpiBytes).CurrentValue;
        }

        /// <summary>
        /// Apply a change to the given Acpi control
        /// </summary>
        /// <param name="id">Control to update</param>
        /// <param name="value">new value</param>
        /// <returns>Whether it was successful</returns>
        public bool ApplyChange(uint id, decimal value)
        {
            // Any result other than Success, including partial outcomes, reports false.
            WriteResult result = this.acpiRealtimeDevice.Write(id, value);
            if (result == WriteResult.Success)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Initialize the model data by reading control availability and current values
        /// </summary>
        [Unity.InjectionMethod]
        public void Initialize()
        {
            Log.LogImportant("Initializing AcpiRealtimeControlsModel");

            IEnumerable<TuningControlData> tuningControls = this.acpiRealtimeDevice.TuningControls;

            // A null control list is logged and leaves Controls empty instead of failing
            // construction.
            if (tuningControls == null)
            {
                Log.LogError("Tuning controls on realtime acpi device were null");
            }
            else
            {
                // Controls are appended, so calling Initialize more than once adds duplicate
                // entries.
                foreach (TuningControlData data in tuningControls)
                {
                    AcpiRealtimeControl newControl = new AcpiRealtimeControl
                    {
                        Id = data.ControlId,
                        ActiveValue = data.Active
                    };

                    // Controls without supported values keep an empty PossibleValues list.
                    if (data.SupportedValues != null)
                    {
                        data.SupportedValues.ToList().ForEach(p => newControl.PossibleValues.Add(p));
                    }

                    this.Controls.Add(newControl);
                }

                Log.LogImportant("AcpiRealtimeControlsModel Initialized");
            }
        }
    }
}
