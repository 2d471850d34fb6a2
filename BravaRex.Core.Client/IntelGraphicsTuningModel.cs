/*
 * Reads graphics turbo parameters from the native driver wrapper once at construction, checks
 * them, and turns the raw integer frequency and voltage values into lists of decimal ratios and
 * voltages that callers choose from. The constructor either fills every cached field and sets
 * graphicsSupported, or returns early and leaves the lists empty and support false.
 * WriteGraphicsTurbo accepts only values from those lists, scales them back to the driver's
 * integers and, when the driver accepts them, updates the cached active ratio, voltage and enabled
 * state that the properties return. Enabled alone re-reads the driver on each access.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using PerfTuneCommon;
using BravaRex.Common;

namespace BravaRex.Core.Client
{
    /// <summary>
    /// An Intel graphics tuning model implementation that utilizes our native Igfx Driver Wrapper to
    /// communicate with the driver to read/write GT id parameters.
    /// </summary>
    public class IntelGraphicsTuningModel : IIntelGraphicsTuningModel
    {
        /// <summary>
        /// Bit 0 of the driver's Flags field; when it is clear, the constructor stops before
        /// building any supported values.
        /// </summary>
        private const uint VoltageSupportFlag = 1;
        /// <summary>
        /// Divides driver frequency integers into the decimal ratios shown to callers, and
        /// multiplies them back on write: 350 becomes 3.5, and 3.5 becomes 350.
        /// </summary>
        private static readonly decimal FrequencyRatio = 100.0M;
        /// <summary>
        /// Divides driver voltage steps into the voltages shown to callers; one step is 1/256, or
        /// 0.00390625.
        /// </summary>
        private static readonly decimal VoltageRatio = 256.0M;
        private bool graphicsSupported;
        /// <summary>
        /// Both lists stay empty unless the constructor's checks all pass, so an unsupported model
        /// offers no choices.
        /// </summary>
        private IEnumerable<decimal> ratioSupportedValues = new decimal[0];
        private IEnumerable<decimal> voltageSupportedValues = new decimal[0];
        private decimal activeRatio;
        private decimal activeVoltage;
        private bool enabled;

        #region P/Invokes

        /// <summary>
        /// Fills the passed parameter object from the driver; the U1 return marshals a one-byte
        /// native boolean that reports success.
        /// </summary>
        [DllImport("IgfxDriverWrapper.dll")]
        [SuppressMessage("Microsoft.Design", "CA1060:MovePInvokesToNativeMethodsClass", Justification = "Trying to keep this closed up")]
        [return: MarshalAs(UnmanagedType.U1)]
        private static extern bool GetIgfxTurboValues([Out, MarshalAs(UnmanagedType.LPStruct)]GraphicsTurboParameters turboParams);

        /// <summary>
        /// Sends the passed parameters to the driver and returns its one-byte success flag.
        /// </summary>
        [DllImport("IgfxDriverWrapper.dll")]
        [return: MarshalAs(UnmanagedType.U1)]
        [SuppressMessage("Microsoft.Design", "CA1060:MovePInvokesToNativeMethodsClass", Justification = "Trying to keep this closed up")]
        private static extern bool SetIgfxTurboValues([In, MarshalAs(UnmanagedType.LPStruct)]GraphicsTurboParameters turboParams);

        #endregion P/Invokes

        public IntelGraphicsTuningModel()
        {
            try
            { 
                var gtValues = new GraphicsTurboParameters();
                // The query runs before the lock check, but its result is used only on unlocked
                // systems.
                bool success = IntelGraphicsTuningModel.GetIgfxTurboValues(gtValues);
                var serviceInfo = IoC.Resolve<IClientLibrary>().ServiceInfo;
                bool systemUnlocked = serviceInfo.Processor.IsSystemUnlocked();

                // using non-specific builds on unlocked platforms
                if (success && systemUnlocked)
                {
                    Logging.LogInfo(String.Format(CultureInfo.InvariantCulture, "Graphics Turbo Parameters, Flags: {0:X8}", gtValues.Flags));
                    if ((gtValues.Flags & VoltageSupportFlag) == 0)
                    {
                        Logging.LogError(String.Format(CultureInfo.InvariantCulture, "Flags field does not contain required flag indicating updated support for the graphics voltage tuning. Value for flags field is currently {0:X8}.", gtValues.Flags));
                        return;
                    }

                    // Rejects an empty or inverted frequency range and a zero voltage ceiling, so
                    // the loops below always produce at least one entry.
                    if (gtValues.MinFrequency >= gtValues.MaxFrequency || gtValues.MaxVoltage <= 0)
                    {
                        Logging.LogError(String.Format(CultureInfo.InvariantCulture, "Validation of graphics turbo parameters failed - MinFreq={0}, MaxFreq={1}, MaxVoltage={2}", gtValues.MinFrequency, gtValues.MaxFrequency, gtValues.MaxVoltage));
                        return;
                    }

                    if (gtValues.CurrentVoltage > gtValues.MaxVoltage)
                    {
                        Logging.LogError(String.Format(CultureInfo.InvariantCulture, "Currently reported voltage ({0}) lies outside the maximum voltage value ({1})", gtValues.CurrentVoltage, gtValues.MaxVoltage));
                        return;
                    }

                    // Both bounds are inclusive. The active ratio derived below appears in the
                    // ratio list only when the current frequency also falls on a 50 step from the
                    // minimum.
                    if (gtValues.CurrentFrequency < gtValues.MinFrequency || gtValues.CurrentFrequency > gtValues.MaxFrequency)
                    {
                        Logging.LogError(String.Format(CultureInfo.InvariantCulture, "Currently reported frequency ({0}) lies outside of the reported minimum ({1}) or maximum ({2}).", gtValues.CurrentFrequency, gtValues.MinFrequency, gtValues.MaxFrequency));
                        return;
                    }

                    var voltageSupportedValues = new List<decimal>();
                    // The range is 0 up to and including MaxVoltage, which the current voltage may
                    // equal. For example, MaxVoltage 3 gives 0, 1/256, 2/256 and 3/256.
                    for (decimal i = 0; i <= gtValues.MaxVoltage; i++)
                    {
                        voltageSupportedValues.Add(i / VoltageRatio);
                    }

                    var ratioSupportedValues = new List<decimal>();
                    // Steps by 50 from the minimum, and the maximum is included only when it falls
                    // on a step. For example, Min 300 and Max 420 give 300, 350 and 400, shown as
                    // 3.0, 3.5 and 4.0.
                    for (decimal i = gtValues.MinFrequency; i <= gtValues.MaxFrequency; i += 50)
                    {
                        ratioSupportedValues.Add(i / FrequencyRatio);
                    }

                    // These assignments run only after every check has passed, so the cached state
                    // and the support flag change together.
                    this.enabled = gtValues.GfxOcEnabled;
                    this.activeRatio = gtValues.CurrentFrequency / FrequencyRatio;
                    this.activeVoltage = gtValues.CurrentVoltage / VoltageRatio;
                    this.ratioSupportedValues = ratioSupportedValues;
                    this.voltageSupportedValues = voltageSupportedValues;
                    this.graphicsSupported = true;
                }
            }
            catch (Exception e)
            {
                // Any exception, including a failure to load the native library on the first call,
                // leaves the model unsupported with empty lists.
                Logging.LogError("Exception caught attempting to initialize the intel graphics tuning model.");
                Logging.LogError(e.ToString());
            }
        }

        public decimal ActiveRatio
        {
            get
            {
                return this.activeRatio;
            }
        }

        public decimal ActiveVoltage
        {
            get
            {
                return this.activeVoltage;
            }
        }

        public bool Enabled
        {
            get
            {
                // Queries the driver again on every read; if the query fails, the last cached
                // value is returned.
                var gtValues = new GraphicsTurboParameters();
                bool success = IntelGraphicsTuningModel.GetIgfxTurboValues(gtValues);

                if (success)
                {
                    this.enabled = gtValues.GfxOcEnabled;
                }

                return this.enabled;
            }
        }

        public bool GraphicsSupported
        {
            get
            {
                return this.graphicsSupported;
            }
        }

        public IEnumerable<decimal> RatioSupportedValues
        {
            get
            {
                return this.ratioSupportedValues;
            }
        }

        public IEnumerable<decimal> VoltageSupportedValues
        {
            get
            {
                return this.voltageSupportedValues;
            }
        }

        public bool WriteGraphicsTurbo(bool enableOc, decimal ratioValue, decimal voltageValue)
        {
            // Rejected before any driver call; in this case the supported lists are empty anyway.
            if (!this.graphicsSupported)
            {
                Logging.LogError("Attempted graphics turbo real-time write when graphics is unsupported");
                return false;
            }

            // Contains compares decimals by value, so only a value equal to an entry built by the
            // constructor passes, such as 2/256 for voltage.
            if (!this.voltageSupportedValues.Contains(voltageValue))
            {
                Logging.LogError(String.Format(CultureInfo.InvariantCulture, "Attempted write of graphics turbo failed: voltage write value of {0} does not exist in the supported values list.", voltageValue));
                return false;
            }

            if (!this.ratioSupportedValues.Contains(ratioValue))
            {
                Logging.LogError(String.Format(CultureInfo.InvariantCulture, "Attempted write of graphics turbo failed: ratio write value of {0} does not exist in the supported values list.", ratioValue));
                return false;
            }

            // Only the enable flag and the two current values are set, so every other field goes
            // to the driver as zero or false. Scaling reverses the constructor: ratio 3.5 gives
            // 350, and voltage 0.0078125 gives 2.
            var gtValues = new GraphicsTurboParameters
            {
                GfxOcEnabled = enableOc,
                CurrentFrequency = (uint)(ratioValue * FrequencyRatio),
                CurrentVoltage = (uint)(voltageValue * VoltageRatio)
            };

            try
            {
                bool success = IntelGraphicsTuningModel.SetIgfxTurboValues(gtValues);
                // The cached values change only after the driver accepts the write, so a failed
                // write leaves the properties reporting the previous state.
                if (success)
                {
                    this.activeRatio = ratioValue;
                    this.activeVoltage = voltageValue;
                    this.enabled = enableOc;
                    return true;
                }
                
                return false;
            }
            catch (Exception e)
            {
                Logging.LogError("Exception caught attempting to write graphics turbo values");
                Logging.LogError(e.ToString());

                return false;
            }
        }

        /// <summary>
        /// Matched structure to the native IGFX_TURBO_PARAMETERS struct.  All fields are uint unless they are boolean fields which use a uchar marshalling.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private class GraphicsTurboParameters
        {
            /// <summary>
            /// Sequential layout with one-byte booleans means the field order and types define the
            /// memory block passed to both native calls; reordering or retyping a field changes
            /// what the driver reads.
            /// </summary>
            [MarshalAs(UnmanagedType.U1)]
            public bool GfxOcSupported = false;

            [MarshalAs(UnmanagedType.U1)]
            public bool GfxOcEnabled = false;

            public uint CurrentFrequency = 0;

            public uint CurrentVoltage = 0;

            public uint MaxFrequency = 0;

            public uint MinFrequency = 0;

            public uint MaxVoltage = 0;

            public uint Flags = 0;
        }
    }
}
