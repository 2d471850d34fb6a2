/*
 * Keeps an in-memory list of tunable controls, each holding an Active and a Proposed value, and
 * moves them through propose, discard and activate steps. Initialize must run first: it fills the
 * list from the aggregator, resolves dependencies and refreshes the derived controls.
 * ProposeChange validates a proposal and then sets Proposed values. DiscardChanges resets Proposed
 * to Active. ActivateChanges writes the pending settable controls in the order the ordering
 * service gives, under a watchdog. Each step re-runs dependency resolution and/or derived-control
 * updates on the shared list and reports a delta of changed controls. XMP profile values are
 * turned into proposal lists separately and are not applied here.
 */
using BravaRex.Common;
using BravaRex.HardwareAccess;
using BravaRex.HardwareAccessInterfaces;
using Unity;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace BravaRex.XtuApplication
{
    public interface ITuningAggregation
    {
        IEnumerable<TuningControlData> TuningControls { get; }
        
        /// <summary>
        /// Returns false when the write fails, and ActivateChanges then leaves that control's
        /// Active value as it was. ActivateChanges passes its reboot decision as skipRealTime.
        /// </summary>
        bool Write(uint controlId, decimal value, bool skipRealTime);
    }

    public interface IDependencyResolution
    {
        /// <summary>
        /// Returns items carrying ControlId, Value and Enabled. Initialize and DiscardChanges pass
        /// an empty proposal so that resolution works from the controls' current state alone.
        /// </summary>
        IEnumerable<DependencyItem> ResolveDependencies(IEnumerable<ProposableTuningControl> tuningState, IEnumerable<TuningProposal> tuningProposal);
    }

    public interface IDerivedControls
    {
        IEnumerable<ProposableTuningControl> AvailableControls { get; }

        /// <summary>
        /// Callers turn each returned control into a TuningProposalResult and append it to their
        /// delta; Initialize and ActivateChanges ignore the result.
        /// </summary>
        IEnumerable<ProposableTuningControl> UpdateDerivedControls(IEnumerable<ProposableTuningControl> tuningControls);
    }

    public interface IActivationOrdering
    {
        /// <summary>
        /// ActivateChanges writes the controls in exactly the order this returns.
        /// </summary>
        IEnumerable<ProposableTuningControl> OrderActivation(IEnumerable<ProposableTuningControl> changeList);
    }

    public class XtuTuning : ITuning
    {
        /// <summary>
        /// Holds only non-derived controls; derived ones stay inside derivedControls and are merged
        /// in by AvailableControls. Proposed differs from Active only while a change is pending.
        /// </summary>
        private List<ProposableTuningControl> tuningControls = new List<ProposableTuningControl>();
        private ITuningAggregation tuningAggregator;
        private IDerivedControls derivedControls;
        private ISystemMethods systemMethods;
        private IDependencyResolution dependencyResolution;
        private IWatchdogAccess watchdogAccess;
        private IActivationOrdering activationOrdering;
        private IXmpDataAccess xmpAccess;

        public XtuTuning(
            ITuningAggregation tuningAggregation, 
            IDependencyResolution dependencyResolution,
            IDerivedControls derivedControls,
            ISystemMethods systemMethods,
            IWatchdogAccess watchdogAccess,
            IActivationOrdering activationOrdering,
            IXmpDataAccess xmp)
        {
            Contract.Assert(tuningAggregation != null, "tuningAggregation parameter must not be null");
            Contract.Assert(derivedControls != null, "derivedControls parameter must not be null");
            Contract.Assert(systemMethods != null, "systemMethods parameter must not be null");
            Contract.Assert(dependencyResolution != null, "dependencyResolution parameter must not be null");
            Contract.Assert(watchdogAccess != null, "watchdogAccess parameter must not be null");
            Contract.Assert(activationOrdering != null, "activationOrdering parameter must not be null");
            Contract.Assert(xmp != null, "XMP Access must not be null");

            this.tuningAggregator = tuningAggregation;
            this.derivedControls = derivedControls;
            this.systemMethods = systemMethods;
            this.dependencyResolution = dependencyResolution;
            this.watchdogAccess = watchdogAccess;
            this.activationOrdering = activationOrdering;
            this.xmpAccess = xmp;
        }

        public IEnumerable<ProposableTuningControl> AvailableControls
        {
            get
            {
                // Concat is lazy, so each enumeration shows the current contents of both sources.
                return this.tuningControls.Concat(this.derivedControls.AvailableControls);
            }
        }

        /// <summary>
        /// Unity calls this after constructor injection, which fills the list that all other
        /// members read.
        /// </summary>
        [InjectionMethod]
        public void Initialize()
        {
            Contract.Assert(this.tuningAggregator.TuningControls != null, "Tuning controls collection must not be null");

            Log.LogInformation("Initializing XTU tuning system");

            foreach (var control in this.tuningAggregator.TuningControls)
            {
                Log.LogInformation("Found Control {0}", ControlIdHelper.ControlIdToString(control.ControlId));

                // Proposed and AtBoot start equal to Active, so a new control has no pending
                // change. SupportedValues is copied into a new list.
                var proposedControl = new ProposableTuningControl
                {
                    ControlId = control.ControlId,
                    Settable = control.Settable,
                    RebootRequired = control.RebootRequired,
                    Active = control.Active,
                    Proposed = control.Active,
                    Default = control.Default,
                    AtBoot = control.Active,
                    SupportedValues = new List<decimal>(control.SupportedValues),
                    Enabled = true
                };

                this.tuningControls.Add(proposedControl);
            }

            // When the run-time turbo override is present, every control reported as a turbo ratio
            // control is dropped before dependencies are resolved, so they cannot be proposed.
            if (this.tuningControls.Contains(ctrl => ctrl.ControlId == (uint)TuningControlId.RunTimeTurboOverride))
            {
                Log.LogInformation("Run-time turbo override present: removing all available turbo ratio controls.");
                // Removal happens before dependency resolution, so resolution never sees the turbo
                // ratio controls.
                this.tuningControls.RemoveAll(ctrl => ControlIdHelper.IsTurboRatioControl(ctrl.ControlId));
            }

            Log.LogInformation("Running Dependency Check Now");

            // The returned diff is only logged here; nothing from it is written back.
            var dependencyDiff = this.dependencyResolution.ResolveDependencies(this.tuningControls, Enumerable.Empty<TuningProposal>());

            if (dependencyDiff.Count() > 0)
            {
                Log.LogInformation("The following dependency updates were made during initialization. Non-enable/disable updates will require user activation to resolve.");

                foreach (var item in dependencyDiff)
                {
                    // SingleOrDefault throws if two controls share an id, so ids must be unique.
                    // An id that the resolver reports for an unknown control only produces a
                    // warning.
                    var control = this.tuningControls.SingleOrDefault(v => v.ControlId == item.ControlId);

                    if (control != null)
                    {
                        Log.LogInformation("- {0}: {1} -> {2} ({3})", ControlIdHelper.ControlIdToString(item.ControlId), control.Active, item.Value, item.Enabled ? "Enabled" : "Disabled");
                    }
                    else
                    {
                        Log.LogWarning(
                            "- {0}: {1} ({2}) - This control was reported as updated, but was not found in the tunable controls collection", 
                            ControlIdHelper.ControlIdToString(item.ControlId),
                            item.Value,
                            item.Enabled ? "Enabled" : "Disabled");
                    }
                }
            }

            Log.LogInformation("Initializing derived controls");

            // The returned updates are discarded; only the derived state is refreshed.
            this.derivedControls.UpdateDerivedControls(this.tuningControls);

            Log.LogInformation("Completed initialization of XTU tuning system");
        }

        /// <summary>
        /// Returns up to two lists, with profile 1 before profile 2. A null or empty profile is
        /// skipped, so if profile 1 is empty, index 0 holds profile 2.
        /// </summary>
        public List<List<TuningProposal>> GetXmpProfiles()
        {
            List<List<TuningProposal>> xmpProfiles = new List<List<TuningProposal>>();

            if (this.xmpAccess.Profile1Values != null && this.xmpAccess.Profile1Values.Count() > 0)
            {
                List<TuningProposal> profile1 = new List<TuningProposal>();
                foreach (var prof in this.xmpAccess.Profile1Values)
                {
                    // FormattedValue is not checked against supported values here; that check
                    // happens only if the list is later passed to ProposeChange.
                    profile1.Add(new TuningProposal() { ControlId = prof.ControlId, ProposedValue = prof.FormattedValue });
                }

                xmpProfiles.Add(profile1);
            }

            if (this.xmpAccess.Profile2Values != null && this.xmpAccess.Profile2Values.Count() > 0)
            {
                List<TuningProposal> profile2 = new List<TuningProposal>();
                foreach (var prof in this.xmpAccess.Profile2Values)
                {
                    profile2.Add(new TuningProposal() { ControlId = prof.ControlId, ProposedValue = prof.FormattedValue });
                }

                xmpProfiles.Add(profile2);
            }

            return xmpProfiles;
        }

        public void DiscardChanges(out IList<TuningProposalResult> changeList)
        {
            Log.LogInformation("Discarding Tuning Proposal");

            // ToList captures the changed set before the next line makes every Proposed equal to
            // Active, which would otherwise leave this filter empty.
            var changedControls = this.tuningControls.ToList().Where(v => v.Proposed != v.Active).ToList();
            changedControls.ForEach(v => v.Proposed = v.Active);

            // Dependencies are re-resolved against the restored values, which can change further
            // controls.
            var dependencyDiff = this.dependencyResolution.ResolveDependencies(this.tuningControls, Enumerable.Empty<TuningProposal>());

            var derivedUpdates = this.derivedControls.UpdateDerivedControls(this.tuningControls);

            var derivedDiff = derivedUpdates.Select(v => new TuningProposalResult
            {
                ControlId = v.ControlId,
                ProposedValue = v.Proposed,
                Enabled = v.Enabled
            });

            // The list combines three parts: reverted controls not named in the dependency diff,
            // dependency items for known controls, and derived updates. A dependency item replaces
            // the reverted entry for its control. Example: A and B are reverted and the diff
            // reports B = 5; the list then holds A with its restored value and B = 5.
            changeList =
                changedControls.Where(cli => !dependencyDiff.Contains(d => d.ControlId == cli.ControlId))
                    .Select(ds => new TuningProposalResult
                    {
                        ControlId = ds.ControlId,
                        ProposedValue = ds.Proposed,
                        Enabled = ds.Enabled
                    })
                    .Concat(dependencyDiff.Where(d => this.tuningControls.Contains(v => v.ControlId == d.ControlId))
                            .Select(ddi => new TuningProposalResult
                            {
                                ControlId = ddi.ControlId,
                                ProposedValue = ddi.Value,
                                Enabled = ddi.Enabled
                            }))
                    .Concat(derivedDiff).ToList();
        }

        /// <summary>
        /// Returns true without touching the watchdog when no settable control is pending.
        /// Otherwise it returns false if any write failed.
        /// </summary>
        public bool ActivateChanges(bool forceReboot)
        {
            Log.LogInformation("Activating Proposed Changes; ForceReboot = {0}", forceReboot);

            // Non-settable controls are never written, even when their Proposed value differs from
            // Active.
            var changedControls = this.tuningControls.Where(v => v.Proposed != v.Active && v.Settable);
            var containsReboot = changedControls.Contains(v => v.RebootRequired);

            if (changedControls.Count() == 0)
            {
                return true;
            }

            var changeOrdering = this.activationOrdering.OrderActivation(changedControls);

            var blindApply = forceReboot;
            // forceReboot alone is enough to treat the activation as reboot-bound. Example:
            // forceReboot false and one changed control with RebootRequired gives needsReboot
            // true.
            var needsReboot = blindApply || containsReboot;

            // The watchdog is armed before any write, either for the next boot or immediately.
            if (needsReboot)
            {
                this.watchdogAccess.StartWatchdogTimerDuringNextBoot();
            }
            else
            {
                this.watchdogAccess.StartWatchdogTimer();
            }

            Log.LogInformation("Proposal changes {0} control(s), and {1} a reboot", changedControls.Count(), needsReboot ? "requires" : "does not require");

            var writeResult = true;
            bool operationStatus;

            foreach (var entry in changeOrdering)
            {
                Log.LogInformation("- {0} -> {1}", ControlIdHelper.ControlIdToString(entry.ControlId), entry.Proposed);

                // needsReboot is passed as skipRealTime to the write.
                operationStatus = this.tuningAggregator.Write(entry.ControlId, entry.Proposed, needsReboot);

                if (operationStatus == false)
                {
                    Log.LogError("- Write Failed for {0}", ControlIdHelper.ControlIdToString(entry.ControlId));
                }
                else
                {
                    // Active advances only on success, so a failed control stays pending for the
                    // next activation or discard.
                    entry.Active = entry.Proposed;
                }

                // A failure clears the result but does not stop the remaining writes.
                writeResult = writeResult && operationStatus;
            }            

            this.derivedControls.UpdateDerivedControls(this.tuningControls);

            return writeResult;
        }

        public void Reboot()
        {
            // Delegates to the system methods without checking whether anything is pending.
            this.systemMethods.Reboot();
        }

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0", Justification = "Handled by assertion")]
        public bool ProposeChange(IList<TuningProposal> proposal, out IList<TuningProposalResult> proposalDelta, out bool requiresReboot)
        {
            Contract.Assert(proposal != null, "Proposal must not be null");

            proposalDelta = null;
            requiresReboot = false;

            Log.LogInformation("Processing Tuning Proposal - {0} Entries", proposal.Count);

            var proposalState = ValidateProposal(this.tuningControls, proposal);

            if (proposalState == false)
            {
                Log.LogWarning("Proposal Validation Failed.");
                return false;
            }

            Log.LogInformation("Updating Proposal State");

            foreach (var entry in proposal)
            {
                // Single cannot miss here because ValidateProposal already found each id. If the
                // proposal repeats an id, the later entry's value wins.
                var control = this.tuningControls.Single(v => v.ControlId == entry.ControlId);
                control.Proposed = entry.ProposedValue;
            }

            var updatedDependency = dependencyResolution.ResolveDependencies(this.tuningControls, proposal);
            var derivedUpdates = this.derivedControls.UpdateDerivedControls(this.tuningControls);

            var derivedDiff = derivedUpdates.Select(v => new TuningProposalResult
            {
                ControlId = v.ControlId,
                ProposedValue = v.Proposed,
                Enabled = v.Enabled
            });

            // Counts every pending control, including ones from earlier proposals that were never
            // activated.
            requiresReboot = this.tuningControls.Where(t => t.Active != t.Proposed).Contains(v => v.RebootRequired);

            // The delta includes the proposed controls and the dependency-touched controls, each
            // with its Proposed value after resolution, followed by the derived updates.
            proposalDelta = this.tuningControls
                .Where(t => proposal.Contains(p => p.ControlId == t.ControlId) || updatedDependency.Contains(d => d.ControlId == t.ControlId))
                .Select(
                    s => new TuningProposalResult
                    {
                        ControlId = s.ControlId,
                        ProposedValue = s.Proposed,
                        Enabled = s.Enabled
                    })
                .Concat(derivedDiff).ToList();

            return true;
        }

        /// <summary>
        /// Checks every entry instead of stopping at the first bad one, so all problems are logged.
        /// An empty proposal is valid. Derived controls are absent from the list, so proposing one
        /// fails.
        /// </summary>
        internal static bool ValidateProposal(IList<ProposableTuningControl> tuningControls, IList<TuningProposal> proposal)
        {
            Contract.Assert(tuningControls != null, "Provided tuning controls must not be null");

            var invalidEntries = 0U;

            Log.LogInformation("Validating Proposal");

            foreach (var entry in proposal)
            {
                // SingleOrDefault throws if the list holds two controls with the same id.
                var control = tuningControls.SingleOrDefault(v => v.ControlId == entry.ControlId);

                if (control == null)
                {
                    Log.LogWarning("- Control {0} is not defined or is derived", ControlIdHelper.ControlIdToString(entry.ControlId));
                    invalidEntries++;
                    continue;
                }

                if (!control.Settable)
                {
                    Log.LogWarning("- Control {0} is marked as not settable", ControlIdHelper.ControlIdToString(entry.ControlId));
                    invalidEntries++;
                    continue;
                }

                Contract.Assert(control.SupportedValues != null, "Supported values collection must not be null");
                // A value must exactly match one of the supported decimals; ranges are not
                // interpolated.
                if (!control.SupportedValues.Contains(entry.ProposedValue))
                {
                    Log.LogWarning("- Value {0} for control {1} is not defined as a supported value", entry.ProposedValue, ControlIdHelper.ControlIdToString(entry.ControlId));
                    invalidEntries++;
                }
            }

            return invalidEntries == 0;
        }
    }
}
