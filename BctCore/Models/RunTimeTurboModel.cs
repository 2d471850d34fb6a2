using BctCore.Interfaces;
using BravaRex.Common;
using BravaRex.HardwareAccessInterfaces;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BctCore.Models
{
    /// <summary>
    /// Model data for runtime performance
    /// </summary>
    public class RunTimeTurboModel : IRunTimeTurboModel
    {
        /// <summary>
        /// Control id of the performance turbo ratio
        /// </summary>
        private const uint PerfTurboRatioId = 63;

        /// <summary>
        /// Device that abstracts how we talk to the hardware
        /// </summary>
        private IHardwareAccessDevice runtimeTurboDevice;

        /// <summary>
        /// Initializes a new instance of the RunTimeTurboModel class
        /// This constructor defines how to find the acpi device to use
        /// </summary>
        [Unity.InjectionConstructor]
        public RunTimeTurboModel()
        {
            try
            {
                // The first device type is tried, then the second if the first exposes no
                // controls; any resolve failure leaves the device null, which IsSupported reports
                // as unsupported.
                this.runtimeTurboDevice = IoC.Resolve<IHardwareAccessDevice>("SnbRealTimeTurbo");

                if (this.runtimeTurboDevice.TuningControls.Count() == 0)
                {
                    //// check for other device type
                    this.runtimeTurboDevice = IoC.Resolve<IHardwareAccessDevice>("SnbERealTimeTurbo");
                }
            }
            catch
            {
                this.runtimeTurboDevice = null;
            }
        }

        /// <summary>
        /// Initializes a new instance of the RunTimeTurboModel class
        /// </summary>
        /// <param name="runtimeTurboDevice">Provide a HardwareAccess device for communicating to hw</param>
        public RunTimeTurboModel(IHardwareAccessDevice runtimeTurboDevice)
        {
            Contract.Assert(runtimeTurboDevice != null, "runtimeTurboDevice must not be null");
            this.runtimeTurboDevice = runtimeTurboDevice;
        }

        /// <summary>
        /// Gets a value indicating whether the control is supported on the current hw
        /// </summary>
        public bool IsSupported
        {
            get
            {
                // Support requires the device and a control with id 63.
                return this.runtimeTurboDevice != null && this.runtimeTurboDevice.TuningControls.Contains(v => v.ControlId == PerfTurboRatioId);
            }
        }

        /// <summary>
        /// Gets the currently active value
        /// </summary>
        public decimal ActiveValue
        {
            get
            {
                // Unlike SupportedValues this does not check support; Single throws if the control
                // is absent or duplicated.
                return this.runtimeTurboDevice.TuningControls.
                    Single(v => v.ControlId == PerfTurboRatioId).Active;
            }
        }

        /// <summary>
        /// Gets a collection of supported values
        /// </summary>
        public IEnumerable<decimal> SupportedValues
        {
            get
            {
                // Unsupported hardware yields an empty list rather than throwing.
                if (!this.IsSupported)
                {
                    return new List<decimal>();
                }

                return this.runtimeTurboDevice.TuningControls.
                        Single(v => v.ControlId == PerfTurboRatioId).SupportedValues;
            }
        }

        /// <summary>
        /// Set the active performance turbo ratio
        /// If ratio is not supported it will not be set
        /// </summary>
        /// <param name="value">Ratio to set</param>
        /// <returns>true for success else false</returns>
        public bool SetActiveValue(decimal value)
        {
            // Any result other than Success reports false; a null device throws here.
            return this.runtimeTurboDevice.Write(PerfTurboRatioId, value) == WriteResult.Success;
        }
    }
}
