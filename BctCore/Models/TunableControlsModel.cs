namespace BctCore.Models
{
    using BctCore.DataStructures;
    using BctCore.Interfaces;
    using BravaRex.Common;
    using BravaRex.HardwareAccess;
    using BravaRex.HardwareAccessInterfaces;
    using BravaRex.HardwareServices;
    using BravaRex.HardwareServices.SystemSimulator;
    using Unity;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;

    /// <summary>
    /// This class represents a collection of BctKnob objects to be handled by the user interface.  Its constructor uses its dependencies
    /// to get access to the tuning controls, which is required in order to populate the data for the knobs
    /// </summary>
    public class TunableControlsModel : ITunableControlsModel
    {
        /// <summary>
        /// List containing collection of BctKnob objects.
        /// </summary>
        private List<BctKnob> controlCollection = new List<BctKnob>();

        /// <summary>
        /// Instance of acpi hardware initialization object to query the available controls for a system.
        /// </summary>
        private IAcpiHwInit acpiHardwareInit;

        /// <summary>
        /// Instance of the SMI HardwareAccessDevice.
        /// </summary>
        private IHardwareAccessDevice smiHardwareAccessDevice;

        /// <summary>
        /// Instance of the AcpiHardwareRecording object which allows for extraction of ACPI data.
        /// </summary>
        private IAcpiHardwareRecording acpiHardwareRecording;

        /// <summary>
        /// Instance of the SMI Hardware Recording object to obtain data from the SMI device.
        /// </summary>
        private ISmiHardwareRecording smiHardwareRecording;

        /// <summary>
        /// Instance of Platform Information object that allows for access to the properties of the current CPU and chipset.
        /// </summary>
        private IPlatformInformation platformInfo;

        /// <summary>
        /// Initializes a new instance of the TunableControlsModel class, and sets the private members based upon the parameters.  This data is parsed in the
        /// Initialization step to only grab controls that the BIOS is going to enumerate.
        /// </summary>
        /// <param name="acpiHardwareInit">Instance of AcpiHardwareInit object that allows for access of the ACPI driver</param>
        /// <param name="smiAccessDevice">Instance of the SMI hardware access device to be used for data retrieval.</param>
        /// <param name="acpiHardwareRecording">Instance of the AcpiHardwareRecording object providing the historical record of ACPI requests</param>
        /// <param name="smiRecording">Instance of the SmiHardwareRecording object providing the historical record of SMI requests</param>
        /// <param name="platInfo">IPlatformInformation object describing characteristics of the system</param>
        public TunableControlsModel(
            IAcpiHwInit acpiHardwareInit, 
            [Dependency("Smi")] IHardwareAccessDevice smiAccessDevice, 
            IAcpiHardwareRecording acpiHardwareRecording,
            ISmiHardwareRecording smiRecording, 
            IPlatformInformation platInfo)
        {
            Contract.Assert(acpiHardwareInit != null, "acpiHardwareInit parameter must not be null");
            Contract.Assert(smiAccessDevice != null, "SMI hardware access device must not be null");
            Contract.Assert(acpiHardwareRecording != null, "acpiHardwareRecording parameter must not be null");
            Contract.Assert(platInfo != null, "platInfo parameter must not be null");

            this.acpiHardwareInit = acpiHardwareInit;
            this.smiHardwareAccessDevice = smiAccessDevice;
            this.acpiHardwareRecording = acpiHardwareRecording;
            this.smiHardwareRecording = smiRecording;
            this.platformInfo = platInfo;
        }
        
        /// <summary>
        /// Gets a List representing the BctKnob object instances for each control that is both supported by the ACPI driver, and currently
        /// active and data accessible in the SMI device.
        /// </summary>
        public List<BctKnob> TunableControls
        {
            get { return this.controlCollection; }
        }

        /// <summary>
        /// Display value for a raw hardware value. When the control or the raw value is not in the
        /// ACPI supported list, the raw number itself is returned as a decimal, so an unmapped
        /// value 42 displays as 42.
        /// </summary>
        public decimal FindHardwareValue(uint controlId, uint hardwareValue)
        {
            AcpiHardwareControlData foundControl = this.acpiHardwareInit.AvailableControls.FirstOrDefault(p => p.ControlId == controlId);

            if (foundControl != null)
            {
                var controlSetting = foundControl.SupportedValues.FirstOrDefault(p => p.HardwareValue == hardwareValue);

                if (controlSetting != null)
                {
                    return controlSetting.DisplayValue;
                }
            }

            return hardwareValue;
        }

        /// <summary>
        /// Returns null, not an empty dictionary, when the control is unknown; callers must tell
        /// the two apart.
        /// </summary>
        public Dictionary<decimal, uint> GetSupportedValueDictionary(uint controlId)
        {
            var result = new Dictionary<decimal, uint>();
            AcpiHardwareControlData foundControl = this.acpiHardwareInit.AvailableControls.FirstOrDefault(p => p.ControlId == controlId);

            if (foundControl == null)
            {
                return null;
            }

            foreach (var controlSetting in foundControl.SupportedValues)
            {
                // The indexer overwrites on a repeated display value, so the last hardware value
                // listed for it wins.
                result[controlSetting.DisplayValue] = controlSetting.HardwareValue;
            }

            return result;
        }

        /// <summary>
        /// Reverse of FindHardwareValue. Zero is returned both for an unknown control and for an
        /// unmatched display value, so a real hardware value of 0 cannot be told apart from a miss.
        /// </summary>
        public uint FindDataValue(uint controlId, decimal value)
        {
            AcpiHardwareControlData foundControl = this.acpiHardwareInit.AvailableControls.FirstOrDefault(p => p.ControlId == controlId);

            if (foundControl == null)
            {
                return 0;
            }

            // Matching uses decimal equality, which ignores scale: 1.0 and 1.00 match the same
            // setting.
            var controlSetting = foundControl.SupportedValues.FirstOrDefault(p => p.DisplayValue.Equals(value));

            if (controlSetting == null)
            {
                return 0;
            }

            return controlSetting.HardwareValue;
        }

        /// <summary>
        /// This method is used to request the system watchdog to trigger a restart, for the purpose of loading the new requested
        /// control values.
        /// </summary>
        public void PerformSmiRestart()
        {
            // The restart manager is armed first so the app starts again after reboot; its failure
            // is only logged and the reboot is still attempted.
            try
            {
                IRestartManager restartManager = IoC.Resolve<IRestartManager>();
                restartManager.StartOnReboot(true);
            }
            catch (Exception e)
            {
                Log.LogError(e + "Exception interacting with restart manager");
            }

            try
            {
                ISystemMethods systemMethods = IoC.Resolve<ISystemMethods>();
                systemMethods.Reboot();
            }
            catch (Exception e)
            {
                Log.LogError(e + "Exception restarting the system");
            }
        }

        /// <summary>
        /// Writes one row per knob in the shared table format under a "[BIOS]" header.
        /// </summary>
        public string DumpControls()
        {
            var biosInputItems = new List<BiosDeviceInput>();

            foreach (var item in this.TunableControls)
            {
                var smiItem = new BiosDeviceInput();
                smiItem.Id                       = item.Id;
                smiItem.Flags                    = item.Flags;
                smiItem.Default                  = item.DefaultBiosValue;
                smiItem.MaxData                  = item.MaxBiosValue;
                smiItem.MinData                  = item.MinBiosValue;
                smiItem.MinDisplay               = item.MinDisplayValue;
                smiItem.MaxDisplay               = item.MaxDisplayValue;
                smiItem.Precision                = item.Precision;
                smiItem.NumItems                 = item.ValueCount;
                // The realtime value is not known here, so -1 fills that column.
                smiItem.RealtimeActiveValue      = -1;
                // A knob with no SMI read keeps uint.MaxValue, which casts to -1 in this int
                // column.
                smiItem.SmiActiveValue           = (int)item.ActiveBiosValue;

                biosInputItems.Add(smiItem);
            }

            string result = "[BIOS]\r\n";
            result += TableReader<BiosDeviceInput>.WriteItems(biosInputItems);

            return result;
        }

        /// <summary>
        /// The initialization routine that uses the HardwareAccess and data entries to cobble together a set of valid BctKnobs in the TunableControls collection
        /// that represents actual values read from / to be written to the SMI device.
        /// </summary>
        [InjectionMethod]
        public void Initialize()
        {
            // Any exception aborts the rest of the loop and is only logged, leaving the collection
            // with the knobs added so far.
            try
            {
                Log.LogImportant("Initializing TunableControlsModel");

                IList<AcpiMethodCallRecord> acpiHwRecord = this.acpiHardwareRecording.AcpiHardwareRecord;

                Contract.Assert(acpiHwRecord != null, "ACPI hardware record must not be null");

                Log.LogInformation("Retrieving record for GetAvailalableControls call");
                IEnumerable<AcpiControlInfo> controlInfo = null;
                Log.LogInformation($"Num records raw: {this.smiHardwareRecording.SmiHardwareRecord?.Count ?? 0}");

                // Built once before the loop; an empty list is returned when no SMI read record
                // exists or it fails to parse.
                var smiEntryList = this.GenerateSmiEntryList();

                // When GetAvailableControls is missing, failed or unparsable, no knobs are created
                // and TunableControls stays empty.
                if (TryParseGetAvailableControls(acpiHwRecord, out controlInfo))
                {
                    foreach (var control in controlInfo)
                    {
                        // uint.MaxValue marks the active values as not yet read; they stay so when
                        // SMI gives no single entry for this control.
                        var knob = new BctKnob
                        {
                            Id = control.Id,
                            Precision = control.Precision,
                            MinDisplayValue = control.MinimumDisplayValue,
                            MaxDisplayValue = control.MaximumDisplayValue,
                            MinBiosValue = control.MinimumBiosValue,
                            MaxBiosValue = control.MaximumBiosValue,
                            ValueCount = control.ValueCount,
                            DefaultBiosValue = control.DefaultValue,
                            DefaultValue = FindHardwareValue(control.Id, control.DefaultValue),
                            Flags = control.Flags,
                            ActiveBiosValue = uint.MaxValue,
                            ActiveValue = uint.MaxValue,
                            IsValid = false
                        };

                        Log.LogInformation($"Control {control.Id}: ValueCount = {control.ValueCount} Default = {control.DefaultValue}");
                        TuningControlData tuningControl = null;

                        try
                        {
                            tuningControl = this.smiHardwareAccessDevice.TuningControls.FirstOrDefault(v => v.ControlId == control.Id);
                        }
                        catch (Exception e)
                        {
                            Log.LogError(e + $"Exception acquiring device via SMI for id: {control.Id}");
                            // A control whose SMI lookup throws is skipped entirely and gets no
                            // knob.
                            continue;
                        }

                        // The active BIOS value is taken only when exactly one SMI entry matches;
                        // zero or several matches leave it at uint.MaxValue.
                        if (smiEntryList.Count(p => p.ControlId == control.Id) == 1)
                        {
                            knob.ActiveBiosValue = smiEntryList.FirstOrDefault(p => p.ControlId == control.Id).SettingValue;
                        }

                        if (tuningControl != null)
                        {
                            knob.ActiveValue = tuningControl.Active;

                            // Validity comes only from BIOS validation of the SMI tuning control;
                            // knobs without one stay invalid.
                            knob.IsValid = ControlValidation.BiosValidation.ValidateControl(tuningControl).IsValid;
                        }
                        else
                        {
                            int tuningCount = smiEntryList.Count(p => p.ControlId == control.Id);

                            // With one SMI entry but no tuning control the value is reported out
                            // of range; any other count, including zero, is reported as duplicate
                            // entries.
                            if (tuningCount == 1)
                            {
                                ControlValidationManager.Add(control.Id, ValidationErrorType.ValueOutOfRange, "The SMI request for this control returned a value that was out of the supported value range.");
                            }
                            else
                            {
                                string msg = string.Format("The SMI request contained {0} entries for this control.", tuningCount);
                                ControlValidationManager.Add(control.Id, ValidationErrorType.DuplicateValues, msg);
                            }

                            knob.ActiveValue = uint.MaxValue;

                            Log.LogError($"No SMI Tuning control found for control: {control.Id}");
                        }

                        var acpiControl = acpiHardwareInit.AvailableControls.FirstOrDefault(v => v.ControlId == control.Id);

                        if (acpiControl != null && acpiControl.SupportedValues != null)
                        {
                            knob.SupportedValues = acpiControl.SupportedValues.Select(v => v.DisplayValue);
                        }

                        // Turbo checks must run before SetupErrors so their validation results are
                        // copied onto this knob.
                        if (ControlIdHelper.CoreMaxTurboRatio.Contains(knob.Id))
                        {
                            ValidateTurboControl(knob.Id);
                        }

                        // Copies every recorded validation result for this id into the knob,
                        // including ones added above.
                        SetupErrors(knob);

                        this.controlCollection.Add(knob);
                    }
                }

                Log.LogImportant("TunableControlsModel Initializing");
            }
            catch (Exception e)
            {
                Log.LogError(e + "Exception initializing tunable controls model");
            }
        }

        /// <summary>
        /// Sub method that ensures that the record collection includes a get available controls call, and if so parses that data to see if it was successful (defined
        /// by the response having a length and data).  Returns false if it is not a valid response.
        /// </summary>
        /// <param name="acpiHwRecord">Enumerable set of records of ACPI calls</param>
        /// <param name="controlInfo">On return, the set of control information for the current system</param>
        /// <returns>Returns whether the ACPI get available controls was defined and the ControlInfo structure was valid</returns>
        private static bool TryParseGetAvailableControls(IEnumerable<AcpiMethodCallRecord> acpiHwRecord, out IEnumerable<AcpiControlInfo> controlInfo)
        {
            Contract.Assert(acpiHwRecord != null, "acpiHwRecord parameter must not be null");

            controlInfo = null;

            // Only the first GetAvailableControls record is used when several were recorded.
            var getControlRecord = acpiHwRecord.FirstOrDefault(v => v.MethodCall == AcpiMethodCallType.GetAvailableControls);

            if (getControlRecord == null)
            {
                Log.LogWarning("There are no records for ACPI calls to GetAvailableControls");
                return false;
            }

            if (getControlRecord.ExceptionThrown != null)
            {
                Log.LogWarning("The record for the ACPI GetAvailableControls indicates it failed");
                return false;
            }

            try
            {
                // controlInfo is left non-null only on a successful parse.
                controlInfo = AcpiHardwareSerialization.FromGetAvailableControls(getControlRecord.ReturnValue);
            }
            catch (Exception e)
            {
                Log.LogWarning("Failed to parse GetAvailableControls record");
                Log.LogWarning(e);
                controlInfo = null;
                return false;
            }

            return true;
        }

        private static void SetupErrors(BctKnob knob)
        {
            // ToList takes a snapshot so the results can be walked twice below.
            var validationResults = ControlValidationManager
                .ValidationResults
                .Where(p => p.Id == knob.Id)
                .ToList();

            validationResults.ForEach(p => knob.ValidationResults.Add(p));

            if (validationResults.Count > 0)
            {
                validationResults.ForEach(p => Trace.WriteLine(p.Description));
            }
        }

        /// <summary>
        /// Iterates the List of SmiRecords (requests to the SMI device) and generates and returns a list
        /// of SMI entries that contain the control ID and value currently set for the respective control.
        /// That list is used to cross reference the ACPI control's available settings to obtain the value
        /// that is currently set, as reported by the SMI device.
        /// </summary>
        /// <returns>A valid list of SmiSettingEntry objects containing the SMI read values</returns>
        private List<SmiSettingEntry> GenerateSmiEntryList()
        {
            // Never returns null, so callers can count and filter without a null check.
            var result = new List<SmiSettingEntry>();

            if (this.smiHardwareRecording.SmiHardwareRecord != null)
            {
                try
                {
                    var smiRecord = this.smiHardwareRecording.SmiHardwareRecord.FirstOrDefault(p => p.MethodCall == SmiMethodCallType.Read);

                    // smiRecord is null when no Read record exists; the NullReferenceException is
                    // caught below and the empty list is returned.
                    if (smiRecord.DataValue != null)
                    {
                        result = SmiHardwareSerialization.FromReadValues(smiRecord.DataValue).ToList();
                    }
                }
                catch (Exception e)
                {
                    Log.LogError(e + "Exception creating SMI entry list");
                }
            }

            return result;
        }

        /// <summary>
        /// Tests platform information against turbo multiplier for the core, flagging the control as unsupported on locked parts of
        /// older processor families, or when the core count does not cover the turbo ratio limit.
        /// </summary>
        /// <param name="controlId">ID representing the max turbo setting</param>
        private void ValidateTurboControl(uint controlId)
        {
            // Locked parts of families below 6 are flagged and skip the core-count check.
            if (!this.platformInfo.IsUnlockedPart && this.platformInfo.ProcessorFamily < ProcessorFamily.SkyLake)
            {
                ControlValidationManager.Add(controlId, ValidationErrorType.Unsupported, "Turbo ratio limit controls are unsupported on locked parts.");
                return;
            }

            // The position of the id in CoreMaxTurboRatio gives the number of active cores it
            // covers less one: index 3 needs at least 4 physical cores.
            int maxTurboSetting = ControlIdHelper.CoreMaxTurboRatio.ToList().IndexOf(controlId);

            if (this.platformInfo.NumPhysicalCpuCores < maxTurboSetting + 1)
            {
                ControlValidationManager.Add(controlId, ValidationErrorType.Unsupported, "This Turbo Ratio Limit is unsupported for the current processor's core count.");
            }
        }
    }
}
