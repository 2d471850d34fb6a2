/*
 * Shows a byte array as a hex-dump grid with 16 bytes per row. Bytes arrive through the Data
 * dependency property, whose change callback passes the new byte[] to SetData. SetData wraps it in
 * an observable collection and assigns the CLR Data property. That setter subscribes to changes
 * and rebuilds DataList, the row collection the grid binds to. ByteToStringConverter formats each
 * cell as two hex digits and parses edited text back.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace BctUi.Views
{
    /// <summary>
    /// One grid row: Address plus sixteen nullable byte columns, where a null means the data ended
    /// before that column.
    /// </summary>
    public struct DataGridRow
    {
        public uint Address { get; set; }
        public byte? X0 { get; set; }
        public byte? X1 { get; set; }
        public byte? X2 { get; set; }
        public byte? X3 { get; set; }
        public byte? X4 { get; set; }
        public byte? X5 { get; set; }
        public byte? X6 { get; set; }
        public byte? X7 { get; set; }
        public byte? X8 { get; set; }
        public byte? X9 { get; set; }
        public byte? XA { get; set; }
        public byte? XB { get; set; }
        public byte? XC { get; set; }
        public byte? XD { get; set; }
        public byte? XE { get; set; }
        public byte? XF { get; set; }
    }

    /// <summary>
    /// Interaction logic for BinaryViewer.xaml
    /// </summary>
    public partial class BinaryViewer : UserControl
    {
        /// <summary>
        /// Defaults to an empty array; every new value is routed through OnDataChanged into
        /// SetData.
        /// </summary>
        public static readonly DependencyProperty DataProperty
            = DependencyProperty.Register("Data", typeof(byte[]), typeof(BinaryViewer),
            new FrameworkPropertyMetadata(new byte[] { }, FrameworkPropertyMetadataOptions.AffectsRender, OnDataChanged));
        /// <summary>
        /// Stays null until Data is first set, and UpdateView reads its Count, so Data must be set
        /// before UpdateView is called.
        /// </summary>
        private ObservableCollection<byte> data = null;

        public BinaryViewer()
        {
            this.DataList = new ObservableCollection<DataGridRow>();

            this.InitializeComponent();

            // Points the inner control's bindings at this control itself, so they see DataList and
            // not the inherited data context.
            this.DataItemControl.DataContext = this;
        }

        public ObservableCollection<byte> Data
        {
            get => this.data;
            set
            {
                // A null value is replaced by an empty collection, so after the first assignment
                // data is never null.
                if (null != value)
                {
                    this.data = value;
                }
                else
                {
                    this.data = new ObservableCollection<byte>();
                }

                // The subscription makes any later edit to the collection rebuild every row
                // through UpdateView.
                this.data.CollectionChanged += this.Data_CollectionChanged;
                this.UpdateView();
            }
        }

        public ObservableCollection<DataGridRow> DataList { get; private set; }

        public void SetData(byte[] inputData)
        {
            if (null == inputData)
            {
                this.Data = new ObservableCollection<byte>();
            }
            else
            {
                this.Data = new ObservableCollection<byte>(inputData);
            }
        }

        /// <summary>
        /// Rebuilds all rows from scratch. For example, with 20 bytes the loop makes a row at 0
        /// with all sixteen columns set, then a row at 16 with X0 to X3 set and X4 to XF left null.
        /// </summary>
        public void UpdateView()
        {
            this.DataList.Clear();
            for (int i = 0; i < this.data.Count; i += 16)
            {
                DataGridRow row = new DataGridRow();
                // Address is the offset of the row's first byte, so rows read 0, 16, 32 and so on.
                row.Address = (uint)i;
                // X0 needs no bounds check because the loop condition already ensures i is below
                // Count.
                row.X0 = this.data[i];
                if (i + 1 < this.data.Count) { row.X1 = this.data[i + 1]; }
                if (i + 2 < this.data.Count) { row.X2 = this.data[i + 2]; }
                if (i + 3 < this.data.Count) { row.X3 = this.data[i + 3]; }
                if (i + 4 < this.data.Count) { row.X4 = this.data[i + 4]; }
                if (i + 5 < this.data.Count) { row.X5 = this.data[i + 5]; }
                if (i + 6 < this.data.Count) { row.X6 = this.data[i + 6]; }
                if (i + 7 < this.data.Count) { row.X7 = this.data[i + 7]; }
                if (i + 8 < this.data.Count) { row.X8 = this.data[i + 8]; }
                if (i + 9 < this.data.Count) { row.X9 = this.data[i + 9]; }
                if (i + 10 < this.data.Count) { row.XA = this.data[i + 10]; }
                if (i + 11 < this.data.Count) { row.XB = this.data[i + 11]; }
                if (i + 12 < this.data.Count) { row.XC = this.data[i + 12]; }
                if (i + 13 < this.data.Count) { row.XD = this.data[i + 13]; }
                if (i + 14 < this.data.Count) { row.XE = this.data[i + 14]; }
                if (i + 15 < this.data.Count) { row.XF = this.data[i + 15]; }

                this.DataList.Add(row);
            }
        }

        private static void OnDataChanged(DependencyObject o, DependencyPropertyChangedEventArgs args)
        {
            BinaryViewer bv = (BinaryViewer)o;

            // A null new value becomes an empty collection in SetData.
            bv.SetData((byte[])args.NewValue);
        }

        private void Data_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            this.UpdateView();
        }
    }

    /// <summary>
    /// Represents a byte-value for display within a hex editor dump.
    /// </summary>
    [ValueConversion(typeof(byte), typeof(string))]
    public class ByteToStringConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Null is what empty trailing cells hold, and it renders as blank text.
            if (null == value)
            {
                return string.Empty;
            }

            byte b = (byte)value;
            // Always gives two uppercase digits, for example 10 becomes "0A" and 255 becomes "FF".
            return b.ToString("X2");
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            string val = value as string;

            byte ret;
            // Hex parsing accepts "ff" or "FF" as 255; text that is null, too large (such as
            // "1FF"), or not hex fails and returns UnsetValue, so no value is written back.
            if (byte.TryParse(val, System.Globalization.NumberStyles.HexNumber, culture, out ret))
            {
                return ret;
            }

            return DependencyProperty.UnsetValue;
        }
    }
}
