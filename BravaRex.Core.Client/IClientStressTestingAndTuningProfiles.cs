using System;
using System.Collections.Generic;

namespace BravaRex.Core.Client
{
    /// <summary>
    /// This selects which test StartTest runs. None is the default value.
    /// </summary>
    public enum StressTestType
    {
        None,
        CpuTest,
        MemoryTest,
        GraphicsTest
    }
    public interface IClientStressTesting
    {
        /// <summary>
        /// Gets the status and results of all stress tests.
        /// </summary>
        StressTestStatus CurrentStatus { get; }

        /// <summary>
        /// Gets all available tests that can be run.
        /// </summary>
        List<StressTestInfo> AvailableTests { get; }

        /// <summary>
        /// Starts the indicated test.
        /// </summary>
        /// <param name="testType">Test to start.</param>
        /// <param name="duration">Duration for the test to run.</param>
        /// <param name="performFrequencyChecks">Whether the test should check to make sure that the CPU is reaching
        /// expected frequencies.</param>
        /// <param name="throttleRead">Whether throttle detection</param>
        bool StartTest(StressTestType testType, TimeSpan duration, bool performFrequencyChecks, bool throttleRead);

        /// <summary>
        /// Cancels the active test.
        /// </summary>
        void CancelTest();
    }

    public interface IClientTuningProfiles
    {
        ClientTuningProfile CreateProfile(ClientTuningProfile profile);
        void DeleteProfile(ClientTuningProfile profile);
        List<ClientTuningProfile> GetProfiles();
        /// <summary>
        /// overrideFileLocation is a replacement location for the profile store.
        /// </summary>
        bool Initialize(string overrideFileLocation);
        ClientTuningProfile LoadProfile(Guid id);
        void RenameProfile(Guid profileId, String newName);
        void ShallowUpdate(ClientTuningProfile p);
        void UpdateProfile(ClientTuningProfile profile);
    }
}
