using System.Collections.Generic;
using BravaRex.Common;

namespace BravaRex.XtuApplication
{
    public class ProposableTuningControl : TuningControlData
    {
        public ProposableTuningControl()
        {
        }

        /// <summary>
        /// Value awaiting activation, kept apart from the control's applied state.
        /// </summary>
        public decimal Proposed { get; set; }
        public bool Enabled { get; set; }
    }

    public interface IMonitoring
    {
        /// <summary>
        /// Available sensors.
        /// </summary>
        IEnumerable<HardwareMonitorData> AvailableControls { get; }
        /// <summary>
        /// Sensors are periodically read. This returns current state.
        /// </summary>
        Dictionary<uint, decimal> CurrentValues { get; }
        /// <summary>
        /// Starts sensor reading
        /// </summary>
        void Start();
        /// <summary>
        /// Stop sensor reading.
        /// </summary>
        void Stop();
        /// <summary>
        /// Is sensor reading currently running.
        /// </summary>
        bool IsRunning { get; }
    }

    public interface IServiceInformation
    {
        /// <summary>
        /// Get service external information. API version, service version.
        /// </summary>
        Dictionary<string, string> GetServiceInformation();

        /// <summary>
        /// Find out watchdog service state.
        /// </summary>
        bool IsWatchdogRunning();
    }

    public interface ITuning
    {
        IEnumerable<ProposableTuningControl> AvailableControls { get; }

        /// <summary>
        /// Returns the per-control outcome of the proposal through proposalDelta, and reports
        /// through requiresReboot whether the proposal needs a restart.
        /// </summary>
        bool ProposeChange(IList<TuningProposal> proposal, out IList<TuningProposalResult> proposalDelta, out bool requiresReboot);

        bool ActivateChanges(bool forceReboot);

        /// <summary>
        /// Hands back, through changeList, the entries of the proposals that are being dropped.
        /// </summary>
        void DiscardChanges(out IList<TuningProposalResult> changeList);

        void Reboot();

        /// <summary>
        /// Each inner list is one memory profile, given as the set of control values it would
        /// propose.
        /// </summary>
        List<List<TuningProposal>> GetXmpProfiles();
    }

    /// <summary>
    /// Value type, so copies are independent; equality is not overridden, as the suppression notes.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1815:OverrideEqualsAndOperatorEqualsOnValueTypes", Justification = "Structs are currently not compared")]
    public struct TuningProposal
    {
        public uint ControlId;
        public decimal ProposedValue;
    }

    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1815:OverrideEqualsAndOperatorEqualsOnValueTypes", Justification = "Structs are currently not compared")]
    public struct TuningProposalResult
    {
        public uint ControlId;
        public decimal ProposedValue;
        public bool Enabled;
    }

}
