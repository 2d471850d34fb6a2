namespace XtuCoreClient
{
    using System;

    using BravaRex.Common;
    using BravaRex.Core.Client;

    /// <summary>
    /// Determines what platform UI (M0/E3/E5/E5v3/correspondingly IV) we are on.
    /// </summary>
    public interface IUiPlatformDetect
    {
        /// <summary>
        /// Gets processor family
        /// </summary>
        ProcessorFamily ProcessorFamily { get; }

        /// <summary>
        /// Gets HWBot support status
        /// </summary>
        bool IsHWBOTSupported { get; }

        /// <summary>
        /// Gets Midnight Canyon Support status
        /// </summary>
        bool IsMidnightCanyonSupported { get; }
    }

    /// <summary>
    /// UiPlatformDetect interfaces object.
    /// </summary>
    public class UiPlatformDetect : IUiPlatformDetect
    {
        /// <summary>
        /// Midnight Canyon override for disabling backend support at runtime.
        /// </summary>
        private bool midnightCanyonSupportEnabled;

        /// <summary>
        /// HWBot override for disabling backend support at runtime.
        /// </summary>
        private bool hwbotSupportEnabled = true;

        /// <summary>
        /// Initializes a new instance of the UiPlatformDetect class.
        /// </summary>
        /// <param name="clientLib">ClientLibrary instance</param>
        /// <param name="registry">Registry instance.</param>
        public UiPlatformDetect(IClientLibrary clientLib, IRegistryAbstraction registry)
        {
            // Context provided by Client Library.
            if (clientLib != null)
            {
                string processorFamily = clientLib.ServiceInfo.Processor.ProcessorFamily();

                // The service's family string is matched against the enum names exactly and with
                // case sensitivity. If several names match, the last one wins.
                foreach (ProcessorFamily family in Enum.GetValues(typeof(ProcessorFamily)))
                {
                    if (processorFamily == family.ToString())
                    {
                        this.ProcessorFamily = family;
                    }
                }
            }

            // The default enum value stands for no match. The assignment only resets it and logs
            // the failure.
            if (this.ProcessorFamily == default(ProcessorFamily))
            {
                Log.LogError("UiPlatformDetect failed to match processor family, returning None");
                this.ProcessorFamily = default(ProcessorFamily);
            }

            if (registry != null)
            {
                // With no registry, Midnight Canyon support stays disabled.
                this.midnightCanyonSupportEnabled = !registry.DisableMidnightCanyonSupport;
            }
        }

        /// <summary>
        /// Gets a value indicating whether HWBot is supported
        /// </summary>
        public bool IsHWBOTSupported
        {
            get
            {
                // This always returns true, because nothing in this class assigns the field.
                return this.hwbotSupportEnabled;
            }
        }

        /// <summary>
        /// Gets a value indicating whether midnight canyon is supported
        /// </summary>
        public bool IsMidnightCanyonSupported
        {
            get
            {
                // Support requires a family whose underlying enum value is above 3, so the order
                // of the enum members matters, as well as the registry override allowing it.
                return (int)this.ProcessorFamily > 3 && this.midnightCanyonSupportEnabled;
            }
        }

        /// <summary>
        /// Gets processor family
        /// </summary>
        public ProcessorFamily ProcessorFamily
        {
            get;
            private set;
        }
    }
}
