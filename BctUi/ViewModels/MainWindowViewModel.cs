/*
 * Holds the navigation menu and the currently selected view for the main window. The constructor
 * fills a list of label and CurrentView pairs and starts on the MSR view. NavigateToIndex maps a
 * list position to its view and then raises a change notification for View. Some labels carry item
 * counts from models resolved through IoC; these counts are read only when
 * DesignerManager.ApplicationMode is true. DumpToFile passes straight through to the core dump
 * routine.
 */
using BravaRex.Common;
using BctCore;
using BctCore.Interfaces;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace BctUi.ViewModels
{
    public class MainWindowViewModel : ViewModelBase<MainWindowViewModel>
    {
        #region Public Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="MainWindowViewModel"/> class.
        /// </summary>
        public MainWindowViewModel()
        {
            // The list must exist before SetupNavigation runs, because that method only adds to
            // it.
            this.NavigationItems = new List<NavigationItem>();
            this.SetupNavigation();

            // MsrData is the eleventh entry added, at index 10. No change notification is raised
            // here.
            this.View = CurrentView.MsrData;
        }
        #endregion Public Constructors

        #region Public Properties

        /// <summary>
        /// Gets or sets the navigation items.
        /// </summary>
        /// <value>
        /// The navigation items.
        /// </value>
        public List<NavigationItem> NavigationItems { get; private set; }

        /// <summary>
        /// Gets or sets the view.
        /// </summary>
        /// <value>
        /// The view.
        /// </value>
        public CurrentView View { get; set; }

        #endregion Public Properties

        #region Public Methods


        public static string DumpToFile()
        {
            // The returned path is passed back unchanged to the caller.
            string filePath = BctCore.Models.SystemDumpModel.Dump();
            return filePath;
        }

        /// <summary>
        /// Navigates to index.
        /// </summary>
        /// <param name="index">The index.</param>
        public void NavigateToIndex(Int32 index)
        {
            // An out-of-range index leaves View as it was. With the 15 entries added, both -1 and
            // 15 are ignored.
            if (index >= 0 && index < NavigationItems.Count)
            {
                this.View = this.NavigationItems[index].View;
            }

            // This is raised even when the index was rejected, so bindings re-read the unchanged
            // View.
            this.NotifyPropertyChanged(p => p.View);
        }

        #endregion Public Methods

        #region Private Methods


        /// <summary>
        /// Setups the navigation.
        /// </summary>
        private void SetupNavigation()
        {
            // Each count stays "0" when ApplicationMode is false, so a label then reads, for
            // example, "MSRs (0)". The counts are read once during construction, and the labels
            // keep these values afterwards.
            string tunableControlCount = "0";
            string registerCount = "0";
            string smiCount = "0";
            string errorCount = "0";
            string monitorCount = "0";
            string ocMailboxCount = "0";
            if (DesignerManager.ApplicationMode)
            {
                registerCount = IoC.Resolve<IMsrModel>().MsrItems.Count.ToString();
                tunableControlCount = IoC.Resolve<ITunableControlsModel>().TunableControls.Count.ToString();
                smiCount = IoC.Resolve<ISmiModel>().SmiItems.Count.ToString();
                // The error count comes from the static ValidationResults collection rather than
                // from an IoC-resolved model.
                errorCount = (ControlValidationManager.ValidationResults.Count).ToString();
                // Monitors is counted with the LINQ Count() extension, which enumerates it unless
                // it is a collection.
                monitorCount = (IoC.Resolve<IAcpiMonitoringModel>().Monitors.Count()).ToString();
                ocMailboxCount = IoC.Resolve<IOcMailboxModel>().OcMailboxItems.Count.ToString();
            }

            // The order of these calls fixes the index of each entry for NavigateToIndex. The
            // trailing numbers are one-based, so "Home" sits at index 0. Inserting an entry shifts
            // every later index.
            NavigationItems.Add(new NavigationItem() { Display = "Home", View = CurrentView.System }); //1
            NavigationItems.Add(new NavigationItem() { Display = "ACPI + SMI (" + tunableControlCount + ")", View = CurrentView.TuningControls }); //2
            NavigationItems.Add(new NavigationItem() { Display = "Raw ACPI", View = CurrentView.DriverEvents }); //3       
            // This label reuses the tunable-control count, so it shows the same number as the
            // "ACPI + SMI" entry.
            NavigationItems.Add(new NavigationItem() { Display = "Parsed ACPI (" + tunableControlCount + ")", View = CurrentView.ParsedAcpi }); //4
            NavigationItems.Add(new NavigationItem() { Display = "Parsed XMP", View = CurrentView.XmpData }); //5
            NavigationItems.Add(new NavigationItem() { Display = "Raw SMI", View = CurrentView.RawSmi }); //6
            NavigationItems.Add(new NavigationItem() { Display = "Parsed SMI(" + smiCount + ")", View = CurrentView.Smi }); //7
            NavigationItems.Add(new NavigationItem() { Display = "Realtime ACPI", View = CurrentView.RealtimeAcpi }); //8
            NavigationItems.Add(new NavigationItem() { Display = "ICC Clocks", View = CurrentView.IccControls }); //9
            NavigationItems.Add(new NavigationItem() { Display = "Run-Time Turbo", View = CurrentView.RunTimeTurbo }); //10
            NavigationItems.Add(new NavigationItem() { Display = "MSRs (" + registerCount + ")", View = CurrentView.MsrData });//11
            NavigationItems.Add(new NavigationItem() { Display = "OC Mailbox (" + ocMailboxCount + ")", View = CurrentView.MailboxData });//12
            NavigationItems.Add(new NavigationItem() { Display = "Errors (" + errorCount + ")", View = CurrentView.ValidationErrors }); //13
            NavigationItems.Add(new NavigationItem() { Display = "ACPI Monitor (" + monitorCount + ")", View = CurrentView.AcpiMonitoring }); //14
            NavigationItems.Add(new NavigationItem() { Display = "Watchdog", View = CurrentView.Watchdog }); //15
        }

        #endregion Private Methods
    }
}
