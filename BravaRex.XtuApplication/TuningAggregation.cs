namespace BravaRex.XtuApplication
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using HardwareAccessInterfaces;

    using BravaRex.Common;

    using Unity;

    /// <summary>
    /// Provides a unified tuning view
    /// </summary>
    public class TuningAggregation : ITuningAggregation
    {
        /// <summary>
        /// Hardware access devices collection
        /// </summary>
        private IEnumerable<IHardwareAccessDevice> hardwareAccessDevices;

        /// <summary>
        /// In-memory collection of tuning controls, initialized from the hardware devices via calling the Initialize method
        /// </summary>
        private List<TuningControlData> tuningControls = new List<TuningControlData>();

        /// <summary>
        /// Initializes a new instance of the TuningAggregation class
        /// </summary>
        public TuningAggregation()
        {
        }

        /// <summary>
        /// Gets the aggregated collection of tuning controls, which is composed by the hardware services to track current state
        /// </summary>
        public IEnumerable<TuningControlData> TuningControls
        {
            get
            {
                return this.tuningControls;
            }
        }

        /// <summary>
        /// Initializes the tuning aggregation
        /// </summary>
        [InjectionMethod]
        public void Initialize()
        {
            this.Initialize(IoC.ResolveAll<IHardwareAccessDevice>());
        }

        /// <summary>
        /// Initializes the tuning aggregation
        /// </summary>
        /// <param name="hardwareDevices">Collection of hardware devices</param>
        public void Initialize(IEnumerable<IHardwareAccessDevice> hardwareDevices)
        {
            Contract.Assert(hardwareDevices != null, "hardwareDevices must not be null");
            Log.LogInformation("Initializing tuning aggregation");

            // Copying to a list fixes the device set, so later enumerations during writes see the
            // same devices even if the source was lazy.
            this.hardwareAccessDevices = hardwareDevices.ToList();

            foreach (var device in this.hardwareAccessDevices)
            {
                Contract.Assert(device.TuningControls != null, "Tuning controls collection must not be null");
                Log.LogInformation("Aggregating tuning controls from {0} hardware device", device);
                foreach (var controlData in device.TuningControls)
                {
                    // Devices are merged in enumeration order; a later real-time or
                    // default-supplying device overwrites the active or default value set by an
                    // earlier one.
                    this.InitializeHardwareControl(controlData, device.IsRealTimeDevice, device.SuppliesDefaultValue);
                }
            }
            
            Contract.Assert(this.hardwareAccessDevices != null, "Hardware access devices enumeration must not be null");

            Log.LogInformation("Tuning aggregation initialization completed");
        }

        /// <summary>
        /// Write the target tuning control
        /// </summary>
        /// <param name="controlId">Identifier of the control to write</param>
        /// <param name="value">Value to write</param>
        /// <param name="skipRealTime">Indicates whether or not to write the value to real-time devices or reboot-required ones only</param>
        /// <returns>Boolean indicating write success state</returns>
        public bool Write(uint controlId, decimal value, bool skipRealTime)
        {
            var hId = ControlIdHelper.ControlIdToString(controlId);
            var results = new List<WriteResult>();

            Log.LogInformation("Write Aggregation Started: Control ID = {0}, Value = {1}, SkipRealTimeDevices = {2}", hId, value, skipRealTime);

            var runtimeControlData = this.tuningControls.SingleOrDefault(v => v.ControlId == controlId);

            if (runtimeControlData == null)
            {
                Log.LogError("Write aggregation validation failed: control id {0} is not registered", hId);
                return false;
            }

            // The value must be exactly one of the merged supported values; no alignment is done
            // on write.
            if (!runtimeControlData.SupportedValues.Contains(value))
            {
                Log.LogError("Write aggregation validation failed: control id {0} does not contain {1} as a valid supported value", hId, value);
                return false;
            }
           
            var targets =
                    this.hardwareAccessDevices.Where(v => v.TuningControls.Contains(t => t.ControlId == controlId && (skipRealTime ? t.RebootRequired : true)));

            foreach (var target in targets)
            {
                var targetName = target.ToString();
                Log.LogInformation(">> Writing to hardare device {0}", targetName);
                WriteResult result;
                try
                {
                    result = target.Write(controlId, value);
                }
                catch (Exception ex)
                {
                    Log.LogError("Exceptional failure during write to hardware device {0}", targetName);
                    Log.LogError(ex);
                    // An exception from a device is treated as a rejection so it fails the overall
                    // result, but the remaining devices are still written.
                    result = WriteResult.NackReturned;
                }

                Log.LogInformation("<< Write from hardware device {0} reported {1}", targetName, result);
                results.Add(result);
            }

            // Success means no device rejected the value; if no device matched, the list is empty
            // and the write reports success.
            return !results.Contains(WriteResult.NackReturned);
        }

        /// <summary>
        /// Finds the closest appropriate supported value for a given target value, where the closest value will be the next greater value in the collection or by default the greatest supported value
        /// </summary>
        /// <param name="supportedValues">List of supported values to evaluate</param>
        /// <param name="targetValue">Target value to target</param>
        /// <returns>Adjusted supported value</returns>
        internal static decimal AlignToSupportedValues(IEnumerable<decimal> supportedValues, decimal targetValue)
        {
            // With an empty list the result is 0. For supported values 10, 20, 30, a target of 15
            // gives 20 and a target of 35 gives 30.
            decimal biggest = 0;
            // A copy is sorted so the caller's collection is not reordered.
            var sorted = supportedValues.ToList();
            sorted.Sort();

            foreach (var test in sorted)
            {
                if (test >= targetValue)
                {
                    return test;
                }

                biggest = test;
            }

            return biggest;
        }

        /// <summary>
        /// Initializes a hardware control and its related metadata
        /// </summary>
        /// <param name="controlData">Starting control data state obtained from a hardware access device</param>
        /// <param name="realTimeDevice">Indicates whether or not this is a real-time device</param>
        /// <param name="suppliesDefaultValue">Indiates whether or not this device supplies the default state of the tuning control</param>
        private void InitializeHardwareControl(TuningControlData controlData, bool realTimeDevice, bool suppliesDefaultValue)
        {
            Contract.Assert(controlData != null, "Provided control data must not be null");
            var aggregateData = this.tuningControls.SingleOrDefault(v => v.ControlId == controlData.ControlId);
            
            // If we already have one device supplying this control then initialize the current control with its background knowledge
            if (aggregateData != null)
            {
                Contract.Assert(aggregateData.SupportedValues != null, "Aggregate control supported values collection must not be null");
                // Supported values narrow to those every device accepts; devices with disjoint
                // sets leave the control with none.
                aggregateData.SupportedValues = aggregateData.SupportedValues.Intersect(controlData.SupportedValues).ToList();
                // The control is settable if any device can set it, while a reboot stays required
                // only if every settable device requires one.
                aggregateData.Settable |= controlData.Settable;
                if (controlData.Settable)
                {
                    aggregateData.RebootRequired &= controlData.RebootRequired;
                }

                if (realTimeDevice)
                {
                    aggregateData.Active = controlData.Active;
                }

                if (suppliesDefaultValue)
                {
                    aggregateData.Default = controlData.Default;
                }
            }
            else
            {
                aggregateData = new TuningControlData
                                  {
                                      ControlId = controlData.ControlId,
                                      RebootRequired = controlData.RebootRequired,
                                      Settable = controlData.Settable,
                                      Active = controlData.Active,
                                      Default = controlData.Default,
                                      SupportedValues = controlData.SupportedValues.ToList()
                                  };
                this.tuningControls.Add(aggregateData);
            }

            // Active and default values are snapped into the merged supported set so later lookups
            // find them; an empty set instead makes the control unsettable, since Write would
            // reject every value.
            if (aggregateData.SupportedValues.Count() > 0)
            {
                if (!aggregateData.SupportedValues.Contains(aggregateData.Active))
                {
                    var newValue = AlignToSupportedValues(aggregateData.SupportedValues, aggregateData.Active);

                    Log.LogInformation(
                        "- Active value of {0} for control {1} is not in the supported values collection. It is being adjusted to {2}, which is the closest appropriate supported value.",
                        aggregateData.Active,
                        ControlIdHelper.ControlIdToString(aggregateData.ControlId),
                        newValue);

                    aggregateData.Active = newValue;
                }

                if (!aggregateData.SupportedValues.Contains(aggregateData.Default))
                {
                    var newValue = AlignToSupportedValues(aggregateData.SupportedValues, aggregateData.Default);

                    Log.LogInformation(
                        "- Default value of {0} for control {1} is not in the supported values collection. It is being adjusted to {2}, which is the closest appropriate supported value.",
                        aggregateData.Default,
                        ControlIdHelper.ControlIdToString(aggregateData.ControlId),
                        newValue);

                    aggregateData.Default = newValue;
                }
            }
            else
            {
                Log.LogInformation(
                    "- Control {0} now has zero supported values, and is being marked Settable = false",
                    ControlIdHelper.ControlIdToString(aggregateData.ControlId));

                aggregateData.Settable = false;
            }
        }
    }
}
