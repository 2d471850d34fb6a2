using BctCore.Interfaces;
using BctCore.Models;
using BravaRex.Common;
using System.Windows;
namespace BctUi
{
    /// <summary>
    /// This is our main container to wrap the UI and interfaces together.
    /// </summary>
    public partial class App : Application
    {
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            // Set first so every view built afterwards creates its view model.
            DesignerManager.ApplicationMode = true;

            //CodeQL [cs/useless-assignment-to-local] This object is enclosed in a using in Application_Exit. You may get a warning that this is a useless assignment.
            ISystemInitialization systemInitialization = new SystemInitialization();
            // Registered as the one shared instance; Application_Exit resolves it back to dispose
            // it.
            systemInitialization.Initialize();
            //CodeQL [SM03769] Intentionally allowing interface to be registered to IoC
            IoC.RegisterInstance(typeof(ISystemInitialization), systemInitialization);
        }

        private void Application_Exit(object sender, ExitEventArgs e)
        {
            // The empty using block exists only to dispose the registered instance on exit.
            using(ISystemInitialization systemInitialization = IoC.Resolve<ISystemInitialization>())
            {
            }
        }
    }
}
