namespace BctCore.DataStructures
{
    /// <summary>
    /// Defines types of monitors - fan speed, voltage, or thermal sensor.
    /// </summary>
    public enum MonitorType
    {
        /// <summary>
        /// Unidentified sensor type.
        /// </summary>
        Unknown = 0,

        /// <summary>
        /// Represents fan speed, measured in rotations per minute.
        /// </summary>
        Fan,

        /// <summary>
        /// Represents voltage values, in volts.
        /// </summary>
        Voltage,

        /// <summary>
        /// Represents thermal values, in Celsius.
        /// </summary>
        Thermal,

        /// <summary>
        /// A cooling device's monitor: the same value as Fan.
        /// </summary>
        Cooling = Fan,
    }

    /// <summary>
    /// Stores a single monitoring item, including the numeric value, units, and name.
    /// </summary>
    public class MonitorItem
    {
        /// <summary>
        /// Gets or sets the type of monitor this item represents (fan, voltage or thermal)
        /// </summary>
        public MonitorType Type { get; set; }

        /// <summary>
        /// Gets or sets the UId of the monitor.
        /// </summary>
        public uint MonitorId { get; set; }

        /// <summary>
        /// Gets or sets the name of the monitor.
        /// </summary>
        public string MonitorName { get; set; }

        /// <summary>
        /// Gets or sets the current sensor reading of the monitor.
        /// </summary>
        public decimal Value { get; set; }

        /// <summary>
        /// Gets or sets the raw value of the monitor.
        /// </summary>
        public uint HardwareValue { get; set; }
    }
}
