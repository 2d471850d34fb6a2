using System;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace PlatformDetection
{
    public interface IPlatformDetect
    {
        /// <summary>
        /// Whether the processor's integrated graphics device is present.
        /// </summary>
        bool IsiGfxPresent { get; }

        /// <summary>
        /// The processor signature as CPUID leaf 1 answers it in EAX (0 where unknown).
        /// </summary>
        uint ProcessorSignature { get; }
    }

    /// <summary>
    /// Reads the platform from what Windows records of its processor and display adapters.
    /// </summary>
    public class PlatformDetect : IPlatformDetect
    {
        private const string ProcessorKey = @"HARDWARE\DESCRIPTION\System\CentralProcessor\0";
        private const string DisplayAdaptersKey = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}";

        public bool IsiGfxPresent
        {
            get
            {
                using (var adapters = Registry.LocalMachine.OpenSubKey(DisplayAdaptersKey))
                {
                    if (adapters == null)
                    {
                        return false;
                    }

                    foreach (var name in adapters.GetSubKeyNames())
                    {
                        using (var adapter = adapters.OpenSubKey(name))
                        {
                            if (adapter != null && Convert.ToString(adapter.GetValue("ProviderName", string.Empty)).StartsWith("Intel", StringComparison.OrdinalIgnoreCase))
                            {
                                return true;
                            }
                        }
                    }
                }

                return false;
            }
        }

        public uint ProcessorSignature
        {
            get
            {
                using (var processor = Registry.LocalMachine.OpenSubKey(ProcessorKey))
                {
                    // Identifier reads like "Intel64 Family 6 Model 158 Stepping 10".
                    var match = Regex.Match(Convert.ToString(processor?.GetValue("Identifier", string.Empty)), @"Family (\d+) Model (\d+) Stepping (\d+)");
                    if (!match.Success)
                    {
                        return 0;
                    }

                    uint family = uint.Parse(match.Groups[1].Value);
                    uint model = uint.Parse(match.Groups[2].Value);
                    uint stepping = uint.Parse(match.Groups[3].Value);
                    return ((model >> 4) << 16) | (Math.Min(family, 15) << 8) | ((model & 0xF) << 4) | (stepping & 0xF);
                }
            }
        }
    }
}
