/*
 * Defines bit-flag kinds of CPU monitor and an interface that starts monitors for a flag
 * combination, then exposes their readings as properties.
 */
using System;

namespace BravaRex.HardwareServices
{
    /// <summary>
    /// Each member is a distinct bit, so kinds combine with OR, e.g. ActiveCoreCount |
    /// ThrottlePercent gives 0x0A.
    /// </summary>
    [Flags]
    public enum CpuMonEnum
    {
        None = 0x00,
        ActiveLogicalProcCount = 0x01,
        ActiveCoreCount = 0x02,
        TurboBoostFreq = 0x04,
        ThrottlePercent = 0x08,
        GraphicsFrequency = 0x10
    }

    /// <summary> Provides applications with access to cpu metrics such as temperature and
    /// clock speed.
    /// </summary>
    public interface IHardwareMonitorService
    {
        uint ActiveCoreCount { get; }
        uint ActiveLogicalProcCount { get; }
        CpuMonEnum EnabledMonitors { get; }
        float ThrottlePercent { get; }
        ulong TurboBoostFrequency { get; }
        ulong GraphicsFrequency { get; }

        Array ReadCpuThermals();

        void StartMonitor(CpuMonEnum hardwareMonitorType);

        void StopMonitor();
    }
}
