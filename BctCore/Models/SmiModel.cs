/*
 * Keeps the BIOS settings block that the SMI service reads and writes as a list of items, one for
 * each control that both the block and ACPI's available controls know. Every read goes through
 * SmiHardwareSerialization.FromReadValues and every write through ToWriteValues, and each write
 * starts from a fresh read of the whole block, so only the entries named change and the rest are
 * written back as read. Proposed values set on the items are applied by WriteChanges, which clears
 * them and then calls RefreshValues to put the values read back into the items. SmiRecords turns
 * the recording's history of calls into rows for display.
 */
using BctCore.DataStructures;
using BctCore.Interfaces;
using BravaRex.Common;
using BravaRex.HardwareAccess;
using BravaRex.HardwareServices;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BctCore.Models
{
    /// <summary>
    /// The BIOS settings block that a software SMI reads and writes: its controls with their
    /// values, the changes proposed to them, and the record of the SMI calls.
    /// </summary>
    public class SmiModel : ISmiModel
    {
        private readonly ISmiHardwareService smiService;
        private readonly ISmiHardwareRecording smiRecording;
        private readonly IAcpiHwInit acpiHardwareInit;

        public SmiModel(ISmiHardwareService smiService, ISmiHardwareRecording smiRecording, IAcpiHwInit acpiHardwareInit)
        {
            // Contract.Assert throws InvalidOperationException when smiService is null, so no
            // model is built without it.
            Contract.Assert(smiService != null, "smiService must not be null");
            this.smiService = smiService;
            this.smiRecording = smiRecording;
            this.acpiHardwareInit = acpiHardwareInit;
            this.SmiItems = new List<SmiItem>();
        }

        public List<SmiItem> SmiItems { get; private set; }

        public List<SmiRecord> SmiRecords
        {
            get
            {
                // Each recorded call becomes one row, built anew on every get: a write carries its
                // data as input and a read as output. A call that recorded an exception gets
                // return value -1 and the exception's HResult, otherwise 0 and 0. The port is the
                // SMI address that ACPI init reports.
                return this.smiRecording.SmiHardwareRecord.Select(r => new SmiRecord
                {
                    ControlCode = (int)r.MethodCall,
                    InputData = r.MethodCall == SmiMethodCallType.Write ? r.DataValue : null,
                    OutputData = r.MethodCall == SmiMethodCallType.Read ? r.DataValue : null,
                    ReturnValue = r.ExceptionThrown == null ? 0 : -1,
                    ErrorCode = r.ExceptionThrown == null ? 0 : r.ExceptionThrown.HResult,
                    SmiPortValue = (int)this.acpiHardwareInit.SmiAddress
                }).ToList();
            }
        }

        /// <summary>
        /// Lists each control of the settings block that ACPI describes.
        /// </summary>
        [Unity.InjectionMethod]
        public void Initialize()
        {
            // Any exception, from the read or from the ACPI lookup, is logged and ends the
            // listing, leaving the items added before it in place.
            try
            {
                // Clearing first makes a second call rebuild the list instead of adding
                // duplicates.
                this.SmiItems.Clear();
                foreach (var entry in SmiHardwareSerialization.FromReadValues(this.smiService.Read()))
                {
                    var control = this.acpiHardwareInit.AvailableControls.FirstOrDefault(c => c.ControlId == entry.ControlId);
                    // An entry for which ACPI lists no control is skipped, so SmiItems holds only
                    // controls known to both sources.
                    if (control == null)
                    {
                        continue;
                    }

                    // The default's display value is looked up by hardware value among the
                    // supported values, and it stays null when none matches.
                    var item = new SmiItem
                    {
                        Id = entry.ControlId,
                        SupportedValues = control.SupportedValues,
                        DefaultBiosValue = control.DefaultValue,
                        DefaultDisplayValue = control.SupportedValues.FirstOrDefault(s => s.HardwareValue == control.DefaultValue)?.DisplayValue
                    };
                    SetActive(item, entry.SettingValue);
                    this.SmiItems.Add(item);
                }
            }
            catch (Exception e)
            {
                Log.LogError(e + "Exception initializing SMI model");
            }
        }

        /// <summary>
        /// The settings block with each proposed value in place of the active one.
        /// </summary>
        public byte[] GetWritePreview()
        {
            // Starting from a fresh read keeps the current value of every entry with no proposal;
            // a proposal whose id the block lacks is dropped.
            var entries = SmiHardwareSerialization.FromReadValues(this.smiService.Read()).ToList();
            foreach (var item in this.SmiItems.Where(i => i.ProposedValue != null))
            {
                var entry = entries.FirstOrDefault(e => e.ControlId == item.Id);
                if (entry != null)
                {
                    // Items whose ProposedValue is null were filtered out above, so only real
                    // proposals replace values.
                    entry.SettingValue = item.ProposedValue.HardwareValue;
                }
            }

            return SmiHardwareSerialization.ToWriteValues(entries);
        }

        public void WriteChanges()
        {
            // The write comes first; if it throws, the proposals stay set and the items keep their
            // old active values.
            this.smiService.Write(this.GetWritePreview());
            foreach (var item in this.SmiItems)
            {
                // Clearing the proposals means a later GetWritePreview repeats nothing already
                // written.
                item.ProposedValue = null;
            }

            // Reads the block back so each item shows what the BIOS now holds, not what was asked
            // for.
            this.RefreshValues();
        }

        /// <summary>
        /// Writes one control's raw value into the settings block.
        /// </summary>
        public void WriteDirectChange(uint id, uint value)
        {
            var entries = SmiHardwareSerialization.FromReadValues(this.smiService.Read()).ToList();
            var entry = entries.FirstOrDefault(e => e.ControlId == id);
            // An id that is missing from the block as read throws before anything is written.
            if (entry == null)
            {
                throw new InvalidOperationException(string.Format("The SMI settings block has no control {0}", id));
            }

            entry.SettingValue = value;
            this.smiService.Write(SmiHardwareSerialization.ToWriteValues(entries));
            this.RefreshValues();
        }

        /// <summary>
        /// Reads the settings block again: each control's value by id.
        /// </summary>
        public Dictionary<uint, uint> RefreshValues()
        {
            // Every id in the block is a key, including ids with no item; ToDictionary throws
            // ArgumentException if the same id appears twice.
            var values = SmiHardwareSerialization.FromReadValues(this.smiService.Read()).ToDictionary(e => e.ControlId, e => e.SettingValue);
            // Items whose id the fresh read lacks keep their previous active value.
            foreach (var item in this.SmiItems.Where(i => values.ContainsKey(i.Id)))
            {
                SetActive(item, values[item.Id]);
            }

            // The full map is returned so callers can compare what they wrote with what was read
            // back.
            return values;
        }

        private static void SetActive(SmiItem item, uint value)
        {
            item.ActiveBiosValue = value;
            // The display value becomes null when the value matches no supported value, for
            // example after a raw write of a value the control does not list.
            item.ActiveDisplayValue = item.SupportedValues.FirstOrDefault(s => s.HardwareValue == value)?.DisplayValue;
        }
    }
}
