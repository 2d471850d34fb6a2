using System.Collections.Generic;
using BravaRex.Core.Client;

namespace Intel.Overclocking.SDK.Tuning
{
    /// <summary>
    /// The SDK's tuning: the controls, proposals and their activation (TuningConnection).
    /// </summary>
    public interface ITuningLibrary
    {
        void Initialize();

        List<ClientTuningControl> GetAvailableControls();

        bool ProposeChange(List<ClientTuningProposal> proposals, out List<ClientTuningProposalResult> proposalDelta, out bool requiresReboot);

        bool ApplyChanges(bool forceRestart);

        /// <summary>
        /// Proposes the one control's value and applies it; ocReset tells that a restart is needed.
        /// </summary>
        bool Tune(uint id, decimal value, out bool ocReset);
    }

    /// <summary>
    /// The ids of the settings that the client reads by name: tuning controls, and the monitors
    /// that share their id space.
    /// </summary>
    public enum TuningSettingsId : uint
    {
        ProcessorClock = 1,
        ProcessorTemperature = 2,
        TurboFrequencyMHz = 4,
        HostClockRatio = 28,
        TwoCoreTurboRatioLimit = 30,
        FourCoreTurboRatioLimit = 32,
        SixCoreTurboRatioLimit = 34,
        RuntimeTurboOverride = 63
    }

    public static class TuningLibrary
    {
        public static ITuningLibrary Instance { get; } = new TuningConnection();
    }
}
