using System.Collections.Generic;
using BravaRex.Core.Client;

namespace Intel.Overclocking.SDK.ServiceInfo
{
    /// <summary>
    /// The SDK's service information (ServiceInfoConnection): the system information list and
    /// the processor's facts.
    /// </summary>
    public interface IServiceInfoLibrary
    {
        ISystemInfo ServiceInfo { get; }

        IProcessorInfo Processor { get; }

        void Initialize();
    }

    public interface ISystemInfo
    {
        List<ClientSystemInfoItem> GetAvailableSystemInfo();
    }

    public interface IProcessorInfo
    {
        bool IsIntegratedGraphicsPresent();

        bool IsSystemUnlocked();

        /// <summary>
        /// The processor family's name, or null where the service does not tell it.
        /// </summary>
        string ProcessorFamily();

        uint GetLogicalCpuCoreCount();
    }

    public static class ServiceInfoLibrary
    {
        public static IServiceInfoLibrary Instance { get; } = new ServiceInfoConnection();
    }
}
