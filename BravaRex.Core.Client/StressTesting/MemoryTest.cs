namespace BravaRex.Core.Client.StressTesting
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using Intel.Overclocking.SDK.ProcessLauncher;
    using BravaRex.Common;

    /// <summary>
    /// Memory stress test.
    /// </summary>
    public class MemoryTest : StressTestBase
    {
        /// <summary>
        /// Identifier in assembly for what we need to run to stress memory
        /// </summary>
        private const string MemoryTestExecName = "PerfTuneStressTest.exe";

        /// <summary>
        /// Default memory buffer
        /// </summary>
        private const int DefaultMemoryBuffer = 409600;

        /// <summary>
        /// Initializes a new instance of the MemoryTest class.
        /// </summary>
        /// <param name="processLauncher">IProcessLauncher instance.</param>
        public MemoryTest(IProcessLibrary processLauncher) : base(processLauncher)
        {
            this.TestExecutablePath = Path.Combine(FileSystemCommon.XtuBinariesDirectory, MemoryTestExecName);
        }
        
        /// <summary>
        /// Provides a list of args needed for the DRAM test.
        /// </summary>
        /// <returns>Lis of DRAM arguments.</returns>
        protected override List<string> GetProcessArgs()
        {
            return new List<string>()
            {
                string.Format("MEM {0} {1}", Convert.ToString(new TimeSpan(1, 0, 0)), Convert.ToString(DefaultMemoryBuffer))
            };
        }
    }
}
