/*
 * Runs the XtuSkdDemo program as a child Mono process over a simulation file changed from the
 * sample. Its output is checked to show the turbo ratio limits it reached and the throttling it
 * reports.
 */
using System;
using System.Diagnostics;
using System.IO;
using BravaRex.Common;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The demo as a program of its own, over a simulation file in the app data directory.
    /// </summary>
    public class XtuSkdDemoTests
    {
        private static readonly string SimulationFile = Path.Combine(FileSystemCommon.IntelAppDataDirectory, "system.txt");

        private static string RunDemo()
        {
            // ReadToEnd returns only when the demo closes its output, so the 60-second limit on
            // WaitForExit bounds only the wait after that.
            var demo = Process.Start(new ProcessStartInfo("mono", "XtuSkdDemo.exe")
            {
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            var output = demo.StandardOutput.ReadToEnd();
            Assert.True(demo.WaitForExit(60000));
            return output;
        }

        [Fact]
        public void TheDemoRaisesTheCoreRatiosUntilTheProcessorThrottles()
        {
            Directory.CreateDirectory(FileSystemCommon.IntelAppDataDirectory);
            // Every "|0x64F|0x0|" in the sample becomes "|0x64F|0x2|", and the demo's output is
            // then expected to report full thermal throttling.
            File.WriteAllText(SimulationFile, File.ReadAllText(BctCoreFixture.SampleFile).Replace("|0x64F|0x0|", "|0x64F|0x2|"));
            try
            {
                var output = RunDemo();
                Assert.Contains("1-Core Turbo Ratio Limit:48x", output);
                Assert.Contains("4-Core Turbo Ratio Limit:45x", output);
                Assert.Contains("Thermal Throttling:100%", output);
                Assert.Contains("Throttling is been reported", output);
                Assert.DoesNotContain("All Fine", output);
            }
            finally
            {
                // Copying the sample back with overwrite runs even when an assertion fails, so the
                // simulation file holds the unchanged sample again.
                File.Copy(BctCoreFixture.SampleFile, SimulationFile, true);
            }
        }
    }
}
