/*
 * Gathers processor, watchdog, platform and service details into one string-keyed dictionary.
 * GetServiceInformation starts from the dictionary built by ObtainCPUInfo and passes it through
 * the watchdog, platform and service append helpers, each of which adds keys to that same instance
 * in place. The class holds no fields, so every service is resolved from the IoC container anew on
 * each call. CPU feature and instruction names come from CPUID data read through the MSR access
 * interface and are turned into comma-separated text by the flag formatting helpers.
 */
namespace BravaRex.XtuApplication
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Text;

    using HardwareAccess;

    using HardwareAccessInterfaces;

    using BravaRex.Common;

    using PlatformDetection;

    /// <summary>
    /// Class to provides information about the Xtu Service
    /// </summary>
    public class ServiceInformation : IServiceInformation
    {
        /// <summary>
        /// Appends the watchdog information
        /// </summary>
        /// <param name="info">The information.</param>
        public static void AppendWatchdogInfo(ref Dictionary<string, string> info)
        {
            // A null dictionary is ignored; the ref parameter is never reassigned, so the caller's
            // dictionary is filled in place.
            if (info != null)
            {
                var watchdog = IoC.Resolve<IWatchdogAccess>();

                // Booleans are stored as their ToString text, "True" or "False".
                info["WatchdogPresent"] = watchdog.WatchdogPresent.ToString();
                info["WatchdogFailed"] = watchdog.Failed.ToString();
                info["WatchdogRunning"] = watchdog.Running.ToString();
            }
        }

        /// <summary>
        /// Appends standard platform information
        /// </summary>
        /// <param name="info">The platform information to append to</param>
        public static void AppendPlatformInfo(ref Dictionary<string, string> info)
        {
            if (info != null)
            {
                var platformDetect = IoC.Resolve<IPlatformDetect>();
                // Unlike the other boolean entries, this one is formatted with the invariant
                // culture.
                info["IsIntegratedGraphicsPresent"] = platformDetect.IsiGfxPresent.ToString(CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Obtains the processor information.
        /// </summary>
        /// <returns>Processor information</returns>
        public static Dictionary<string, string> ObtainCPUInfo()
        {
            var info = new Dictionary<string, string>();
            var platformInfo = IoC.Resolve<IPlatformInformation>();
            // Keys written before the try block stay in the result even when the CPUID read below
            // throws.
            info["IsUnlockedPart"] = platformInfo.IsUnlockedPart.ToString();

            if (platformInfo.IsUnlockedPart)
            {
                // The turbo bin count is reported only for unlocked parts, so callers must treat
                // this key as optional.
                info["NumAllowedOCTurboBins"] = platformInfo.NumAllowedOCTurboBins.ToString();
            }

            info["NumPhysicalCpuCores"] = platformInfo.NumPhysicalCpuCores.ToString();
            info["NumLogicalCpuCores"] = platformInfo.NumLogicalCpuCores.ToString();
            info["ProcessorFamily"] = platformInfo.ProcessorFamily.ToString();
            // Carries the same value as IsUnlockedPart under a second key.
            info["TurboOverclockable"] = platformInfo.IsUnlockedPart.ToString();
            info["MicrocodeUpdate"] = platformInfo.MicrocodeUpdate.ToString();

            try
            {
                // Have to go through the raw interface to obtain the flags
                var msr = IoC.Resolve<IMsrAccess>();
                // The family/model leaf holds the feature registers that SetProcessorFeatureFlags
                // splits into the ECX and EDX flag sets and the instruction set flags.
                var cpuidData = msr.ReadCpuInfo((uint)ProcessorInfoType.PROCESSOR_FAMILY_MODEL);

                byte processorType;
                CpuIdWrapper.EcxProcessorFeatureFlags ecxFeatures;
                CpuIdWrapper.EdxProcessorFeatureFlags edxFeatures;
                CpuIdWrapper.ProcessorInstructionSets instructions;
                CpuIdWrapper.SetProcessorFeatureFlags(cpuidData, out instructions, out ecxFeatures, out edxFeatures, out processorType);
                
                // The ECX text has its leading separator removed while the EDX text keeps its own,
                // so joining them yields one comma-separated list, e.g. "A, B" + ", C" gives "A,
                // B, C".
                info["FeatureFlags"] = GetEcxFlags(ecxFeatures) + GetEdxFlags(edxFeatures);
                info["InstructionSets"] = GetProcessorInstructions(instructions);
                // ReadProcessorBrandString returns null when the leaf is unsupported or the read
                // fails, which is stored as an empty string.
                info["BrandString"] = ReadProcessorBrandString() ?? string.Empty;
            }
            catch (Exception ex)
            {
                // Any failure is logged and swallowed, so the dictionary is still returned without
                // FeatureFlags, InstructionSets and BrandString.
                Log.LogError(ex, "Exception reading cpu info");
            }

            return info;
        }

        /// <summary>
        /// Determines whether watchdog is running
        /// </summary>
        /// <returns>True if watchdog is running, false if not.</returns>
        public bool IsWatchdogRunning()
        {
            var watchdog = IoC.Resolve<IWatchdogAccess>();
            return watchdog.Running;
        }

        /// <summary>
        /// Provides global service information
        /// </summary>
        /// <returns>A XtuServiceInformation structure</returns>
        public Dictionary<string, string> GetServiceInformation()
        {
            var info = ObtainCPUInfo();

            // The append steps write distinct keys, so their order does not change the result.
            AppendWatchdogInfo(ref info);
            AppendPlatformInfo(ref info);
            AppendServiceInfo(ref info);

            return info;
        }

        /// <summary>
        /// Gets the string representation of the current processors Processor Brand string
        /// </summary>
        /// <returns>the string representation of the current processors Processor Brand string</returns>
        private static string ReadProcessorBrandString()
        {
            var msr = IoC.Resolve<IMsrAccess>();
            var cpuidData = new List<uint>();
            // Three leaves times four registers times four bytes gives 48 bytes of brand text.
            var processorBrandRegisters = new byte[4 * 4 * 3]; // 4 registers containing 4 bytes each for 3 iterations of ProcessorInfo
            var registerBytes = new byte[4];            
            uint registerOffset = 0;
            uint registerValue;
            var processorInfoTypes = new List<ProcessorInfoType>();
            string brandString = null;
            processorInfoTypes.Add(ProcessorInfoType.PROCESSOR_BRAND_STRING_ONE);
            processorInfoTypes.Add(ProcessorInfoType.PROCESSOR_BRAND_STRING_TWO);
            processorInfoTypes.Add(ProcessorInfoType.PROCESSOR_BRAND_STRING_THREE);
            try
            {
                // EAX of this leaf reports the highest extended CPUID leaf the processor supports.
                cpuidData = msr.ReadCpuInfo((uint)ProcessorInfoType.PROCESSOR_EXTENDED_FUNCTION_COUNT);
                registerValue = cpuidData[0];

                // Only if the highest extended function available reaches the leaf of the last brand string part
                // can we retrieve Processor Brand string. This structure determines if we can read the brand string all together.
                if (registerValue >= (uint)ProcessorInfoType.PROCESSOR_BRAND_STRING_THREE)
                {
                    // Leaves are read in order one, two, three so the bytes land in the buffer in
                    // reading order.
                    foreach (var processorInfoType in processorInfoTypes)
                    {
                        cpuidData = msr.ReadCpuInfo((uint)processorInfoType);
                        Log.LogInformation("CPUID 0x{0:x}:  EAX={1:x8} EBX={2:x8} ECX={3:x8} EDX={4:x8}", processorInfoType, cpuidData[0], cpuidData[1], cpuidData[2], cpuidData[3]);
                        // Registers are copied in EAX, EBX, ECX, EDX order, advancing
                        // registerOffset by 4 each time, so it ends at 48.
                        for (int i = 0; i < 4; i++)
                        {
                            registerValue = cpuidData[i];
                            // Convert each register to byte array, which allows us to see the 4 characters of each register when outputted as string
                            registerBytes = BitConverter.GetBytes(registerValue);
                            // Retrieve brand string info from all three registers
                            registerBytes.CopyTo(processorBrandRegisters, registerOffset);
                            registerOffset = registerOffset + 4; // byte offset
                        }        
                    }

                    Log.LogInformation("Brand String Bytes:");
                    // BitConverter uses the machine's byte order, which on little-endian x86 keeps
                    // each register's characters in the order the processor stores them.
                    brandString = Encoding.UTF8.GetString(processorBrandRegisters, 0, processorBrandRegisters.Length - 1); // -1 to drop the final byte, which holds the null terminator
                }
                else
                {
                    Log.LogInformation("The current processor does not support retrieval of the Processor Brand string.");
                }
            }
            catch (Exception e)
            {
                // On failure the method logs and returns null, even if some leaves were already
                // read.
                Log.LogError(string.Format("Error retrieving the processor brand string: {0}", e));
            }

            // Stays null unless all three leaves were read and decoded.
            return brandString;
        }
        
        /// <summary>
        /// Builds a comma-separated list of every instruction set flag present, in the order
        /// Enum.GetValues returns them (ascending by value), renaming the two SSE4 members to
        /// dotted names.
        /// </summary>
        private static string GetProcessorInstructions(CpuIdWrapper.ProcessorInstructionSets instructions)
        {
            StringBuilder sb = new StringBuilder();
            foreach (
                var instructionType in
                    (CpuIdWrapper.ProcessorInstructionSets[])
                        Enum.GetValues(typeof(CpuIdWrapper.ProcessorInstructionSets)))
            {
                // A member counts as present only if all of its bits are set; a member whose value
                // is zero passes this test for any input.
                if ((instructions & instructionType) == instructionType)
                {
                    switch (instructionType)
                    {
                        case CpuIdWrapper.ProcessorInstructionSets.SSE4_1:
                            sb.Append(", SSE4.1");
                            break;
                        case CpuIdWrapper.ProcessorInstructionSets.SSE4_2:
                            sb.Append(", SSE4.2");
                            break;
                        default:
                            sb.Append(", " + instructionType.ToString());
                            break;
                    }
                }
            }

            // Each entry is prefixed with ", ", so the first two characters are dropped; for
            // example ", SSE4.1, SSE4.2" becomes "SSE4.1, SSE4.2". An empty builder is left as is.
            if (sb.Length > 2)
            {
                sb.Remove(0, 2);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Lists the EDX feature flags that are present, writing PSE36 as "PSE-36" and using the
        /// enum name for every other flag.
        /// </summary>
        private static string GetEdxFlags(CpuIdWrapper.EdxProcessorFeatureFlags edxFlags)
        {
            StringBuilder sb = new StringBuilder();
            foreach (
                var featureType in
                    (CpuIdWrapper.EdxProcessorFeatureFlags[])
                        Enum.GetValues(typeof(CpuIdWrapper.EdxProcessorFeatureFlags)))
            {
                if ((edxFlags & featureType) == featureType)
                {
                    switch (featureType)
                    {
                        case CpuIdWrapper.EdxProcessorFeatureFlags.PSE36:
                            sb.Append(", PSE-36");
                            break;
                        default:
                            sb.Append(", " + featureType.ToString());
                            break;
                    }
                }
            }

            // The leading ", " is kept here so that ObtainCPUInfo can append this text directly
            // after the ECX list.
            return sb.ToString();
        }

        /// <summary>
        /// Lists the ECX feature flags that are present by their enum names, with the first
        /// separator removed.
        /// </summary>
        private static string GetEcxFlags(CpuIdWrapper.EcxProcessorFeatureFlags ecxFlags)
        {
            StringBuilder sb = new StringBuilder();
            foreach (var featureType in (CpuIdWrapper.EcxProcessorFeatureFlags[])Enum.GetValues(typeof(CpuIdWrapper.EcxProcessorFeatureFlags)))
            {
                if ((ecxFlags & featureType) == featureType)
                {
                    switch (featureType)
                    {
                        default:
                            sb.Append(", " + featureType.ToString());
                            break;
                    }
                }
            }

            if (sb.Length > 2)
            {
                sb.Remove(0, 2);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Private, but follows the same null check and in-place update rule as the other append
        /// helpers.
        /// </summary>
        private static void AppendServiceInfo(ref Dictionary<string, string> info)
        {
            if (info != null)
            {
                // A new GUID is generated on every call, so each GetServiceInformation result has
                // its own session id.
                info["ServiceSessionId"] = Guid.NewGuid().ToString();
                info["ServiceVersion"] = VersionInformation.Version;
                // The client version is filled from the same version value as the service version.
                info["ClientVersion"] = VersionInformation.Version;
            }
        }
    }
}
