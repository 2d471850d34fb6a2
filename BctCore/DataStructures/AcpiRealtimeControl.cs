namespace BctCore.DataStructures
{
    using System.Collections.Generic;

    /// <summary>
    /// This class represents a single entry for a row in the realtime tuning table - defining an ID for the control with its name
    /// bound by the implicit type conversion from uint to BravaRex.Common.ControlId), as well as the associated value plus the range of
    /// possible settings for that control.
    /// </summary>
    public class AcpiRealtimeControl
    {
        /// <summary>
        /// Initializes a new instance of the AcpiRealtimeControl class.  This constructor also initializes the list of possible values.
        /// </summary>
        public AcpiRealtimeControl()
        {
            // Starts with an empty list so callers can add values without a null check.
            this.PossibleValues = new List<decimal>();
        }

        /// <summary>
        /// Gets or sets the ID of the control.
        /// </summary>
        public uint Id
        {
            // Converted to a control name through an implicit uint conversion.
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the active value of the control.
        /// </summary>
        public decimal ActiveValue
        {
            // Holds one of PossibleValues when the control is set within its range.
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the list of possible values for the control.
        /// </summary>
        public List<decimal> PossibleValues
        {
            // The range of settings offered for this control.
            get;
            set;
        }
    }
}
