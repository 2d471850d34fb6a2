using System;
using System.Collections.Generic;

namespace BravaRex.HardwareServices
{
    /// <summary>
    /// Model-specific registers of the processor.
    /// </summary>
    public interface IMsrService
    {
        string Version { get; }

        ulong ReadMsr(uint address);

        /// <summary>
        /// What CPUID answers for the leaf: EAX, EBX, ECX and EDX.
        /// </summary>
        uint[] ReadCpuId(uint leaf);

        void WriteMsr(uint address, ulong value);
    }

    /// <summary>
    /// The PCI configuration values that the tuning reads; some exist on some families only.
    /// </summary>
    public enum PciAddress : uint
    {
        DeviceId = 0x00000000,
        Voltage = 0x00000F10,
        BaseFreq = 0x00000F14,
        BGVoltage = 0x00000F20,
        BGFreq = 0x00000F24
    }

    public interface IPciHardwareService
    {
        uint ReadPciData(PciAddress address);

        void WritePciData(PciAddress address, uint value);
    }

    /// <summary>
    /// Offsets in the memory controller's MCHBAR space that the tuning reads.
    /// </summary>
    public enum MchBarOffset : uint
    {
        MemoryTimings = 0x4000,
        MemoryClockRatio = 0x5E04
    }

    public interface IMchBarService
    {
        uint ReadMchBarOffset(MchBarOffset offset, int size);

        void WriteMchBarOffset(MchBarOffset offset, uint value, int size);
    }

    /// <summary>
    /// The overclocking mailbox: a command with two parameters, answering one value.
    /// </summary>
    public interface IOcMailboxService
    {
        uint ReadMailbox(uint command, uint param1, uint param2);

        void WriteMailbox(uint command, uint param1, uint param2, uint data);
    }

    /// <summary>
    /// The BIOS settings block that a software SMI reads and writes.
    /// </summary>
    public interface ISmiHardwareService
    {
        byte[] Read();

        void Write(byte[] data);
    }

    public enum SmiMethodCallType
    {
        Read,
        Write
    }

    public class SmiMethodCallRecord
    {
        public SmiMethodCallType MethodCall { get; set; }

        public byte[] DataValue { get; set; }

        public Exception ExceptionThrown { get; set; }
    }

    public interface ISmiHardwareRecording
    {
        IList<SmiMethodCallRecord> SmiHardwareRecord { get; }
    }

    /// <summary>
    /// The BIOS's ACPI tuning methods: GACI lists the controls, GDSV a control's discrete values.
    /// </summary>
    public enum AcpiMethodCallType
    {
        GACI = 1,
        GetAvailableControls = GACI,
        GDSV = 2,
        GetSupportedDiscreteValues = GDSV,
        Read = 3,
        Write = 4,
        GXMP = 5,
        GetXmpProfile = GXMP
    }

    public interface IAcpiHardwareService
    {
        /// <summary>
        /// The I/O port that the BIOS takes software SMIs on, as its ACPI tables name it.
        /// </summary>
        uint SmiAddress { get; }

        byte[] GetAvailableControls(out uint status);

        byte[] GetSupportedDiscreteValues(uint controlId, out uint status);

        byte[] Read(uint controlId, out uint status);

        uint Write(uint controlId, uint value);

        /// <summary>
        /// The values of XMP profile 1 or 2.
        /// </summary>
        byte[] GetXmpProfile(uint profile, out uint status);
    }

    /// <summary>
    /// One call to the ACPI methods; ImplementationType is the control id (or XMP profile) the call was for, 0 for GACI.
    /// </summary>
    public class AcpiMethodCallRecord
    {
        public uint ImplementationType { get; set; }

        public AcpiMethodCallType MethodCall { get; set; }

        public byte[] ReturnValue { get; set; }

        public Exception ExceptionThrown { get; set; }

        public long StatusCode { get; set; }

        public uint ErrorCode { get; set; }
    }

    public interface IAcpiHardwareRecording
    {
        IList<AcpiMethodCallRecord> AcpiHardwareRecord { get; }
    }

    /// <summary>
    /// The BIOS's ACPI temperature, voltage and fan sensors.
    /// </summary>
    public interface IAcpiMonitoringService
    {
        TimeSpan SamplingPeriod { get; }

        IEnumerable<uint> GetSupportedMonitors();

        uint ReadMonitor(uint monitorId);
    }

    public interface IWatchdogService
    {
        bool Failed { get; }

        bool IsEnabled { get; }

        bool IsPostSupportEnabled { get; }

        bool IsRunning { get; }

        TimeSpan MinimumTimeoutPeriod { get; }

        TimeSpan MaximumTimeoutPeriod { get; }

        TimeSpan CurrentCountdownTime { get; }

        TimeSpan TimeoutResolution { get; }

        void StartAtBoot(TimeSpan timeout);

        void Start(TimeSpan timeout);

        void Ping();

        void Stop();
    }
}
