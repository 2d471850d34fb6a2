/*
 * Decodes the register values of CPUID leaf 1 into typed flag sets. The two register enums use the
 * ECX and EDX bit positions. ProcessorInstructionSets numbers its own bits, so
 * SetProcessorFeatureFlags tests one instruction set at a time and does not cast between them.
 */
using System;
using System.Collections.Generic;

namespace BravaRex.HardwareAccess
{
    /// <summary>
    /// Reads the feature flags that CPUID leaf 1 reports.
    /// </summary>
    public static class CpuIdWrapper
    {
        /// <summary>
        /// Each member is the EDX bit of the same name. Bits 10, 20 and 30 have no member, but a
        /// cast register value still keeps them set.
        /// </summary>
        [Flags]
        public enum EdxProcessorFeatureFlags : uint
        {
            FPU = 1u << 0,
            VME = 1u << 1,
            DE = 1u << 2,
            PSE = 1u << 3,
            TSC = 1u << 4,
            MSR = 1u << 5,
            PAE = 1u << 6,
            MCE = 1u << 7,
            CX8 = 1u << 8,
            APIC = 1u << 9,
            SEP = 1u << 11,
            MTRR = 1u << 12,
            PGE = 1u << 13,
            MCA = 1u << 14,
            CMOV = 1u << 15,
            PAT = 1u << 16,
            PSE36 = 1u << 17,
            PSN = 1u << 18,
            CLFSH = 1u << 19,
            DS = 1u << 21,
            ACPI = 1u << 22,
            MMX = 1u << 23,
            FXSR = 1u << 24,
            SSE = 1u << 25,
            SSE2 = 1u << 26,
            SS = 1u << 27,
            HTT = 1u << 28,
            TM = 1u << 29,
            PBE = 1u << 31
        }

        /// <summary>
        /// ECX bits 11, 16 and 31 have no member here.
        /// </summary>
        [Flags]
        public enum EcxProcessorFeatureFlags : uint
        {
            SSE3 = 1u << 0,
            PCLMULQDQ = 1u << 1,
            DTES64 = 1u << 2,
            MONITOR = 1u << 3,
            DSCPL = 1u << 4,
            VMX = 1u << 5,
            SMX = 1u << 6,
            EIST = 1u << 7,
            TM2 = 1u << 8,
            SSSE3 = 1u << 9,
            CNXTID = 1u << 10,
            FMA = 1u << 12,
            CX16 = 1u << 13,
            XTPR = 1u << 14,
            PDCM = 1u << 15,
            PCID = 1u << 17,
            DCA = 1u << 18,
            SSE4_1 = 1u << 19,
            SSE4_2 = 1u << 20,
            X2APIC = 1u << 21,
            MOVBE = 1u << 22,
            POPCNT = 1u << 23,
            TSCDEADLINE = 1u << 24,
            AES = 1u << 25,
            XSAVE = 1u << 26,
            OSXSAVE = 1u << 27,
            AVX = 1u << 28,
            F16C = 1u << 29,
            RDRAND = 1u << 30
        }

        /// <summary>
        /// These bits are not CPUID bit positions: MMX is bit 0 here but EDX bit 23, so a register
        /// value must not be cast to this type.
        /// </summary>
        [Flags]
        public enum ProcessorInstructionSets : uint
        {
            MMX = 1u << 0,
            SSE = 1u << 1,
            SSE2 = 1u << 2,
            SSE3 = 1u << 3,
            SSSE3 = 1u << 4,
            SSE4_1 = 1u << 5,
            SSE4_2 = 1u << 6,
            AVX = 1u << 7,
            AES = 1u << 8,
            FMA = 1u << 9
        }

        /// <summary>
        /// The flags of CPUID leaf 1 (EAX, EBX, ECX, EDX), the instruction sets they tell of, and
        /// the processor type (EAX bits 13:12).
        /// </summary>
        public static void SetProcessorFeatureFlags(IList<uint> cpuidData, out ProcessorInstructionSets instructions, out EcxProcessorFeatureFlags ecxFeatures, out EdxProcessorFeatureFlags edxFeatures, out byte processorType)
        {
            // cpuidData must hold at least four values in EAX, EBX, ECX, EDX order; EBX at index 1
            // is not used. EAX 0x2000 gives type 2, and 0x306A9 gives type 0.
            processorType = (byte)((cpuidData[0] >> 12) & 0x3);
            // The casts copy whole registers, so bits that have no named member stay set in
            // ecxFeatures and edxFeatures.
            ecxFeatures = (EcxProcessorFeatureFlags)cpuidData[2];
            edxFeatures = (EdxProcessorFeatureFlags)cpuidData[3];

            // Must start at zero because the loop below only ORs bits in.
            instructions = 0;
            var sets = new Dictionary<ProcessorInstructionSets, bool>
            {
                { ProcessorInstructionSets.MMX, edxFeatures.HasFlag(EdxProcessorFeatureFlags.MMX) },
                { ProcessorInstructionSets.SSE, edxFeatures.HasFlag(EdxProcessorFeatureFlags.SSE) },
                { ProcessorInstructionSets.SSE2, edxFeatures.HasFlag(EdxProcessorFeatureFlags.SSE2) },
                { ProcessorInstructionSets.SSE3, ecxFeatures.HasFlag(EcxProcessorFeatureFlags.SSE3) },
                { ProcessorInstructionSets.SSSE3, ecxFeatures.HasFlag(EcxProcessorFeatureFlags.SSSE3) },
                { ProcessorInstructionSets.SSE4_1, ecxFeatures.HasFlag(EcxProcessorFeatureFlags.SSE4_1) },
                { ProcessorInstructionSets.SSE4_2, ecxFeatures.HasFlag(EcxProcessorFeatureFlags.SSE4_2) },
                { ProcessorInstructionSets.AVX, ecxFeatures.HasFlag(EcxProcessorFeatureFlags.AVX) },
                { ProcessorInstructionSets.AES, ecxFeatures.HasFlag(EcxProcessorFeatureFlags.AES) },
                { ProcessorInstructionSets.FMA, ecxFeatures.HasFlag(EcxProcessorFeatureFlags.FMA) }
            };
            // Order does not matter because bits are only ORed in: EDX bits 23, 25 and 26 with ECX
            // bit 0 give MMX, SSE, SSE2 and SSE3, value 0xF.
            foreach (var set in sets)
            {
                if (set.Value)
                {
                    instructions |= set.Key;
                }
            }
        }
    }
}
