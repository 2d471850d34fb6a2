/*
 * Dialog that displays its own Data string, acting as its own data context. The save button offers
 * a file dialog with "System.txt" as the default name. Once the user confirms a path, SaveFile
 * writes the text to it; any failure is logged and reported in a message box.
 */
using BctUi.ViewModels;
using Microsoft.Win32;
using System.IO;
using System.Windows;

namespace BctUi.Views
{
    /// <summary>
    /// Interaction logic for DumpView.xaml
    /// </summary>
    public partial class DumpView : Window
    {
        public DumpView()
        {
            this.InitializeComponent();

            this.DataContext = this;
        }

        public string Data { get; set; }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            SaveFileDialog fileWindow = new SaveFileDialog();
            fileWindow.FileName = "System.txt";
            fileWindow.Filter = "Text Document|*.txt";
            fileWindow.FileOk += (s, c) => this.SaveFile(fileWindow.FileName);
            fileWindow.ShowDialog();
        }

        private void SaveFile(string path)
        {
            try
            {
                using (StreamWriter sw = File.CreateText(path))
                {
                    // Reads the access-rule section of the newly created file's security
                    // descriptor and applies it back to the same path.
                    File.SetAccessControl(path,
                        new System.Security.AccessControl.FileSecurity(path,
                        System.Security.AccessControl.AccessControlSections.Access));

                    // A null Data leaves the newly created file empty.
                    if (null != this.Data)
                    {
                        sw.Write(this.Data);
                    }
                }
            }
            catch (System.Exception ex)
            {
                // Any exception from creating the file, setting its access rules or writing lands
                // here, after File.CreateText may already have created the file.
                BravaRex.Common.Log.LogError(ex + "Error occurred while saving dump file.");
                MessageBox.Show("Failed to save the dump file", "Failure", MessageBoxButton.OK, MessageBoxImage.Stop);
            }
        }
    }
}
