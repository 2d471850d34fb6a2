/*
 * Exercises the client's stress testing: listing tests and starting one through the launcher, and
 * running the CPU test program directly under Mono. It also covers the simulator's outcomes, a
 * child process that reads a stress file and ends during a simulated run, and the graphics model
 * without its driver. The tests share the "Client" collection's CoreServerFixture client.
 * WaitWhileRunning is the common wait, polling a state until it leaves Running or a time limit
 * passes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using BravaRex.Common;
using BravaRex.Core.Client;
using BravaRex.Core.Client.Simulation;
using BravaRex.Core.Client.StressTesting;
using Intel.Overclocking.SDK.ProcessLauncher;
using Xunit;

namespace Tests
{
    [Collection("Client")]
    public class StressTestingTests
    {
        private readonly CoreServerFixture fixture;

        public StressTestingTests(CoreServerFixture fixture)
        {
            this.fixture = fixture;
        }

        /// <summary>
        /// Starts the stress program itself, where the launcher service's pipe cannot be reached.
        /// </summary>
        private class DirectProcessLibrary : IProcessLibrary
        {
            public Process LaunchProcess(string path, string args)
            {
                // The program runs under mono, with its path and the whole argument string each
                // wrapped in quotes, so args arrives as one argument. Standard output is
                // redirected.
                return Process.Start(new ProcessStartInfo("mono", "\"" + path + "\" \"" + args + "\"") { UseShellExecute = false, RedirectStandardOutput = true });
            }
        }

        /// <summary>
        /// Polls every 100 ms. It returns the state read after the loop, which can still be Running
        /// if the limit ran out first, so a caller asserting a final state fails rather than hangs.
        /// </summary>
        private static StressTestState WaitWhileRunning(Func<StressTestState> state, int seconds)
        {
            var watch = Stopwatch.StartNew();
            while (state() == StressTestState.Running && watch.Elapsed < TimeSpan.FromSeconds(seconds))
            {
                Thread.Sleep(100);
            }

            return state();
        }

        [Fact]
        public void TheClientListsItsTestsAndRunsOneThroughTheLauncher()
        {
            // With true as the first argument the client lists three tests, in the order CpuTest,
            // MemoryTest, GraphicsTest. With false, the next line expects only two.
            var stress = new ClientStressTesting(true, this.fixture.Client, new IntelGraphicsTuningModel(), IoC.Resolve<IProcessLibrary>());
            Assert.Equal(
                new[] { StressTestType.CpuTest, StressTestType.MemoryTest, StressTestType.GraphicsTest },
                stress.AvailableTests.Select(t => t.TestType).ToArray());
            Assert.Equal(2, new ClientStressTesting(false, this.fixture.Client, new IntelGraphicsTuningModel(), IoC.Resolve<IProcessLibrary>()).AvailableTests.Count);

            // The launcher service is reached over its pipe, which Mono cannot connect: no process
            // starts, and a test that could not run fails.
            Assert.True(stress.StartTest(StressTestType.CpuTest, TimeSpan.FromSeconds(5), true, true));
            // StartTest returns true even though the run will fail, so the outcome has to be read
            // from CurrentStatus afterwards.
            Assert.Equal(StressTestState.Failed, WaitWhileRunning(() => stress.CurrentStatus.TestState, 10));
            stress.CancelTest();
        }

        [Fact]
        public void TheCpuTestRunsItsProgramForItsDurationOrUntilCancelled()
        {
            var test = new TestLinPac(this.fixture.Client, new DirectProcessLibrary());
            test.Initialize();
            // A two-second run whose temperature source always reports 40. The 500 ms sleep gives
            // it time to start and write its input file into the temp directory before the checks.
            test.Start(TimeSpan.FromSeconds(2), () => 40m, 0, null, null);
            Thread.Sleep(500);
            Assert.Equal(StressTestState.Running, test.TestState);
            Assert.True(File.Exists(Path.Combine(FileSystemCommon.XtuTempDirectory, "linpack_input_data")));
            Assert.Equal(StressTestState.Completed, WaitWhileRunning(() => test.TestState, 10));

            // A second run on the same test keeps only its own temperatures.
            test.Start(TimeSpan.FromSeconds(60), () => 50m, 0, null, null);
            Thread.Sleep(500);
            // Cancelling the 60-second run half a second in must end it as Cancelled, long before
            // its duration.
            test.Cancel();
            Assert.Equal(StressTestState.Cancelled, WaitWhileRunning(() => test.TestState, 10));
            Assert.Equal(new[] { 50m }, test.GetTemperatures());
        }

        [Fact]
        public void TheSimulatedStressTestReachesEachOutcome()
        {
            var tuning = this.fixture.Client.Tuning;
            // Runs a CPU test on a fresh simulator with the given thresholds and duration, and
            // returns the state after waiting up to ten seconds.
            Func<StressSimulation, TimeSpan, StressTestState> run = (simulation, duration) =>
            {
                var simulator = new StressTestSimulator(simulation, tuning);
                Assert.True(simulator.StartTest(StressTestType.CpuTest, duration, true, true));
                return WaitWhileRunning(() => simulator.CurrentStatus.TestState, 10);
            };

            Assert.Equal(StressTestState.Completed, run(new StressSimulation { CrashAt = 1e9m, ThrottleAt = 1e9m, FreqNotMetAt = 1e9m }, TimeSpan.FromSeconds(1)));
            // With every threshold at zero, frequency-not-met is the expected outcome. When
            // frequency-not-met is pushed out to 1e9, the next run reports throttling, so
            // throttling is expected here rather than a crash.
            Assert.Equal(StressTestState.FrequencyReqdNotMet, run(new StressSimulation { CrashAt = 0, ThrottleAt = 0, FreqNotMetAt = 0 }, TimeSpan.FromSeconds(30)));
            Assert.Equal(StressTestState.ThrottleDetected, run(new StressSimulation { CrashAt = 0, ThrottleAt = 0, FreqNotMetAt = 1e9m }, TimeSpan.FromSeconds(30)));

            var cancelled = new StressTestSimulator(new StressSimulation { CrashAt = 0, ThrottleAt = 0, FreqNotMetAt = 0 }, tuning);
            cancelled.StartTest(StressTestType.CpuTest, TimeSpan.FromSeconds(30), true, true);
            // The state is read straight after CancelTest with no wait, so cancellation must take
            // effect at once.
            cancelled.CancelTest();
            Assert.Equal(StressTestState.Cancelled, cancelled.CurrentStatus.TestState);
        }

        [Fact]
        public void AStressFileMakesTheClientSimulateAStressTestThatCrashesTheSystem()
        {
            var stressFile = Path.Combine(FileSystemCommon.IntelAppDataDirectory, "stress.txt");
            var script = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".csx");
            // The stress file is a pipe-delimited table with a header row of threshold names and
            // one row of values. Here CrashAt is zero and the other two thresholds are out of
            // reach.
            File.WriteAllText(stressFile, "|CrashAt|ThrottleAt|FreqNotMetAt|\n|0|1000000|1000000|\n");
            File.WriteAllText(script, string.Join("\n",
                "using BravaRex.Common; using BravaRex.Core.Client;",
                "var lib = new ClientLibrary(); IoC.RegisterInstance<IClientLibrary>(lib); lib.Initialize(true, \"system.txt\");",
                "var stress = lib.StressTesting; print(stress.GetType().Name);",
                "stress.StartTest(StressTestType.CpuTest, System.TimeSpan.FromSeconds(1), false, false);",
                "System.Threading.Thread.Sleep(2000); print(stress.CurrentStatus.TestState);",
                "stress.StartTest(StressTestType.CpuTest, System.TimeSpan.FromSeconds(60), false, false);",
                "System.Threading.Thread.Sleep(20000); print(\"survived\");"));
            try
            {
                // The script runs in Mono's csharp shell, with the working directory set to the
                // test's base directory, where the two referenced assemblies are named relative to
                // it.
                var child = Process.Start(new ProcessStartInfo("csharp", "-r:BravaRex.Common.dll -r:BravaRex.Core.Client.dll " + script)
                {
                    WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                    UseShellExecute = false,
                    RedirectStandardOutput = true
                });
                // Reading all output before WaitForExit keeps a full output pipe from blocking the
                // child.
                var output = child.StandardOutput.ReadToEnd();
                child.WaitForExit();
                // The client must pick the simulator and complete the one-second run. It must then
                // end the process during the 60-second run, before the 20-second sleep prints
                // survived, and exit with a non-zero code.
                Assert.Contains("StressTestSimulator", output);
                Assert.Contains("Completed", output);
                Assert.DoesNotContain("survived", output);
                Assert.NotEqual(0, child.ExitCode);
            }
            finally
            {
                // Both files are deleted even when an assertion fails, so the stress file does not
                // outlive this test.
                File.Delete(stressFile);
                File.Delete(script);
            }
        }

        [Fact]
        public void GraphicsTuningAnswersUnsupportedWithoutItsDriverLibrary()
        {
            var graphics = new IntelGraphicsTuningModel();
            Assert.False(graphics.GraphicsSupported);
            Assert.Empty(graphics.RatioSupportedValues);
            Assert.Empty(graphics.VoltageSupportedValues);
            Assert.Equal(0m, graphics.ActiveRatio);
            Assert.Equal(0m, graphics.ActiveVoltage);
            Assert.False(graphics.WriteGraphicsTurbo(true, 11.5m, 1.0m));
            // Only Enabled throws, with DllNotFoundException. The other members answer with
            // unsupported, empty or zero values.
            Assert.Throws<DllNotFoundException>(() => graphics.Enabled);
        }
    }
}
