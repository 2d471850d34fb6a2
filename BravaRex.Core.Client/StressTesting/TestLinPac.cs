namespace BravaRex.Core.Client.StressTesting
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using System.IO;
    using Intel.Overclocking.SDK.ProcessLauncher;
    using BravaRex.Common;

    using Microsoft.VisualBasic.Devices;

    /// <summary>
    /// Object used to run our CPU stress test
    /// </summary>
    public class TestLinPac : StressTestBase
    {
        /// <summary>
        /// Identifier in assembly for what we need to run to stress CPU
        /// </summary>
        private const string CpuTestId = "CpuStressTest";

        /// <summary>
        /// Executable we will actually run, dependent upon architecture
        /// </summary>
        private string cpuTestExecName;

        /// <summary>
        /// Used to allocate RAM
        /// </summary>
        private Dictionary<UInt64, string> ramBuffer;

        /// <summary>
        /// Used to determine number of CPU cores
        /// </summary>
        private uint numLogicalCores;

        /// <summary>
        /// Reference to IClientLibrary
        /// </summary>
        private IClientLibrary clientLibrary;

        /// <summary>
        /// Initializes a new instance of the TestLinPac class.
        /// </summary>
        public TestLinPac()
            : this(IoC.Resolve<IClientLibrary>(), IoC.Resolve<IProcessLibrary>())
        {
        }

        /// <summary>
        /// Manual injection constructor
        /// </summary>
        /// <param name="client">IClientLibrary instance</param>
        /// <param name="processLauncher">IProcessLauncher instance.</param>
        public TestLinPac(IClientLibrary client, IProcessLibrary processLauncher) : base(processLauncher)
        {
            this.clientLibrary = client;
        }

        /// <summary>
        /// Gets or sets a value indicating whether to enable memory testing
        /// </summary>
        public bool TestMemory { get; set; }

        /// <summary>
        /// Determines right executable, sets up test system values
        /// </summary>
        public void Initialize()
        {
            this.ramBuffer = new Dictionary<UInt64, string>();

            // Set the architecture we want to use
            if (IntPtr.Size * 8 == 64 || Is64BitOS())
            {
                // We are 64bit
                Log.LogInformation("Detected 64bit OS for LinPack stress test.");
                this.cpuTestExecName = Path.Combine(FileSystemCommon.XtuBinariesDirectory, "linpack_xeon64.exe");
            }
            else
            {
                // We are 32bit
                Log.LogInformation("Detected 32bit OS for LinPack stress test.");
                this.cpuTestExecName = Path.Combine(FileSystemCommon.XtuBinariesDirectory, "linpack_xeon32.exe");
            }

            // Update the test execution path
            this.TestExecutablePath = Path.Combine(PathToExecutingAssembly, this.cpuTestExecName);
            Log.LogInformation("Cpu stress test path set to: {0}", this.TestExecutablePath);

            this.ProcessPrivelegeLevel = Utilities.Sid.Medium;
            Log.LogInformation("Cpu stress test privlege level set to: {0}", this.ProcessPrivelegeLevel);

            // Get the number of CPU cores to set thread count in test		
            try
            {
                // If this throws, numLogicalCores stays 0 and OMP_NUM_THREADS is later set to "0".
                this.numLogicalCores = this.clientLibrary.ServiceInfo.Processor.GetLogicalCpuCoreCount();
            }
            catch (Exception e)
            {
                Log.LogError(e + "Exception getting number of cores");
            }
        }

        /// <summary>
        /// Cancels test abnd clears ram buffer.
        /// </summary>
        public override void Cancel()
        {
            base.Cancel();
            // Initialize must have run first. Otherwise ramBuffer is null and this throws after
            // the test has already been stopped.
            this.ramBuffer.Clear();
        }

        /// <summary>
        /// Used by the base method to get the right arguments to use when stressing CPU
        /// </summary>
        /// <returns>List of arguments</returns>
        [SuppressMessage("Microsoft.Usage", "CA2202:Do not dispose objects multiple times", Justification = "Item not disposed multiple times")]
        protected override List<string> GetProcessArgs()
        {
            const string InputDataFileName = "linpack_input_data";

            // Create the input file required for linpack testing
            string inputDataFile = Path.Combine(FileSystemCommon.XtuTempDirectory, InputDataFileName);
            string inputDataFileArg = inputDataFile;

            // Set initial default value for maximum memory allocation
            ulong dynamicMaximumRamToUse = 0;

            // Try to catch potential exception thrown by ComputerInfo()
            try
            {
                // Create class to retrieve available RAM on system
                ComputerInfo ci = new ComputerInfo();
                
                // Set maximum, could be overwritten, to max Int64 value if theoretically system had so much available memory
                long maxMemBuffer = Int64.MaxValue;

                // To avoid overflow, check if we need to use maxMemBuffer instead
                if (ci.AvailablePhysicalMemory < (ulong)maxMemBuffer)
                {
                    // Set maximum to what is currently available on system
                    maxMemBuffer = (long)ci.AvailablePhysicalMemory;
                }

                // Set maximum memory value to 85% of available memory at time object was initialized
                dynamicMaximumRamToUse = (ulong)(maxMemBuffer * 0.85);
            }
            catch (Exception e)
            {
                Log.LogError(e + "Exception occurred trying to obtain available memory");
            }
        
            // Set number of allocations (files) to grab - used to stress memory
            ulong numberOfAllocations = 1;

            // Set default and maximum problem size (N) for LinPack
            UInt64 problemSize = Convert.ToUInt64(Math.Sqrt(dynamicMaximumRamToUse / 8));

            // Cap the problem size
            if (problemSize > 14000)
            {
                problemSize = 14000;
            }

            if (problemSize < 4096)
            {
                problemSize = 4096;
            }

            // If performing a CPU stress, set problem size to 4096 (not too small, not crazy large).
            if (!this.TestMemory)
            {
                problemSize = 4096;
            }

            // The load on the cpu, or the number of cpu threads will be dynamic depending on number of CPU cores
            uint numThreads = this.numLogicalCores;

            // Create a string version of numThreads
            string numberThreads = Convert.ToString(numThreads, CultureInfo.InvariantCulture);

            // Linpack environment variables
            Environment.SetEnvironmentVariable("MKL_DYNAMIC", "FALSE");
            Environment.SetEnvironmentVariable("OMP_NUM_THREADS", numberThreads);

            // Set leading dimenstion (LDA) for LinPack
            int leadingDimension = 1000000;

            // Set number to be added to the diagonal of the coefficient matrix
            uint numberToAddToMatrixDiagonal = 4;

            Log.LogInformation("Creating input data file for linpack test.");
            try
            {
                Log.LogInformation("Path for new input data file: {0}", inputDataFile);
                using (FileStream inputFileStream = new FileStream(inputDataFile, FileMode.Create, FileAccess.Write, FileShare.Read, 4096, FileOptions.WriteThrough))
                using (StreamWriter writer = new StreamWriter(inputFileStream))
                {
                    const string FileHeader =
                        "Intel(R) LINPACK data file\r\n" +
                        "Intel(R) LINPACK data\r\n";

                    // The linpack executables expect this input file format
                    string inputDataFileContent = FileHeader + string.Format(CultureInfo.InvariantCulture, "{0}\r\n", numberOfAllocations);
                    // The file has a header, then a count line, then one line each for sizes,
                    // leading dimensions, LDA and diagonal additions, with one space-separated
                    // value per allocation.
                    for (ulong reads = 0; reads < numberOfAllocations; reads++)
                    {
                        inputDataFileContent += string.Format(CultureInfo.InvariantCulture, "{0} ", problemSize);
                    }

                    inputDataFileContent += "\r\n";
                    for (ulong reads = 0; reads < numberOfAllocations; reads++)
                    {
                        inputDataFileContent += string.Format(CultureInfo.InvariantCulture, "{0} ", problemSize);
                    }

                    inputDataFileContent += "\r\n";
                    for (ulong reads = 0; reads < numberOfAllocations; reads++)
                    {
                        inputDataFileContent += string.Format(CultureInfo.InvariantCulture, "{0} ", leadingDimension);
                    }

                    inputDataFileContent += "\r\n";
                    for (ulong reads = 0; reads < numberOfAllocations; reads++)
                    {
                        inputDataFileContent += string.Format(CultureInfo.InvariantCulture, "{0} ", numberToAddToMatrixDiagonal);
                    }

                    inputDataFileContent += "\r\n";

                    writer.Write(inputDataFileContent);

                    writer.Flush();
                    writer.Close();
                }

                Log.LogInformation("Linpack input data file path: {0}", Path.GetFullPath(inputDataFile));

                // Inject quotes
                inputDataFileArg = "\"" + inputDataFileArg + "\"";

                return new List<string>()
                {
                    inputDataFileArg
                };
            }
            catch (Exception e)
            {
                Log.LogError(e + "Error while creating LinPack input file");

                // Without its input file linpack is not launched: the run fails.
                throw;
            }
        }

        // Test to see if OS is 64 bit, when arch is 32 bit (for instance, if
        // we're running from VS).
        private static bool Is64BitOS()
        {
            if ((Environment.OSVersion.Version.Major == 5 && Environment.OSVersion.Version.Minor >= 1)
                || Environment.OSVersion.Version.Major >= 6)
            {
                // Operating system is Windows XP, Windows Server 2003 or newer
                // Is running Windows XP x64 edition, Windows Server 2003
                // x64 edition, or a later operating system version

                // These environment variables are overriden within a
                // 32bit process running on a 64bit OS
                string varPA = Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE");
                // PROCESSOR_ARCHITECTURE is AMD64 only for a native 64-bit process. Any other
                // value, such as IA64, falls through to false.
                if (varPA == "AMD64")
                {
                    // We are running natively
                    // Either no WOW, or WOW64
                    return true;
                }
                else
                {
                    if (varPA == "x86")
                    {
                        // We are running in WOW
                        string varW6432 = Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432");

                        // This var is only present on a 64bit OS
                        if (!string.IsNullOrEmpty(varW6432))
                        {
                            // We are running under WOW64 on a 64bit OS
                            if (varW6432 == "AMD64")
                            {
                                return true;
                            }
                        }
                    }
                }
            }

            return false;
        }
    }
}
