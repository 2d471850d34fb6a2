namespace BravaRex.Core.Client.AutoTuning
{
    /// <summary>
    /// Enumeration representing tuning options for auto tuning.  We can tune a single property or
    /// a number of known supported dynamic groupings.
    /// </summary>
    public enum AutoTuneTarget
    {
        /// <summary>
        /// None is value 0, so an unassigned target reads as not configured.
        /// </summary>
        None,           // Indicates the autotuner has not been configured yet        
        Turbo,          // Indicates we're tuning to maximize the turbo table
        ReferenceClock  // Indicates we are tuning to maximize reference clock
    }
}
