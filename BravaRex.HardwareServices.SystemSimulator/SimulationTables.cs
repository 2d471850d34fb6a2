namespace BravaRex.HardwareServices.SystemSimulator
{
    // The rows of the tables of a simulation file (system.txt), as the system dump writes them.

    /// <summary>
    /// Which parts of the system the simulator stands for; the rest use the real services.
    /// </summary>
    public class SimulationOptions
    {
        public bool SimulateAcpiTables { get; set; }

        public bool SimulateMsr { get; set; }

        public bool SimulateRealtimeAcpi { get; set; }

        public bool SimulateSmi { get; set; }

        public bool SimulatePlatformDetect { get; set; }

        public bool SimulateWatchdog { get; set; }

        public bool SimulateAcpiMonitoring { get; set; }

        public bool SimulateMchBarOffsetData { get; set; }

        public bool SimulatePciData { get; set; }

        public bool SimulateIcc { get; set; }

        public bool SimulateRestart { get; set; }

        public bool SimulateOcMailbox { get; set; }
    }

    /// <summary>
    /// One BIOS control: what GACI lists of it, its real-time value (-1: none) and its SMI value (-1: none).
    /// </summary>
    public class BiosDeviceInput
    {
        public uint Id { get; set; }

        public uint Flags { get; set; }

        public uint Default { get; set; }

        public uint MaxData { get; set; }

        public uint MinData { get; set; }

        public int MinDisplay { get; set; }

        public int MaxDisplay { get; set; }

        public uint Precision { get; set; }

        public uint NumItems { get; set; }

        public int RealtimeActiveValue { get; set; }

        public int SmiActiveValue { get; set; }
    }

    public class RawSmiAddress
    {
        public uint Address { get; set; }
    }

    public class RawXmpInput
    {
        public uint Id { get; set; }

        public uint Precision { get; set; }

        public int DisplayValue { get; set; }
    }

    public class RawMsr
    {
        public string Address { get; set; }

        public string Value { get; set; }
    }

    public class RawOcMailboxCommand
    {
        public string ReadCommand { get; set; }

        public string WriteCommand { get; set; }

        public string Param1 { get; set; }

        public string Param2 { get; set; }

        public string ExpectedReturn { get; set; }
    }

    public class RawWatchdog
    {
        public bool Failed { get; set; }

        public bool Enabled { get; set; }

        public bool PostEnabled { get; set; }

        public bool Running { get; set; }

        public int MinimumTimeout { get; set; }

        public int MaximumTimeout { get; set; }

        public int CountdownTime { get; set; }

        public int TimeoutResolution { get; set; }
    }

    public class RawPlatformDetect
    {
        public bool IsiGfxPresent { get; set; }
    }

    /// <summary>
    /// What CPUID answers for one leaf.
    /// </summary>
    public class RawCpuId
    {
        public string Leaf { get; set; }

        public string Eax { get; set; }

        public string Ebx { get; set; }

        public string Ecx { get; set; }

        public string Edx { get; set; }
    }

    public class RawAcpiMonitoringPeriod
    {
        public double SamplingPeriod { get; set; }
    }

    /// <summary>
    /// A sensor reading: thermal in tenths of a kelvin, voltage in millivolts, fan in rpm.
    /// </summary>
    public class RawAcpiMonitor
    {
        public uint UsageId { get; set; }

        public uint UniqueId { get; set; }

        public uint CurrentValue { get; set; }
    }

    public class RawMchBarData
    {
        public uint OffsetId { get; set; }

        public uint DataValue { get; set; }
    }

    public class RawPciAccessData
    {
        public uint Address { get; set; }

        public uint DataValue { get; set; }
    }

    public class RawIccInput
    {
        public uint ClockId { get; set; }

        public IccClockUsage Usage { get; set; }

        public ulong CurrentFrequency { get; set; }

        public ulong MinimumFrequency { get; set; }

        public ulong MaximumFrequency { get; set; }
    }

    public class RawIccFrequency
    {
        public ulong Frequency { get; set; }
    }
}
