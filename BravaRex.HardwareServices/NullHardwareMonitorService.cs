/*
 * Stands in where no CPU monitor is used: it reports one active core and one logical processor,
 * zero for every other value, and ignores start and stop requests.
 */
namespace BravaRex.HardwareServices {
   /// <summary>Hardware monitor service that performs no monitoring and returns fixed default values.</summary>
   public class NullHardwareMonitorService : IHardwareMonitorService {
      public uint ActiveCoreCount { get { return 1; } }
      public uint ActiveLogicalProcCount { get { return 1; } }

      public CpuMonEnum EnabledMonitors { get { return 0; } }

      public float ThrottlePercent { get { return 0; } }

      public ulong TurboBoostFrequency { get { return 0; } }

      public ulong GraphicsFrequency { get { return 0; } }

      /// <summary>
      /// A one-element zeroed array, so callers get neither null nor an empty result.
      /// </summary>
      public System.Array ReadCpuThermals() {
         return new byte[1];
      }

      public void StartMonitor( CpuMonEnum hardwareMonitorType ) { }

      public void StopMonitor() { }
   }
}
