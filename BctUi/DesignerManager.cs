namespace BctUi
{
    /// <summary>
    /// Tells the views whether they are running inside the application rather than a designer.
    /// </summary>
    public static class DesignerManager
    {
        /// <summary>
        /// Set true in Application_Startup; while false, views skip creating their view models.
        /// </summary>
        public static bool ApplicationMode { get; set; }
    }
}
