namespace BravaRex.Core.Client
{
    using System.Collections.Generic;

    /// <summary>
    /// UI user interface built on GraphicsVoltage and GraphicsFrequency
    /// </summary>
    public interface IIntelGraphicsTuningModel
    {
        /// <summary>
        /// Gets a value indicating whether or not this WrappedGraphicsFrequency value 
        /// is currently being used. If this is false, then the values each WrappedGraphicsFrequency value 
        /// will use are 0.
        /// </summary>
        bool Enabled { get; }

        /// <summary>
        /// Gets the list of values supported by this WrappedGraphicsFrequency value.
        /// </summary>
        IEnumerable<decimal> RatioSupportedValues { get; }

        /// <summary>
        /// Gets the list of values supported by the associated GraphicsVoltage interface.
        /// </summary>
        IEnumerable<decimal> VoltageSupportedValues { get; }

        /// <summary>
        /// Gets the value for the ratio that is active on the system. If WrappedGraphicsFrequency is disabled, this value is 0.
        /// </summary>
        decimal ActiveRatio { get; }

        /// <summary>
        /// Gets the value for the voltage that is active on the system. If WrappedGraphicsFrequency is disabled, this value is 0.
        /// </summary>
        decimal ActiveVoltage { get; }

        /// <summary>
        /// This tells whether graphics tuning is available on this system.
        /// </summary>
        bool GraphicsSupported { get; }

        /// <summary>
        /// This applies the turbo enabled state, ratio and voltage, and returns whether the write
        /// succeeded.
        /// </summary>
        bool WriteGraphicsTurbo(bool enabled, decimal ratioValue, decimal voltageValue);
    }
}
