/*
 * Builds one text dump of the running system, from which validation profiles can be created. Dump
 * calls each helper in turn, and every helper resolves its service or model from the IoC container
 * and writes its tables through TableReader or the model's own dump method. Each helper except the
 * SMI one also reports through an out flag whether its part succeeded. A failing helper returns an
 * empty string and a false flag, so its tables are left out and the matching simulation option is
 * off. The text holds a SIMULATION_OPTIONS table, then the hardware tables, each opened by an '@'
 * separator line, then the validation errors.
 */
using BctCore.Interfaces;
using Intel.Overclocking.SDK.XtuMetadata;
using BravaRex.Common;
using BravaRex.HardwareAccess;
using BravaRex.HardwareServices;
using BravaRex.HardwareServices.SystemSimulator;
using PlatformDetection;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace BctCore.Models
{
    /// <summary>
    /// This publicly exposed class will support creating validation profiles from a system dump file.
    /// </summary>
    public static class SystemDumpModel
    {
        /// <summary>
        /// Handles the dumping the simulation options and data tables required to support creating
        /// validation profiles.
        /// </summary>
        /// <returns>Returns the file content that should be written to disk.</returns>
        public static string Dump()
        {
            // Tables are gathered in a separate builder because the options table, written ahead
            // of them, takes its values from the flags the helpers return.
            var fileContent = new StringBuilder();

            try
            {
                // Sections appear in the order the helpers are called here; a helper that fails
                // adds nothing, not even its separator.
                var tableText = new StringBuilder();
                
                // Dump simulation tables
                tableText.Append(DumpSmiAddressTable());

                bool simulateMsrFlag;
                tableText.Append(DumpMsrTable(out simulateMsrFlag));

                bool simulateMailboxFlag;
                tableText.Append(DumpMailboxTable(out simulateMailboxFlag));

                bool simulateAcpiFlag;
                tableText.Append(DumpAcpiTable(out simulateAcpiFlag));

                bool simulateWatchdogFlag;
                tableText.Append(DumpWatchdogTable(out simulateWatchdogFlag));

                bool simulatePlatFlag;
                tableText.Append(DumpPlatformDetectionTable(out simulatePlatFlag));

                bool simulateAcpiMonFlag;
                tableText.Append(DumpAcpiMonitorTables(out simulateAcpiMonFlag));

                bool simulateMchBarsFlag;
                tableText.Append(DumpMchBarTables(out simulateMchBarsFlag));

                bool simulatePciFlag;
                tableText.Append(DumpPciTables(out simulatePciFlag));

                bool simulateIccFlag;
                tableText.Append(DumpIccSimulationTables(out simulateIccFlag));

                // The SMI dump returns no flag, so SMI and realtime ACPI simulation follow the
                // ACPI table result; restart simulation is always on.
                var simOptions = new SimulationOptions()
                    {
                        SimulateAcpiTables = simulateAcpiFlag,
                        SimulateMsr = simulateMsrFlag,
                        SimulateRealtimeAcpi = simulateAcpiFlag,
                        SimulateSmi = simulateAcpiFlag,
                        SimulatePlatformDetect = simulatePlatFlag,
                        SimulateWatchdog = simulateWatchdogFlag,
                        SimulateAcpiMonitoring = simulateAcpiMonFlag,
                        SimulateMchBarOffsetData = simulateMchBarsFlag,
                        SimulatePciData = simulatePciFlag,
                        SimulateIcc = simulateIccFlag,
                        SimulateRestart = true,
                        SimulateOcMailbox = simulateMailboxFlag
                    };

                fileContent.Append("[SIMULATION_OPTIONS]\r\n");
                fileContent.Append(TableReader<SimulationOptions>.WriteItems(new List<SimulationOptions>() { simOptions }));
                //Append other tables
                fileContent.Append(tableText.ToString());
                // Add the dump seperator
                fileContent.Append("\r\n\r\n@\r\n\r\n");

                // dump validation errors
                fileContent.Append("[VALIDATION_ERRORS]\r\n");
                // DumpErrors has no catch of its own, so an exception there, like one while
                // writing the options table, reaches the catch below.
                fileContent.Append(DumpErrors());
            }
            catch (Exception ex)
            {
                // On any exception that reaches this catch, the caller gets only "ERROR: "
                // followed by the exception text, and none of the tables gathered so far.
                return string.Format("ERROR: {0}", ex.ToString());
            }

            // Return the dump string
            return fileContent.ToString();
        }

        /// <summary>
        /// Writes an ICCINPUT table with one row per core clock, holding its current, lowest and
        /// highest supported frequency, and an ICCSUPPORTEDFREQUENCIES table listing every
        /// frequency any core clock supports.
        /// </summary>
        private static string DumpIccSimulationTables(out bool simulateFlag)
        {
            IIccHardwareService iccService;
            StringBuilder tableText = new StringBuilder();
            List<RawIccInput> iccInputs = new List<RawIccInput>();
            List<ulong> iccSupportedFreqs = new List<ulong>();

            try
            {
                iccService = IoC.Resolve<IIccHardwareService>();
                var ids = iccService.GetClockId(IccClockUsage.CpuCore);
                foreach (var id in ids)
                {
                    // An empty frequency list makes Min and Max throw, which drops both ICC tables
                    // and clears the flag.
                    var frequencies = iccService.GetClockFrequencies(id);
                    var currentCoreFreq = iccService.ReadRuntimeClockSetting(id);

                    iccInputs.Add(new RawIccInput()
                    {
                        ClockId = id,
                        Usage = IccClockUsage.CpuCore,
                        CurrentFrequency = currentCoreFreq,
                        MinimumFrequency = frequencies.Min(),
                        MaximumFrequency = frequencies.Max()
                    });

                    // Union keeps one copy of each frequency in first-seen order: {100, 200} then
                    // {200, 300} gives {100, 200, 300}.
                    iccSupportedFreqs = iccSupportedFreqs.Union(frequencies).ToList();
                }

                // ICC Information
                tableText.Append("\r\n\r\n@\r\n\r\n");
                tableText.Append("[ICCINPUT]\r\n");
                tableText.Append(TableReader<RawIccInput>.WriteItems(iccInputs));

                // Supported ICC Frequencies
                tableText.Append("\r\n\r\n@\r\n\r\n");
                tableText.Append("[ICCSUPPORTEDFREQUENCIES]\r\n");
                // Each distinct frequency becomes one single-column row.
                tableText.Append(TableReader<RawIccFrequency>.WriteItems(iccSupportedFreqs.Select(v => new RawIccFrequency() { Frequency = v }).ToList()));

                simulateFlag = true;

                return tableText.ToString();
            }
            catch
            {
                simulateFlag = false;
                return string.Empty;
            }
        }

        /// <summary>
        /// Writes an MCHBAROFFSET table with one row per MchBarOffset enum value, each read by
        /// passing 4 along with the offset.
        /// </summary>
        private static string DumpMchBarTables(out bool simulateFlag)
        {
            IMchBarService mchBarService;
            StringBuilder tableText = new StringBuilder();
            List<RawMchBarData> mchBarData = new List<RawMchBarData>();

            try
            {
                mchBarService = IoC.Resolve<IMchBarService>();
                foreach (var id in Enum.GetValues(typeof(MchBarOffset)))
                {
                    // A read that throws only skips that offset; the flag is cleared only when
                    // resolving the service or writing the table fails.
                    try
                    {
                        mchBarData.Add(new RawMchBarData()
                        {
                            OffsetId = (uint)id,
                            DataValue = mchBarService.ReadMchBarOffset((MchBarOffset)id, 4)
                        });
                    }
                    catch
                    {
                    }
                }

                // MchBar Offset Data
                tableText.Append("\r\n\r\n@\r\n\r\n");
                tableText.Append("[MCHBAROFFSET]\r\n");
                tableText.Append(TableReader<RawMchBarData>.WriteItems(mchBarData));

                simulateFlag = true;

                return tableText.ToString();
            }
            catch
            {
                simulateFlag = false;
                return string.Empty;
            }
        }

        /// <summary>
        /// Writes a PCIDATA table of reads for the PciAddress enum values that apply to the
        /// detected processor family.
        /// </summary>
        private static string DumpPciTables(out bool simulateFlag)
        {
            IPlatformInformation platInfo;
            IPciHardwareService pciService;
            StringBuilder tableText = new StringBuilder();
            List<RawPciAccessData> pciData = new List<RawPciAccessData>();

            try
            {
                platInfo = IoC.Resolve<IPlatformInformation>();
                pciService = IoC.Resolve<IPciHardwareService>();

                foreach (var id in Enum.GetValues(typeof(PciAddress)))
                {
                    // As with MCHBAR offsets, a failed family check or read skips just that
                    // address.
                    try
                    {
                        var doRead = false;
                        // Voltage and BaseFreq are read only on SkyLake or KabyLake, BGVoltage and
                        // BGFreq only on CoffeeLake, and every other address on any family.
                        if ((PciAddress)id == PciAddress.Voltage || (PciAddress)id == PciAddress.BaseFreq)
                        {
                            if (platInfo.ProcessorFamily == ProcessorFamily.SkyLake ||
                                platInfo.ProcessorFamily == ProcessorFamily.KabyLake)
                            {
                                doRead = true;
                            }
                        }
                        else if ((PciAddress)id == PciAddress.BGVoltage || (PciAddress)id == PciAddress.BGFreq)
                        {
                            if (platInfo.ProcessorFamily == ProcessorFamily.CoffeeLake)
                            {
                                doRead = true;
                            }
                        }
                        else
                        {
                            doRead = true;
                        }

                        if (doRead)
                        {
                            pciData.Add(new RawPciAccessData()
                            {
                                Address = (uint)id,
                                DataValue = pciService.ReadPciData((PciAddress)id)
                            });
                        }
                    }
                    catch
                    {
                    }
                }

                // PCI Data
                tableText.Append("\r\n\r\n@\r\n\r\n");
                tableText.Append("[PCIDATA]\r\n");
                tableText.Append(TableReader<RawPciAccessData>.WriteItems(pciData));

                simulateFlag = true;
                return tableText.ToString();
            }
            catch
            {
                simulateFlag = false;
                return string.Empty;
            }
        }

        /// <summary>
        /// Writes the ACPI monitoring sampling period, then thermal, voltage and fan tables. Each
        /// table is built from the monitor details whose Id has every bit of that table's selector
        /// mask set; an Id carrying several selectors' bits lands in each matching table.
        /// </summary>
        private static string DumpAcpiMonitorTables(out bool simulateFlag)
        {
            StringBuilder table;
            IHardwareMonitorDebug monitorDebug;
            try
            {
                table = new StringBuilder();

                monitorDebug = IoC.Resolve<IHardwareMonitorDebug>("Acpi");

                // With no monitor details, nothing is written and ACPI monitoring simulation is
                // turned off.
                if (monitorDebug.MonitorDetails.Count() == 0)
                {
                    simulateFlag = false;
                    return string.Empty;
                }

                // Acpi Monitoring
                table.Append("\r\n\r\n@\r\n\r\n");
                table.Append("[ACPIMONITORING]\r\n");
                table.Append("|SamplingPeriod|\r\n");
                // The period is written as its total milliseconds, so a one-second period appears
                // as |1000|.
                table.Append("|" + monitorDebug.SamplingPeriod.TotalMilliseconds + "|");

                // Acpi Monitoring Thermal
                var monitorSupportItems = monitorDebug.MonitorDetails
                                                            .Where(v => (v.Id & 0xA1000000) == 0xA1000000)
                                                            .Select(t => new RawAcpiMonitor() { UsageId = (t.Id & 0x5EFFFFFF), UniqueId = 0, CurrentValue = (uint)((t.Value + 273.15M) * 10.0M) });

                // In each thermal row, UsageId is the Id with the selector bits cleared, since
                // 0x5EFFFFFF clears exactly the bits of 0xA1000000. Its value is (Value + 273.15)
                // × 10, truncated, so 45.0 becomes 3181.
                table.Append("\r\n\r\n@\r\n\r\n");
                table.Append("[ACPIMONITORINGTHERMAL]\r\n");
                table.Append(TableReader<RawAcpiMonitor>.WriteItems(monitorSupportItems.ToList()));

                // Acpi Monitoring Voltage
                monitorSupportItems = monitorDebug.MonitorDetails
                                                            .Where(v => (v.Id & 0xA2000000) == 0xA2000000)
                                                            .Select(t => new RawAcpiMonitor() { UsageId = (t.Id & 0x5DFFFFFF), UniqueId = 0, CurrentValue = (uint)Math.Abs(t.Value * 1000.0M) });
                // Voltage rows clear the 0xA2000000 bits in the same way and store the absolute
                // value times 1000, truncated, so -1.2345 becomes 1234.
                table.Append("\r\n\r\n@\r\n\r\n");
                table.Append("[ACPIMONITORINGVOLTAGE]\r\n");
                table.Append(TableReader<RawAcpiMonitor>.WriteItems(monitorSupportItems.ToList()));

                // Acpi Monitoring Fan
                monitorSupportItems = monitorDebug.MonitorDetails
                                                            .Where(v => (v.Id & 0xA4000000) == 0xA4000000)
                                                            .Select(t => new RawAcpiMonitor() { UsageId = (t.Id & 0x5BFFFFFF), UniqueId = 0, CurrentValue = (uint)t.Value });
                // Fan rows clear the 0xA4000000 bits and truncate the value, so 1500.7 becomes
                // 1500. A value in any of these tables that truncates below zero or above the uint
                // range throws during ToList, which drops every ACPI monitoring table and clears
                // the flag.
                table.Append("\r\n\r\n@\r\n\r\n");
                table.Append("[ACPIMONITORINGFAN]\r\n");
                table.Append(TableReader<RawAcpiMonitor>.WriteItems(monitorSupportItems.ToList()));

                simulateFlag = true;
                return table.ToString();
            }
            catch
            {
                simulateFlag = false;
                return string.Empty;
            }
        }

        /// <summary>
        /// Writes a one-row PLATFORMDETECT table holding only the IsiGfxPresent value.
        /// </summary>
        private static string DumpPlatformDetectionTable(out bool simulateFlag)
        {
            try
            {
                var tableText = new StringBuilder();

                var platformDetect = IoC.Resolve<IPlatformDetect>();
                var rawPlatDetect = new RawPlatformDetect();
                rawPlatDetect.IsiGfxPresent = platformDetect.IsiGfxPresent;

                tableText.Append("\r\n\r\n@\r\n\r\n");
                tableText.Append("[PLATFORMDETECT]\r\n");

                tableText.Append(TableReader<RawPlatformDetect>.WriteItems(new List<RawPlatformDetect> { rawPlatDetect }));

                simulateFlag = true;
                return tableText.ToString();
            }
            catch 
            {
                simulateFlag = false;
                return string.Empty;
            }
        }

        private static string DumpWatchdogTable(out bool simulateFlag)
        {
            try
            {
                var tableText = new StringBuilder();

                var watchdog = IoC.Resolve<IWatchdogService>();
                var rawWatchdog = new RawWatchdog();
                rawWatchdog.Failed = watchdog.Failed;
                rawWatchdog.Enabled = watchdog.IsEnabled;
                rawWatchdog.PostEnabled = watchdog.IsPostSupportEnabled;
                rawWatchdog.Running = watchdog.IsRunning;
                // The timeout periods are cast to whole seconds, dropping any fraction, so 1.9
                // seconds is stored as 1.
                rawWatchdog.MinimumTimeout = (int)watchdog.MinimumTimeoutPeriod.TotalSeconds;
                rawWatchdog.MaximumTimeout = (int)watchdog.MaximumTimeoutPeriod.TotalSeconds;
                rawWatchdog.CountdownTime = (int)watchdog.CurrentCountdownTime.TotalSeconds;
                rawWatchdog.TimeoutResolution = (int)watchdog.TimeoutResolution.TotalSeconds;

                tableText.Append("\r\n\r\n@\r\n\r\n");
                tableText.Append("[WATCHDOG]\r\n");

                tableText.Append(TableReader<RawWatchdog>.WriteItems(new List<RawWatchdog> { rawWatchdog }));

                simulateFlag = true;
                return tableText.ToString();
            }
            catch
            {
                simulateFlag = false;
                return string.Empty;
            }
        }

        /// <summary>
        /// This method will dump the ACPI table structure required to populate the tunable controls.
        /// </summary>
        /// <returns>Returns a string that has the ACPI table contents.</returns>
        private static string DumpAcpiTable(out bool simulationFlag)
        {
            // Try and dump the current Acpi Control states
            try
            {
                var tableText = new StringBuilder();

                // The tunable controls dump comes first, then one DISCRETE section per recorded
                // call, then the XMP profile tables. An exception at any point discards all three
                // and clears the flag.
                var acpiControlModel = IoC.Resolve<ITunableControlsModel>();
                tableText.Append("\r\n\r\n@\r\n\r\n");
                tableText.Append(acpiControlModel.DumpControls());

                // Dump the simulation data
                var acpiAccess = IoC.Resolve<IAcpiHardwareRecording>();

                // Every matching record adds its own section, so repeated calls for one
                // implementation type give repeated sections. A null record list makes this loop
                // throw, which empties the whole ACPI dump.
                foreach (AcpiMethodCallRecord record in acpiAccess.AcpiHardwareRecord)
                {
                    // only dump the supported discrete value reads
                    if (record.MethodCall == AcpiMethodCallType.GetSupportedDiscreteValues)
                    {
                        tableText.Append("\r\n\r\n@\r\n\r\n");
                        tableText.Append($"[DISCRETE.{record.ImplementationType}]\r\n");

                        // A call recorded with no return value still gets a section header,
                        // followed by an empty table.
                        var discreteValues = record.ReturnValue != null ? AcpiHardwareSerialization.FromGetSupportedDiscreteValues(record.ReturnValue) : new List<AcpiDiscreteValue>();
                        var dumpValues = new List<DiscreteValueDump>();
                        foreach(AcpiDiscreteValue discreteValue in discreteValues)
                        {
                            dumpValues.Add(new DiscreteValueDump { BiosValue = discreteValue.BiosValue, DisplayValue = discreteValue.DisplayValue });
                        }

                        tableText.Append(TableReader<DiscreteValueDump>.WriteItems(dumpValues));
                    }
                }

                var xmpModel = IoC.Resolve<IXmpProfilesModel>();
                tableText.Append("\r\n\r\n@\r\n\r\n");
                tableText.Append(xmpModel.DumpControls());

                simulationFlag = true;
                return tableText.ToString();
            }
            catch
            {
                simulationFlag = false;
                return string.Empty;
            }
        }

        /// <summary>
        /// This method will dump the MSR table required to populate the tunable controls.
        /// </summary>
        /// <returns>Returns a string that has the MSR table contents.</returns>
        private static string DumpMsrTable(out bool simulationFlag)
        {
            // Try and dump the current MSR states
            try
            {
                var tableText = new StringBuilder();

                // The MSR flag is cleared when the model can't be resolved or ReadCpuInfo throws.
                var msrControlModel = IoC.Resolve<IMsrModel>();
                tableText.Append("\r\n\r\n@\r\n\r\n");
                tableText.Append(msrControlModel.ReadCpuInfo());

                simulationFlag = true;
                return tableText.ToString();
            }
            catch
            {
                simulationFlag = false;
                return string.Empty;
            }
        }

        /// <summary>
        /// This method will dump the OC mailbox table required to populate the tunable controls.
        /// </summary>
        /// <returns>Returns a string that has the OC mailbox table contents.</returns>
        private static string DumpMailboxTable(out bool simulationFlag)
        {
            // Try and dump the current OC mailbox states
            try
            {
                var tableText = new StringBuilder();

                // This follows the same pattern as the MSR table and drives the OC mailbox
                // simulation option.
                var ocMailboxModel = IoC.Resolve<IOcMailboxModel>();
                tableText.Append("\r\n\r\n@\r\n\r\n");
                tableText.Append(ocMailboxModel.ReadCpuInfo());

                simulationFlag = true;
                return tableText.ToString();
            }
            catch
            {
                simulationFlag = false;
                return string.Empty;
            }
        }

        /// <summary>
        /// This method will dump the SMI address table.
        /// </summary>
        /// <returns>Returns a string that has the SMI table contents.</returns>
        private static string DumpSmiAddressTable()
        {
            // Try and dump the SMI address
            try
            {
                var tableText = new StringBuilder();

                // Writes a one-column table holding the SMI address. On failure the section is
                // omitted, and since there is no flag, the simulation options are unaffected.
                var acpiHw = IoC.Resolve<IAcpiHwInit>();
                tableText.Append("\r\n\r\n@\r\n\r\n");

                // Create the header
                tableText.Append("[SMIADDRESS]");
                tableText.Append("\r\n|Address|\r\n");
                tableText.Append("|" + acpiHw.SmiAddress.ToString() + "|");

                return tableText.ToString();
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Get the validation errors
        /// </summary>
        /// <returns>Returns a string that has the validation errors.</returns>
        private static string DumpErrors()
        {
            // Knob metadata is loaded here to give each error a readable name.
            KnobMetadataManager metadataManager = new KnobMetadataManager();
            metadataManager.Initialize();

            StringBuilder errorSb = new StringBuilder();
            // Errors are listed by ascending control Id. Each entry is a header line, the Id, the
            // error and its description, then a dashed divider.
            foreach (ControlValidationResult validationError in ControlValidationManager.ValidationResults.OrderBy(p => p.Id))
            {
                string id = string.Empty;
                KnobMetadata knob;
                // A known knob's name is used, or an empty name when its Name is null; an unknown
                // Id takes the name ControlIdHelper derives from it.
                if (metadataManager.TryGetKnob(validationError.Id, out knob))
                {
                    id = string.Format("{0} ({1}) {2}", HexHelper.CreateHexDisplay(validationError.Id), validationError.Id, knob.Name ?? string.Empty);
                }
                else
                {
                    id = string.Format("{0} ({1}) {2}", HexHelper.CreateHexDisplay(validationError.Id), validationError.Id, ControlIdHelper.ControlIdToControlName(validationError.Id));
                }

                errorSb.Append(id + "\r\n");
                errorSb.Append("Error Id: " + validationError.Id.ToString() + "\r\n");
                errorSb.Append("Error: " + validationError.Error + "\r\n");
                errorSb.Append("Description: " + validationError.Description + "\r\n");
                errorSb.Append("\r\n\r\n-------------------------\r\n\r\n");
            }

            // Every '@' in the text becomes a space, so error text can't produce the character the
            // dump uses to separate sections.
            string errors = errorSb.Replace('@', ' ').ToString();
            return errors;
        }

        /// <summary>
        /// This is the row type TableReader writes for each DISCRETE section, pairing a BIOS value
        /// with its display value.
        /// </summary>
        public class DiscreteValueDump
        {
            /// <summary>
            /// This is the value as represented by the BIOS.
            /// </summary>
            public uint BiosValue { get; set; }

            /// <summary>
            /// This is the the value as displayed to the user.
            /// </summary>
            public int DisplayValue { get; set; }
        }
    }
}
