/*
 * Loads the tuning controls' and monitors' metadata tables from resources embedded in this
 * assembly and indexes each table by id. Each manager starts with an empty dictionary, so TryGet
 * calls made before Initialize return false. Initialize replaces that dictionary with the table
 * that TableReader parses.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BravaRex.Common;

namespace Intel.Overclocking.SDK.XtuMetadata
{
    public class KnobMetadata
    {
        public uint Id { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        public string Category { get; set; }

        public string Units { get; set; }

        public string ControlType { get; set; }

        public string Enumeration { get; set; }

        public int CategoryOrder { get; set; }

        public string Ratio { get; set; }
    }

    public class MonitorMetadata
    {
        public uint Id { get; set; }

        public string Name { get; set; }

        public string Units { get; set; }

        public string FormatString { get; set; }
    }

    /// <summary>
    /// The tuning controls' metadata, from the table Knobs.txt.
    /// </summary>
    public class KnobMetadataManager
    {
        private Dictionary<uint, KnobMetadata> knobs = new Dictionary<uint, KnobMetadata>();

        public void Initialize()
        {
            // ToDictionary throws ArgumentException if two rows share an Id, and the earlier
            // dictionary is then kept.
            this.knobs = MetadataTable.Read<KnobMetadata>("Knobs.txt").ToDictionary(k => k.Id);
        }

        public bool TryGetKnob(uint id, out KnobMetadata knob)
        {
            return this.knobs.TryGetValue(id, out knob);
        }
    }

    /// <summary>
    /// The monitors' metadata, from the table Monitors.txt.
    /// </summary>
    public class MonitorMetadataManager
    {
        private Dictionary<uint, MonitorMetadata> monitors = new Dictionary<uint, MonitorMetadata>();

        public void Initialize()
        {
            this.monitors = MetadataTable.Read<MonitorMetadata>("Monitors.txt").ToDictionary(m => m.Id);
        }

        public bool TryGetMonitor(uint id, out MonitorMetadata monitor)
        {
            return this.monitors.TryGetValue(id, out monitor);
        }
    }

    internal static class MetadataTable
    {
        internal static List<T> Read<T>(string name) where T : new()
        {
            // GetManifestResourceStream gives null when no embedded resource has exactly this
            // name, and the StreamReader constructor then throws ArgumentNullException.
            using (var stream = typeof(MetadataTable).Assembly.GetManifestResourceStream(name))
            using (var reader = new StreamReader(stream))
            {
                // The whole resource is read into one string before it is parsed.
                return TableReader<T>.ReadItems(reader.ReadToEnd());
            }
        }
    }
}
