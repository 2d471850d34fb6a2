namespace BctUi.ViewModels {
    /// <summary>
    /// The selected event handler for the tunable control layout. Used to control which control to display more information about at bottom of control panel
    /// </summary>
    public delegate void ControlSelected(uint id);

    /// <summary>
    /// The control value changed handler.
    /// </summary>
    public delegate bool ControlValueChanged(uint id, decimal value);

    /// <summary>
    ///  The control information display handler.
    /// </summary>
    public delegate void OnDisplayControlInfo(TunableControlViewModel control);
}
