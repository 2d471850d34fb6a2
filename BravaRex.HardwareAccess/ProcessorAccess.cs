/*
 * Maps named processor fields to bits of model-specific registers and OC mailbox answers, and
 * derives platform facts from them. MsrAccess looks up a field's register and bit range in its
 * static table, has the MSR service read the whole register and cuts the field out with
 * MsrFieldInfo.Extract. Its writes read the register first and replace only the field's bits.
 * PlatformInformation asks MsrAccess for each fact on every property read, caching nothing, and
 * decodes the CPUID leaf 1 signature for family and model. OcMailboxAccess likewise looks up a
 * mailbox field's command, parameters, shift and mask, then reads through the mailbox service.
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
    /// The MSR fields that the tuning reads.
    /// </summary>
    public enum MsrFieldId
    {
        MAX_NON_TURBO_RATIO,
        PROGRAMMABLE_RATIO_LIMITS,
        MAX_EFFICIENCY_RATIO,
        OC_BINS,
        MICROCODE_UPDATE,
        CORE_COUNT,
        THREAD_COUNT,
        PERF_CTL_RATIO,
        EIST_ENABLE,
        TURBO_DISABLE,
        TURBO_RATIO_LIMIT_1C,
        TURBO_RATIO_LIMIT_2C,
        TURBO_RATIO_LIMIT_3C,
        TURBO_RATIO_LIMIT_4C,
        TURBO_RATIO_LIMIT_5C,
        TURBO_RATIO_LIMIT_6C,
        TDP_LIMIT_ENABLE,
        TDC_LIMIT_ENABLE,
        PACKAGE_POWER_LIMIT_1,
        PACKAGE_SHORT_TERM_POWER_LIMITS_ENABLED,
        THERMAL_LIMIT_STATUS,
        CURRENT_LIMIT_STATUS,
        POWER_LIMIT_STATUS
    }

    /// <summary>
    /// Where an MSR field stands: its register and its bits.
    /// </summary>
    public class MsrFieldInfo
    {
        /// <summary>
        /// Lsb and Msb are bit positions counted from zero and both inclusive, so a single-bit
        /// field has Lsb equal to Msb and a width of one.
        /// </summary>
        public MsrFieldInfo(string name, uint address, int lsb, int msb)
        {
            this.Name = name;
            this.Address = address;
            this.Lsb = lsb;
            this.Msb = msb;
        }

        public string Name { get; }

        public uint Address { get; }

        public int Lsb { get; }

        public int Msb { get; }

        public ulong Extract(ulong register)
        {
            int width = this.Msb - this.Lsb + 1;
            // The 64-bit case is needed because C# uses only the low six bits of a ulong shift
            // count: 1UL << 64 would be 1, and the mask would come out 0. Example:
            // POWER_LIMIT_STATUS (bits 10 to 11) has width 2, so the result is (register >> 10) &
            // 0x3.
            return (register >> this.Lsb) & (width == 64 ? ulong.MaxValue : (1UL << width) - 1);
        }
    }

    /// <summary>
    /// Reads MSR fields through the MSR service.
    /// </summary>
    public class MsrAccess : IMsrAccess
    {
        /// <summary>
        /// Several fields share one register, such as the six turbo ratio limits at 0x1AD, each in
        /// its own byte. Every MsrFieldId member has an entry here, so only an id cast from an
        /// integer outside the enum misses, and the indexers below then throw KeyNotFoundException.
        /// </summary>
        public static readonly IDictionary<MsrFieldId, MsrFieldInfo> Fields = new Dictionary<MsrFieldId, MsrFieldInfo>
        {
            { MsrFieldId.MAX_NON_TURBO_RATIO, new MsrFieldInfo("Maximum Non-Turbo Ratio", 0xCE, 8, 15) },
            { MsrFieldId.PROGRAMMABLE_RATIO_LIMITS, new MsrFieldInfo("Programmable Ratio Limits for Turbo Mode", 0xCE, 28, 28) },
            { MsrFieldId.MAX_EFFICIENCY_RATIO, new MsrFieldInfo("Maximum Efficiency Ratio", 0xCE, 40, 47) },
            { MsrFieldId.OC_BINS, new MsrFieldInfo("Overclocking Bins", 0x194, 17, 19) },
            { MsrFieldId.MICROCODE_UPDATE, new MsrFieldInfo("Microcode Update Signature", 0x8B, 32, 63) },
            { MsrFieldId.CORE_COUNT, new MsrFieldInfo("Core Count", 0x35, 16, 31) },
            { MsrFieldId.THREAD_COUNT, new MsrFieldInfo("Thread Count", 0x35, 0, 15) },
            { MsrFieldId.PERF_CTL_RATIO, new MsrFieldInfo("Performance Control Ratio", 0x199, 8, 15) },
            { MsrFieldId.EIST_ENABLE, new MsrFieldInfo("Enhanced SpeedStep Enable", 0x1A0, 16, 16) },
            { MsrFieldId.TURBO_DISABLE, new MsrFieldInfo("Turbo Mode Disable", 0x1A0, 38, 38) },
            { MsrFieldId.TURBO_RATIO_LIMIT_1C, new MsrFieldInfo("1-Core Turbo Ratio Limit", 0x1AD, 0, 7) },
            { MsrFieldId.TURBO_RATIO_LIMIT_2C, new MsrFieldInfo("2-Core Turbo Ratio Limit", 0x1AD, 8, 15) },
            { MsrFieldId.TURBO_RATIO_LIMIT_3C, new MsrFieldInfo("3-Core Turbo Ratio Limit", 0x1AD, 16, 23) },
            { MsrFieldId.TURBO_RATIO_LIMIT_4C, new MsrFieldInfo("4-Core Turbo Ratio Limit", 0x1AD, 24, 31) },
            { MsrFieldId.TURBO_RATIO_LIMIT_5C, new MsrFieldInfo("5-Core Turbo Ratio Limit", 0x1AD, 32, 39) },
            { MsrFieldId.TURBO_RATIO_LIMIT_6C, new MsrFieldInfo("6-Core Turbo Ratio Limit", 0x1AD, 40, 47) },
            { MsrFieldId.TDP_LIMIT_ENABLE, new MsrFieldInfo("TDP Limit Override Enable", 0x1AC, 15, 15) },
            { MsrFieldId.TDC_LIMIT_ENABLE, new MsrFieldInfo("TDC Limit Override Enable", 0x1AC, 31, 31) },
            { MsrFieldId.PACKAGE_POWER_LIMIT_1, new MsrFieldInfo("Package Power Limit 1", 0x610, 0, 14) },
            { MsrFieldId.PACKAGE_SHORT_TERM_POWER_LIMITS_ENABLED, new MsrFieldInfo("Package Power Limit 2 Enable", 0x610, 47, 47) },
            { MsrFieldId.THERMAL_LIMIT_STATUS, new MsrFieldInfo("Thermal Limit Status", 0x64F, 1, 1) },
            { MsrFieldId.CURRENT_LIMIT_STATUS, new MsrFieldInfo("Electrical Design Point Limit Status", 0x64F, 8, 8) },
            { MsrFieldId.POWER_LIMIT_STATUS, new MsrFieldInfo("Package Power Limit Status", 0x64F, 10, 11) }
        };

        private readonly IMsrService msrService;

        public MsrAccess(IMsrService msrService)
        {
            Contract.Assert(msrService != null, "msrService must not be null");
            this.msrService = msrService;
        }

        public ulong ReadMsr(MsrFieldId field)
        {
            var info = Fields[field];
            // The whole register is read on each call, and only the field's bits are returned,
            // shifted down to bit zero.
            return info.Extract(this.msrService.ReadMsr(info.Address));
        }

        public List<uint> ReadCpuInfo(uint leaf)
        {
            return this.msrService.ReadCpuId(leaf).ToList();
        }

        /// <summary>
        /// The display model number (extended model and model) of a CPUID leaf 1 signature.
        /// </summary>
        public static uint ModelNumber(uint signature)
        {
            // Bits 16 to 19 of the signature move to bits 4 to 7, and bits 4 to 7 move to bits 0
            // to 3. Example: 0x000906EA gives 0x90 | 0xE = 0x9E.
            return ((signature >> 12) & 0xF0) | ((signature >> 4) & 0xF);
        }

        public void WriteMsr(MsrFieldId field, ulong value)
        {
            var info = Fields[field];
            // Extracting from all ones gives the field's unshifted mask, and shifting it back by
            // Lsb places it over the field. Example: TURBO_RATIO_LIMIT_2C (bits 8 to 15) gives
            // 0xFF, then 0xFF00.
            ulong mask = info.Extract(ulong.MaxValue) << info.Lsb;
            ulong register = this.msrService.ReadMsr(info.Address);
            // Read-modify-write: the register's other bits keep their current values. Bits of
            // value wider than the field are dropped by the mask, so writing 0x124 to an 8-bit
            // field stores 0x24.
            this.msrService.WriteMsr(info.Address, (register & ~mask) | ((value << info.Lsb) & mask));
        }
    }

    /// <summary>
    /// Converts MSR fields for display; the fields read as they are.
    /// </summary>
    public class MsrValueConversion
    {
    }

    /// <summary>
    /// Converts OC mailbox fields for display; the fields read as they are.
    /// </summary>
    public class OcMailboxValueConversion
    {
    }

    /// <summary>
    /// The processor: its family and model from its CPUID signature, the rest from its MSRs.
    /// </summary>
    public class PlatformInformation : IPlatformInformation
    {
        private readonly IMsrAccess msrAccess;

        public PlatformInformation(IMsrAccess msrAccess)
        {
            this.msrAccess = msrAccess;
        }

        public ProcessorModel ProcessorModel
        {
            get
            {
                // Element 0 of leaf 1 is EAX, the signature. The model number alone decides here;
                // the family field is not consulted.
                switch (MsrAccess.ModelNumber(this.msrAccess.ReadCpuInfo(1)[0]))
                {
                    case 0x1A:
                    case 0x1E:
                    case 0x1F:
                    case 0x2E:
                        return ProcessorModel.Nehalem;
                    default:
                        return ProcessorModel.Unknown;
                }
            }
        }

        public ProcessorFamily ProcessorFamily
        {
            get
            {
                uint signature = this.msrAccess.ReadCpuInfo(1)[0];
                uint model = MsrAccess.ModelNumber(signature);
                uint stepping = signature & 0xF;
                // The model numbers below are told apart only for family 6, taken from bits 8 to
                // 11; any other family is Unknown whatever its model. With 0x000906EA the family
                // field is 6, the model 0x9E and the stepping 0xA, so the result is CoffeeLake.
                if (((signature >> 8) & 0xF) != 6)
                {
                    return ProcessorFamily.Unknown;
                }

                switch (model)
                {
                    case 0x4E:
                    case 0x5E:
                        return ProcessorFamily.SkyLake;
                    case 0x8E:
                    case 0x9E:
                        // Models 0x8E and 0x9E are split by stepping: 10 and above gives
                        // CoffeeLake, 0 to 9 gives KabyLake.
                        return stepping >= 10 ? ProcessorFamily.CoffeeLake : ProcessorFamily.KabyLake;
                    default:
                        return ProcessorFamily.Unknown;
                }
            }
        }

        /// <summary>
        /// Each property below reads the MSR again on every access, so each access costs a service
        /// call and sees the register as it is at that moment. A single-bit field reads as 0 or 1.
        /// </summary>
        public bool IsUnlockedPart => this.msrAccess.ReadMsr(MsrFieldId.PROGRAMMABLE_RATIO_LIMITS) != 0;

        public int NumPhysicalCpuCores => (int)this.msrAccess.ReadMsr(MsrFieldId.CORE_COUNT);

        public int NumLogicalCpuCores => (int)this.msrAccess.ReadMsr(MsrFieldId.THREAD_COUNT);

        public ulong MicrocodeUpdate => this.msrAccess.ReadMsr(MsrFieldId.MICROCODE_UPDATE);

        public int NumAllowedOCTurboBins => (int)this.msrAccess.ReadMsr(MsrFieldId.OC_BINS);

        public bool EistIsEnabled => this.msrAccess.ReadMsr(MsrFieldId.EIST_ENABLE) != 0;

        /// <summary>
        /// The field is a disable bit, so turbo counts as enabled when it reads 0.
        /// </summary>
        public bool TurboIsEnabled => this.msrAccess.ReadMsr(MsrFieldId.TURBO_DISABLE) == 0;
    }

    /// <summary>
    /// The OC mailbox fields: each a read and a write command with two parameters and its bits in the answer.
    /// </summary>
    public static class MailboxFieldId
    {
        public const uint CoreMaxOcRatio = 1;
        public const uint CoreVoltageOffset = 2;
        public const uint GraphicsMaxOcRatio = 3;
        public const uint RingMaxOcRatio = 4;

        public static readonly IEnumerable<uint> AllIds = new[] { CoreMaxOcRatio, CoreVoltageOffset, GraphicsMaxOcRatio, RingMaxOcRatio };

        /// <summary>
        /// CoreMaxOcRatio and CoreVoltageOffset use the same command and parameters and so read the
        /// same answer word; only Shift and Mask tell them apart. Param2 is never set, so it stays
        /// 0 for all four fields.
        /// </summary>
        internal static readonly IDictionary<uint, MailboxFieldInfo> Fields = new Dictionary<uint, MailboxFieldInfo>
        {
            { CoreMaxOcRatio, new MailboxFieldInfo { Name = "IA Core Max OC Ratio", ReadCommand = 0x10, WriteCommand = 0x11, Param1 = 0, Shift = 0, Mask = 0xFF } },
            { CoreVoltageOffset, new MailboxFieldInfo { Name = "IA Core Voltage Offset", ReadCommand = 0x10, WriteCommand = 0x11, Param1 = 0, Shift = 21, Mask = 0x7FF } },
            { GraphicsMaxOcRatio, new MailboxFieldInfo { Name = "Graphics Max OC Ratio", ReadCommand = 0x10, WriteCommand = 0x11, Param1 = 1, Shift = 0, Mask = 0xFF } },
            { RingMaxOcRatio, new MailboxFieldInfo { Name = "Ring Max OC Ratio", ReadCommand = 0x10, WriteCommand = 0x11, Param1 = 2, Shift = 0, Mask = 0xFF } }
        };
    }

    public class OcMailboxAccess : IOcMailboxAccess
    {
        private readonly IOcMailboxService mailbox;

        public OcMailboxAccess(IOcMailboxService mailbox)
        {
            Contract.Assert(mailbox != null, "mailbox must not be null");
            this.mailbox = mailbox;
        }

        /// <summary>
        /// A field is valid where its read command answers.
        /// </summary>
        public bool IsMailboxValidForThisPlatform(uint field)
        {
            try
            {
                // Any exception counts as not valid, including the ArgumentOutOfRangeException
                // that GetFieldInfo throws for an unknown id, so this returns false instead of
                // throwing. The value read is discarded.
                this.ReadWholeMailboxValue(field);
                return true;
            }
            catch (Exception e)
            {
                Log.LogInformation("OC mailbox field {0} does not answer: {1}", field, e.Message);
                return false;
            }
        }

        public MailboxFieldInfo GetFieldInfo(uint field)
        {
            MailboxFieldInfo info;
            // Every read below passes through this lookup first, so an id missing from
            // MailboxFieldId.Fields fails before the mailbox service is called.
            if (!MailboxFieldId.Fields.TryGetValue(field, out info))
            {
                throw new ArgumentOutOfRangeException(nameof(field), field, "No such OC mailbox field");
            }

            return info;
        }

        public uint ReadWholeMailboxValue(uint field)
        {
            var info = this.GetFieldInfo(field);
            return this.mailbox.ReadMailbox(info.ReadCommand, info.Param1, info.Param2);
        }

        public uint ReadMailboxValue(uint field)
        {
            var info = this.GetFieldInfo(field);
            // Shifts the field down and masks it. Example: an answer of 0x00A00024 gives 0x24 for
            // CoreMaxOcRatio (shift 0, mask 0xFF) and 0x5 for CoreVoltageOffset (shift 21, mask
            // 0x7FF).
            return (this.ReadWholeMailboxValue(field) >> info.Shift) & info.Mask;
        }
    }
}
