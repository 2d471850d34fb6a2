namespace BravaRex.Core.Client.StressTesting
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Diagnostics.CodeAnalysis;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Threading;
    using Intel.Overclocking.SDK.ProcessLauncher;
    using BravaRex.Common;
    using Microsoft.Win32;

    /// <summary>
    /// Base class for all stress tests, provides helper methods for reading
    /// temperature, starting and cancelling tests, and checking the test state
    /// for completion.
    /// </summary>
    [SuppressMessage("Microsoft.Design", "CA1001:TypesThatOwnDisposableFieldsShouldBeDisposable", Justification = "Not planning to set up a long dispose chain")]
    public abstract class StressTestBase
    {
        /// <summary>
        /// The library used to launch the test process.
        /// </summary>
        private readonly IProcessLibrary processLibrary;

        /// <summary>
        /// The thread in which we are running the test.
        /// </summary>
        private Thread testThread;

        /// <summary>
        /// The start of the test.
        /// </summary>
        private DateTime startTime;

        /// <summary>
        /// The time at which to kill the executable.
        /// </summary>
        private DateTime endTime;

        /// <summary>
        /// Used to cancel the test thread prematurely.
        /// </summary>
        private bool cancelled;

        /// <summary>
        /// The handle to the process we created.
        /// </summary>
        private Process currentProcess;

        /// <summary>
        /// The method to call when we need to read the temperature.
        /// </summary>
        private Func<decimal> temperatureReadMethod;

        /// <summary>
        /// The method to call when we need to read the frequency.
        /// </summary>
        private Func<decimal> frequencyReadMethod;

        /// <summary>
        /// The method to call when we need to read the throttling status.
        /// </summary>
        private Func<decimal> throttleReadMethod;

        /// <summary>
        /// Frequency that we're expecting if we are checking frequency.
        /// </summary>
        private decimal expectedFrequency;

        /// <summary>
        /// Queue that we use when reading turbo frequency values.
        /// </summary>
        private Queue<decimal> turboFreqData;

        /// <summary>
        /// Collection of temperature values read during the test.
        /// </summary>
        private Queue<decimal> temperatureData = new Queue<decimal>();

        /// <summary>
        /// Initializes a new instance of the StressTestBase class.
        /// </summary>
        /// <param name="processLibrary">ProcessLibrary to use to launch any processes.</param>
        public StressTestBase(IProcessLibrary processLibrary)
        {
            Contract.Assert(processLibrary != null, "processLibrary must not be null");
            this.processLibrary = processLibrary;
            this.TestState = StressTestState.None;
        }

        /// <summary>
        /// Gets the privilege level (sid) of the child process.
        /// </summary>
        public string ProcessPrivelegeLevel { get; protected set; }

        /// <summary>
        /// Gets or sets the test state.
        /// </summary>
        public StressTestState TestState { get; set; }

        /// <summary>
        /// Gets the path to the stress test process we will run.
        /// </summary>
        public string TestExecutablePath { get; protected set; }

        /// <summary>
        /// Gets the amount of time that this test has been running.
        /// </summary>
        public TimeSpan TimeElapsed
        {
            // The value only means something after Start has set startTime. Before that it is
            // measured from DateTime.MinValue.
            get { return DateTime.Now - this.startTime; }
        }

        /// <summary>
        /// Gets the time remaining for this test.
        /// </summary>
        public TimeSpan TimeRemaining
        {
            // This goes negative once endTime has passed, and the test thread does not stop until
            // its next poll.
            get { return this.endTime - DateTime.Now; }
        }

        /// <summary>
        /// Gets the path to the folder containing the executing assembly.
        /// </summary>
        protected static string PathToExecutingAssembly
        {
            get
            {
                return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            }
        }

        /// <summary>
        /// Cancels the test being run.
        /// </summary>
        public virtual void Cancel()
        {
            // The flag is set before the kill, so the loop does not take the killed process for
            // one that ran too short.
            this.cancelled = true;
            if (this.currentProcess != null)
            {
                try
                {
                    // Refresh drops cached process state so that HasExited reflects the current
                    // state instead of a stale snapshot.
                    this.currentProcess.Refresh();

                    if (!this.currentProcess.HasExited)
                    {
                        this.currentProcess.Kill();
                    }
                }
                catch (Exception e)
                {
                    Log.LogError(e + "Exception killing stress process");
                }
            }

            // Join blocks until RunThread's finally block has run, and the test is then reported
            // cancelled. It throws if Start was never called, because testThread is still null
            // then.
            this.testThread.Join();
            this.TestState = StressTestState.Cancelled;
        }

        /// <summary>
        /// checks status of stress test; currently checking frequency and benchmark status.
        /// </summary>
        /// <param name="initTime">Time we should start checking for conditions.</param>
        /// <returns>True if test failed</returns>
        public virtual bool CheckFailed(DateTime initTime)
        {
            // Check frequency
            if (this.frequencyReadMethod != null)
            {
                if (DateTime.Now >= initTime)
                {
                    // This only runs after initTime, the 10-second warm-up set in RunThread, so
                    // the slow ramp-up samples do not count toward the moving average.
                    if (!FrequencyDetection(this.expectedFrequency, this.turboFreqData, this.frequencyReadMethod))
                    {
                        Log.LogWarning("Failed to meet frequency requirements for this stress test - ending test");
                        this.TestState = StressTestState.FrequencyReqdNotMet;
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// returns a list of the temperature values recorded when the last running test completed
        /// </summary>
        /// <returns>List of the temperature values recorded</returns>
        public List<decimal> GetTemperatures()
        {
            return this.temperatureData.ToList();
        }

        /// <summary>
        /// Starts a stress test running.
        /// </summary>
        /// <param name="duration">The duration for which the test should be running.</param>
        /// <param name="temperatureRead">Function to read the current CPU temperature.</param>
        /// <param name="requiredFrequency">Required core frequency to achieve during test. 0 to bypass frequency detection.</param>
        /// <param name="frequencyRead">Function called to determine current CPU clock rate.</param>
        /// <param name="throttleRead">Function called to determine whether the cpu hardware is throttling below OS request.</param>
        public void Start(TimeSpan duration, Func<decimal> temperatureRead, decimal requiredFrequency, Func<decimal> frequencyRead, Func<decimal> throttleRead)
        {
            this.temperatureReadMethod = temperatureRead;
            this.frequencyReadMethod = frequencyRead;
            this.expectedFrequency = requiredFrequency;

            this.throttleReadMethod = throttleRead;
            
            if (this.frequencyReadMethod != null)
            {
                Log.LogInformation("Test will require measured frequency to be at least {0} MHz", requiredFrequency);
            }

            this.TestState = StressTestState.Running;
            this.cancelled = false;
            this.temperatureData.Clear();

            // SystemEvents holds a reference to this instance through the handler, so it is
            // subscribed for each run only and removed when the run ends.
            SystemEvents.PowerModeChanged += this.OnPowerEvent;

            this.startTime = DateTime.Now;
            this.endTime = this.startTime + duration;
            this.testThread = new Thread(new ThreadStart(this.RunThread));
            this.testThread.Start();
        }

        /// <summary>
        /// Provides the arguments to pass to the stress test process.
        /// </summary>
        /// <returns>List of process args.</returns>
        protected abstract List<string> GetProcessArgs();

        /// <summary>
        /// Method overridden by the StressTestBase to be called when the test
        /// is completed. The purpose of having this is to allow users to do some
        /// cleanup without wiring up an event.
        /// </summary>
        protected virtual void TestCompleted()
        {
           
        }

        /// <summary>
        /// Performs frequency checking, returning whether the test passes or fails.
        /// </summary>
        /// <param name="expectedFrequency">Value to compare against.</param>
        /// <param name="frequencyData">Queue of previous values.</param>
        /// <param name="frequencyRead">Function to test frequency.</param>
        /// <returns>True if test passes, false if it fails.</returns>
        private static bool FrequencyDetection(decimal expectedFrequency, Queue<decimal> frequencyData, Func<decimal> frequencyRead)
        {
            Contract.Assert(frequencyData != null, "frequencyData must not be null");
            Contract.Assert(frequencyRead != null, "frequencyRead must not be null");

            try
            {
                // The reading is multiplied by 1e9 before the comparison, so expectedFrequency has
                // to use the same scale. For example, a reading of 3.5 becomes 3,500,000,000.
                decimal currentFreq = frequencyRead.Invoke() * 1000000000;

                // Keep a moving window of the last 10 readings.
                if (frequencyData.Count == 10)
                {
                    // The window holds at most 10 samples. The oldest one is dropped before each
                    // new sample is added.
                    frequencyData.Dequeue();
                }

                frequencyData.Enqueue(currentFreq);

                // No pass or fail decision is made until the window is full. With a 888 ms poll,
                // that takes about 9 seconds after the warm-up.
                if (frequencyData.Count == 10)
                {
                    decimal average = frequencyData.Sum() / 10.0m;
                    Log.LogInformation("Current monitored frequency moving average: {0} (Expecting {1})", average, expectedFrequency);
                    if (average < expectedFrequency)
                    {
                        Log.LogWarning("Moving Average Frequency: {0} - Expected Moving Average Frequency: {1}", average, expectedFrequency);
                        return false;
                    }
                }
            }
            catch (Exception e)
            {
                // A failed read counts as a pass, so a broken sensor never ends the test.
                Log.LogError(e + "Exception caught while reading requested frequency");
            }

            return true;
        }

        /// <summary>
        /// Starts a stress test based on the path to the test executable.
        /// </summary>
        private void RunThread()
        {
            try
            {
                Contract.Assert(this.TestExecutablePath != null, "Test path was null");
                if (!File.Exists(this.TestExecutablePath))
                {
                    Log.LogError("Stress test executable could not be located at: " + this.TestExecutablePath);
                    this.TestState = StressTestState.Failed;
                    return;
                }

                string argsString = string.Empty;
                List<string> args = this.GetProcessArgs();
                // Only a single-element list is passed on. A null list, an empty list, or several
                // entries all launch the process with no arguments.
                if (args != null && args.Count == 1)
                {
                    argsString = args[0];
                }

                this.currentProcess = this.processLibrary.LaunchProcess(this.TestExecutablePath, argsString);

                // The window is made fresh for each run, so averages from an earlier run never
                // carry over.
                this.turboFreqData = new Queue<decimal>();

                DateTime lastSuccessfulTemperatureRead = DateTime.MinValue;

                // this value determines when frequency and throttling detection kicks in
                DateTime initialTestInterval = DateTime.Now.AddSeconds(10);

                // disable sleep for the duration of the test
                SleepCoverage.DelaySleep();

                // Enter the while loop, in which we monitor the state of the process.
                // We check periodically if the process has finished yet or if we've run through our run time.
                while (!this.cancelled)
                {
                    // If LaunchProcess returned null, this throws. The catch below then records
                    // the state as Failed.
                    this.currentProcess.Refresh();
                    if (DateTime.Now > this.endTime)
                    {
                        // Process ran!
                        if (this.currentProcess != null)
                        {
                            this.currentProcess.Kill();
                            this.currentProcess.Dispose();
                            this.currentProcess = null;
                        }

                        Log.LogInformation("---------------------------Stress test completed.---------------------------");
                        this.TestState = StressTestState.Completed;
                        break;
                    }
                        
                    // The loop condition has already checked cancelled, but the flag can be set by
                    // Cancel or a suspend event while an iteration is running.
                    if (this.cancelled)
                    {
                        // Parent called in and told us to stop!
                        Log.LogInformation("---------------------------Stress test canceled.---------------------------");
                        this.TestState = StressTestState.Cancelled;
                        break;
                    }

                    // Process ran too short...unknown error
                    if (this.currentProcess.HasExited)
                    {
                        Log.LogInformation("---------------------------Stress test failed.---------------------------");
                        this.TestState = StressTestState.Failed;
                        break;
                    }

                    // Check for benchmark failure or frequency failure after 10 seconds
                    if (this.CheckFailed(initialTestInterval))
                    {
                        Log.LogInformation("---------------------------Stress test did not meet frequency requirements.---------------------------");
                        if (this.currentProcess != null)
                        {
                            this.currentProcess.Kill();
                            this.currentProcess.Dispose();
                            this.currentProcess = null;
                        }

                        // The frequency check sets its own state before returning true. Other
                        // overrides, such as the graphics check, may return true without setting a
                        // state, so those runs are marked Failed here.
                        if (this.TestState == StressTestState.FrequencyReqdNotMet)
                        {
                            break;
                        }

                        this.TestState = StressTestState.Failed;
                        break;
                    }
                        
                    if (this.temperatureReadMethod != null)
                    {
                        // Temperature is sampled at most once every 30 seconds. Because
                        // lastSuccessfulTemperatureRead starts at MinValue, the first iteration
                        // reads it at once. After a failed read, it retries on the next poll
                        // instead of waiting 30 seconds.
                        if (DateTime.Now >= lastSuccessfulTemperatureRead.Add(TimeSpan.FromSeconds(30)))
                        {
                            try
                            {
                                decimal currentTemp = this.temperatureReadMethod.Invoke();
                                this.temperatureData.Enqueue(currentTemp);
                                Log.LogInformation("CPU Core Temperature: {0}", currentTemp);
                                lastSuccessfulTemperatureRead = DateTime.Now;
                            }
                            catch (Exception e)
                            {
                                Log.LogError(e + "Exception caught polling temperature");

                                // Not much we can do with this exception except hope it works next time
                            }
                        }
                    }

                    if (this.throttleReadMethod != null)
                    {
                        // Any positive value counts as throttling and ends the test straight away.
                        // Exceptions are not caught here, so they fall through to the outer catch.
                        decimal isThrottle = this.throttleReadMethod.Invoke();
                        if (isThrottle > 0)
                        {
                            this.TestState = StressTestState.ThrottleDetected;
                            break;
                        }
                    }
                        
                    // Perform the monitoring every 888 ms.
                    Thread.Sleep(888);
                }
            }
            catch (Exception e)
            {
                Log.LogError(e + "Exception running stress test");
                // A test that could not run or be watched is reported as Failed.
                this.TestState = StressTestState.Failed;
                return;
            }
            finally
            {
                try
                {
                    // On the normal Completed and frequency paths, currentProcess has already been
                    // killed and nulled, so this only kills a process that was left running.
                    if (this.currentProcess != null)
                    {
                        Log.LogInformation("--------------------------Stress test being killed.---------------------------");
                        this.currentProcess.Kill();
                    }
                }
                catch (Exception e)
                {
                    Log.LogError(e + "Exception caught trying to kill process");
                }

                // Subclass cleanup runs before sleep is restored, and it runs on every exit path,
                // including early returns.
                this.TestCompleted();

                // RunThread is the thread that called DelaySleep, so clearing the execution state
                // here undoes it. On the early return for a missing executable, DelaySleep was
                // never called, so this simply clears the thread's flags.
                SleepCoverage.RestoreSleep();
                SystemEvents.PowerModeChanged -= this.OnPowerEvent;
            }
        }

        /// <summary>
        /// SystemEvent handler for PowerModeChanged events. Gives the client
        /// the opportunity to cancel tests prior to system suspend.
        /// </summary>
        /// <param name="sender">Ignored.</param>
        /// <param name="e">The args for this filter.</param>
        private void OnPowerEvent(object sender, PowerModeChangedEventArgs e)
        {
            if (PowerModes.Suspend == e.Mode)
            {
                Log.LogInformation("Stress Test Module received system suspend notification");
                this.TestState = StressTestState.Cancelled;

                // Only the flag is set here. The process is killed by the loop on its next poll or
                // by the finally block, and there is no guarantee this happens before the suspend.
                this.cancelled = true;
            }
        }
    }
}
