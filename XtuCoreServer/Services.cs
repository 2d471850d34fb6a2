/*
 * Adapts the core's tuning, monitoring and service-information objects to the contracts that
 * clients call over WCF, copying each internal record into the contract's data class. Each service
 * forwards to the object it was constructed with; apart from that mapping, the only extra work is
 * MonitoringService starting the poller when a client connects. TuningService is single-instance
 * with ConcurrencyMode.Single, so tuning calls run one at a time, while the monitoring and
 * service-information services allow concurrent calls. ActivationOrdering sorts the changed
 * controls by id before they are written.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using BravaRex.Common;
using BravaRex.XtuApplication;

namespace BravaRex.Core.Service
{
    /// <summary>
    /// The tuning service over XtuTuning.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Single)]
    public class TuningService : IXtuTuning
    {
        private readonly ITuning tuning;

        public TuningService(ITuning tuning)
        {
            this.tuning = tuning;
        }

        public bool Connect()
        {
            return true;
        }

        public List<uint> GetControlIds()
        {
            // The ids come in the order that AvailableControls yields them.
            return this.tuning.AvailableControls.Select(c => c.ControlId).ToList();
        }

        public XtuTuningControl GetControl(uint id)
        {
            // The control is looked up by id on each call. An unknown id throws, and WCF returns
            // that to the client as a fault.
            var control = this.tuning.AvailableControls.FirstOrDefault(c => c.ControlId == id);
            if (control == null)
            {
                throw new ArgumentOutOfRangeException(nameof(id), id, "No such control");
            }

            // ReadOnly is the inverse of Settable. A control whose SupportedValues is null gets an
            // empty list, so clients see Count == 0 rather than null.
            return new XtuTuningControl
            {
                Id = control.ControlId,
                ActiveValue = control.Active,
                DefaultValue = control.Default,
                ProposedValue = control.Proposed,
                BootValue = control.AtBoot,
                SupportedValues = (control.SupportedValues ?? Enumerable.Empty<decimal>()).ToList(),
                RequiresReboot = control.RebootRequired,
                ReadOnly = !control.Settable,
                Enabled = control.Enabled
            };
        }

        public bool ProposeChange(List<XtuTuningProposal> proposals, out List<XtuTuningProposalResult> proposalDelta, out bool requiresReboot)
        {
            IList<TuningProposalResult> results;
            // Each client proposal becomes a TuningProposal carrying only the id and value. The
            // core's acceptance flag and reboot flag are passed back unchanged.
            bool accepted = this.tuning.ProposeChange(
                proposals.Select(p => new TuningProposal { ControlId = p.Id, ProposedValue = p.Value }).ToList(),
                out results,
                out requiresReboot);
            // If the core gives null results, proposalDelta is null too, because Results passes
            // null through.
            proposalDelta = Results(results);
            return accepted;
        }

        public bool ApplyChanges(bool forceRestart)
        {
            // forceRestart is passed through as is; the contract's ApplyChanges is the core's
            // ActivateChanges.
            return this.tuning.ActivateChanges(forceRestart);
        }

        public void DiscardChanges(out List<XtuTuningProposalResult> changeList)
        {
            IList<TuningProposalResult> results;
            // The discarded controls come back through changeList, mapped as in ProposeChange.
            this.tuning.DiscardChanges(out results);
            changeList = Results(results);
        }

        public List<List<XtuTuningProposal>> GetXmpProfiles()
        {
            // Each XMP profile becomes its own list, keeping both the profile order and the entry
            // order; for example, two profiles of three settings give two lists of three
            // proposals.
            return this.tuning.GetXmpProfiles()
                .Select(profile => profile.Select(p => new XtuTuningProposal { Id = p.ControlId, Value = p.ProposedValue }).ToList())
                .ToList();
        }

        public void Restart()
        {
            // Forwards to the core's Reboot without checking for pending changes.
            this.tuning.Reboot();
        }

        private static List<XtuTuningProposalResult> Results(IList<TuningProposalResult> results)
        {
            // The null-conditional operator maps a null list to null rather than to an empty list.
            return results?.Select(r => new XtuTuningProposalResult { Id = r.ControlId, Value = r.ProposedValue, Enabled = r.Enabled }).ToList();
        }
    }

    /// <summary>
    /// The monitoring service over XtuMonitoring: the first client to connect starts the polling.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class MonitoringService : IXtuMonitoring
    {
        private readonly IMonitoring monitoring;

        public MonitoringService(IMonitoring monitoring)
        {
            this.monitoring = monitoring;
        }

        public bool Connect(int processId)
        {
            // The process id is only logged and clients are not tracked, so polling keeps running
            // after clients disconnect and stops only in CoreServer.Stop.
            Log.LogInformation("Monitoring client connected - PID: {0}", processId);
            if (!this.monitoring.IsRunning)
            {
                this.monitoring.Start();
            }

            return true;
        }

        public List<XtuMonitorData> GetMonitorIds()
        {
            return this.monitoring.AvailableControls
                .Select(m => new XtuMonitorData { Id = m.MonitorId, Minimum = m.Minimum, Maximum = m.Maximum })
                .ToList();
        }

        /// <summary>
        /// The monitor's last polled value; a monitor not (yet) polled reads 0, as XtuMonitoring reads it.
        /// </summary>
        public decimal GetValue(uint id)
        {
            decimal value;
            return this.monitoring.CurrentValues.TryGetValue(id, out value) ? value : 0;
        }

        /// <summary>
        /// Does nothing, so a client call succeeds only while the channel is open.
        /// </summary>
        public void Ping()
        {
        }
    }

    /// <summary>
    /// The service information over ServiceInformation.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class ServiceInfoService : IXtuServiceInfo
    {
        private readonly IServiceInformation information;

        public ServiceInfoService(IServiceInformation information)
        {
            this.information = information;
        }

        public bool Connect()
        {
            return true;
        }

        /// <summary>
        /// The item's value, or null where there is no such item.
        /// </summary>
        public string LookupItem(string itemId)
        {
            string value;
            // GetServiceInformation is called afresh on each lookup, and the match uses the
            // returned dictionary's own key comparer.
            return this.information.GetServiceInformation().TryGetValue(itemId, out value) ? value : null;
        }

        public bool IsWatchdogRunning()
        {
            return this.information.IsWatchdogRunning();
        }
    }

    /// <summary>
    /// The order in which changed controls are written: by control id, so the reference clock
    /// (control 1) is written before the ratios that multiply it.
    /// </summary>
    public class ActivationOrdering : IActivationOrdering
    {
        public IEnumerable<ProposableTuningControl> OrderActivation(IEnumerable<ProposableTuningControl> changeList)
        {
            // OrderBy is stable, so controls with the same id keep their relative order. ToList
            // fixes the order once, so it is not sorted again on each enumeration; for example,
            // ids 28, 1 and 30 come out as 1, 28, 30.
            return changeList.OrderBy(c => c.ControlId).ToList();
        }
    }
}
