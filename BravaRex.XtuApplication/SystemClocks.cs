namespace BravaRex.XtuApplication
{
    using System.Linq;

    using BravaRex.Common;

    /// <summary>
    /// Convenience wrapper for accessing the system clocks (reference clock, etc.)
    /// </summary>
    public class SystemClocks
    {
        /// <summary>
        /// Control identifier of the reference clock speed
        /// </summary>
        private const uint ClockSpeedControlId = 1u;

        /// <summary>
        /// Interface to the engines managed by XTU
        /// </summary>
        private readonly ITuning xtuTuning = null;

        /// <summary>
        /// Initializes a new instance of the SystemClocks class
        /// </summary>
        public SystemClocks()
        {
            // The tuning service is resolved once here, so a later change of registration in the
            // container is not picked up by this instance.
            this.xtuTuning = IoC.Resolve<ITuning>();
        }

        /// <summary>
        /// Gets the current reference clock rate
        /// </summary>
        public decimal ReferenceClock
        {
            get
            {
                // When the service or the reference clock control is unavailable, the property
                // falls back to 100 rather than throwing, so callers always get a usable
                // multiplier base.
                if (this.xtuTuning != null && this.xtuTuning.AvailableControls != null)
                {
                    var clk = this.xtuTuning.AvailableControls.SingleOrDefault(c => c.ControlId == ClockSpeedControlId);
                    
                    if (clk != null)
                    {
                        return clk.Active;
                    }
                }

                return 100;
            }
        }
    }
}
