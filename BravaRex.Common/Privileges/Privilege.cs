/*
 * The static ElevatePrivileges builds a Privilege that enables the named privileges on the process
 * token at once; disposing it disables them again. Both steps go through Adjust, which opens the
 * token, maps each name to its LUID, and adjusts one privilege per call before closing the token.
 * Thrown failures are logged as warnings and never reach the caller.
 */
using System;
using System.Runtime.InteropServices;

namespace BravaRex.Common.Privileges
{
    public interface IPrivilege : IDisposable
    {
    }

    /// <summary>
    /// Enables privileges on this process's token until disposed. Where the token cannot be
    /// adjusted the failure is logged and the privileges stay as they are.
    /// </summary>
    public sealed class Privilege : IPrivilege
    {
        /// <summary>
        /// TOKEN_ADJUST_PRIVILEGES and TOKEN_QUERY are the token rights that OpenProcessToken
        /// requests.
        /// </summary>
        private const uint TokenAdjustPrivileges = 0x0020;
        private const uint TokenQuery = 0x0008;
        private const uint SePrivilegeEnabled = 0x00000002;

        /// <summary>
        /// Empty by default, so an instance from the public constructor adjusts nothing.
        /// </summary>
        private readonly string[] names = new string[0];

        public Privilege()
        {
        }

        private Privilege(string[] names)
        {
            this.names = names;
            // Enabling in the constructor means the privileges are on for the whole using block.
            this.Adjust(SePrivilegeEnabled);
        }

        public static IDisposable ElevatePrivileges(params string[] privileges)
        {
            return new Privilege(privileges);
        }

        public void Dispose()
        {
            // Attributes 0 clears the enabled flag for each listed name.
            this.Adjust(0);
        }

        private void Adjust(uint attributes)
        {
            try
            {
                IntPtr token;
                // If the token cannot be opened, Adjust returns quietly; only thrown exceptions
                // reach the log below.
                if (!OpenProcessToken(GetCurrentProcess(), TokenAdjustPrivileges | TokenQuery, out token))
                {
                    return;
                }

                try
                {
                    foreach (var name in this.names)
                    {
                        // One entry per call, so a name that fails lookup skips only itself.
                        var state = new TokenPrivileges { PrivilegeCount = 1, Attributes = attributes };
                        // A null system name looks the privilege up on the local machine.
                        if (LookupPrivilegeValue(null, name, out state.Luid))
                        {
                            // No previous state is requested: the length is zero and the buffers
                            // are null.
                            AdjustTokenPrivileges(token, false, ref state, 0, IntPtr.Zero, IntPtr.Zero);
                        }
                    }
                }
                finally
                {
                    // The finally block closes the handle even when a lookup or adjust throws.
                    CloseHandle(token);
                }
            }
            catch (Exception e)
            {
                Log.LogWarning(e + "Could not adjust privileges " + string.Join(", ", this.names));
            }
        }

        /// <summary>
        /// Matches native TOKEN_PRIVILEGES with one entry: a 4-byte count, the 8-byte LUID at
        /// offset 4, then 4-byte attributes, 16 bytes in all.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        private struct TokenPrivileges
        {
            public uint PrivilegeCount;
            public long Luid;
            public uint Attributes;
        }

        [DllImport("kernel32.dll")]
        private static extern IntPtr GetCurrentProcess();

        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr handle);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool LookupPrivilegeValue(string system, string name, out long luid);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool AdjustTokenPrivileges(IntPtr token, bool disableAll, ref TokenPrivileges state, uint length, IntPtr previous, IntPtr returnLength);
    }
}
