using BctCore.DataStructures;
using BctCore.Interfaces;
using BravaRex.Common;
using BravaRex.HardwareAccess;
using BravaRex.HardwareServices;
using BravaRex.HardwareServices.SystemSimulator;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BctCore.Models
{
    /// <summary>
    /// The processor's MSR fields that the tuning reads, and their registers for the system dump.
    /// </summary>
    public class MsrModel : IMsrModel
    {
        private readonly IMsrService msrService;

        public MsrModel(IMsrService msrService)
        {
            Contract.Assert(msrService != null, "msrService must not be null");
            this.msrService = msrService;
            this.MsrItems = new List<MsrItem>();
        }

        public List<MsrItem> MsrItems { get; private set; }

        /// <summary>
        /// Lists each field that reads; a field that fails is logged and left out.
        /// </summary>
        [Unity.InjectionMethod]
        public void Initialize()
        {
            var access = new MsrAccess(this.msrService);
            this.MsrItems.Clear();
            foreach (var field in MsrAccess.Fields)
            {
                try
                {
                    this.MsrItems.Add(new MsrItem { BiosName = field.Value.Name, XtuName = field.Key.ToString(), Value = (int)access.ReadMsr(field.Key) });
                }
                catch (Exception e)
                {
                    Log.LogError(e + "Exception reading MSR field " + field.Key);
                }
            }
        }

        /// <summary>
        /// The [MSR] and [CPUID] tables of the simulation file: each register that holds a field,
        /// and the CPUID leaves of the processor's signature and brand string, as they read.
        /// </summary>
        public string ReadCpuInfo()
        {
            var registers = new List<RawMsr>();
            foreach (var address in MsrAccess.Fields.Values.Select(f => f.Address).Distinct())
            {
                try
                {
                    registers.Add(new RawMsr { Address = string.Format("0x{0:X}", address), Value = string.Format("0x{0:X}", this.msrService.ReadMsr(address)) });
                }
                catch (Exception e)
                {
                    Log.LogError(e + string.Format("Exception reading MSR 0x{0:X}", address));
                }
            }

            var leaves = new List<RawCpuId>();
            foreach (uint leaf in new[] { 0x1u, 0x80000000u, 0x80000002u, 0x80000003u, 0x80000004u })
            {
                try
                {
                    var registersOfLeaf = this.msrService.ReadCpuId(leaf).Select(r => string.Format("0x{0:X}", r)).ToArray();
                    leaves.Add(new RawCpuId { Leaf = string.Format("0x{0:X}", leaf), Eax = registersOfLeaf[0], Ebx = registersOfLeaf[1], Ecx = registersOfLeaf[2], Edx = registersOfLeaf[3] });
                }
                catch (Exception e)
                {
                    Log.LogError(e + string.Format("Exception reading CPUID leaf 0x{0:X}", leaf));
                }
            }

            return "[MSR]\r\n" + TableReader<RawMsr>.WriteItems(registers)
                + "\r\n\r\n@\r\n\r\n[CPUID]\r\n" + TableReader<RawCpuId>.WriteItems(leaves);
        }
    }
}
