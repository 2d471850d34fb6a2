/*
 * Serves as the program entry point: a DUMP argument writes a system dump to a file and exits
 * without a window, otherwise the VisualBasic single-instance application base runs the WPF App.
 * On first launch OnStartup creates the App and runs it until it shuts down; a later launch is
 * routed to OnStartupNextInstance, which activates the existing main window. The App is kept in a
 * field so that later launches can reach its window.
 */
using BctCore.Interfaces;
using BctCore.Models;
using System;
using System.IO;
using System.Linq;
using System.Management;
using System.Security.AccessControl;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace BctUi
{
/// <summary>
    /// Handles starting the Bct UI and ensuring we only ever have one instance.
    /// </summary>
    public class SingleInstanceManager: Microsoft.VisualBasic.ApplicationServices.WindowsFormsApplicationBase
    {
        private App application;
        public SingleInstanceManager()
        {
            // With IsSingleInstance set, Run starts the app in the first process and forwards a
            // later launch to the running instance's OnStartupNextInstance instead of starting a
            // second copy.
            base.IsSingleInstance = true;
        }

        [STAThread]
        public static void Main(string[] args)
        {
            // DUMP is matched after ToUpper, so "dump" or "Dump" also trigger it; any other first
            // argument falls through to normal startup.
            if (args != null && args.Count() > 0)
            {
                // Intercept the dump command.
                if (args[0].ToUpper() == "DUMP")
                {
                    try
                    {
                        string outputFilepath = string.Empty;
                        // A missing or blank file path prints usage and returns before any system
                        // initialization runs.
                        if (args.Count() > 1 && !string.IsNullOrWhiteSpace(args[1]))
                        {
                            outputFilepath = args[1];
                        }
                        else
                        {
                            Console.WriteLine("Output filepath must be specified eg: Bct.exe DUMP c:\\file.txt");
                            return;
                        }
                        // The dump needs the system initialized and registered in IoC first; the
                        // using disposes it once the file has been written or an error is thrown.
                        using (ISystemInitialization initialization = new SystemInitialization())
                        {
                            initialization.Initialize();
                            //CodeQL [SM03769] Intentionally allowing interface to be registered to IoC
                            BravaRex.Common.IoC.RegisterInstance(typeof(ISystemInitialization), initialization);

                            string contents = SystemDumpModel.Dump();

                            using (StreamWriter writer = File.CreateText(outputFilepath))
                            {
                                // Applies the file's access rules while the writer still holds it
                                // open.
                                File.SetAccessControl(outputFilepath, new FileSecurity(outputFilepath, AccessControlSections.Access));
                                writer.Write(contents);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // Any failure from initialization, the dump or the file write is printed
                        // to the console instead of propagating.
                        Console.WriteLine(e);
                    }
                    
                    // The dump path always returns here, so no window opens whether it succeeded
                    // or not.
                    return;
                }
            }

            SingleInstanceManager manager = new SingleInstanceManager();
            manager.Run(args);
        }

        protected override bool OnStartup(Microsoft.VisualBasic.ApplicationServices.StartupEventArgs eventArgs)
        {
            application = new App();
            application.Dispatcher.Thread.CurrentCulture = Thread.CurrentThread.CurrentCulture;
            application.Dispatcher.Thread.CurrentUICulture = Thread.CurrentThread.CurrentUICulture;
            application.InitializeComponent();
            // Run blocks until the WPF application shuts down; returning false then tells the base
            // class not to carry on into its own run loop.
            application.Run();
            return false;
        }

        protected override void OnStartupNextInstance(Microsoft.VisualBasic.ApplicationServices.StartupNextInstanceEventArgs eventArgs)
        {
            MainWindow window;
            // A later launch only activates the existing window; if there is no App yet or its
            // MainWindow isn't a MainWindow, nothing happens, and the new launch's arguments are
            // ignored.
            if (application != null && (window = application.MainWindow as MainWindow) != null)
            {
                window.Activate();
            }
        }
    }
}
