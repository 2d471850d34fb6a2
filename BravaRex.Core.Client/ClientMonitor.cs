/*
 * Plain data holder for one monitor: its identifier, current value, name, units, format string,
 * and minimum and maximum.
 */
using Intel.Overclocking.SDK.Monitoring;

namespace BravaRex.Core.Client
{
	public class ClientMonitor
	{
		public uint Id { get; set; }

		public decimal Value { get; set; }

		public string Name { get; set; }

		public string Units { get; set; }

		public string FormatString { get; set; }

		public decimal Minimum { get; set; }

		public decimal Maximum { get; set; }
	}
}
