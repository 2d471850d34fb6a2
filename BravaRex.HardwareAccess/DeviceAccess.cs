/*
 * Implements the remaining hardware access devices and monitors over the MSR, ICC, watchdog and
 * ACPI monitoring services. The turbo override reads its model and range from the processor on
 * every query and writes the performance ratio directly; its subclass changes only the accepted
 * model. IccTuning converts processor clock frequencies between hertz and MHz and keeps each
 * clock's first-read frequency as its boot value. The watchdog wrapper fits a fixed timeout into
 * the service's allowed range, and the monitor classes turn raw sensor or MSR values into reported
 * numbers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BravaRex.Common;
using BravaRex.HardwareAccessInterfaces;
using BravaRex.HardwareServices;

namespace BravaRex.HardwareAccess
{
    /// <summary>
    /// The run-time turbo override (control 63) of the client parts that have one (model 0x2A): the
    /// processor's performance ratio, set at once through its MSR, between the maximum non-turbo
    /// ratio and the 1-core turbo ratio limit.
    /// </summary>
    public class RealTimeTurboOverrideAccess : IHardwareAccessDevice
    {
        private const uint RunTimeTurboOverrideId = (uint)TuningControlId.RunTimeTurboOverride;
        private const uint SandyBridgeModel = 0x2A;
        /// <summary>
        /// Protected so that the server subclass can compare the model against it.
        /// </summary>
        protected const uint SandyBridgeEModel = 0x2D;

        private readonly MsrAccess msrAccess;

        public RealTimeTurboOverrideAccess(IMsrService msrService)
        {
            this.msrAccess = new MsrAccess(msrService);
        }

        public bool IsRealTimeDevice => true;

        public bool SuppliesDefaultValue => false;

        public IEnumerable<TuningControlData> TuningControls
        {
            get
            {
                try
                {
                    // Every query reads the model again from the first register of CPUID leaf 1.
                    // On any other model, or when a read throws, the list is empty.
                    if (!this.IsSupportedModel(MsrAccess.ModelNumber(this.msrAccess.ReadCpuInfo(1)[0])))
                    {
                        return new List<TuningControlData>();
                    }

                    uint minimum = (uint)this.msrAccess.ReadMsr(MsrFieldId.MAX_NON_TURBO_RATIO);
                    uint maximum = (uint)this.msrAccess.ReadMsr(MsrFieldId.TURBO_RATIO_LIMIT_1C);
                    return new List<TuningControlData>
                    {
                        new TuningControlData
                        {
                            ControlId = RunTimeTurboOverrideId,
                            Active = this.msrAccess.ReadMsr(MsrFieldId.PERF_CTL_RATIO),
                            Default = maximum,
                            SupportedValues = Enumerable.Range((int)minimum, (int)Math.Max(0, (int)maximum - (int)minimum + 1)).Select(v => (decimal)v).ToList(),
                            Settable = true,
                            RebootRequired = false
                        }
                    };
                }
                catch (Exception e)
                {
                    Log.LogWarning(e + "The run-time turbo override cannot be read");
                    return new List<TuningControlData>();
                }
            }
        }

        public WriteResult Write(uint controlId, decimal value)
        {
            // Reading TuningControls again checks the model and range anew. That getter catches
            // read errors, so an unsupported or unreadable processor gets Failed here.
            var control = this.TuningControls.FirstOrDefault(c => c.ControlId == controlId);
            if (control == null || !control.SupportedValues.Contains(value))
            {
                return WriteResult.Failed;
            }

            // The decimal is cast straight to the ratio. Only whole numbers can pass the check
            // above, because the supported list holds integers only.
            this.msrAccess.WriteMsr(MsrFieldId.PERF_CTL_RATIO, (ulong)value);
            return WriteResult.Success;
        }

        protected virtual bool IsSupportedModel(uint model)
        {
            return model == SandyBridgeModel;
        }
    }

    /// <summary>
    /// The run-time turbo override of the server parts (model 0x2D).
    /// </summary>
    public class SnbERealTimeTurbo : RealTimeTurboOverrideAccess
    {
        public SnbERealTimeTurbo(IMsrService msrService)
            : base(msrService)
        {
        }

        protected override bool IsSupportedModel(uint model)
        {
            return model == SandyBridgeEModel;
        }
    }

    /// <summary>
    /// The processor clocks of the integrated clock controller, in MHz: the processor clock control.
    /// </summary>
    public class IccTuning : IIccTuningAccess
    {
        private const decimal HertzPerMegahertz = 1000000m;

        private readonly IIccHardwareService icc;
        /// <summary>
        /// Filled by SupportedClocks: the first frequency read for a clock stays its boot value for
        /// the life of this object.
        /// </summary>
        private readonly Dictionary<uint, ulong> bootFrequencies = new Dictionary<uint, ulong>();

        public IccTuning(IIccHardwareService icc)
        {
            this.icc = icc;
        }

        public IEnumerable<IccClockData> SupportedClocks
        {
            get
            {
                var clocks = new List<IccClockData>();
                foreach (var clockId in this.icc.GetClockId(IccClockUsage.CpuCore))
                {
                    ulong current = this.icc.ReadRuntimeClockSetting(clockId);
                    ulong boot;
                    if (!this.bootFrequencies.TryGetValue(clockId, out boot))
                    {
                        // On the first read, boot and current are equal. Later reads keep that
                        // first value while current follows the hardware.
                        boot = this.bootFrequencies[clockId] = current;
                    }

                    // Each supported frequency in hertz becomes one MHz value that is used for
                    // display, for writing and for matching: 100000000 Hz gives 100.
                    clocks.Add(new IccClockData
                    {
                        ControlId = (uint)TuningControlId.ProcessorClock,
                        IccClockId = clockId,
                        CurrentValue = current / HertzPerMegahertz,
                        CurrentClockValue = current,
                        BootValue = boot / HertzPerMegahertz,
                        BootClockValue = boot,
                        SupportedFrequencies = this.icc.GetClockFrequencies(clockId).Select(f => new IccFrequencyMapping
                        {
                            DisplayFrequency = f / HertzPerMegahertz,
                            WriteFrequency = f / HertzPerMegahertz,
                            MatchFrequencies = new[] { f / HertzPerMegahertz }
                        }).ToList()
                    });
                }

                return clocks;
            }
        }

        public bool WriteClock(uint controlId, decimal value)
        {
            try
            {
                // Every clock carries the same ProcessorClock control id, so this picks the first
                // clock the ICC service lists. It also reads the hardware again.
                var clock = this.SupportedClocks.FirstOrDefault(c => c.ControlId == controlId);
                var frequency = clock?.SupportedFrequencies.FirstOrDefault(f => f.DisplayFrequency == value || f.MatchFrequencies.Contains(value));
                if (frequency == null)
                {
                    return false;
                }

                // MHz go back to hertz, so 100 becomes 100000000. An exception from the service is
                // logged and reported as false.
                this.icc.SetRuntimeClockSetting(clock.IccClockId, (ulong)(frequency.WriteFrequency * HertzPerMegahertz));
                return true;
            }
            catch (Exception e)
            {
                Log.LogError(e + "ICC clock write failed");
                return false;
            }
        }
    }

    /// <summary>
    /// The watchdog that restarts a system that hangs after tuning: started for a tuning session
    /// or for the next boot.
    /// </summary>
    public class XtuWatchdogAccess : IWatchdogAccess
    {
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(120);

        private readonly IWatchdogService watchdog;

        public XtuWatchdogAccess(IWatchdogService watchdog)
        {
            this.watchdog = watchdog;
        }

        public bool WatchdogPresent => this.watchdog.IsEnabled;

        public bool Failed => this.watchdog.Failed;

        public bool Running => this.watchdog.IsRunning;

        public void StartWatchdogTimer()
        {
            this.watchdog.Start(this.ClampedTimeout());
        }

        public void StartWatchdogTimerDuringNextBoot()
        {
            this.watchdog.StartAtBoot(this.ClampedTimeout());
        }

        private TimeSpan ClampedTimeout()
        {
            // The timeout is raised to the minimum first and then lowered to the maximum, so the
            // maximum wins when the two conflict. A 60-second maximum gives 60 seconds; a
            // 180-second minimum with a larger maximum gives 180.
            var timeout = Timeout < this.watchdog.MinimumTimeoutPeriod ? this.watchdog.MinimumTimeoutPeriod : Timeout;
            return timeout > this.watchdog.MaximumTimeoutPeriod ? this.watchdog.MaximumTimeoutPeriod : timeout;
        }
    }

    public class AuxiliaryWatchdogFlag : IAuxiliaryWatchdogFlag
    {
    }

    public class WriteSteppingConfiguration : IWriteSteppingConfiguration
    {
    }

    public class WriteStepping : IWriteStepping
    {
    }

    /// <summary>
    /// The BIOS's ACPI sensors: temperatures (read in tenths of a kelvin, shown in degrees Celsius),
    /// voltages (read in millivolts, shown in volts) and fans (rpm).
    /// </summary>
    public class AcpiMonitorAccess : IHardwareMonitorDebug
    {
        private readonly IAcpiMonitoringService monitoring;
        /// <summary>
        /// Each PerformRead replaces the whole list, so MonitorDetails gives the last complete
        /// read. The list stays empty until Initialize or PerformRead runs.
        /// </summary>
        private List<HardwareMonitorDetail> details = new List<HardwareMonitorDetail>();

        public AcpiMonitorAccess(IAcpiMonitoringService monitoring)
        {
            this.monitoring = monitoring;
        }

        public TimeSpan SamplingPeriod => this.monitoring.SamplingPeriod;

        public IEnumerable<HardwareMonitorDetail> MonitorDetails => this.details;

        public void Initialize()
        {
            this.PerformRead();
        }

        public IEnumerable<HardwareMonitorDetail> PerformRead()
        {
            var read = new List<HardwareMonitorDetail>();
            foreach (var id in this.monitoring.GetSupportedMonitors())
            {
                uint raw = this.monitoring.ReadMonitor(id);
                read.Add(new HardwareMonitorDetail { Id = id, HardwareValue = raw, Value = Convert(id, raw) });
            }

            this.details = read;
            return read;
        }

        private static decimal Convert(uint id, uint raw)
        {
            // The top byte of the id picks the conversion. For tenths of a kelvin, raw 3000 gives
            // 300.0 - 273.15 = 26.85; for millivolts, raw 1200 gives 1.2. Any other id passes the
            // raw value through.
            switch (id & 0xFF000000)
            {
                case 0xA1000000: return (raw / 10.0M) - 273.15M;
                case 0xA2000000: return raw / 1000.0M;
                default: return raw;
            }
        }
    }

    /// <summary>
    /// The throttling monitors that the processor reports in its perf limit reasons MSR: thermal (3),
    /// power limit (22) and current limit (23); each reads 1 while the processor is so limited.
    /// </summary>
    public class MsrMonitorAccess : IHardwareMonitorAccess
    {
        /// <summary>
        /// Keys are the monitor ids reported to callers; each maps to the MSR field it reads.
        /// </summary>
        private static readonly IDictionary<uint, MsrFieldId> Monitors = new Dictionary<uint, MsrFieldId>
        {
            { 3, MsrFieldId.THERMAL_LIMIT_STATUS },
            { 22, MsrFieldId.POWER_LIMIT_STATUS },
            { 23, MsrFieldId.CURRENT_LIMIT_STATUS }
        };

        private readonly IMsrAccess msrAccess;

        public MsrMonitorAccess(IMsrAccess msrAccess)
        {
            this.msrAccess = msrAccess;
        }

        public IEnumerable<HardwareMonitorData> AvailableMonitors
        {
            get
            {
                var available = new List<HardwareMonitorData>();
                foreach (var monitor in Monitors)
                {
                    try
                    {
                        // A probe read: a monitor whose field throws is logged and left out. Each
                        // listed monitor ranges from 0 to 1.
                        this.msrAccess.ReadMsr(monitor.Value);
                        available.Add(new HardwareMonitorData { MonitorId = monitor.Key, Minimum = 0, Maximum = 1 });
                    }
                    catch (Exception e)
                    {
                        Log.LogInformation("Monitor {0} is not available: {1}", monitor.Key, e.Message);
                    }
                }

                return available;
            }
        }

        /// <summary>
        /// No sampling state is kept; GetMonitorCurrentValue reads the MSR at each call.
        /// </summary>
        public void StartMonitors()
        {
        }

        public void StopMonitors()
        {
        }

        public decimal GetMonitorCurrentValue(uint monitorId)
        {
            // Any nonzero field reads as 1. An id that is not one of the three keys throws
            // KeyNotFoundException from the dictionary.
            return this.msrAccess.ReadMsr(Monitors[monitorId]) != 0 ? 1 : 0;
        }
    }
}
