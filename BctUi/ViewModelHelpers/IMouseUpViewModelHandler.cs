namespace BctUi.ViewModelHelpers {
    /// <summary>
    /// This interface should be implemented by any ViewModel class that handles MouseUp events of its controls.
    /// </summary>
    public interface IMouseUpViewModelHandler {
        /// <summary>
        /// Invoked when MouseUp event occurs varying per propertyname of the caller.
        /// </summary>
        /// <param name="propertyName">The name of the property that uniquely identifies the control that raised the event.</param>
        void MouseUp(string propertyName);
    }
}
