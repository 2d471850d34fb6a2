/*
 * Exposes monitor readings from an ACPI monitoring model to the UI, as the full list plus three
 * lists filtered by monitor type (cooling, voltage, thermal). The model is injected or resolved
 * from the container, and Initialize, run by Unity as an injection method, copies the sampling
 * period and performs a first read. RefreshMonitors reads again and raises change notifications
 * for all four lists so bindings query them anew. Each list getter builds a new list from the
 * model on every call, so callers hold a snapshot.
 */
namespace BctUi.ViewModels
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using BctCore.DataStructures;
    using BctCore.Interfaces;
    using BravaRex.Common;
    using Unity;

    public class AcpiMonitoringViewModel : ViewModelBase<AcpiMonitoringViewModel>
    {
        private IAcpiMonitoringModel monitoringModel;

        public AcpiMonitoringViewModel()
            : this(IoC.Resolve<IAcpiMonitoringModel>())
        {
        }

        public AcpiMonitoringViewModel(IAcpiMonitoringModel model)
        {
            Contract.Assert(model != null, "Provided monitoring model must not be null");

            this.monitoringModel = model;
        }

        public TimeSpan SamplingPeriod { get; private set; }

        public List<MonitorItem> Monitors
        {
            get
            {
                return this.monitoringModel.Monitors.ToList();
            }
        }

        public List<MonitorItem> FanMonitors
        {
            get
            {
                return this.monitoringModel.Monitors.Where(v => v.Type == MonitorType.Cooling).ToList();
            }
        }

        public List<MonitorItem> VoltageMonitors
        {
            get
            {
                return this.monitoringModel.Monitors.Where(v => v.Type == MonitorType.Voltage).ToList();
            }
        }

        public List<MonitorItem> ThermalMonitors
        {
            get
            {
                return this.monitoringModel.Monitors.Where(v => v.Type == MonitorType.Thermal).ToList();
            }
        }

        [InjectionMethod]
        public void Initialize()
        {
            // The sampling period is copied only here and is not refreshed by RefreshMonitors.
            this.SamplingPeriod = this.monitoringModel.SamplingPeriod;

            this.monitoringModel.PerformMonitorRead();
        }

        public void RefreshMonitors()
        {
            this.monitoringModel.PerformMonitorRead();

            this.NotifyPropertyChanged(x => x.Monitors);
            this.NotifyPropertyChanged(x => x.FanMonitors);
            this.NotifyPropertyChanged(x => x.VoltageMonitors);
            this.NotifyPropertyChanged(x => x.ThermalMonitors);
        }
    }
}
