using System;
using System.Collections.Generic;
using BravaRex.Common;

namespace BravaRex.HardwareAccessInterfaces
{
    /// <summary>
    /// A device that offers tuning controls: the BIOS through ACPI or SMI, or the processor in real time.
    /// </summary>
    public interface IHardwareAccessDevice
    {
        IEnumerable<TuningControlData> TuningControls { get; }

        /// <summary>
        /// Whether a write takes effect at once (else at the next boot).
        /// </summary>
        bool IsRealTimeDevice { get; }

        /// <summary>
        /// Whether this device knows the controls' default values.
        /// </summary>
        bool SuppliesDefaultValue { get; }

        WriteResult Write(uint controlId, decimal value);
    }

    public interface IHardwareMonitorAccess
    {
        IEnumerable<HardwareMonitorData> AvailableMonitors { get; }

        void StartMonitors();

        void StopMonitors();

        decimal GetMonitorCurrentValue(uint monitorId);
    }

    public interface IMsrAccess
    {
        ulong ReadMsr(BravaRex.HardwareAccess.MsrFieldId field);

        /// <summary>
        /// What CPUID answers for the leaf: EAX, EBX, ECX and EDX.
        /// </summary>
        List<uint> ReadCpuInfo(uint leaf);
    }
}

namespace BravaRex.HardwareAccess
{
    public interface IWriteSteppingConfiguration
    {
    }

    public interface IWriteStepping
    {
    }

    public interface IAuxiliaryWatchdogFlag
    {
    }

    /// <summary>
    /// A control's value as the BIOS stores it and as it is shown.
    /// </summary>
    public class AcpiHardwareControlSetting
    {
        public uint HardwareValue { get; set; }

        public decimal DisplayValue { get; set; }
    }

    public class AcpiHardwareControlData
    {
        public uint ControlId { get; set; }

        public uint DefaultValue { get; set; }

        public List<AcpiHardwareControlSetting> SupportedValues { get; set; }
    }

    /// <summary>
    /// The controls the BIOS offers through ACPI, read once at start.
    /// </summary>
    public interface IAcpiHwInit
    {
        IEnumerable<AcpiHardwareControlData> AvailableControls { get; }

        uint SmiAddress { get; }
    }

    public interface IPlatformInformation
    {
        ProcessorFamily ProcessorFamily { get; }

        ProcessorModel ProcessorModel { get; }

        bool IsUnlockedPart { get; }

        int NumPhysicalCpuCores { get; }

        int NumLogicalCpuCores { get; }

        ulong MicrocodeUpdate { get; }

        int NumAllowedOCTurboBins { get; }

        bool EistIsEnabled { get; }

        bool TurboIsEnabled { get; }
    }

    public class MailboxFieldInfo
    {
        public string Name { get; set; }

        public uint ReadCommand { get; set; }

        public uint WriteCommand { get; set; }

        public uint Param1 { get; set; }

        public uint Param2 { get; set; }

        public int Shift { get; set; }

        public uint Mask { get; set; }
    }

    public interface IOcMailboxAccess
    {
        bool IsMailboxValidForThisPlatform(uint field);

        MailboxFieldInfo GetFieldInfo(uint field);

        uint ReadWholeMailboxValue(uint field);

        uint ReadMailboxValue(uint field);
    }

    public interface IXmpDataAccess
    {
        IEnumerable<XmpControlData> Profile1Values { get; }

        IEnumerable<XmpControlData> Profile2Values { get; }
    }

    public class IccFrequencyMapping
    {
        public decimal DisplayFrequency { get; set; }

        public decimal WriteFrequency { get; set; }

        public IEnumerable<decimal> MatchFrequencies { get; set; }
    }

    public class IccClockData
    {
        public uint ControlId { get; set; }

        public uint IccClockId { get; set; }

        public decimal CurrentValue { get; set; }

        public ulong CurrentClockValue { get; set; }

        public decimal BootValue { get; set; }

        public ulong BootClockValue { get; set; }

        public IEnumerable<IccFrequencyMapping> SupportedFrequencies { get; set; }
    }

    public interface IIccTuningAccess
    {
        IEnumerable<IccClockData> SupportedClocks { get; }

        bool WriteClock(uint controlId, decimal value);
    }

    public interface IWatchdogAccess
    {
        bool WatchdogPresent { get; }

        bool Failed { get; }

        bool Running { get; }

        void StartWatchdogTimer();

        void StartWatchdogTimerDuringNextBoot();
    }

    public class HardwareMonitorDetail
    {
        public uint Id { get; set; }

        public uint HardwareValue { get; set; }

        public decimal Value { get; set; }
    }

    public interface IHardwareMonitorDebug
    {
        TimeSpan SamplingPeriod { get; }

        IEnumerable<HardwareMonitorDetail> MonitorDetails { get; }

        IEnumerable<HardwareMonitorDetail> PerformRead();
    }

    /// <summary>
    /// One value of an XMP memory profile.
    /// </summary>
    public class XmpControlData
    {
        public uint ControlId { get; set; }

        public uint Precision { get; set; }

        public int Value { get; set; }

        public decimal FormattedValue { get; set; }
    }
}
