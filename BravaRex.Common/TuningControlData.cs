using System.Collections.Generic;

namespace BravaRex.Common
{
    /// <summary>
    /// One tuning control as a hardware access device offers it.
    /// </summary>
    public class TuningControlData
    {
        public uint ControlId { get; set; }

        public decimal Active { get; set; }

        public decimal Default { get; set; }

        /// <summary>
        /// The value the control had when the system started.
        /// </summary>
        public decimal AtBoot { get; set; }

        public IEnumerable<decimal> SupportedValues { get; set; }

        public bool Settable { get; set; }

        public bool RebootRequired { get; set; }
    }

    /// <summary>
    /// The outcome of a write to a hardware access device.
    /// </summary>
    public enum WriteResult
    {
        Success,
        NackReturned,
        Failed
    }

    /// <summary>
    /// The processor models that some rules tell apart.
    /// </summary>
    public enum ProcessorModel
    {
        Unknown,
        Nehalem,
        Asgard,
        AsgardEP,
        AsgardXE
    }

    /// <summary>
    /// Processor families, oldest first: parts of a family below 6 cannot be unlocked.
    /// </summary>
    public enum ProcessorFamily
    {
        Unknown = 0,
        SkyLake = 6,
        KabyLake = 7,
        CoffeeLake = 8
    }
}

namespace BravaRex.Common
{
    public static class VersionInformation
    {
        /// <summary>
        /// The version of the product's assemblies.
        /// </summary>
        public static string Version => typeof(VersionInformation).Assembly.GetName().Version.ToString();
    }

    /// <summary>
    /// One monitor as a hardware monitor access offers it.
    /// </summary>
    public class HardwareMonitorData
    {
        public uint MonitorId { get; set; }

        public decimal Minimum { get; set; }

        public decimal Maximum { get; set; }
    }
}
