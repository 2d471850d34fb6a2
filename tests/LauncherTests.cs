/*
 * Checks that only one Launcher can be created while another is alive, and that UiLauncherService
 * starts processes and reports their ids, with -1 when a start fails.
 */
using System.Diagnostics;
using XtuUiLauncher;
using Xunit;

namespace Tests
{
    public class LauncherTests
    {
        [Fact]
        public void OnlyTheFirstLauncherIsCreatedWhileItHoldsTheMutex()
        {
            Launcher first;
            Assert.True(Launcher.TryCreateLauncher(out first));
            try
            {
                Launcher second;
                Assert.False(Launcher.TryCreateLauncher(out second));
                Assert.Null(second);
            }
            finally
            {
                // The first launcher is disposed in finally, so a later test can create one again
                // even if an assertion above fails.
                first.Dispose();
            }
        }

        [Fact]
        public void ShellExecuteStartsAProcessAndAnswersItsPid()
        {
            var service = new UiLauncherService();
            int pid;
            // A five-second sleep keeps the started process alive long enough to check that it has
            // not exited before it is killed.
            Assert.True(service.TryShellExecute("/bin/sleep", "5", false, out pid));
            using (var process = Process.GetProcessById(pid))
            {
                Assert.False(process.HasExited);
                process.Kill();
            }

            Assert.False(service.TryShellExecute("/no/such/file", "", false, out pid));
            Assert.Equal(-1, pid);
            Assert.False(service.TryStartProcess("/no/such/file", "", true, out pid));
            Assert.Equal(-1, pid);
        }
    }
}
