/*
 * Declares the Win32 token, process and window functions, structures and constants that
 * ProcessHelper uses to start a process under an integrity label it chooses, plus a helper that
 * keeps a window above all others. The structures use sequential layout so their fields marshal in
 * the native order. The Unicode charset makes StartupInfo's strings match the wide-character
 * CreateProcessAsUser.
 */
using System;
using System.Runtime.InteropServices;

namespace XtuUiLauncher
{
    internal static class NativeMethods
    {
        /// <summary>
        /// These are the Win32 token access rights of the same names, combined into the request
        /// made to OpenProcessToken.
        /// </summary>
        internal const uint TokenDuplicate = 0x0002;
        internal const uint TokenQuery = 0x0008;
        internal const uint TokenAdjustDefault = 0x0080;
        internal const uint TokenAssignPrimary = 0x0001;
        /// <summary>
        /// Asks DuplicateTokenEx for every access right the caller may have on the copy.
        /// </summary>
        internal const uint MaximumAllowed = 0x02000000;
        /// <summary>
        /// SecurityImpersonation and TokenPrimary are the impersonation level and token type given
        /// to DuplicateTokenEx. CreateProcessAsUser takes a primary token.
        /// </summary>
        internal const int SecurityImpersonation = 2;
        internal const int TokenPrimary = 1;
        /// <summary>
        /// The information class that SetTokenInformation uses to replace a token's mandatory
        /// integrity label; SeGroupIntegrity marks the label's SID as an integrity SID.
        /// </summary>
        internal const int TokenIntegrityLevel = 25;
        internal const uint SeGroupIntegrity = 0x00000020;
        /// <summary>
        /// Where StartfUseShowWindow is set, the new process reads wShowWindow, here SwHide.
        /// CreateNoWindow keeps a console program from getting a console window.
        /// </summary>
        internal const int StartfUseShowWindow = 0x00000001;
        internal const short SwHide = 0;
        internal const uint CreateNoWindow = 0x08000000;

        private static readonly IntPtr HwndTopMost = new IntPtr(-1);
        private const uint SwpNoSize = 0x0001;
        private const uint SwpNoMove = 0x0002;

        /// <summary>
        /// Mirrors SID_AND_ATTRIBUTES. Sid points to memory that this struct does not own;
        /// ProcessHelper frees it with LocalFree.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct SidAndAttributes
        {
            public IntPtr Sid;
            public uint Attributes;
        }

        /// <summary>
        /// Mirrors TOKEN_MANDATORY_LABEL, the buffer that SetTokenInformation reads for
        /// TokenIntegrityLevel.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct TokenMandatoryLabel
        {
            public SidAndAttributes Label;
        }

        /// <summary>
        /// Mirrors STARTUPINFOW, so the field order must stay as it is. cb must be set to the
        /// marshaled size before the struct is passed.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct StartupInfo
        {
            public int cb;
            public string lpReserved;
            public string lpDesktop;
            public string lpTitle;
            public int dwX;
            public int dwY;
            public int dwXSize;
            public int dwYSize;
            public int dwXCountChars;
            public int dwYCountChars;
            public int dwFillAttribute;
            public int dwFlags;
            public short wShowWindow;
            public short cbReserved2;
            public IntPtr lpReserved2;
            public IntPtr hStdInput;
            public IntPtr hStdOutput;
            public IntPtr hStdError;
        }

        /// <summary>
        /// Filled in by CreateProcessAsUser. Both handles are open on return, and the caller must
        /// close them.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct ProcessInformation
        {
            public IntPtr hProcess;
            public IntPtr hThread;
            public int dwProcessId;
            public int dwThreadId;
        }

        /// <summary>
        /// Returns a pseudo-handle that stands for the current process and needs no CloseHandle.
        /// </summary>
        [DllImport("kernel32.dll")]
        internal static extern IntPtr GetCurrentProcess();

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// Frees the SID buffer that ConvertStringSidToSid allocates.
        /// </summary>
        [DllImport("kernel32.dll")]
        internal static extern IntPtr LocalFree(IntPtr memory);

        [DllImport("advapi32.dll", SetLastError = true)]
        internal static extern bool OpenProcessToken(IntPtr processHandle, uint desiredAccess, out IntPtr tokenHandle);

        [DllImport("advapi32.dll", SetLastError = true)]
        internal static extern bool DuplicateTokenEx(IntPtr existingToken, uint desiredAccess, IntPtr tokenAttributes, int impersonationLevel, int tokenType, out IntPtr newToken);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern bool ConvertStringSidToSid(string stringSid, out IntPtr sid);

        /// <summary>
        /// Used to size the label buffer, which holds the structure plus the SID bytes it points
        /// to.
        /// </summary>
        [DllImport("advapi32.dll")]
        internal static extern int GetLengthSid(IntPtr sid);

        [DllImport("advapi32.dll", SetLastError = true)]
        internal static extern bool SetTokenInformation(IntPtr tokenHandle, int tokenInformationClass, ref TokenMandatoryLabel tokenInformation, int tokenInformationLength);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern bool CreateProcessAsUser(IntPtr token, string applicationName, string commandLine, IntPtr processAttributes, IntPtr threadAttributes, bool inheritHandles, uint creationFlags, IntPtr environment, string currentDirectory, ref StartupInfo startupInfo, out ProcessInformation processInformation);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool SetWindowPos(IntPtr window, IntPtr insertAfter, int x, int y, int cx, int cy, uint flags);

        /// <summary>
        /// SwpNoMove and SwpNoSize make SetWindowPos ignore the zero position and size, so only the
        /// Z order changes, to HwndTopMost.
        /// </summary>
        internal static void SetWindowTopMost(IntPtr handle)
        {
            SetWindowPos(handle, HwndTopMost, 0, 0, 0, 0, SwpNoMove | SwpNoSize);
        }
    }
}
