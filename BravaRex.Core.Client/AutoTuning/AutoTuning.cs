/*
 * Runs a background tuning session for one turbo control. The session picks the control and checks
 * that it can go higher, then repeats a loop: stress test, raise the value by one, apply. The loop
 * ends when a stress fails, the supported range runs out, a cancel arrives or an error occurs.
 * StartTuning persists Initializing and starts the worker thread; StopTuning signals the shared
 * manual-reset event and waits for that thread. The worker reports each way the loop ends by
 * throwing one of the nested exception types, and TuneTurbo maps that to a final state kept by
 * AutoTuneDb.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;

namespace BravaRex.Core.Client.AutoTuning
{
    using Common;
    using Common.Database;
    using StressTesting;

    [SuppressMessage(
       "Microsoft.Design",
       "CA1001:TypesThatOwnDisposableFieldsShouldBeDisposable",
       Justification = "Classs is efectively a singleton")]
    public class AutoTuning
    {
        /// <summary>
        /// Used from the caller's thread in Initialize and StartTuning, and from the worker thread
        /// in TuneTurbo; all of them write state through it.
        /// </summary>
        private AutoTuneDb autoTuneDb = new AutoTuneDb();

        private Thread tuningThread;

        private TuningConnection tuning;
        private MonitoringConnection monitoring;
        
        /// <summary>
        /// Manual-reset, so once set it stays signaled. A cancel sent while the worker is between
        /// stress tests is still seen at the next wait. Each StartTuning replaces it.
        /// </summary>
        private EventWaitHandle cancelEvent;

        /// <summary>
        /// Only the monitoring connection is asserted non-null. The tuning connection is what the
        /// worker thread uses for every read, proposal and apply.
        /// </summary>
        public AutoTuning(TuningConnection tuningConn, MonitoringConnection monitoringConn)
        {
            this.tuning = tuningConn;
            this.monitoring = monitoringConn;

            Contract.Assert(this.monitoring != null, "Monitoring connection was null");
        }

        #region IXtuAutoTuning

        public List<AutoTuneTarget> SupportedTargets
        {
            get;
            private set;
        }

        public AutoTuneState State
        {
            get;
            private set;
        }

        /// <summary>
        /// Must run before StartTuning. Until then State holds the enum default instead of the
        /// persisted state, and the persisted state is what blocks a second start (for example,
        /// Initializing left by an interrupted session).
        /// </summary>
        public void Initialize()
        {
            this.SupportedTargets = new List<AutoTuneTarget>();
            this.autoTuneDb.Initialize();

            this.State = this.autoTuneDb.GetCurrentState();
        }

        /// <summary>
        /// Returns false while a session is Initializing or Running, or for a target other than
        /// Turbo; any other state, including Complete or Failed, may start a new one.
        /// </summary>
        public bool StartTuning(AutoTuneTarget target)
        {
            if ((this.State == AutoTuneState.Running) || (this.State == AutoTuneState.Initializing) || (target != AutoTuneTarget.Turbo))
            {
                return false;
            }

            // The state is persisted before the thread starts, so a restart during the session
            // reloads as Initializing and blocks a new start.
            this.State = AutoTuneState.Initializing;
            this.autoTuneDb.UpdateState(this.State);

            this.tuningThread = new Thread(this.TuneTurbo);
            // The event is replaced before the thread starts, so the new thread reads a fresh
            // unsignaled event. A signal left by an earlier StopTuning would otherwise cancel the
            // new session at its first wait.
            this.cancelEvent?.Dispose();
            this.cancelEvent = new EventWaitHandle(false, EventResetMode.ManualReset);

            this.tuningThread.Start();

            return true;
        }

        /// <summary>
        /// Does nothing if no session was ever started; otherwise blocks the caller until the
        /// worker exits. The worker only checks the event inside StressTurbo's one-second waits. A
        /// stop during a stress is seen within about a second; one during propose or apply is seen
        /// at the next stress. If the session already ended, Join returns at once.
        /// </summary>
        public void StopTuning()
        {
            if ((this.cancelEvent != null) && (this.tuningThread != null))
            {
                this.cancelEvent.Set();
                this.tuningThread.Join();
            }
        }

        #endregion

        /// <summary>
        /// Among controls whose id is 29 to 31, 42 or 43, the one with the highest id wins. For
        /// example, if 30 and 42 are both present, 42 is chosen. Returns null when none is present,
        /// which CheckTurboPreconditions reports as a failure.
        /// </summary>
        private static ClientTuningControl GetMaxTurboCore(TuningConnection conn)
        {
            var controls = conn.GetAvailableControls().Where(p =>
                (((p.Id >= 29u) && (p.Id < 32u)) ||
                (p.Id == 42u) ||
                (p.Id == 43u))).OrderBy(p => p.Id);

            var maxCoreTurbo = controls.LastOrDefault(); // highest id is max turbo control

            return maxCoreTurbo;
        }

        /// <summary>
        /// A thrown exception and a false return both end in AutoTuneApplyException. TuneTurbo
        /// therefore sees one failure type for any apply problem and marks the session Failed.
        /// </summary>
        private static void ApplyChange(TuningConnection tuning)
        {
            bool settingsChanged = false;

            try
            {
                settingsChanged = tuning.ApplyChanges(false);
            }
            catch (Exception e)
            {
                Log.LogError(e, "Exception occurred applying changes");
            }

            if (!settingsChanged)
            {
                Log.LogError("Unknown error apply failed");
                throw new AutoTuneApplyException();
            }
        }

        /// <summary>
        /// Passes only with a control, at least two supported values and at least one value above
        /// ActiveValue. For example, supported {40, 41, 42} with active 42 fails the last check.
        /// </summary>
        private static bool CheckTurboPreconditions(ClientTuningControl maxCoreTurbo)
        {
            if (maxCoreTurbo == null)
            {
                Log.LogError("Max turbo core was null or not found");

                return false;
            }

            if ((maxCoreTurbo.SupportedValues == null) || (maxCoreTurbo.SupportedValues.Count <= 1))
            {
                Log.LogError("Control lacks tunable supported values");

                return false;
            }

            // Make sure there are higher values available
            var higherValues = maxCoreTurbo.SupportedValues.Count(p => p > maxCoreTurbo.ActiveValue);

            if (higherValues == 0)
            {
                Log.LogError("No higher values to tune the system to are available");

                return false;
            }

            return true;
        }

        /// <summary>
        /// Runs one stress test for the given duration, polling the cancel event once a second. A
        /// set event cancels the test and throws the canceled exception, and a test that ends
        /// Failed throws the stress-failed exception. Any other end state returns normally, which
        /// TuneTurbo counts as a pass.
        /// </summary>
        [SuppressMessage(
            "Microsoft.Portability",
            "CA1903:UseOnlyApiFromTargetedFramework",
            MessageId = "System.Threading.WaitHandle.#WaitOne(System.Int32)",
            Justification = "not an issue")]
        private static void StressTurbo(
            bool testMemory,
            TimeSpan testDuration,
            EventWaitHandle cancelEvent)
        {
            TestLinPac test = new TestLinPac() { TestMemory = testMemory };
            test.Start(testDuration, () => 0.0m, 0, null, null);
            
            while (test.TestState == StressTestState.Running)
            {
                if (cancelEvent.WaitOne(1000))
                {
                    test.Cancel();
                    throw new AutoTuneStressCanceledException();
                }
            }

            if (test.TestState == StressTestState.Failed)
            {
                throw new AutoTuneStressFailedException();
            }
        }

        /// <summary>
        /// Raises ActiveValue on the shared control object by exactly one before proposing, so
        /// afterwards TuneTurbo's maxCoreTurbo already holds the proposed value. Example: active 42
        /// with supported {40..45} proposes 43; at 45, the next value 46 is not listed and
        /// AutoTuneEndRangeException ends the session.
        /// </summary>
        private static void ProposeNextTurboValue(TuningConnection tuning, ClientTuningControl maxCoreTurbo)
        {
            // Propose next higher value
            decimal nextValue = ++maxCoreTurbo.ActiveValue;

            if (!maxCoreTurbo.SupportedValues.Contains(nextValue))
            {
                throw new AutoTuneEndRangeException();
            }

            bool requiresReboot = false;
            bool proposalStatus = false;

            // Propose the change
            try
            {

                List<ClientTuningProposal> proposals = new List<ClientTuningProposal>();
                proposals.Add(new ClientTuningProposal() { Id = maxCoreTurbo.Id, Value = nextValue });
                List<ClientTuningProposalResult> proposalResults;
                proposalStatus = tuning.ProposeChange(proposals, out proposalResults, out requiresReboot);
            }
            catch (Exception e)
            {
                Log.LogError(e, "Exception occurred proposing change");
            }

            // A thrown exception is logged and leaves proposalStatus false, so it surfaces as
            // AutoTuneProposalException just like a false return.
            if (!proposalStatus)
            {
                Log.LogError("Unknown error as proposal failed");
                throw new AutoTuneProposalException();
            }

            // A proposal that would need a reboot also throws AutoTuneProposalException, which
            // TuneTurbo's general catch turns into Failed.
            if (requiresReboot)
            {
                Log.LogError("Auto tune turbo proposal resulted in a requires reboot change, this should not happen");
                throw new AutoTuneProposalException();
            }
        }

        /// <summary>
        /// Each iteration stresses CPU, then CPU with memory, for ten seconds each, and only then
        /// raises the value; a failing stress ends the session as Complete at the last value that
        /// passed. The state the session ends in is kept in the database.
        /// </summary>
        private void TuneTurbo()
        {
            var testDuration = new TimeSpan(0, 0, 10);
            var maxCoreTurbo = GetMaxTurboCore(this.tuning);
            if (!CheckTurboPreconditions(maxCoreTurbo))
            {
                this.State = AutoTuneState.Failed;
                this.autoTuneDb.UpdateState(this.State);
                return;
            }

            // Starts as the current value, so a failure on the very first stress leaves nothing to
            // restore.
            decimal lastStableValue = maxCoreTurbo.ActiveValue;
            try
            {
                while (true)
                {
                    // Execute short stress for CPU and memory before starting
                    StressTurbo(false, testDuration, this.cancelEvent);
                    StressTurbo(true, testDuration, this.cancelEvent);
                    // Recorded only after both stresses pass and before the raise, so it names the
                    // last value that passed.
                    lastStableValue = maxCoreTurbo.ActiveValue;

                    // Pick the next higher value on the supported list for the system
                    ProposeNextTurboValue(this.tuning, maxCoreTurbo);

                    // Apply the change
                    ApplyChange(this.tuning);
                }
            }
            catch (AutoTuneStressFailedException afe)
            {
                Log.LogError(afe, "Auto tune stress test failed, this is the end of the at progress");

                this.State = AutoTuneState.Complete;
                // Example: the stresses pass at 42 and lastStableValue becomes 42; 43 is proposed
                // and applied, then a stress fails. 43 differs from 42, so 42 is proposed and
                // applied back.
                if (maxCoreTurbo.ActiveValue != lastStableValue)
                {
                    // The value that just failed is set back to the last one that passed.
                    try
                    {
                        List<ClientTuningProposalResult> proposalResults;
                        bool requiresReboot;
                        this.tuning.ProposeChange(new List<ClientTuningProposal> { new ClientTuningProposal() { Id = maxCoreTurbo.Id, Value = lastStableValue } }, out proposalResults, out requiresReboot);
                        ApplyChange(this.tuning);
                    }
                    catch (Exception e)
                    {
                        Log.LogError(e, "Exception occurred restoring the last stable turbo value");
                        // If the restore fails, the failed value may stay applied, so the session
                        // ends Failed instead of Complete.
                        this.State = AutoTuneState.Failed;
                    }
                }
            }
            catch (AutoTuneEndRangeException ere)
            {
                Log.LogError(ere, "End of tuning range reached during autotuning, completing session");
                this.State = AutoTuneState.Complete;
            }
            catch (AutoTuneStressCanceledException ace)
            {
                Log.LogError(ace, "Auto tune was canceled");
                this.State = AutoTuneState.Canceled;
            }
            catch (Exception e)
            {
                Log.LogError(e, "Exception occurred during AutoTuning");
                this.State = AutoTuneState.Failed;
            }
            finally
            {
                // Runs for every exit path of the try, including Complete after a restore. The
                // stored state therefore matches the final State; the early Failed return above
                // writes its own state.
                this.autoTuneDb.UpdateState(this.State);
            }
        }

        /// <summary>
        /// Each nested exception marks one way the loop can end. TuneTurbo catches the
        /// stress-failed, end-of-range and canceled types by name; the proposal and apply types
        /// reach the general catch and give Failed.
        /// </summary>
        [Serializable]
        public class AutoTuneStressCanceledException : Exception
        {
        }

        [Serializable]
        public class AutoTuneStressFailedException : Exception
        {
        }

        [Serializable]
        public class AutoTuneEndRangeException : Exception
        {
        }

        [Serializable]
        public class AutoTuneProposalException : Exception
        {
        }

        [Serializable]
        public class AutoTuneApplyException : Exception
        {
        }

        /// <summary>
        /// Keeps the tuning state as a single Key/Value row, with key CurrentState, in the State
        /// table of a database file in the app data directory.
        /// </summary>
        [SuppressMessage(
            "Microsoft.Design",
            "CA1001:TypesThatOwnDisposableFieldsShouldBeDisposable",
            Justification = "Not extending that")]
        public class AutoTuneDb
        {
            private static string databasePath =
                System.IO.Path.Combine(FileSystemCommon.IntelAppDataDirectory, "AutoTuning.db");

            private const string StateTable = "State";

            private SqlCompactAdapter db;

            public AutoTuneDb()
            {
                this.db = new SqlCompactAdapter(databasePath);
            }

            /// <summary>
            /// Does nothing; UpdateState and GetCurrentState use the State table as it is.
            /// </summary>
            public void Initialize()
            {
                // No need to create table
            }

            /// <summary>
            /// Deleting before inserting keeps at most one CurrentState row, which
            /// GetCurrentState's SingleOrDefault depends on. Two rows would make it throw, log the
            /// error and return None.
            /// </summary>
            public void UpdateState(AutoTuneState state)
            {
                // Avoid dup keys, delete existing
                string key = "CurrentState";
                this.db.Delete<AutoTuneStateEntry>(StateTable, "Key", key);

                var currentState = new AutoTuneStateEntry()
                {
                    Key = key,
                    Value = state.ToString()
                };

                this.db.Insert(currentState, StateTable);
            }

            /// <summary>
            /// Maps the stored name back to the enum. A missing row, a name the switch does not
            /// list (such as Canceled or None), or any database error all give None.
            /// </summary>
            public AutoTuneState GetCurrentState()
            {
                // Default on null or not found
                AutoTuneState currentState = AutoTuneState.None;

                try
                {
                    // Get the entry
                    var state = this.db.Retrieve<AutoTuneStateEntry>(StateTable).SingleOrDefault(p => p.Key == "CurrentState");

                    if (state == null)
                    {
                        return currentState;
                    }

                    switch (state.Value)
                    {
                        case "Initializing":
                            currentState = AutoTuneState.Initializing;
                            break;
                        case "Running":
                            currentState = AutoTuneState.Running;
                            break;
                        case "Complete":
                            currentState = AutoTuneState.Complete;
                            break;
                        case "Failed":
                            currentState = AutoTuneState.Failed;
                            break;
                    }
                }
                catch (Exception e)
                {
                    Log.LogError(e, "Exception retrieving auto-tune state");
                }

                return currentState;
            }

            /// <summary>
            /// Row shape for the State table; Value holds AutoTuneState.ToString(), for example
            /// "Complete".
            /// </summary>
            public class AutoTuneStateEntry
            {
                public string Key
                {
                    get;
                    set;
                }

                public string Value
                {
                    get;
                    set;
                }
            }

            public class AutoTuneProgress
            {
                public string SessionId
                {
                    get;
                    set;
                }

                public string Target
                {
                    get;
                    set;
                }

                public string Time
                {
                    get;
                    set;
                }
            }
        }
    }
}
