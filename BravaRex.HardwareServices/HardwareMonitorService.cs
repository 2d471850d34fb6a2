/*
 * Gives thread-safe access to a CPU performance monitor COM object. The constructor creates one
 * CpuPerfMonitorClass instance, and every property read and method call then forwards to it while
 * holding the same lock. Callers start monitoring of a chosen CpuMonEnum kind with StartMonitor,
 * read counts, frequencies, throttling and thermals, and end it with StopMonitor.
 */
using ChipsetAccessLib;

namespace BravaRex.HardwareServices {
   /// <summary>Provides an interface to an instance of the CpuPerfMonitorClass which is COM object the CpuPerfMonitor.dll</summary>
   public class HardwareMonitorService : IHardwareMonitorService {
      ICpuPerfMonitor monitorService;
      /// <summary>
      /// Shared by every member, so calls into the COM object never overlap; a property read cannot
      /// run while StartMonitor or StopMonitor is in progress.
      /// </summary>
      object synchLock = new object();

      /// <summary>Default Constructor </summary>
      public HardwareMonitorService() {
         try {
            monitorService = new CpuPerfMonitorClass();
         } catch( System.Exception exp ) {
            Common.Log.LogError( "Could not create CPU performance monitoring control COM object." );
            Common.Log.LogError( exp.ToString() );
            // Rethrowing after logging means no instance exists without a monitor object, so the
            // members need no null check.
            throw;
         }
      }

      public uint ActiveCoreCount {
         get {
            lock( synchLock ) {
               return monitorService.ActiveCoreCount;
            }
         }
      }

      public uint ActiveLogicalProcCount {
         get {
            lock( synchLock ) {
               return monitorService.ActiveLogicalProcCount;
            }
         }
      }

      public CpuMonEnum EnabledMonitors {
         get {
            lock( synchLock ) {
               return monitorService.EnabledMonitors;
            }
         }
      }

      public float ThrottlePercent {
         get {
            lock( synchLock ) {
               return monitorService.ThrottlePercent;
            }
         }
      }

      public ulong TurboBoostFrequency {
         get {
            lock( synchLock ) {
               return monitorService.TurboBoostFrequency;
            }
         }
      }

      public ulong GraphicsFrequency {
         get {
            lock( synchLock ) {
               return monitorService.GraphicsFrequency;
            }
         }
      }

      /// <summary>
      /// Passes the COM object's array straight through; its element type and length are set by
      /// that object.
      /// </summary>
      public System.Array ReadCpuThermals() {
         lock( synchLock ) {
            return monitorService.ReadCpuThermals();
         }
      }

      public void StartMonitor( CpuMonEnum hardwareMonitorType ) {
         lock( synchLock ) {
            monitorService.StartMonitor( hardwareMonitorType );
         }
      }

      public void StopMonitor() {
         lock( synchLock ) {
            monitorService.StopMonitor();
         }
      }
   }
}
