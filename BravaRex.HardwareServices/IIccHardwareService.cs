using System.Collections.Generic;

namespace BravaRex.HardwareServices
{
    /// <summary>
    /// The clock usages that the ICC library looks clocks up by.
    /// </summary>
    public enum IccClockUsage : uint
    {
        CpuCore = 0
    }

    /// <summary>
    /// Reads and sets the integrated clock controller's clocks.
    /// </summary>
    public interface IIccHardwareService
    {
        IEnumerable<uint> GetClockId(IccClockUsage usage);

        IEnumerable<ulong> GetClockFrequencies(uint clockId);

        ulong ReadRuntimeClockSetting(uint clockId);

        void SetRuntimeClockSetting(uint clockId, ulong frequency);
    }
}
