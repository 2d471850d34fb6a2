/*
 * Starts a program under a duplicate of the current process's token whose integrity label is
 * replaced by the given SID, and returns a Process for the child. The steps run in a fixed order:
 * open the token, duplicate it as a primary token, convert the SID string, set the label, then
 * create the process. The finally block releases the SID buffer and both token handles whether or
 * not a step failed.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace XtuUiLauncher
{
    internal static class ProcessHelper
    {
        /// <summary>
        /// Starts a process under a copy of this process's token whose integrity level is the given SID.
        /// </summary>
        internal static Process LaunchProcessWithSid(string sid, string path, string args, bool suppressWindow)
        {
            IntPtr token = IntPtr.Zero;
            IntPtr newToken = IntPtr.Zero;
            IntPtr integritySid = IntPtr.Zero;

            try
            {
                // The three calls short-circuit, so the first failure skips the rest. That call's
                // Win32 error is thrown, which works because each of these imports sets
                // SetLastError.
                if (!NativeMethods.OpenProcessToken(NativeMethods.GetCurrentProcess(),
                        NativeMethods.TokenDuplicate | NativeMethods.TokenQuery | NativeMethods.TokenAdjustDefault | NativeMethods.TokenAssignPrimary,
                        out token)
                    || !NativeMethods.DuplicateTokenEx(token, NativeMethods.MaximumAllowed, IntPtr.Zero, NativeMethods.SecurityImpersonation, NativeMethods.TokenPrimary, out newToken)
                    || !NativeMethods.ConvertStringSidToSid(sid, out integritySid))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }

                var label = new NativeMethods.TokenMandatoryLabel();
                label.Label.Sid = integritySid;
                label.Label.Attributes = NativeMethods.SeGroupIntegrity;
                // The length covers the structure plus the SID it points to; for example, a
                // 12-byte SID in a 64-bit process gives 16 + 12 = 28.
                if (!NativeMethods.SetTokenInformation(newToken, NativeMethods.TokenIntegrityLevel, ref label,
                        Marshal.SizeOf(label) + NativeMethods.GetLengthSid(integritySid)))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }

                var startupInfo = new NativeMethods.StartupInfo();
                // CreateProcessAsUser reads cb to learn the structure's size.
                startupInfo.cb = Marshal.SizeOf(startupInfo);
                uint creationFlags = 0;
                // Without suppressWindow, the flags stay zero and the child shows its window as it
                // chooses.
                if (suppressWindow)
                {
                    startupInfo.dwFlags = NativeMethods.StartfUseShowWindow;
                    startupInfo.wShowWindow = NativeMethods.SwHide;
                    creationFlags = NativeMethods.CreateNoWindow;
                }

                NativeMethods.ProcessInformation processInfo;
                // The path is quoted so that a path containing spaces stays one token, and args is
                // appended unchanged. With applicationName null, Windows takes the program from
                // this command line.
                if (!NativeMethods.CreateProcessAsUser(newToken, null, String.Format("\"{0}\" {1}", path, args), IntPtr.Zero, IntPtr.Zero,
                        false, creationFlags, IntPtr.Zero, null, ref startupInfo, out processInfo))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }

                // Only the id is needed after this point; Process.GetProcessById opens its own
                // handle.
                NativeMethods.CloseHandle(processInfo.hThread);
                NativeMethods.CloseHandle(processInfo.hProcess);

                // If the child has already exited, GetProcessById throws ArgumentException.
                return Process.GetProcessById(processInfo.dwProcessId);
            }
            finally
            {
                // Each resource is freed only if it was obtained, since it is otherwise still
                // IntPtr.Zero. The SID and the copy are released before the original token.
                if (integritySid != IntPtr.Zero)
                {
                    NativeMethods.LocalFree(integritySid);
                }

                if (newToken != IntPtr.Zero)
                {
                    NativeMethods.CloseHandle(newToken);
                }

                if (token != IntPtr.Zero)
                {
                    NativeMethods.CloseHandle(token);
                }
            }
        }
    }
}
