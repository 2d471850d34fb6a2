using System;
using System.Runtime.InteropServices;
using System.ServiceModel;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace BravaRex.Common
{
    /// <summary>
    /// Starts the program again after the next reboot, or stops doing so.
    /// </summary>
    public interface IRestartManager
    {
        void StartOnReboot(bool restartRequiredApply);

        void CleanupReboot();

        void CleanupRebootIfNecessary();
    }

    public interface ISystemMethods
    {
        void Reboot();
    }

    /// <summary>
    /// Restarts the machine through the Windows API.
    /// </summary>
    public class SystemMethods : ISystemMethods
    {
        private const uint ExitWindowsReboot = 0x00000002;
        private const uint ReasonPlanned = 0x80000000;

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool ExitWindowsEx(uint flags, uint reason);

        public void Reboot()
        {
            using (Privileges.Privilege.ElevatePrivileges("SeShutdownPrivilege"))
            {
                if (!ExitWindowsEx(ExitWindowsReboot, ReasonPlanned))
                {
                    throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
                }
            }
        }
    }

    public interface IRegistryAbstraction
    {
        bool DisableMidnightCanyonSupport { get; }
    }

    /// <summary>
    /// The settings the programs read from the registry.
    /// </summary>
    public class RegistryAbstraction : IRegistryAbstraction
    {
        private const string SettingsKey = @"SOFTWARE\Intel\Xtu";

        public bool DisableMidnightCanyonSupport
        {
            get
            {
                using (var key = Registry.LocalMachine.OpenSubKey(SettingsKey))
                {
                    return key != null && Convert.ToInt32(key.GetValue("DisableMidnightCanyonSupport", 0)) != 0;
                }
            }
        }
    }

    public interface IServiceStateNotification : IDisposable
    {
        event EventHandler ServiceShutDown;

        void NotifyServiceShutDown();
    }

    /// <summary>
    /// Tells the parts of the program that listen that the service is shutting down.
    /// </summary>
    public class ServiceStateNotification : IServiceStateNotification
    {
        public event EventHandler ServiceShutDown;

        public void NotifyServiceShutDown()
        {
            this.ServiceShutDown?.Invoke(this, EventArgs.Empty);
        }

        public void Dispose()
        {
            this.ServiceShutDown = null;
        }
    }

    /// <summary>
    /// A driver, reached in process or over a pipe.
    /// </summary>
    [ServiceContract]
    public interface IDriverWrapper
    {
        bool IsValid { [OperationContract] get; }
    }

    /// <summary>
    /// A driver reached through its device; valid when the device opens.
    /// </summary>
    public abstract class DeviceDriverWrapper : IDriverWrapper, IDisposable
    {
        private const uint GenericReadWrite = 0xC0000000;
        private const uint OpenExisting = 3;

        private readonly SafeFileHandle device;

        protected DeviceDriverWrapper(string devicePath)
        {
            try
            {
                this.device = CreateFile(devicePath, GenericReadWrite, 0, IntPtr.Zero, OpenExisting, 0, IntPtr.Zero);
            }
            catch (Exception e)
            {
                Log.LogError(e + "Could not open the driver at " + devicePath);
            }
        }

        public bool IsValid => this.device != null && !this.device.IsInvalid;

        public void Dispose()
        {
            this.device?.Dispose();
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern SafeFileHandle CreateFile(string fileName, uint access, uint share, IntPtr security, uint creation, uint flags, IntPtr template);
    }

    /// <summary>
    /// The IOC BIOS driver that the MSR, SMI, MCHBAR, OC mailbox and PCI services read through.
    /// </summary>
    public sealed class MsrDriverWrapper : DeviceDriverWrapper
    {
        public MsrDriverWrapper()
            : base(@"\\.\IOCBIOS")
        {
        }
    }

    /// <summary>
    /// The ACPI driver that runs the BIOS's tuning methods; the service hosts it for the UI.
    /// </summary>
    public sealed class AcpiDriverWrapper : DeviceDriverWrapper
    {
        public AcpiDriverWrapper()
            : base(@"\\.\IOCACPI")
        {
        }
    }

    /// <summary>
    /// The chipset watchdog timer's driver; the service hosts it for the UI.
    /// </summary>
    public sealed class WatchdogDriverWrapper : DeviceDriverWrapper
    {
        public WatchdogDriverWrapper()
            : base(@"\\.\ICCWDT")
        {
        }
    }

    public interface INativeMethodsWrapper
    {
    }

    public class NativeMethodsWrapper : INativeMethodsWrapper
    {
    }
}
