namespace PerfTuneCommon.DataClasses
{
    /// <summary>
    /// One item of the system's information, as the UI lists it.
    /// </summary>
    public class ComponentInfo
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public string Value { get; set; }

        public string Category { get; set; }

        public string Description { get; set; }

        public int InstanceId { get; set; }
    }
}
