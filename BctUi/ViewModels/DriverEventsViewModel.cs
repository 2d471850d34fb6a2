/*
 * Lists driver event records from an ACPI records model as selectable button view models and
 * tracks one selected record. Initialize asks the model to load, then wraps each record in a
 * DriverEventViewModel whose Id is its list position and whose OnSelect event is wired back to
 * this class. A button click raises that event with the Id, which SelectRecord uses as an index to
 * clear every Selected flag, mark the chosen item and publish its record. Calling Initialize again
 * appends a second set of items, since Records is not cleared.
 */
namespace BctUi.ViewModels
{
    using System.Collections.Generic;
    using BctCore.DataStructures;
    using BctCore.Interfaces;
    using BctCore.Models;
    using BctUi.ViewModelHelpers;
    using BravaRex.Common;

    public class DriverEventsViewModel : ViewModelBase<DriverEventsViewModel>
    {
        private IAcpiRecordsModel acpiRecords;

        public DriverEventsViewModel()
            : this(new AcpiRecordsModel())
        {
        }

        public DriverEventsViewModel(IAcpiRecordsModel model)
        {
            this.Records = new List<DriverEventViewModel>();
            this.acpiRecords = model;
        }

        public DriverRecord SelectedRecord { get; private set; }
        public List<DriverEventViewModel> Records { get; private set; }

        public void Initialize()
        {
            this.acpiRecords.Initialize();

            // Populate our Records from the Model
            if (this.acpiRecords.AcpiRecordList == null)
            {
                Log.LogError("AcpiRecordList was null");
                return;
            }

            // For every record that the Driver is displaying, create an associated ViewModel 
            for (int i = 0; i < this.acpiRecords.AcpiRecordList.Count; ++i)
            {
                var driverRecord = this.acpiRecords.AcpiRecordList[i];

                var newRecord = new DriverEventViewModel()
                {
                    Id = i,
                    Record = driverRecord
                };

                // This subscription is what routes a click on an item to SelectRecord on this
                // parent.
                newRecord.OnSelect += this.OnSelect;

                this.Records.Add(newRecord);
            }
        }

        public void ClearSelection()
        {
            // Resets to the type's default value, so no record is shown as selected.
            this.SelectedRecord = default(DriverRecord);
            this.NotifyPropertyChanged(p => p.SelectedRecord);
            this.Records.ForEach(p => p.Selected = false);
        }

        public void SelectRecord(uint index)
        {
            this.Records.ForEach(p => p.Selected = false);

            // An index past the end clears all flags but keeps the previous SelectedRecord, and
            // the change notification is still raised.
            if (index < this.Records.Count)
            {
                this.SelectedRecord = this.Records[(int)index].Record;
                this.Records[(int)index].Selected = true;
            }

            NotifyPropertyChanged(p => p.SelectedRecord);
        }

        private void OnSelect(int index)
        {
            // A negative Id would wrap to a large uint, e.g. -1 becomes 4294967295, which fails
            // the bounds check in SelectRecord.
            this.SelectRecord((uint)index);
        }

        public delegate void OnRecordSelected(int recordId);

        public class DriverEventViewModel : ViewModelBase<DriverEventViewModel>, IButtonViewModel
        {
            private bool selected = false;

            public DriverEventViewModel()
            {
                // The tag pairs this view model with the property name "Button" for
                // ButtonViewModelHandler.
                this.Tag = new ButtonViewModelHandler.ButtonTag() { PropertyName = "Button", ViewModel = this };
            }

            public event OnRecordSelected OnSelect;

            public bool Selected
            {
                get
                {
                    return this.selected;
                }
                set
                {
                    this.selected = value;
                    NotifyPropertyChanged(p => p.Selected);
                }
            }

            public DriverRecord Record { get; set; }
            public ButtonViewModelHandler.ButtonTag Tag { get; set; }
            public int Id { get; set; }

            /// <summary>
            /// Attached bool property, default false, whose change callback is
            /// ButtonViewModelHandler.Callback.
            /// </summary>
            public static readonly System.Windows.DependencyProperty ButtonHandlerProperty =
            System.Windows.DependencyProperty.RegisterAttached(
              "ButtonHandler",
              typeof(bool),
              typeof(DriverEventViewModel),
              new System.Windows.UIPropertyMetadata(false, ButtonViewModelHandler.Callback));

            /// <summary>
            /// propertyName is not used; any click raises OnSelect with this item's Id, and nothing
            /// happens if no handler is attached.
            /// </summary>
            public void ButtonClick(string propertyName)
            {
                if (this.OnSelect != null)
                {
                    this.OnSelect(this.Id);
                }
            }
        }
    }
}
