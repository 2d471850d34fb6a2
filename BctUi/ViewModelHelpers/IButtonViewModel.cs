namespace BctUi.ViewModelHelpers {
    /// <summary>
    /// This interface should be implemented by any ViewModel class that hosts buttons along with an ICommandHandler to handle button click events.
    /// </summary>
    public interface IButtonViewModel {
        /// <summary>
        /// Invoked when a button is clicked.
        /// </summary>
        /// <param name="propertyName">The name of the property that uniquely identifies the button that was clicked.</param>
        void ButtonClick(string propertyName);
    }
}
