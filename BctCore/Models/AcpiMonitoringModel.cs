using BctCore.DataStructures;
using BctCore.Interfaces;
using BravaRex.Common;
using BravaRex.HardwareAccess;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BctCore.Models
{
    /// <summary>
    /// Model for Acpi monitoring
    /// </summary>
    public class AcpiMonitoringModel : IAcpiMonitoringModel
    {
        private IHardwareMonitorDebug acpiDebug;

        /// <summary>
        /// Local cache of the monitor details
        /// </summary>
        private List<HardwareMonitorDetail> monitorDetail = new List<HardwareMonitorDetail>();

        /// <summary>
        /// Initializes a new instance of the AcpiMonitoringModel class
        /// </summary>
        /// <param name="acpiMonitoring">Acpi Monitor to read</param>
        public AcpiMonitoringModel([Unity.Dependency("Acpi")] IHardwareMonitorDebug acpiMonitoring)
        {
            Contract.Assert(acpiMonitoring != null, "ACPI Hardware Monitor Debug interface must not be null");
            this.acpiDebug = acpiMonitoring;
        }

        /// <summary>
        /// Gets the period of sampling for data
        /// </summary>
        public TimeSpan SamplingPeriod => this.acpiDebug.SamplingPeriod;

        /// <summary>
        /// Gets the monitors
        /// </summary>
        public IEnumerable<MonitorItem> Monitors
        {
            get
            {
                // The query is deferred and runs against whatever list is current when enumerated,
                // so results reflect the latest read.
                IEnumerable<MonitorItem> monitors = from v in this.monitorDetail
                                                    select new MonitorItem
                                                    {
                                                        Type = GetMonitorType(v.Id),
                                                        MonitorId = GetMonitorId(v.Id),
                                                        MonitorName = MonitorIdHelper.MonitorIdToMonitorName(v.Id),
                                                        HardwareValue = v.HardwareValue,
                                                        Value = v.Value
                                                    };
                return monitors;
            }
        }

        /// <summary>
        /// Initialize the model data by reading control availability and current values
        /// </summary>
        [Unity.InjectionMethod]
        public void Initialize()
        {
            // Replaces the cache rather than appending, so a second call never duplicates
            // monitors.
            this.monitorDetail = this.acpiDebug.MonitorDetails.ToList();
        }

        /// <summary>
        /// Read the monitor detail to ensure the data we use is up-to-date
        /// </summary>
        public void PerformMonitorRead()
        {
            // Reading swaps in a fresh list each time, so earlier Monitors results are not updated
            // in place.
            this.monitorDetail = this.acpiDebug.PerformRead().ToList();
        }

        /// <summary>
        /// Given a control Id convert it to just monitor Id by stripping off type
        /// </summary>
        /// <param name="controlId">Complete identifier including type</param>
        /// <returns>Identifier including only Id portion</returns>
        private static uint GetMonitorId(uint controlId)
        {
            // The low 24 bits hold the monitor id, e.g. 0xA2000015 gives 0x15.
            uint idMask = 0x00ffffff;
            return idMask & controlId;
        }

        /// <summary>
        /// Given a control Id, get back the type
        /// </summary>
        /// <param name="controlId">Contol Id to extract type from</param>
        /// <returns>MonitorType of the provided controlId</returns>
        private static MonitorType GetMonitorType(uint controlId)
        {
            // The top byte holds the type, e.g. 0xA2000015 masks to 0xA2000000, which maps to
            // Voltage; any other top byte maps to Unknown.
            uint typeMask = 0xff000000;
            uint typeBits = typeMask & controlId;
            switch (typeBits)
            {
                case 0xa1000000: return MonitorType.Thermal;
                case 0xa2000000: return MonitorType.Voltage;
                case 0xa4000000: return MonitorType.Fan;
                default: return MonitorType.Unknown;
            }
        }
    }
}
