// Stand-ins for the driver-backed hardware services and the ICC proxy COM library, which reach a
// device (the IOC BIOS, ACPI and watchdog drivers, the ICC firmware interface) that is not here.
// Each is created as the code creates it; every call to the device fails, as it does where the
// driver is not loaded, and the callers' own error paths run.
using System;
using System.Collections.Generic;
using BravaRex.Common;

namespace BravaRex.HardwareServices
{
    internal static class Device
    {
        internal static Exception Absent(string name)
        {
            return new InvalidOperationException(name + " is not present on this system");
        }
    }

    public class MsrService : IMsrService
    {
        public MsrService(IDriverWrapper driver) { }

        public string Version => throw Device.Absent("The IOC BIOS driver");

        public ulong ReadMsr(uint address) => throw Device.Absent("The IOC BIOS driver");

        public uint[] ReadCpuId(uint leaf) => throw Device.Absent("The IOC BIOS driver");

        public void WriteMsr(uint address, ulong value) => throw Device.Absent("The IOC BIOS driver");
    }

    public class PciHardwareService : IPciHardwareService
    {
        public PciHardwareService(IDriverWrapper driver) { }

        public uint ReadPciData(PciAddress address) => throw Device.Absent("The IOC BIOS driver");

        public void WritePciData(PciAddress address, uint value) => throw Device.Absent("The IOC BIOS driver");
    }

    public class MchBarHardwareService : IMchBarService
    {
        public MchBarHardwareService(IDriverWrapper driver) { }

        public uint ReadMchBarOffset(MchBarOffset offset, int size) => throw Device.Absent("The IOC BIOS driver");

        public void WriteMchBarOffset(MchBarOffset offset, uint value, int size) => throw Device.Absent("The IOC BIOS driver");
    }

    public class OcMailboxService : IOcMailboxService
    {
        public OcMailboxService(IDriverWrapper driver, IMsrService msrService) { }

        public uint ReadMailbox(uint command, uint param1, uint param2) => throw Device.Absent("The IOC BIOS driver");

        public void WriteMailbox(uint command, uint param1, uint param2, uint data) => throw Device.Absent("The IOC BIOS driver");
    }

    public class SmiHardwareService : ISmiHardwareService
    {
        public SmiHardwareService(IDriverWrapper driver) { }

        public byte[] Read() => throw Device.Absent("The IOC BIOS driver");

        public void Write(byte[] data) => throw Device.Absent("The IOC BIOS driver");
    }

    public class AcpiHardwareService : XmlAcpiStub
    {
        public AcpiHardwareService(IDriverWrapper driver) { }
    }

    public class AcpiMonitoringService : XmlAcpiStub
    {
        public AcpiMonitoringService(IDriverWrapper driver) { }
    }

    public class PchWatchdogService : IWatchdogService
    {
        public PchWatchdogService(IDriverWrapper driver) { }

        public bool Failed => throw Device.Absent("The watchdog driver");

        public bool IsEnabled => throw Device.Absent("The watchdog driver");

        public bool IsPostSupportEnabled => throw Device.Absent("The watchdog driver");

        public bool IsRunning => throw Device.Absent("The watchdog driver");

        public TimeSpan MinimumTimeoutPeriod => throw Device.Absent("The watchdog driver");

        public TimeSpan MaximumTimeoutPeriod => throw Device.Absent("The watchdog driver");

        public TimeSpan CurrentCountdownTime => throw Device.Absent("The watchdog driver");

        public TimeSpan TimeoutResolution => throw Device.Absent("The watchdog driver");

        public void StartAtBoot(TimeSpan timeout) => throw Device.Absent("The watchdog driver");

        public void Start(TimeSpan timeout) => throw Device.Absent("The watchdog driver");

        public void Ping() => throw Device.Absent("The watchdog driver");

        public void Stop() => throw Device.Absent("The watchdog driver");
    }

    public class IccProxyService : IIccHardwareService
    {
        public IccProxyService(Interop.IccProxy.IIccProxyClockManipulations proxy) { }

        public IEnumerable<uint> GetClockId(IccClockUsage usage) => throw Device.Absent("The ICC firmware interface");

        public IEnumerable<ulong> GetClockFrequencies(uint clockId) => throw Device.Absent("The ICC firmware interface");

        public ulong ReadRuntimeClockSetting(uint clockId) => throw Device.Absent("The ICC firmware interface");

        public void SetRuntimeClockSetting(uint clockId, ulong frequency) => throw Device.Absent("The ICC firmware interface");
    }
}

namespace Interop.IccProxy
{
    public interface IIccProxyClockManipulations
    {
    }

    /// <summary>
    /// The ICC proxy's COM class: not registered here, so creating it fails.
    /// </summary>
    public class IccProxyClockManipulationsClass : IIccProxyClockManipulations
    {
        public IccProxyClockManipulationsClass()
        {
            throw new System.Runtime.InteropServices.COMException("IccProxyClockManipulations class not registered", unchecked((int)0x80040154));
        }
    }
}
