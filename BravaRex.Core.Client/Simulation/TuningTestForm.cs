/*
 * Simulates stress testing for the UI. StartTest launches a background thread that ticks every 500
 * ms, reads one tuning control's active value once, and ends the run as completed, frequency not
 * met, throttled or failed by comparing that value with the thresholds in StressSimulation.
 * CurrentStatus reports the state and times that the thread updates, and CancelTest sets the
 * cancelled state and waits for the thread to end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BravaRex.Core.Client.StressTesting;

namespace BravaRex.Core.Client.Simulation
{
    /// <summary>
    /// Simulated stress test application which uses the rt-tuningControls and change certain values.
    /// </summary>
    public class StressSimulation
    {
        /// <summary>
        /// Each threshold is compared with the control's active value, and an active value at or
        /// above a threshold triggers that outcome.
        /// </summary>
        public decimal CrashAt { get; set; }
        public decimal ThrottleAt { get; set; }
        public decimal FreqNotMetAt { get; set; }
    }

    /// <summary>
    /// Simulator to match the interface expected on the XTU UI.  Extracted into simulation project for user control and multi-simulation support.
    /// </summary>
    public class StressTestSimulator : IClientStressTesting
    {
        private StressSimulation simulator;
        /// <summary>
        /// Volatile because the run thread and CancelTest write it while CurrentStatus reads it
        /// from other threads.
        /// </summary>
        private volatile StressTestState stressState;
        private System.Threading.Thread stressThread;
        private TimeSpan requestedStressDuration;
        private Intel.Overclocking.SDK.Tuning.ITuningLibrary tuningConnection;

        /// <summary>
        /// Milliseconds run so far, advanced in 500 ms steps by the run thread.
        /// </summary>
        private int elapsedTime;

        public StressTestSimulator(StressSimulation simulation, Intel.Overclocking.SDK.Tuning.ITuningLibrary tuning)
        {
            this.simulator = simulation;
            this.tuningConnection = tuning;
        }

        public StressTestStatus CurrentStatus
        {
            get
            {
                lock (this)
                {
                    var currentStatus = new StressTestStatus() { TestState = StressTestState.None };

                    currentStatus.TestState = this.stressState;
                    // Integer division drops partial seconds: 3500 ms shows as 3 seconds elapsed
                    // and, for a 10 second run, 7 seconds remaining.
                    currentStatus.TimeElapsed = new TimeSpan(0, 0, this.elapsedTime / 1000);
                    currentStatus.TimeRemaining = this.requestedStressDuration - new TimeSpan(0, 0, this.elapsedTime / 1000);

                    return currentStatus;
                }
            }
        }

        public List<StressTestInfo> AvailableTests
        {
            get
            {
                return new List<StressTestInfo>
                {
                    new StressTestInfo
                    {
                        TestType = StressTestType.CpuTest,
                        Name = "CPU Stress Test",
                        Description = "Places the system's processor under load to test for stability."
                    },

                    new StressTestInfo
                    {
                        TestType = StressTestType.MemoryTest,
                        Name = "Memory Stress Test",
                        Description = "Places the system's memory under load to test for stability."
                    }
                };
            }
        }

        public bool StartTest(StressTestType testType, TimeSpan duration, bool performFrequencyChecks, bool performThrottleCheck)
        {
            this.requestedStressDuration = duration;
            this.elapsedTime = 0;
            // The state is set to Running before the thread starts, so a status read right after
            // this call already shows Running.
            this.stressState = StressTestState.Running;
            this.stressThread = new System.Threading.Thread(this.RunStress);
            this.stressThread.Start();

            return true;
        }

        public void CancelTest()
        {
            this.stressState = StressTestState.Cancelled;

            if (this.stressThread != null)
            {
                this.stressThread.Join();
            }

            // A run that ended while the flag was being set is still reported cancelled.
            this.stressState = StressTestState.Cancelled;
        }

        private void RunStress()
        {
            var controls = this.tuningConnection.GetAvailableControls();

            decimal ratio = 0;
            // Looks up a single control by a fixed id. If none matches, ratio stays 0, so only
            // thresholds of 0 or below can fire; SingleOrDefault throws if more than one control
            // has that id.
            var ratioControl = controls.SingleOrDefault(p => p.Id == 0xD0000002);
            if (ratioControl != null)
            {
                ratio = ratioControl.ActiveValue;
            }

            while (this.stressState != StressTestState.Cancelled)
            {
                System.Threading.Thread.Sleep(500);
                this.elapsedTime += 500;

                // Completion is checked before any threshold, so a run of 3 seconds or less ends
                // Completed unless it is cancelled. A zero duration ends on the first tick.
                if (this.elapsedTime >= this.requestedStressDuration.TotalSeconds * 1000)
                {
                    this.stressState = StressTestState.Completed;
                    return;
                }

                // Thresholds are checked only after more than 3000 ms, so the earliest outcome is
                // reported at 3500 ms. The checks run in a fixed order: if FreqNotMetAt and
                // ThrottleAt are both at or below the ratio, frequency not met wins.
                if (this.elapsedTime > 3000)
                {
                    if (this.simulator.FreqNotMetAt <= ratio)
                    {
                        this.stressState = StressTestState.FrequencyReqdNotMet;
                        return;
                    }

                    if (this.simulator.ThrottleAt <= ratio)
                    {
                        this.stressState = StressTestState.ThrottleDetected;
                        return;
                    }

                    if (this.simulator.CrashAt <= ratio)
                    {
                        this.stressState = StressTestState.Failed;
                        // The simulated crash kills the whole process that hosts the simulator, so
                        // the Failed state set just before ends along with it.
                        System.Diagnostics.Process.GetCurrentProcess().Kill();
                        return;
                    }
                }
            }
        }
    }
}
