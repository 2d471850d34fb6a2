namespace BctUi.ViewModelHelpers {
    /// <summary>
    /// This interface should be implemented by any ViewModel class that to hosts combo boxes along with an ICommandHandler to handle updated combo box values.
    /// </summary>
    public interface IComboBoxViewModelHandler {
        /// <summary>
        /// Invoked when a new combo box value is selected.
        /// </summary>
        /// <param name="propertyName">The name of the property that uniquely identifies the combo box that was updated.</param>
        /// <param name="selectedValue">The value displayed in the combo box.</param>
        /// <param name="selectedTag">The combo box tag associated with the displayed value.</param>
        /// <param name="selectedIndex">The index of the selected value that was selected in the combo box.</param>
        void UpdateValue(string propertyName, string selectedValue, object selectedTag, int selectedIndex);
    }
}
