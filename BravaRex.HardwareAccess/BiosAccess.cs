/*
 * Exposes BIOS tuning controls as hardware access devices, all built on the control list that
 * AcpiHwInit reads once, in its constructor. AcpiTuning reads and writes each control immediately
 * through ACPI. SmiTuning keeps a copy of the SMI settings block read at construction and writes
 * the whole block back on each write. Both turn display values into hardware values and back
 * through AcpiHwInit's static helpers, so a value to write must equal a listed display value
 * exactly. XmpDataAccess reads the XMP profiles through the same ACPI service on every access.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BravaRex.Common;
using BravaRex.HardwareAccessInterfaces;
using BravaRex.HardwareServices;

namespace BravaRex.HardwareAccess
{
    /// <summary>
    /// Reads the BIOS's controls once through ACPI: GACI for the list, GDSV for each discrete control's values.
    /// </summary>
    public class AcpiHwInit : IAcpiHwInit
    {
        /// <summary>
        /// A value count of exactly 65535 marks a control whose values come as a discrete list from
        /// GDSV; any other count describes an evenly spread range.
        /// </summary>
        private const uint DiscreteValueCount = 65535;

        private readonly List<AcpiHardwareControlData> controls = new List<AcpiHardwareControlData>();

        public AcpiHwInit(IAcpiHardwareService acpi)
        {
            Contract.Assert(acpi != null, "acpi must not be null");
            this.SmiAddress = acpi.SmiAddress;

            uint status;
            var data = acpi.GetAvailableControls(out status);
            if (status != 0 || data == null)
            {
                Log.LogWarning("GACI answered status {0}: the BIOS offers no ACPI controls", status);
                return;
            }

            foreach (var info in AcpiHardwareSerialization.FromGetAvailableControls(data))
            {
                // Display values arrive as integers with a decimal precision: precision 2 gives
                // scale 100, so display value 125 becomes 1.25.
                decimal scale = (decimal)Math.Pow(10, info.Precision);
                var settings = new List<AcpiHardwareControlSetting>();
                if (info.ValueCount == DiscreteValueCount)
                {
                    // If GDSV fails, the control is still added below but with no settings, so
                    // nothing can be written to it and Display returns raw hardware values for it.
                    var discrete = acpi.GetSupportedDiscreteValues(info.Id, out status);
                    if (status == 0 && discrete != null)
                    {
                        settings.AddRange(AcpiHardwareSerialization.FromGetSupportedDiscreteValues(discrete)
                            .Select(v => new AcpiHardwareControlSetting { HardwareValue = v.BiosValue, DisplayValue = v.DisplayValue / scale }));
                    }
                }
                else
                {
                    // A continuous control spreads its values evenly between the minimum and maximum.
                    uint count = Math.Max(info.ValueCount, 1);
                    for (uint i = 0; i < count; i++)
                    {
                        // The product of span and index is computed as ulong so it cannot overflow
                        // uint before the division, which truncates. Minimum 0, maximum 10 and
                        // count 3 give 0, 5 and 10, and count 4 gives 0, 3, 6 and 10. The count-1
                        // case returns the minimum and so avoids a division by zero.
                        uint bios = count == 1 ? info.MinimumBiosValue : info.MinimumBiosValue + (uint)((ulong)(info.MaximumBiosValue - info.MinimumBiosValue) * i / (count - 1));
                        // The display value is interpolated in decimal without truncation and then
                        // scaled: display 100 to 200 at precision 1 with count 3 gives 10, 15 and
                        // 20.
                        decimal display = count == 1 ? info.MinimumDisplayValue : info.MinimumDisplayValue + ((decimal)(info.MaximumDisplayValue - info.MinimumDisplayValue) * i / (count - 1));
                        settings.Add(new AcpiHardwareControlSetting { HardwareValue = bios, DisplayValue = display / scale });
                    }
                }

                this.controls.Add(new AcpiHardwareControlData { ControlId = info.Id, DefaultValue = info.DefaultValue, SupportedValues = settings });
            }
        }

        public IEnumerable<AcpiHardwareControlData> AvailableControls => this.controls;

        public uint SmiAddress { get; }

        internal static TuningControlData TuningControl(AcpiHardwareControlData control, uint hardwareValue, bool rebootRequired)
        {
            return new TuningControlData
            {
                ControlId = control.ControlId,
                Active = Display(control, hardwareValue),
                Default = Display(control, control.DefaultValue),
                SupportedValues = control.SupportedValues.Select(s => s.DisplayValue).ToList(),
                Settable = true,
                RebootRequired = rebootRequired
            };
        }

        internal static decimal Display(AcpiHardwareControlData control, uint hardwareValue)
        {
            var setting = control.SupportedValues.FirstOrDefault(s => s.HardwareValue == hardwareValue);
            // A hardware value that has no listed setting comes back unchanged as the display
            // value: hardware value 7 shows as 7.
            return setting == null ? hardwareValue : setting.DisplayValue;
        }

        /// <summary>
        /// Compares display values for exact equality and returns null both for an unknown control
        /// id and for an unlisted value; both writers turn that null into WriteResult.Failed.
        /// </summary>
        internal static AcpiHardwareControlSetting Setting(IAcpiHwInit init, uint controlId, decimal value)
        {
            var control = init.AvailableControls.FirstOrDefault(c => c.ControlId == controlId);
            return control?.SupportedValues.FirstOrDefault(s => s.DisplayValue == value);
        }
    }

    /// <summary>
    /// The BIOS controls that ACPI reads and writes at once.
    /// </summary>
    public class AcpiTuning : IHardwareAccessDevice
    {
        private readonly IAcpiHwInit init;
        private readonly IAcpiHardwareService acpi;

        public AcpiTuning(IAcpiHwInit init, IAcpiHardwareService acpi)
        {
            this.init = init;
            this.acpi = acpi;
        }

        public bool IsRealTimeDevice => true;

        public bool SuppliesDefaultValue => false;

        public IEnumerable<TuningControlData> TuningControls
        {
            get
            {
                var result = new List<TuningControlData>();
                foreach (var control in this.init.AvailableControls)
                {
                    uint status;
                    // Each access reads every control again. A control whose read fails or returns
                    // no data is left out of the list.
                    var data = this.acpi.Read(control.ControlId, out status);
                    if (status == 0 && data != null)
                    {
                        result.Add(AcpiHwInit.TuningControl(control, AcpiHardwareSerialization.FromReadBiosSetting(data).CurrentValue, false));
                    }
                }

                return result;
            }
        }

        public WriteResult Write(uint controlId, decimal value)
        {
            var setting = AcpiHwInit.Setting(this.init, controlId, value);
            if (setting == null)
            {
                return WriteResult.Failed;
            }

            // A value that is not among the control's settings never reaches ACPI. A zero write
            // status gives Success; any other status gives NackReturned.
            return this.acpi.Write(controlId, setting.HardwareValue) == 0 ? WriteResult.Success : WriteResult.NackReturned;
        }
    }

    /// <summary>
    /// The BIOS controls in the SMI settings block, read once at start: a write takes effect at
    /// the next boot.
    /// </summary>
    public class SmiTuning : IHardwareAccessDevice
    {
        private readonly IAcpiHwInit init;
        private readonly ISmiHardwareService smi;
        /// <summary>
        /// The cached settings block. If the constructor's read throws, it stays empty, and then
        /// the device reports no controls and every write fails.
        /// </summary>
        private readonly List<SmiSettingEntry> entries = new List<SmiSettingEntry>();

        public SmiTuning(IAcpiHwInit init, ISmiHardwareService smi)
        {
            this.init = init;
            this.smi = smi;
            try
            {
                this.entries.AddRange(SmiHardwareSerialization.FromReadValues(smi.Read()));
            }
            catch (Exception e)
            {
                Log.LogError(e + "The SMI settings block cannot be read");
            }
        }

        public bool IsRealTimeDevice => false;

        public bool SuppliesDefaultValue => true;

        /// <summary>
        /// Each control of the settings block that ACPI lists and whose value it supports.
        /// </summary>
        public IEnumerable<TuningControlData> TuningControls
        {
            get
            {
                var result = new List<TuningControlData>();
                foreach (var entry in this.entries)
                {
                    var control = this.init.AvailableControls.FirstOrDefault(c => c.ControlId == entry.ControlId);
                    // An entry is reported only if ACPI lists its control and its stored value
                    // matches a listed setting. Other entries stay in the cache unseen and are
                    // still written back by Write.
                    if (control != null && control.SupportedValues.Any(s => s.HardwareValue == entry.SettingValue))
                    {
                        result.Add(AcpiHwInit.TuningControl(control, entry.SettingValue, true));
                    }
                }

                return result;
            }
        }

        public WriteResult Write(uint controlId, decimal value)
        {
            var setting = AcpiHwInit.Setting(this.init, controlId, value);
            var entry = this.entries.FirstOrDefault(e => e.ControlId == controlId);
            if (setting == null || entry == null)
            {
                return WriteResult.Failed;
            }

            // Copies the whole block with only the target entry's value replaced, matching that
            // entry by reference. The projection is lazy, so it reads the cache whenever it is
            // enumerated.
            var written = this.entries.Select(e => new SmiSettingEntry { ControlId = e.ControlId, SettingValue = e == entry ? setting.HardwareValue : e.SettingValue });
            try
            {
                this.smi.Write(SmiHardwareSerialization.ToWriteValues(written));
                // The cache changes only after the write returns, so a write that throws keeps the
                // old cached value and reports NackReturned.
                entry.SettingValue = setting.HardwareValue;
                return WriteResult.Success;
            }
            catch (Exception e)
            {
                Log.LogError(e + "SMI write failed");
                return WriteResult.NackReturned;
            }
        }
    }

    /// <summary>
    /// The BIOS's two XMP memory profiles.
    /// </summary>
    public class XmpDataAccess : IXmpDataAccess
    {
        private readonly IAcpiHardwareService acpi;

        public XmpDataAccess(IAcpiHardwareService acpi)
        {
            this.acpi = acpi;
        }

        public IEnumerable<XmpControlData> Profile1Values => this.Profile(1);

        public IEnumerable<XmpControlData> Profile2Values => this.Profile(2);

        private IEnumerable<XmpControlData> Profile(uint profile)
        {
            uint status;
            var data = this.acpi.GetXmpProfile(profile, out status);
            if (status != 0 || data == null)
            {
                // Failure yields null, not an empty sequence, so callers must check for null
                // before they enumerate.
                return null;
            }

            // Value keeps the raw integer and FormattedValue scales it by the precision: 1600 at
            // precision 1 becomes 160. ToList reads the data once.
            return AcpiHardwareSerialization.FromGetXmpProfile(data).Select(v => new XmpControlData
            {
                ControlId = v.ControlId,
                Precision = v.Precision,
                Value = v.DisplayValue,
                FormattedValue = v.DisplayValue / (decimal)Math.Pow(10, v.Precision)
            }).ToList();
        }
    }
}
