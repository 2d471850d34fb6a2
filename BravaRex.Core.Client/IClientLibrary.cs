using System.Collections.Generic;
using Intel.Overclocking.SDK.Monitoring;
using Intel.Overclocking.SDK.Event;
using Intel.Overclocking.SDK.ServiceInfo;
using Intel.Overclocking.SDK.Tuning;
using Intel.Overclocking.SDK.Profile;

namespace BravaRex.Core.Client
{
    /// <summary>
    /// Primary interface for Client library function.
    /// Initializes service information, tuning and monitoring libraries.
    /// </summary>
    public interface IClientLibrary
    {
        /// <summary>
        /// Gets a value indicating whether this ClientLibrary opened channels
        /// to the UI using directly instance of the libraries.
        /// </summary>
        bool DirectConnect { get; }

        /// <summary>
        /// Gets the interface for querying details about the server system.
        /// </summary>
        IServiceInfoLibrary ServiceInfo { get; }

        /// <summary>
        /// Gets the interface for modifying tuning parameters (such as voltage, 
        /// frequency, multiplier).
        /// </summary>
        ITuningLibrary Tuning { get; }

        /// <summary>
        /// Gets the interface for monitoring system metrics (such as temperature, 
        /// frequency, and multiplier) over time
        /// </summary>
        IMonitoringLibrary Monitoring { get; }

        /// <summary>
        /// Gets the interface for event notifications for clients.
        /// </summary>
        IEventBroadcastLibrary EventBroadcastLibrary { get; }

        /// <summary>
        /// Gets the interface for advanced user profile support. Obtain profile paths.
        /// </summary>
        IProfileLibrary ProfileLibrary { get; }

        /// <summary>
        /// Gets the interface for stress testing.
        /// </summary>
        IClientStressTesting StressTesting { get; }
        
        /// <summary>
        /// Gets the interface for Tuning Profiles.
        /// </summary>
        IClientTuningProfiles Profiles { get; }

        /// <summary>
        /// Initializes the direct connection between the UI and all of the libraries. 
        /// </summary>
        /// <param name="useDirectConnect">True to enable direct connection to native libraries, 
        /// false to default to proxy communication</param>
        /// <param name="simulationFile">Null to talk to real hardware 
        /// specifies a file path for simulation data to read.</param>
        void Initialize(bool useDirectConnect, string simulationFile);

        /// <summary>
        /// Generates a list of items that were not able to be detected automatically.
        /// </summary>
        /// <returns>Returns a list of the stuff we could not detect</returns>
        List<ClientSystemInfoItem> GetAvailableSystemInfo();

        /// <summary>
        /// Obtains the current active set of hardware tuning interfaces
        /// </summary>
        /// <returns>The current set of hardware tuning interfaces</returns>
        List<SystemHardwareItem> GetHardware();

        /// <summary>
        /// Close connections to libraries.
        /// </summary>
        void Close();
    }
}
