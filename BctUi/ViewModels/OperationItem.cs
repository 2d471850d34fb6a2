namespace BctUi.ViewModels
{
    /// <summary>
    /// One watchdog operation the view offers.
    /// </summary>
    public class OperationItem
    {
        public string Name { get; set; }

        public bool IsChangeTimeoutEnabled { get; set; }
    }
}
