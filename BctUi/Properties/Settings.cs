/*
 * Holds the application settings, and Default is one synchronized instance that the whole program
 * shares.
 */
namespace BctUi.Properties
{
    /// <summary>
    /// The program's settings.
    /// </summary>
    internal sealed class Settings : System.Configuration.ApplicationSettingsBase
    {
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());
    }
}
