// Stand-in for ChipsetAccessLib, the COM library over the chipset's performance counters (a device
// library that is not in this tree). Its class is not registered here: creating it fails as an
// unregistered COM class does, and HardwareMonitorService's own error path runs.
using System;
using System.Runtime.InteropServices;
using BravaRex.HardwareServices;

namespace ChipsetAccessLib
{
    /// <summary>
    /// The COM interface answers the same members as the service over it.
    /// </summary>
    public interface ICpuPerfMonitor : IHardwareMonitorService
    {
    }

    public class CpuPerfMonitorClass : ICpuPerfMonitor
    {
        private const int ClassNotRegistered = unchecked((int)0x80040154);

        public CpuPerfMonitorClass()
        {
            throw new COMException("CpuPerfMonitor class not registered", ClassNotRegistered);
        }

        public uint ActiveCoreCount => throw new COMException();

        public uint ActiveLogicalProcCount => throw new COMException();

        public CpuMonEnum EnabledMonitors => throw new COMException();

        public float ThrottlePercent => throw new COMException();

        public ulong TurboBoostFrequency => throw new COMException();

        public ulong GraphicsFrequency => throw new COMException();

        public Array ReadCpuThermals() => throw new COMException();

        public void StartMonitor(CpuMonEnum hardwareMonitorType) => throw new COMException();

        public void StopMonitor() => throw new COMException();
    }
}
