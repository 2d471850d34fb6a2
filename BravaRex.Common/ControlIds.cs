using System;
using System.Collections.Generic;

namespace BravaRex.Common
{
    /// <summary>
    /// The tuning control ids that the code names. 0, 6, 19 and 20 are read by number
    /// (DerivedControls): the maximum non-turbo ratio, the memory clock, the memory multiplier and
    /// the QPI multiplier.
    /// </summary>
    public enum TuningControlId : uint
    {
        ProcessorClock = 1,
        EistControl = 2,
        CoreTurboBoostEnable = 3,
        CoreTurboVoltage = 4,
        OverrideTurboVoltage = 5,
        UncoreTurboVoltage = 7,
        CurrentBclkToUncoreMultiplierMapping = 8,
        MemoryClockToBclkRatioDy0 = 9,
        NehalemPowerLimitOneEnable = 10,
        NehalemTdc = 11,
        NehalemTdp = 12,
        NehalemTurboVoltageOffset = 13,
        SandybridgeGfxCoreLim = 14,
        SandybridgeGfxCoreLimitEnable = 15,
        SandybridgeGfxCoreVidLockEnable = 16,
        SandybridgeIaCoreLim = 17,
        SandybridgeIaCoreLimitEnable = 18,
        SandybridgeIaCoreVidLockEnable = 21,
        SandybridgePackageLongLimit = 22,
        SandybridgePackagePowerLimitEnable = 23,
        SandybridgePackageShortLimit = 24,
        SandybridgePackageShortTermLimitEnable = 25,
        SandybridgePackageShortTime = 26,
        SandybridgePackageTdp = 27,
        Core0TurboBoost = 29,
        Core1TurboBoost = 30,
        Core2TurboBoost = 31,
        Core3TurboBoost = 32,
        Core4TurboBoost = 33,
        Core5TurboBoost = 34,
        RunTimeTurboOverride = 63
    }

    public static class ControlIdHelper
    {
        /// <summary>
        /// The turbo ratio limit controls, by the number of active cores they cover less one.
        /// </summary>
        public static readonly IEnumerable<uint> CoreMaxTurboRatio = new uint[]
        {
            (uint)TuningControlId.Core0TurboBoost,
            (uint)TuningControlId.Core1TurboBoost,
            (uint)TuningControlId.Core2TurboBoost,
            (uint)TuningControlId.Core3TurboBoost,
            (uint)TuningControlId.Core4TurboBoost,
            (uint)TuningControlId.Core5TurboBoost
        };

        public static bool IsTurboRatioControl(uint controlId)
        {
            return ((ICollection<uint>)CoreMaxTurboRatio).Contains(controlId);
        }

        public static string ControlIdToControlName(uint controlId)
        {
            return Enum.IsDefined(typeof(TuningControlId), controlId)
                ? ((TuningControlId)controlId).ToString()
                : "Unknown Control";
        }

        public static string ControlIdToString(uint controlId)
        {
            return string.Format("{0} ({1})", ControlIdToControlName(controlId), controlId);
        }
    }

    public static class MonitorIdHelper
    {
        /// <summary>
        /// A monitor id's top byte tells its kind (A1 thermal, A2 voltage, A4 fan); the rest is its number.
        /// </summary>
        public static string MonitorIdToMonitorName(uint monitorId)
        {
            switch (monitorId & 0xff000000)
            {
                case 0xa1000000: return string.Format("Thermal {0}", monitorId & 0x00ffffff);
                case 0xa2000000: return string.Format("Voltage {0}", monitorId & 0x00ffffff);
                case 0xa4000000: return string.Format("Fan {0}", monitorId & 0x00ffffff);
                default: return string.Format("Monitor 0x{0:X}", monitorId);
            }
        }
    }
}
