/*
 * Simulates the hardware services from text. Load splits the text into named sections and parses
 * each known section into in-memory tables under one lock; the next successful Load replaces them
 * whole. The MSR, PCI, MCHBAR, mailbox, SMI, ACPI, monitor and clock methods hold the same lock
 * while they read or change those tables. A lookup of an address, leaf, command, control or clock
 * the file lacks throws InvalidOperationException instead of inventing a value. The writes change
 * only entries the file already lists.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using BravaRex.Common;
using PlatformDetection;

namespace BravaRex.HardwareServices.SystemSimulator
{
    /// <summary>
    /// A whole system from a simulation file (system.txt, the format the system dump writes):
    /// sections separated by lines holding only "@", each a [NAME] line and a table. Reads answer
    /// from the file's data and writes change it.
    /// </summary>
    public class BasicSystemSimulator :
        IMsrService, IPciHardwareService, IMchBarService, IOcMailboxService, ISmiHardwareService,
        IAcpiHardwareService, IAcpiMonitoringService, IIccHardwareService, IWatchdogService, IPlatformDetect
    {
        /// <summary>
        /// Statuses returned by the ACPI methods: 0 for success, and 1 for a missing section, a
        /// missing control or a value out of range.
        /// </summary>
        private const uint StatusSuccess = 0;
        private const uint StatusNotAvailable = 1;

        private readonly object syncRoot = new object();
        /// <summary>
        /// Section names are compared ignoring case, so [bios] and [BIOS] name the same section.
        /// </summary>
        private Dictionary<string, string> sections = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private SimulationOptions options = new SimulationOptions();
        private List<BiosDeviceInput> bios = new List<BiosDeviceInput>();
        private Dictionary<uint, ulong> msrs = new Dictionary<uint, ulong>();
        private Dictionary<uint, uint[]> cpuId = new Dictionary<uint, uint[]>();
        private List<RawOcMailboxCommand> mailbox = new List<RawOcMailboxCommand>();
        private Dictionary<uint, uint> pci = new Dictionary<uint, uint>();
        private Dictionary<uint, uint> mchBar = new Dictionary<uint, uint>();
        private Dictionary<uint, uint> monitors = new Dictionary<uint, uint>();
        private List<RawIccInput> clocks = new List<RawIccInput>();
        private List<ulong> clockFrequencies = new List<ulong>();
        private RawWatchdog watchdog = new RawWatchdog();
        private RawPlatformDetect platform = new RawPlatformDetect();
        private TimeSpan samplingPeriod = TimeSpan.FromSeconds(1);
        private uint smiAddress;

        /// <summary>
        /// Reads a simulation file's text; false when it holds no simulation options or cannot be read.
        /// </summary>
        public bool Load(string text)
        {
            try
            {
                var found = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // The separator regex matches a line holding only @ and optional whitespace.
                // Chunks without a [NAME] line, such as text before the first header, are dropped.
                foreach (var chunk in Regex.Split(text, @"^\s*@\s*$", RegexOptions.Multiline))
                {
                    var header = Regex.Match(chunk, @"^\s*\[([^\]\r\n]+)\]", RegexOptions.Multiline);
                    if (header.Success)
                    {
                        // The section body is everything after the closing bracket. A later
                        // section with the same name replaces an earlier one.
                        found[header.Groups[1].Value.Trim()] = chunk.Substring(header.Index + header.Length);
                    }
                }

                // The text is rejected before any state changes when it has no SIMULATION_OPTIONS
                // section.
                if (!found.ContainsKey("SIMULATION_OPTIONS"))
                {
                    return false;
                }

                lock (this.syncRoot)
                {
                    this.sections = found;
                    // Single throws when the options table has zero or several rows. ToDictionary
                    // below throws on a repeated MSR address, CPUID leaf, PCI address or MCHBAR
                    // offset. The catch turns each of these into a false return.
                    this.options = this.Table<SimulationOptions>("SIMULATION_OPTIONS").Single();
                    this.bios = this.Table<BiosDeviceInput>("BIOS");
                    // A missing SMIADDRESS section leaves the address at 0.
                    this.smiAddress = this.Table<RawSmiAddress>("SMIADDRESS").Select(a => a.Address).FirstOrDefault();
                    this.msrs = this.Table<RawMsr>("MSR").ToDictionary(m => (uint)ParseNumber(m.Address), m => ParseNumber(m.Value));
                    // Each leaf maps to four registers in EAX, EBX, ECX, EDX order, each parsed as
                    // decimal or 0x-prefixed hex.
                    this.cpuId = this.Table<RawCpuId>("CPUID").ToDictionary(c => (uint)ParseNumber(c.Leaf), c => new[] { c.Eax, c.Ebx, c.Ecx, c.Edx }.Select(r => (uint)ParseNumber(r)).ToArray());
                    this.mailbox = this.Table<RawOcMailboxCommand>("OCMAILBOXCOMMANDS");
                    this.pci = this.Table<RawPciAccessData>("PCIDATA").ToDictionary(p => p.Address, p => p.DataValue);
                    this.mchBar = this.Table<RawMchBarData>("MCHBAROFFSET").ToDictionary(m => m.OffsetId, m => m.DataValue);
                    this.clocks = this.Table<RawIccInput>("ICCINPUT");
                    this.clockFrequencies = this.Table<RawIccFrequency>("ICCSUPPORTEDFREQUENCIES").Select(f => f.Frequency).ToList();
                    // Missing WATCHDOG or PLATFORMDETECT sections fall back to default objects, so
                    // the properties below never see null.
                    this.watchdog = this.Table<RawWatchdog>("WATCHDOG").FirstOrDefault() ?? new RawWatchdog();
                    this.platform = this.Table<RawPlatformDetect>("PLATFORMDETECT").FirstOrDefault() ?? new RawPlatformDetect();
                    var period = this.Table<RawAcpiMonitoringPeriod>("ACPIMONITORING").FirstOrDefault();
                    // The file gives the period in milliseconds; without the section it is 1000
                    // ms.
                    this.samplingPeriod = TimeSpan.FromMilliseconds(period == null ? 1000 : period.SamplingPeriod);
                    this.monitors = new Dictionary<uint, uint>();
                    // Each kind ORs a fixed high tag into its usage ids. Example: usage id 3
                    // becomes 0xA1000003 as a thermal monitor and 0xA2000003 as a voltage one.
                    this.AddMonitors("ACPIMONITORINGTHERMAL", 0xA1000000);
                    this.AddMonitors("ACPIMONITORINGVOLTAGE", 0xA2000000);
                    this.AddMonitors("ACPIMONITORINGFAN", 0xA4000000);
                }

                return true;
            }
            catch (Exception e)
            {
                Log.LogError(e + "Could not load the simulation file");
                return false;
            }
        }

        public SimulationOptions GetSimulationOptions()
        {
            return this.options;
        }

        // MSR

        public string Version => "Simulator";

        public ulong ReadMsr(uint address)
        {
            lock (this.syncRoot)
            {
                // An address absent from the MSR section throws rather than reading as 0.
                return Lookup(this.msrs, address, "MSR");
            }
        }

        public uint[] ReadCpuId(uint leaf)
        {
            lock (this.syncRoot)
            {
                // The stored array is cloned, so a caller changing the result cannot alter the
                // simulated CPUID answer.
                return (uint[])Lookup(this.cpuId, leaf, "CPUID leaf").Clone();
            }
        }

        public void WriteMsr(uint address, ulong value)
        {
            lock (this.syncRoot)
            {
                // The lookup only checks that the address exists, so writes cannot add MSRs the
                // file does not list. The whole 64-bit value then replaces the old one.
                Lookup(this.msrs, address, "MSR");
                this.msrs[address] = value;
            }
        }

        // PCI and MCHBAR

        public uint ReadPciData(PciAddress address)
        {
            lock (this.syncRoot)
            {
                return Lookup(this.pci, (uint)address, "PCI address");
            }
        }

        public void WritePciData(PciAddress address, uint value)
        {
            lock (this.syncRoot)
            {
                // As with MSRs, only PCI addresses present in the file can be written.
                Lookup(this.pci, (uint)address, "PCI address");
                this.pci[(uint)address] = value;
            }
        }

        public uint ReadMchBarOffset(MchBarOffset offset, int size)
        {
            lock (this.syncRoot)
            {
                return Mask(Lookup(this.mchBar, (uint)offset, "MCHBAR offset"), size);
            }
        }

        public void WriteMchBarOffset(MchBarOffset offset, uint value, int size)
        {
            lock (this.syncRoot)
            {
                uint old = Lookup(this.mchBar, (uint)offset, "MCHBAR offset");
                uint mask = Mask(uint.MaxValue, size);
                // Only the low size bytes change. Example: old 0x12345678, value 0xAB and size 1
                // store 0x123456AB.
                this.mchBar[(uint)offset] = (old & ~mask) | (value & mask);
            }
        }

        // OC mailbox

        public uint ReadMailbox(uint command, uint param1, uint param2)
        {
            lock (this.syncRoot)
            {
                // The first row whose read command and both parameters match supplies its
                // ExpectedReturn text, parsed as a number.
                return (uint)ParseNumber(this.MailboxCommand(c => c.ReadCommand, command, param1, param2).ExpectedReturn);
            }
        }

        public void WriteMailbox(uint command, uint param1, uint param2, uint data)
        {
            lock (this.syncRoot)
            {
                // The data is stored as hex text in the row matched by write command and
                // parameters. A later ReadMailbox returns it only when that same row also matches
                // the read command.
                this.MailboxCommand(c => c.WriteCommand, command, param1, param2).ExpectedReturn = string.Format("0x{0:X}", data);
            }
        }

        // SMI: the settings block holds the controls that have an SMI value.

        public byte[] Read()
        {
            lock (this.syncRoot)
            {
                // A negative SmiActiveValue marks a control with no SMI setting, and such a
                // control is left out of the block.
                return SmiHardwareSerialization.ToWriteValues(this.bios
                    .Where(b => b.SmiActiveValue >= 0)
                    .Select(b => new SmiSettingEntry { ControlId = b.Id, SettingValue = (uint)b.SmiActiveValue }));
            }
        }

        public void Write(byte[] data)
        {
            lock (this.syncRoot)
            {
                // Entries are applied in order. An unknown control id throws, and the entries
                // before it stay written.
                foreach (var entry in SmiHardwareSerialization.FromReadValues(data))
                {
                    var control = this.bios.FirstOrDefault(b => b.Id == entry.ControlId);
                    if (control == null)
                    {
                        throw new InvalidOperationException(string.Format("The SMI settings block has no control {0}", entry.ControlId));
                    }

                    control.SmiActiveValue = (int)entry.SettingValue;
                }
            }
        }

        // ACPI methods

        public uint SmiAddress => this.smiAddress;

        public byte[] GetAvailableControls(out uint status)
        {
            lock (this.syncRoot)
            {
                // Success depends only on the section being present, so a BIOS section with no
                // rows gives status 0 and an empty list.
                status = this.sections.ContainsKey("BIOS") ? StatusSuccess : StatusNotAvailable;
                return status != StatusSuccess ? null : AcpiHardwareSerialization.ToGetAvailableControls(this.bios.Select(b => new AcpiControlInfo
                {
                    Id = b.Id,
                    Precision = b.Precision,
                    MinimumDisplayValue = b.MinDisplay,
                    MaximumDisplayValue = b.MaxDisplay,
                    MinimumBiosValue = b.MinData,
                    MaximumBiosValue = b.MaxData,
                    ValueCount = b.NumItems,
                    DefaultValue = b.Default,
                    Flags = b.Flags
                }));
            }
        }

        public byte[] GetSupportedDiscreteValues(uint controlId, out uint status)
        {
            lock (this.syncRoot)
            {
                // Each control's values sit in a section named DISCRETE. followed by the decimal
                // id, for example DISCRETE.12.
                var name = "DISCRETE." + controlId.ToString(CultureInfo.InvariantCulture);
                status = this.sections.ContainsKey(name) ? StatusSuccess : StatusNotAvailable;
                return status != StatusSuccess ? null : AcpiHardwareSerialization.ToGetSupportedDiscreteValues(this.Table<AcpiDiscreteValue>(name));
            }
        }

        public byte[] Read(uint controlId, out uint status)
        {
            lock (this.syncRoot)
            {
                // Only controls with a non-negative RealtimeActiveValue can be read or written at
                // run time; the others answer status 1.
                var control = this.bios.FirstOrDefault(b => b.Id == controlId && b.RealtimeActiveValue >= 0);
                status = control != null ? StatusSuccess : StatusNotAvailable;
                return control == null ? null : AcpiHardwareSerialization.ToReadBiosSetting((uint)control.RealtimeActiveValue);
            }
        }

        public uint Write(uint controlId, uint value)
        {
            lock (this.syncRoot)
            {
                var control = this.bios.FirstOrDefault(b => b.Id == controlId && b.RealtimeActiveValue >= 0);
                // The bounds are the control's MinData and MaxData, both inclusive. A rejected
                // value leaves the control unchanged.
                if (control == null || value < control.MinData || value > control.MaxData)
                {
                    return StatusNotAvailable;
                }

                control.RealtimeActiveValue = (int)value;
                return StatusSuccess;
            }
        }

        public byte[] GetXmpProfile(uint profile, out uint status)
        {
            lock (this.syncRoot)
            {
                // Profiles come from sections XMP.1, XMP.2 and so on, named by the decimal profile
                // number.
                var name = "XMP." + profile.ToString(CultureInfo.InvariantCulture);
                status = this.sections.ContainsKey(name) ? StatusSuccess : StatusNotAvailable;
                return status != StatusSuccess ? null : AcpiHardwareSerialization.ToGetXmpProfile(this.Table<RawXmpInput>(name)
                    .Select(x => new AcpiXmpValue { ControlId = x.Id, Precision = x.Precision, DisplayValue = x.DisplayValue }));
            }
        }

        // ACPI monitoring

        public TimeSpan SamplingPeriod => this.samplingPeriod;

        public IEnumerable<uint> GetSupportedMonitors()
        {
            lock (this.syncRoot)
            {
                // A copy of the keys is returned, so callers iterate outside the lock.
                return this.monitors.Keys.ToList();
            }
        }

        public uint ReadMonitor(uint monitorId)
        {
            lock (this.syncRoot)
            {
                // Monitor values stay as loaded, because only Load fills this table.
                return Lookup(this.monitors, monitorId, "ACPI monitor");
            }
        }

        // ICC

        public IEnumerable<uint> GetClockId(IccClockUsage usage)
        {
            lock (this.syncRoot)
            {
                return this.clocks.Where(c => c.Usage == usage).Select(c => c.ClockId).ToList();
            }
        }

        public IEnumerable<ulong> GetClockFrequencies(uint clockId)
        {
            lock (this.syncRoot)
            {
                var clock = this.Clock(clockId);
                // The shared frequency list is filtered to this clock's range, both ends
                // inclusive, and sorted ascending. An unknown clock id throws.
                return this.clockFrequencies.Where(f => f >= clock.MinimumFrequency && f <= clock.MaximumFrequency).OrderBy(f => f).ToList();
            }
        }

        public ulong ReadRuntimeClockSetting(uint clockId)
        {
            lock (this.syncRoot)
            {
                return this.Clock(clockId).CurrentFrequency;
            }
        }

        public void SetRuntimeClockSetting(uint clockId, ulong frequency)
        {
            // The frequency must equal one of the listed values exactly.
            if (!this.GetClockFrequencies(clockId).Contains(frequency))
            {
                throw new InvalidOperationException(string.Format("Clock {0} does not support {1}", clockId, frequency));
            }

            lock (this.syncRoot)
            {
                this.Clock(clockId).CurrentFrequency = frequency;
            }
        }

        // Watchdog

        public bool Failed => this.watchdog.Failed;

        public bool IsEnabled => this.watchdog.Enabled;

        public bool IsPostSupportEnabled => this.watchdog.PostEnabled;

        public bool IsRunning => this.watchdog.Running;

        public TimeSpan MinimumTimeoutPeriod => TimeSpan.FromSeconds(this.watchdog.MinimumTimeout);

        public TimeSpan MaximumTimeoutPeriod => TimeSpan.FromSeconds(this.watchdog.MaximumTimeout);

        public TimeSpan CurrentCountdownTime => TimeSpan.FromSeconds(this.watchdog.CountdownTime);

        public TimeSpan TimeoutResolution => TimeSpan.FromSeconds(this.watchdog.TimeoutResolution);

        public void StartAtBoot(TimeSpan timeout)
        {
            // StartAtBoot arms the countdown for the next boot through PostEnabled, while Start
            // sets Running. Both store the timeout in whole seconds, truncated, so 90.7 s becomes
            // 90.
            this.CheckTimeout(timeout);
            this.watchdog.PostEnabled = true;
            this.watchdog.CountdownTime = (int)timeout.TotalSeconds;
        }

        public void Start(TimeSpan timeout)
        {
            this.CheckTimeout(timeout);
            this.watchdog.Running = true;
            this.watchdog.CountdownTime = (int)timeout.TotalSeconds;
        }

        public void Ping()
        {
            // Ping changes no state; it fails only when the watchdog is not running.
            if (!this.watchdog.Running)
            {
                throw new InvalidOperationException("The watchdog is not running");
            }
        }

        public void Stop()
        {
            // Stop clears both the running countdown and the one armed for boot.
            this.watchdog.Running = false;
            this.watchdog.PostEnabled = false;
        }

        // Platform

        public bool IsiGfxPresent => this.platform.IsiGfxPresent;


        private static ulong ParseNumber(string text)
        {
            text = text.Trim();
            // Example: 0x1AD parses as 429 and 42 with surrounding spaces as 42. Any other text,
            // or a value beyond ulong's range, throws.
            return text.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                ? ulong.Parse(text.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture)
                : ulong.Parse(text, CultureInfo.InvariantCulture);
        }

        private static TValue Lookup<TValue>(Dictionary<uint, TValue> values, uint key, string kind)
        {
            TValue value;
            if (!values.TryGetValue(key, out value))
            {
                throw new InvalidOperationException(string.Format("The simulated system has no {0} 0x{1:X}", kind, key));
            }

            return value;
        }

        private static uint Mask(uint value, int size)
        {
            // size is a byte count: 1 keeps 0xFF, 2 keeps 0xFFFF, 3 keeps 0xFFFFFF and 4 or more
            // keeps all bits. A size of 0 gives a mask of 0.
            return size >= 4 ? value : value & ((1u << (8 * size)) - 1);
        }

        private List<T> Table<T>(string name) where T : new()
        {
            string text;
            // A missing section reads as an empty table, so every section but SIMULATION_OPTIONS
            // is optional.
            return this.sections.TryGetValue(name, out text) ? TableReader<T>.ReadItems(text) : new List<T>();
        }

        private void AddMonitors(string name, uint kind)
        {
            foreach (var monitor in this.Table<RawAcpiMonitor>(name))
            {
                // A repeated usage id within one section overwrites the earlier monitor.
                this.monitors[kind | monitor.UsageId] = monitor.CurrentValue;
            }
        }

        private RawOcMailboxCommand MailboxCommand(Func<RawOcMailboxCommand, string> command, uint value, uint param1, uint param2)
        {
            // Rows are parsed on each call in file order. A row that cannot be parsed throws
            // FormatException once it is reached.
            var found = this.mailbox.FirstOrDefault(c => ParseNumber(command(c)) == value && ParseNumber(c.Param1) == param1 && ParseNumber(c.Param2) == param2);
            if (found == null)
            {
                throw new InvalidOperationException(string.Format("The simulated OC mailbox has no command 0x{0:X} ({1}, {2})", value, param1, param2));
            }

            return found;
        }

        private RawIccInput Clock(uint clockId)
        {
            var clock = this.clocks.FirstOrDefault(c => c.ClockId == clockId);
            if (clock == null)
            {
                throw new InvalidOperationException(string.Format("The simulated system has no clock {0}", clockId));
            }

            return clock;
        }

        private void CheckTimeout(TimeSpan timeout)
        {
            // Both bounds are inclusive and come from the watchdog table in seconds.
            if (!this.watchdog.Enabled || timeout < this.MinimumTimeoutPeriod || timeout > this.MaximumTimeoutPeriod)
            {
                throw new InvalidOperationException(string.Format("The watchdog cannot count down {0}", timeout));
            }
        }
    }

    /// <summary>
    /// The system's restart while the system is simulated: the simulated system keeps its state.
    /// </summary>
    public class SimulatedSystemMethods : ISystemMethods
    {
        public void Reboot()
        {
            // The restart only writes a log entry; no tables are reloaded and no watchdog flags
            // change.
            Log.LogImportant("Simulated system restart requested");
        }
    }
}
