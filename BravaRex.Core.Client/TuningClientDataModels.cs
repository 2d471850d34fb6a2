/*
 * Plain data carriers for the tuning client. One class describes a control with its values and
 * limits; one struct is a proposal naming a control id and a requested value; one struct is the
 * per-control result of a proposal. The auto-tuning worker reads Id, ActiveValue and
 * SupportedValues from a control, changes ActiveValue in place, and sends lists of
 * ClientTuningProposal.
 */
namespace BravaRex.Core.Client
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Diagnostics.CodeAnalysis;

    public class ClientTuningControl
    {
        public uint Id
        {
            get;
            set;
        }

        public decimal DefaultValue
        {
            get;
            set;
        }

        /// <summary>
        /// The auto-tuner raises this in place before each proposal, so it can run ahead of the
        /// applied setting while a proposal is pending.
        /// </summary>
        public decimal ActiveValue
        {
            get;
            set;
        }

        public decimal ProposedValue
        {
            get;
            set;
        }

        public decimal BootValue
        {
            get;
            set;
        }

        public bool RequiresReboot
        {
            get;
            set;
        }

        /// <summary>
        /// May be null or empty; GetMaxPossibleValue and the auto-tuner's precondition check both
        /// allow for either case.
        /// </summary>
        [SuppressMessage(
            "Microsoft.Usage",
            "CA2227:CollectionPropertiesShouldBeReadOnly",
            Justification = "Does not matter")]
        public List<decimal> SupportedValues
        {
            get;
            set;
        }

        /// <summary>
        /// The highest supported value (the active value where none is listed).
        /// </summary>
        public decimal GetMaxPossibleValue()
        {
            return this.SupportedValues != null && this.SupportedValues.Count > 0 ? this.SupportedValues.Max() : this.ActiveValue;
        }

        public bool ReadOnly
        {
            get;
            set;
        }

        public bool Enabled
        {
            get;
            set;
        }

        public string Name
        {
            get;
            set;
        }

        public string Category
        {
            get;
            set;
        }

        public string Description
        {
            get;
            set;
        }

        public string Units
        {
            get;
            set;
        }

        public string ControlType
        {
            get;
            set;
        }

        public string Enumeration
        {
            get;
            set;
        }

        public int CategoryOrder
        {
            get;
            set;
        }

        public decimal Ratio
        {
            get;
            set;
        }
    }

    /// <summary>
    /// Because this is a struct, each proposal is copied by value when added to a list, so changing
    /// the original afterwards does not change the list entry.
    /// </summary>
    [SuppressMessage(
      "Microsoft.Performance",
      "CA1815:OverrideEqualsAndOperatorEqualsOnValueTypes",
      Justification = "Items not compared")]
    public struct ClientTuningProposal
    {
        public uint Id
        {
            get;
            set;
        }

        public decimal Value
        {
            get;
            set;
        }
    }

    /// <summary>
    /// Returned per control by ProposeChange through its out list.
    /// </summary>
    [SuppressMessage(
       "Microsoft.Performance",
       "CA1815:OverrideEqualsAndOperatorEqualsOnValueTypes",
       Justification = "Items not compared")]
    public struct ClientTuningProposalResult
    {
        public uint Id
        {
            get;
            set;
        }

        public decimal Value
        {
            get;
            set;
        }

        public bool Enabled
        {
            get;
            set;
        }
    }
}
