/*
 * Holds a control table as text and turns it into ASL code through an AslGenerator. Initialize
 * must run first: it creates the generator and fills the table from a system dump, which OnUpdate
 * relies on. OnUpdate loads the current table text into the generator and, only if loading
 * succeeds, replaces AslCode and notifies the view; on failure the previous code is kept.
 * LoadTable and SaveFile move the table in from a file and the generated code out to one, logging
 * errors instead of throwing.
 */
namespace BctUi.ViewModels
{
    using System;
    using System.IO;
    using System.Security.AccessControl;
    using BctCore.Models;
    using BravaRex.Common;
    using BravaRex.HardwareServices.SystemSimulator;

    public class AslGenerationViewModel : ViewModelBase<AslGenerationViewModel>
    {
        private AslGenerator aslGenerator;

        public delegate void OnTableUpdated(string tableText);

        public string ControlTable { get; set; }

        public string AslCode { get; private set; }

        public void Initialize()
        {
            this.aslGenerator = new AslGenerator();
            this.ControlTable = SystemDumpModel.Dump();
            this.AslCode = string.Empty;
        }

        public void OnUpdate()
        {
            var loadStatus = this.aslGenerator.Load(this.ControlTable);

            if (loadStatus)
            {
                this.AslCode = this.aslGenerator.GenerateAsl();
                this.NotifyPropertyChanged(p => p.AslCode);
            }
            else
            {
                Log.LogError("ASL Generator failed to load provided table data successfully.");
            }
        }

        public void LoadTable(string filePath)
        {
            try
            {
                // A missing file is ignored without a log entry, leaving the current table
                // unchanged.
                if (File.Exists(filePath))
                {
                    using (StreamReader streamReader = File.OpenText(filePath))
                    {
                        string tableText = streamReader.ReadToEnd();

                        this.ControlTable = tableText;
                        this.NotifyPropertyChanged(p => p.ControlTable);
                    }
                }
            }
            catch (Exception exception)
            {
                Log.LogError(exception + "Error occurred while loading existing simulation file.");
            }
        }

        public void SaveFile(string filePath)
        {
            try
            {
                // CreateText creates or overwrites the file; the access rules read back from the
                // new file are applied to it before the code is written.
                using (StreamWriter streamWriter = File.CreateText(filePath))
                {
                    var fileSecurity = new FileSecurity(filePath, AccessControlSections.Access);
                    File.SetAccessControl(filePath, fileSecurity);
                    streamWriter.Write(this.AslCode);
                }
            }
            catch (Exception exception)
            {
                Log.LogError(exception + "Error occurred while saving ASL code to file.");
                // Unlike the other failures here, a save error is also shown to the user in a
                // modal message box.
                System.Windows.MessageBox.Show("Failed to save the ASL code", "Failure", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Stop);
            }
        }
    }
}
