namespace BravaRex.XtuApplication
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using BravaRex.Common;

    /// <summary>
    /// Manages the collection of XTU derived tuning controls
    /// </summary>
    public class DerivedControls : IDerivedControls
    {
        /// <summary>
        /// Control identifier of the maximum non-turbo ratio
        /// </summary>
        private const uint MaxFsbRatioControlId = 0u;

        /// <summary>
        /// Control identifier of the reference clock speed
        /// </summary>
        private const uint ClockSpeedControlId = 1u;

        /// <summary>
        /// Control identifier of the memory clock
        /// </summary>
        private const uint MchRamFreqControlId = 6u;

        /// <summary>
        /// Control identifier of the memory multiplier
        /// </summary>
        private const uint MemoryOverclockingRatioControlId = 19u;

        /// <summary>
        /// Control identifier of the QPI multiplier
        /// </summary>
        private const uint QpiOverclockingCoefficientControlId = 20u;

        /// <summary>
        /// Control identifier of the absolute maximum core ratio
        /// </summary>
        private const uint MaxOcRatioCoreAbsoluteControlId = 29u;

        /// <summary>
        /// Control identifier of the maximum core ratio
        /// </summary>
        private const uint MaxOcRatioCoreControlId = 63u;

        /// <summary>
        /// Control identifier of the derived maximum non-turbo frequency
        /// </summary>
        private const uint NonTurboFrequencyControlId = 0xD0000000u;

        /// <summary>
        /// Control identifier of the derived memory clock frequency
        /// </summary>
        private const uint MemoryClockFreqControlId = 0xD0000001u;

        /// <summary>
        /// Control identifier of the derived maximum turbo frequency
        /// </summary>
        private const uint MaximumTurboFreqControlId = 0xD0000002u;

        /// <summary>
        /// Control identifier of the derived QPI data rate
        /// </summary>
        private const uint QpiDataRateControlId = 0xD0000003u;

        /// <summary>
        /// List of derived controls currently loaded
        /// </summary>
        private List<ProposableTuningControl> derivedControls = new List<ProposableTuningControl>();

        /// <summary>
        /// List of delegate functions utilized to generate the respective derived tuning control
        /// </summary>
        private List<Func<IEnumerable<ProposableTuningControl>, ProposableTuningControl>> derivedGenerators = new List<Func<IEnumerable<ProposableTuningControl>, ProposableTuningControl>>
        {
            { MaximumNonTurboClockSpeed },
            { MemoryFrequency },
            { MaxTurboFrequency },
            { QpiDataRate }
        };

        /// <summary>
        /// Gets the collection of available derived tuning controls
        /// </summary>
        public IEnumerable<ProposableTuningControl> AvailableControls
        {
            get { return this.derivedControls; }
        }
        
        /// <summary>
        /// Updates the internal collection of derived tuning controls based upon the available controls passed to this method
        /// </summary>
        /// <param name="tuningControls">Available controls to check against when deriving the set of tuning controls</param>
        /// <returns>Derived tuning controls with changes</returns>
        public IEnumerable<ProposableTuningControl> UpdateDerivedControls(IEnumerable<ProposableTuningControl> tuningControls)
        {
            Contract.Assert(tuningControls != null, "tuningControls parameter must not be null");
            Contract.Assert(this.derivedGenerators != null, "derivedGenerators must not be null");

            var generatedControls = new List<ProposableTuningControl>();
            // Each generator runs against the full incoming collection, so a generator that finds
            // neither of its inputs yields null rather than throwing; those nulls are stripped
            // before the comparison so that underivable controls are simply absent.
            this.derivedGenerators.ForEach(v => generatedControls.Add(v(tuningControls)));
            generatedControls.RemoveAll(v => v == null);

            var diffList = new List<ProposableTuningControl>();
            foreach (var ctrl in generatedControls)
            {
                // A generated control counts as changed unless a stored control matches it on id
                // and all four values; a control seen for the first time is therefore always
                // reported. SingleOrDefault throws if two stored entries match, which relies on
                // each generator emitting a distinct id.
                if (this.derivedControls.SingleOrDefault(v => v.ControlId == ctrl.ControlId && v.Proposed == ctrl.Proposed && v.Active == ctrl.Active && v.Default == ctrl.Default && v.AtBoot == ctrl.AtBoot) == null)
                {
                    diffList.Add(ctrl);
                }
            }

            // Derived controls may appear but are expected never to vanish between updates,
            // because callers only receive additions and changes in the returned list and are
            // never told of removals.
            Contract.Assert(generatedControls.Count >= this.derivedControls.Count, "After updating the derived controls, one or more control has disappeared. This is not supported.");
            // The stored set is replaced wholesale rather than merged, so AvailableControls
            // reflects only what the latest inputs could derive.
            this.derivedControls = generatedControls;
            return diffList;
        }

        /// <summary>
        /// Creates the derived control data.
        /// </summary>
        /// <param name="controlId">The control identifier.</param>
        /// <param name="proposedValue">The proposed value.</param>
        /// <param name="activeValue">The active value.</param>
        /// <param name="defaultValue">The default value.</param>
        /// <param name="bootValue">The boot value.</param>
        /// <returns>a complete ProposableTuningControl object.</returns>
        internal static ProposableTuningControl CreateDerivedControlData(uint controlId, decimal proposedValue, decimal activeValue, decimal defaultValue, decimal bootValue)
        {
            // Derived controls are always marked not settable; they are computed from other
            // controls and are never written directly.
            return new ProposableTuningControl
            {
                Settable = false,
                ControlId = controlId,
                Proposed = proposedValue,
                Active = activeValue,
                Default = defaultValue,
                AtBoot = bootValue,
            };
        }

        /// <summary>
        /// Creates and derives the QPI data rate given the set of tuning controls
        /// </summary>
        /// <param name="tuningControls">Tuning controls collection</param>
        /// <returns>Derived tuning control</returns>
        internal static ProposableTuningControl QpiDataRate(IEnumerable<ProposableTuningControl> tuningControls)
        {
            // SingleOrDefault throws if the input holds the same control id twice, so callers must
            // pass a collection with unique ids.
            var qpiMultiplier = tuningControls.SingleOrDefault(v => v.ControlId == QpiOverclockingCoefficientControlId);
            var referenceClock = tuningControls.SingleOrDefault(v => v.ControlId == ClockSpeedControlId);

            // First we must ensure that both dependent tunable controls are available 
            if (referenceClock != null && qpiMultiplier != null)
            {
                // Each of the four states is multiplied independently, so the derived proposed
                // value follows the proposed inputs only; for example a proposed reference clock
                // of 100 with a proposed multiplier of 32 gives 3200.
                decimal proposed = referenceClock.Proposed * qpiMultiplier.Proposed;
                decimal active = referenceClock.Active * qpiMultiplier.Active;
                decimal defValue = referenceClock.Default * qpiMultiplier.Default;
                decimal bootvalue = referenceClock.AtBoot * qpiMultiplier.AtBoot;
                return CreateDerivedControlData(QpiDataRateControlId, proposed, active, defValue, bootvalue);
            }
            else
            {
                return null;
            }            
        }

        /// <summary>
        /// Creates and derives the Maximum Turbo Frequency (MHz) given the set of tuning controls
        /// </summary>
        /// <param name="tuningControls">Tuning controls collection</param>
        /// <returns>Derived tuning control</returns>
        internal static ProposableTuningControl MaxTurboFrequency(IEnumerable<ProposableTuningControl> tuningControls)
        {
            var refClock = tuningControls.SingleOrDefault(v => v.ControlId == ClockSpeedControlId);
            var ratio = tuningControls.SingleOrDefault(v => v.ControlId == MaxOcRatioCoreAbsoluteControlId);
            
            // The absolute maximum core ratio takes precedence; the plain maximum core ratio is
            // used only when the absolute one is not present.
            if (ratio == null)
            {
                ratio = tuningControls.SingleOrDefault(v => v.ControlId == MaxOcRatioCoreControlId);
            }

            // First we must ensure that both dependent tunable controls are available 
            if (refClock != null && ratio != null)
            {
                // For example, a reference clock of 100 with a ratio of 45 gives a maximum turbo
                // frequency of 4500.
                decimal proposed = refClock.Proposed * ratio.Proposed;
                decimal active = refClock.Active * ratio.Active;
                decimal defValue = refClock.Default * ratio.Default;
                decimal bootvalue = refClock.AtBoot * ratio.AtBoot;
                return CreateDerivedControlData(MaximumTurboFreqControlId, proposed, active, defValue, bootvalue);
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Creates and derives the Memory Clock Frequency (MHz) given the set of tuning controls
        /// </summary>
        /// <param name="tuningControls">Tuning controls collection</param>
        /// <returns>Derived tuning control</returns>
        internal static ProposableTuningControl MemoryFrequency(IEnumerable<ProposableTuningControl> tuningControls)
        {
            var refClock = tuningControls.SingleOrDefault(v => v.ControlId == ClockSpeedControlId);
            var memMultiplier = tuningControls.SingleOrDefault(v => v.ControlId == MemoryOverclockingRatioControlId);
            var memClock = tuningControls.SingleOrDefault(v => v.ControlId == MchRamFreqControlId);

            // First we must ensure that one of the combination of control dependencies are resolved 
            if (refClock != null && memMultiplier != null)
            {
                // For example, a reference clock of 100 with a memory multiplier of 16 gives 1600.
                decimal proposed = refClock.Proposed * memMultiplier.Proposed;
                decimal active = refClock.Active * memMultiplier.Active;
                decimal defValue = refClock.Default * memMultiplier.Default;
                decimal bootvalue = refClock.AtBoot * memMultiplier.AtBoot;
                return CreateDerivedControlData(MemoryClockFreqControlId, proposed, active, defValue, bootvalue);
            }
            else if (memClock != null)
            {
                return CreateDerivedControlData(MemoryClockFreqControlId, memClock.Proposed, memClock.Active, memClock.Default, memClock.AtBoot);
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Creates and derives the Maximum NON-turbo Clock Frequency (MHz) given the set of tuning controls
        /// </summary>
        /// <param name="tuningControls">Tuning controls collection</param>
        /// <returns>Derived tunable control</returns>
        internal static ProposableTuningControl MaximumNonTurboClockSpeed(IEnumerable<ProposableTuningControl> tuningControls)
        {
            var refClock = tuningControls.SingleOrDefault(v => v.ControlId == ClockSpeedControlId);
            var ratio = tuningControls.SingleOrDefault(v => v.ControlId == MaxFsbRatioControlId);

            // If we don't have both then we can't derive this control
            if (refClock == null || ratio == null)
            {
                return null;
            }

            // For example, a reference clock of 100 with a maximum non-turbo ratio of 36 gives
            // 3600.
            decimal proposed = refClock.Proposed * ratio.Proposed;
            decimal active = refClock.Active * ratio.Active;
            decimal defValue = refClock.Default * ratio.Default;
            decimal bootvalue = refClock.AtBoot * ratio.AtBoot;
            return CreateDerivedControlData(NonTurboFrequencyControlId, proposed, active, defValue, bootvalue);
        }
    }
}
