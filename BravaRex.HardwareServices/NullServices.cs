using System;
using System.Collections.Generic;
using System.Linq;

namespace BravaRex.HardwareServices
{
    // The services that stand when no driver is loaded: reads answer zero or nothing, writes change nothing.

    public class NullMsrService : IMsrService
    {
        public string Version => string.Empty;

        public ulong ReadMsr(uint address) => 0;

        /// <summary>
        /// A new zeroed array of four is made on each call, so the EAX, EBX, ECX and EDX slots all
        /// read 0 and a caller that changes one cannot affect later answers.
        /// </summary>
        public uint[] ReadCpuId(uint leaf) => new uint[4];

        public void WriteMsr(uint address, ulong value) { }
    }

    public class NullPciService : IPciHardwareService
    {
        public uint ReadPciData(PciAddress address) => 0;

        public void WritePciData(PciAddress address, uint value) { }
    }

    public class NullMchbarService : IMchBarService
    {
        public uint ReadMchBarOffset(MchBarOffset offset, int size) => 0;

        public void WriteMchBarOffset(MchBarOffset offset, uint value, int size) { }
    }

    public class NullOcMailboxService : IOcMailboxService
    {
        public uint ReadMailbox(uint command, uint param1, uint param2) => 0;

        public void WriteMailbox(uint command, uint param1, uint param2, uint data) { }
    }

    public class NullWatchdogService : IWatchdogService
    {
        public bool Failed => false;

        public bool IsEnabled => false;

        public bool IsPostSupportEnabled => false;

        public bool IsRunning => false;

        public TimeSpan MinimumTimeoutPeriod => TimeSpan.Zero;

        public TimeSpan MaximumTimeoutPeriod => TimeSpan.Zero;

        public TimeSpan CurrentCountdownTime => TimeSpan.Zero;

        public TimeSpan TimeoutResolution => TimeSpan.Zero;

        public void StartAtBoot(TimeSpan timeout) { }

        public void Start(TimeSpan timeout) { }

        public void Ping() { }

        public void Stop() { }
    }

    /// <summary>
    /// Stands for the SMI settings block when no driver reaches it: it holds what was last written.
    /// </summary>
    public class XmlSmiStub : ISmiHardwareService
    {
        /// <summary>
        /// Before any Write the block is empty, which SmiHardwareSerialization.FromReadValues
        /// parses as no entries, since 0 bytes is a whole number of 8-byte records.
        /// </summary>
        private byte[] settings = new byte[0];

        /// <summary>
        /// A copy is returned so a caller that edits the array cannot change the stored block
        /// without calling Write.
        /// </summary>
        public byte[] Read() => (byte[])this.settings.Clone();

        public void Write(byte[] data)
        {
            // The stub stores a copy, so later changes to the caller's array do not reach the
            // stored block.
            this.settings = (byte[])data.Clone();
        }
    }

    /// <summary>
    /// Stands for the ACPI methods and sensors when no driver reaches them: no method answers
    /// (status 1) and there are no sensors.
    /// </summary>
    public class XmlAcpiStub : IAcpiHardwareService, IAcpiMonitoringService
    {
        /// <summary>
        /// Every ACPI method here reports this status and returns null data.
        /// </summary>
        private const uint NotAvailable = 1;

        public TimeSpan SamplingPeriod => TimeSpan.FromSeconds(1);

        public uint SmiAddress => 0;

        public byte[] GetAvailableControls(out uint status)
        {
            status = NotAvailable;
            // Callers must check the status before parsing, because
            // AcpiHardwareSerialization.Records throws InvalidDataException on a null buffer.
            return null;
        }

        public byte[] GetSupportedDiscreteValues(uint controlId, out uint status)
        {
            status = NotAvailable;
            return null;
        }

        public byte[] Read(uint controlId, out uint status)
        {
            status = NotAvailable;
            return null;
        }

        public uint Write(uint controlId, uint value) => NotAvailable;

        public byte[] GetXmpProfile(uint profile, out uint status)
        {
            status = NotAvailable;
            return null;
        }

        public IEnumerable<uint> GetSupportedMonitors() => Enumerable.Empty<uint>();

        public uint ReadMonitor(uint monitorId)
        {
            // No id can be valid here, because GetSupportedMonitors lists none, so every read
            // throws.
            throw new InvalidOperationException(string.Format("No ACPI monitor 0x{0:X}", monitorId));
        }
    }
}
