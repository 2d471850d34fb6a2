using System;
using System.Diagnostics;

namespace Intel.Overclocking.SDK.ProcessLauncher
{
    /// <summary>
    /// Starts a process as the logged in user (UiProcessLauncher).
    /// </summary>
    public interface IProcessLibrary
    {
        Process LaunchProcess(string path, string args);
    }
}

namespace Intel.Overclocking.SDK.Event
{
    /// <summary>
    /// The events that the system broadcasts to the clients.
    /// </summary>
    public interface IEventBroadcastLibrary
    {
        event Action GraphicsDriverReset;

        void Initialize();
    }

    public class EventBroadcastLibrary : IEventBroadcastLibrary
    {
        public static IEventBroadcastLibrary Instance { get; } = new EventBroadcastLibrary();

        public event Action GraphicsDriverReset;

        public void Initialize()
        {
        }
    }
}

namespace Intel.Overclocking.SDK.Profile
{
    public interface IProfileLibrary
    {
        void Initialize();
    }

    public class ProfileLibrary : IProfileLibrary
    {
        public static IProfileLibrary Instance { get; } = new ProfileLibrary();

        public void Initialize()
        {
        }
    }

    /// <summary>
    /// One item of the system's hardware.
    /// </summary>
    public class SystemHardwareItem
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public string Value { get; set; }

        public string Category { get; set; }
    }
}
