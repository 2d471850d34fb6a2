/*
 * Code-behind for the SMI view: in application mode it binds a new SmiViewModel, without calling
 * Initialize, and the apply button parses two hex fields, passes them to WriteRawChange and
 * reports any failure in ApplyResult.
 */
using BctUi.ViewModels;
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
namespace BctUi
{
    /// <summary>
    /// Interaction logic for SmiView.xaml
    /// </summary>
    public partial class SmiView: UserControl
    {
        private SmiViewModel viewModel;
        public SmiView()
        {
            InitializeComponent();

            if (DesignerManager.ApplicationMode)
            {
                viewModel = new SmiViewModel();
                this.DataContext = viewModel;
            }
        }

        private void RawSmiApply_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                uint id = 0;
                uint value = 0;
                // Every lowercase "h" is stripped before hex parsing, so "1Ah" and "1A" both give
                // 26; blank, non-hex or over-32-bit text throws into the catch.
                id = uint.Parse(IdTextBox.Text.Replace("h", string.Empty), NumberStyles.HexNumber);
                value = uint.Parse(ValueTextBox.Text.Replace("h", string.Empty), NumberStyles.HexNumber);

                viewModel.WriteRawChange(id, value);
                
                this.ApplyResult.Text = string.Empty;
            }
            catch (Exception be)
            {
                this.ApplyResult.Text = "An error occurred: " + be.ToString();
            }
        }

    }
}
