using System;
using System.Reflection;
using Microsoft.Win32.TaskScheduler;

namespace BravaRex.Common
{
    /// <summary>
    /// Starts the program again when a user logs on after the next restart, through a task of the
    /// Windows task scheduler named after the program's key.
    /// </summary>
    public class TaskScheduler
    {
        private readonly string taskName;

        public TaskScheduler(string taskKey)
        {
            this.taskName = taskKey;
        }

        public void PrepareAppForRestartOnOsLoad()
        {
            using (var service = Connect())
            {
                string program = Assembly.GetEntryAssembly().Location;
                var task = service.NewTask();
                task.Principal.RunLevel = TaskRunLevel.Highest;
                task.Triggers.Add(new LogonTrigger());
                task.Actions.Add(new ExecAction(program, null, System.IO.Path.GetDirectoryName(program)));
                service.RootFolder.RegisterTaskDefinition(this.taskName, task);
            }
        }

        public void EndAppRestartOnOsLoad()
        {
            using (var service = Connect())
            {
                service.RootFolder.DeleteTask(this.taskName, false);
            }
        }

        /// <summary>
        /// The task scheduler is Windows's: elsewhere the library cannot even be set up (and its
        /// half-made service would fail again when finalized), so it is not tried.
        /// </summary>
        private static TaskService Connect()
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
            {
                throw new PlatformNotSupportedException("The Windows task scheduler is not available on this system");
            }

            return new TaskService();
        }
    }
}
