namespace BctUi {
    /// <summary>
    /// Enumerates the set of views that can be displayed.
    /// </summary>
    public enum CurrentView
    {
        /// <summary>
        /// Members take implicit values from zero in declaration order, so inserting or reordering
        /// entries shifts every later value.
        /// </summary>
        System,
        TuningControls,
        XmpData,
        MsrData,
        StatusLog,
        DriverEvents,
        ParsedAcpi,
        RawSmi,
        Smi,
        Watchdog,
        ValidationErrors,
        RealtimeAcpi,
        AcpiMonitoring,
        IccControls,
        RunTimeTurbo,
        MailboxData
    }
}
