/*
 * Exposes clock tuning data from an injected tuning access object and writes clock values back
 * through it. ClockItems turns each supported clock into an IccClockItem, copying current and boot
 * values and mapping each supported frequency to display, write and match values. Write passes a
 * control id and value straight to the access object.
 */
using BctCore.DataStructures;
using BctCore.Interfaces;
using BravaRex.Common;
using System.Collections.Generic;
using System.Linq;
using HardwareAccess = BravaRex.HardwareAccess;

namespace BctCore.Models
{
    public class IccControlsModel : IIccControlsModel
    {
        private HardwareAccess.IIccTuningAccess tuningAccess;

        public IccControlsModel(HardwareAccess.IIccTuningAccess tuningAccess)
        {
            // A null access object fails here, so the members below can use tuningAccess without
            // checking it.
            Contract.Assert(tuningAccess != null, "Provided tuningAccess must not be null");
            this.tuningAccess = tuningAccess;
        }

        public IEnumerable<IccClockItem> ClockItems
        {
            get
            {
                // The query is deferred, so SupportedClocks is read again on each enumeration
                // rather than when the getter runs.
                return from v in this.tuningAccess.SupportedClocks
                       select new IccClockItem
                       {
                           ControlId = v.ControlId,
                           IccClockId = v.IccClockId,
                           CurrentValue = v.CurrentValue,
                           CurrentClockValue = v.CurrentClockValue,
                           BootValue = v.BootValue,
                           BootClockValue = v.BootClockValue,
                           MatchFrequencies = from t in v.SupportedFrequencies
                                              select new IccFrequencyMappingItem
                                              {
                                                  // ToList copies the match frequencies when each
                                                  // mapping item is built, unlike the deferred queries
                                                  // around it.
                                                  DisplayValue = t.DisplayFrequency,
                                                  WriteFrequency = t.WriteFrequency,
                                                  MatchFrequencies = t.MatchFrequencies.ToList()
                                              }
                       };
            }
        }

        public bool Write(uint controlId, decimal value)
        {
            // The value is passed on unchanged, and the returned flag is WriteClock's own result.
            return tuningAccess.WriteClock(controlId, value);
        }
    }
}
