namespace BravaRex.Core.Client.StressTesting
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using Intel.Overclocking.SDK.Event;
    using Intel.Overclocking.SDK.ProcessLauncher;
    using BravaRex.Common;

    /// <summary>
    /// StressTest that will utilize Graphics.
    /// </summary>
    public class GraphicsTest : StressTestBase
    {
        /// <summary>
        /// Name of stress test executable.
        /// </summary>
        private const string GraphicsTestExecName = "GraphicsStressTest.exe";

        /// <summary>
        /// Interface to communciate with the backend service.
        /// </summary>
        private readonly IEventBroadcastLibrary eventConnection;

        /// <summary>
        /// Used to keep track of enabled state before stress test executes; needed
        /// to compare against during stress test to detect failure.
        /// </summary>
        private bool originalEnabled;

        /// <summary>
        /// Bool to indicate whether we have recieved a callback informing that the driver
        /// has recovered and our stress test will need to re-run.
        /// </summary>
        private bool gfxDriverHasReset;

        /// <summary>
        /// Interface allowing us to read if Graphics turbo is enabled/disabled.
        /// </summary>
        private IIntelGraphicsTuningModel graphicsTuning;

        /// <summary>
        /// Initializes a new instance of the GraphicsTest class.
        /// </summary>
        public GraphicsTest()
            : this(IoC.Resolve<IClientLibrary>(), IoC.Resolve<IIntelGraphicsTuningModel>(), IoC.Resolve<IProcessLibrary>())
        {
        }

        /// <summary>
        /// Manual injection constructor
        /// </summary>
        /// <param name="clientLibrary">IClientLibrary instance</param>
        /// <param name="tuningModel">IIntelGraphicsTuningModel instance.</param>
        /// <param name="processLauncher">IProcessLauncher instance.</param>
        public GraphicsTest(IClientLibrary clientLibrary, IIntelGraphicsTuningModel tuningModel, IProcessLibrary processLauncher)
            : base(processLauncher)
        {
            if (tuningModel == null)
            {
                throw new ArgumentNullException("tuningModel");
            }

            if (clientLibrary == null)
            {
                throw new ArgumentNullException("clientLibrary");
            }

            this.eventConnection = clientLibrary.EventBroadcastLibrary;
            // The handler stays subscribed until TestCompleted runs, which happens only at the end
            // of RunThread.
            this.eventConnection.GraphicsDriverReset += this.OnGraphicsDriverReset;

            this.TestExecutablePath = Path.Combine(FileSystemCommon.XtuBinariesDirectory, GraphicsTestExecName);
            this.graphicsTuning = tuningModel;
        }

        /// <summary>
        /// Checks if stresstest should fail; in this case, confirming at least one graphics turbo
        /// has been initialized.
        /// </summary>
        /// <param name="initTime">Start time of the stresstest.</param>
        /// <returns>True if we want to terminate the stresstest.</returns>
        public override bool CheckFailed(DateTime initTime)
        {
            // synchObject and the reset flag are also written by OnGraphicsDriverReset on the
            // callback thread, so both are read and changed under the lock.
            lock (this.synchObject)
            {
                if (this.gfxDriverHasReset)
                {
                    // The flag is consumed, so a single driver reset fails only one check. No
                    // TestState is set here, so the base loop records Failed.
                    this.gfxDriverHasReset = false;
                    return true;
                }

                bool currentEnabled;
                // The baseline is captured on the first poll of this instance, not on each Start,
                // because firstCheck is never reset.
                if (this.firstCheck)
                {
                    this.firstCheck = false;
                    this.originalEnabled = this.graphicsTuning.Enabled;
                    currentEnabled = this.originalEnabled;
                }
                else
                {
                    currentEnabled = this.graphicsTuning.Enabled;
                }

                if (currentEnabled != this.originalEnabled)
                {
                    // A change from disabled to enabled is accepted and becomes the new baseline.
                    // Only a change from enabled to disabled fails the test.
                    if (this.originalEnabled == false)
                    {
                        this.originalEnabled = true;
                    }
                    else
                    {
                        this.TestState = StressTestState.Failed;
                        return true;
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// Called when the test has completed.
        /// </summary>
        protected override void TestCompleted()
        {
            this.eventConnection.GraphicsDriverReset -= this.OnGraphicsDriverReset;
        }

        /// <summary>
        /// Grabs the args required for graphics processes.
        /// </summary>
        /// <returns>List of process args.</returns>
        protected override List<string> GetProcessArgs()
        {
            // The graphics process runs without a time limit. The base loop kills it when the
            // duration ends.
            return new List<string>()
            {
                "infinite",
            };
        }

        /// <summary>
        /// Called if we recieve a callback from backend service that the driver has recovered.
        /// </summary>
        protected void OnGraphicsDriverReset()
        {
            lock (this.synchObject)
            {
                Log.LogCritical("GraphicsTest: Recieved callback that Graphics driver has reset. Running stress test will fail.");
                this.gfxDriverHasReset = true;
            }
        }

        private object synchObject = new object();
        private bool firstCheck = true;
    }
}
