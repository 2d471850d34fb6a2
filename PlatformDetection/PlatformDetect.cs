/*
 * Reports whether an Intel display adapter is installed by reading the display-adapter class key
 * under HKEY_LOCAL_MACHINE and checking the ProviderName of each adapter subkey. The registry is
 * read afresh on each get of IsiGfxPresent, and nothing is cached.
 */
using System;
using Microsoft.Win32;

namespace PlatformDetection
{
    public interface IPlatformDetect
    {
        /// <summary>
        /// Whether the processor's integrated graphics device is present.
        /// </summary>
        bool IsiGfxPresent { get; }
    }

    /// <summary>
    /// Reads the platform from what Windows records of its display adapters.
    /// </summary>
    public class PlatformDetect : IPlatformDetect
    {
        private const string DisplayAdaptersKey = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}";

        public bool IsiGfxPresent
        {
            get
            {
                using (var adapters = Registry.LocalMachine.OpenSubKey(DisplayAdaptersKey))
                {
                    // OpenSubKey gives null where the key does not exist, and the property then
                    // reports false rather than failing.
                    if (adapters == null)
                    {
                        return false;
                    }

                    foreach (var name in adapters.GetSubKeyNames())
                    {
                        using (var adapter = adapters.OpenSubKey(name))
                        {
                            // A subkey that cannot be opened is skipped, and one with no
                            // ProviderName reads as the empty string, which does not match. The
                            // test is a case-insensitive prefix, so "Intel Corporation" and
                            // "intel" both count, and the first match ends the search.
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
    }
}
