#define CODE_ANALYSIS

using System;
using System.IO;
using System.Collections.Generic;
using System.Reflection;
using System.Xml;
using System.Xml.Linq;
using System.Linq;
using BravaRex.Common;
using Intel.Overclocking.SDK.ProcessLauncher;
using Intel.Overclocking.SDK.ServiceInfo;
using Intel.Overclocking.SDK.Tuning;
using Intel.Overclocking.SDK.Monitoring;
using BravaRex.Core.Client.StressTesting;
using System.Diagnostics.CodeAnalysis;

namespace BravaRex.Core.Client
{
	// This is a simple data class that holds stress test status.
	// Do not override Equals.
	[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1815:OverrideEqualsAndOperatorEqualsOnValueTypes", Justification = "Not compared")]
	public struct StressTestStatus
	{
		public System.TimeSpan TimeElapsed { get; set; }
		public System.TimeSpan TimeRemaining { get; set; }
		public BravaRex.Core.Client.StressTesting.StressTestState TestState { get; set; }
	}

	// This is a simple struct that holds stress test information.
	// Do not override Equals.
	[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1815:OverrideEqualsAndOperatorEqualsOnValueTypes", Justification = "Not compard")]
	public struct StressTestInfo
	{
		public StressTestType TestType { get; set; }
		public string Name { get; set; }
		public string Description { get; set; }
	}

	// Helper class to manage stress testing.
	public class ClientStressTesting : IClientStressTesting
	{
		// Helper for running processes.
		private readonly Intel.Overclocking.SDK.ProcessLauncher.IProcessLibrary processLauncher;

		// StressTestBase for the currently running stress test.
		private BravaRex.Core.Client.StressTesting.StressTestBase currentTest;

		// list of tests to excluded from the available tests list
		private List<string> testExcludeList = new List<string>();

		// flag to check if the system has graphics
		private bool integratedGraphicsPresent;

		// Turbo frequency read method, if implemented
		private System.Func<decimal> turboFreqReadMethod;

		// Processor temperature read method, if implemented
		private System.Func<decimal> procTempReadMethod;

		// Processor throttle read method, if implemented
		private System.Func<decimal> procThrottleReadMethod;

		// client lib, required to get the tuning model frequency value
		private IClientLibrary clientLib;

		// Constructor
		public ClientStressTesting(bool integratedGraphics, IClientLibrary clientLibrary, IIntelGraphicsTuningModel graphicsTuning, Intel.Overclocking.SDK.ProcessLauncher.IProcessLibrary processLauncher)
		{
			Contract.Assert(processLauncher != null, "processLauncher must not be null");
			// With a null client library no read delegates are set, and frequency checks cannot
			// run later because GetExpectedTurboFrequency reads clientLib.Tuning.
			if (clientLibrary != null)
			{
				var monitoring = clientLibrary.Monitoring;
				Contract.Assert(monitoring != null, "Monitoring connection object must not be null");
				Contract.Assert(graphicsTuning != null, "graphicsTuning object must not be null");
				// Each read delegate is set only when its monitor is listed. When it is not, the
				// delegate stays null and is passed to the test as null.
				if (monitoring.GetAvailableMonitors().Contains(v => v.Id == (uint)TuningSettingsId.TurboFrequencyMHz))
				{
					// The raw monitor value is divided by 1,000,000 before it is compared with the
					// expected turbo frequency.
					this.turboFreqReadMethod = () => monitoring.GetValue((uint)TuningSettingsId.TurboFrequencyMHz) / 1000000.0m;
				}

				if (monitoring.GetAvailableMonitors().Contains(v => v.Id == (uint)TuningSettingsId.ProcessorTemperature))
				{
					this.procTempReadMethod = () => monitoring.GetValue((uint)TuningSettingsId.ProcessorTemperature);
				}

				if (monitoring.GetAvailableMonitors().Contains(v => v.Id == (uint)BuiltInMonitorId.ProcessorThrottle))
				{
					this.procThrottleReadMethod = () => monitoring.GetValue((uint)BuiltInMonitorId.ProcessorThrottle);
				}
			}

			this.processLauncher = processLauncher;
			this.clientLib = clientLibrary;
			this.integratedGraphicsPresent = integratedGraphics;
		}

		// Gets the set of stress test types available on the current system.
		public List<StressTestInfo> AvailableTests
		{
			get
			{
				// The exclusion file is read again on every access, so changes to it take effect
				// the next time the list is requested.
				var testFileName = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "/skin/TestConfig.xml";
				this.testExcludeList.Clear();
				if (File.Exists(testFileName))
				{
					Log.LogInformation("Found customized skin. Loading knob requests");
					this.LoadTestList(testFileName);
				}

				var tests = new List<StressTestInfo>();
				tests.Add(new StressTestInfo()
				{
					TestType = StressTestType.CpuTest,
					Name = "CPU Stress Test",
					Description = "Places the system's processor under load to test for stability."
				});
				tests.Add(new StressTestInfo()
				{
					TestType = StressTestType.MemoryTest,
					Name = "Memory Stress Test",
					Description = "Places the system's memory under load to test for stability."
				});

				if (this.integratedGraphicsPresent)
				{
					tests.Add(new StressTestInfo()
					{
						TestType = StressTestType.GraphicsTest,
						Name = "Graphics Stress Test",
						Description = "Places the system's integrated graphics under load to test for stability."
					});
				}

				// Removed unwanted tests for the current skin
				return tests.Where(test => !testExcludeList.Contains(test.Name)).ToList();
			}
		}

		// Gets the status of the the currently running stress test, if any.
		public StressTestStatus CurrentStatus
		{
			get
			{
				// This lock is the same one StartTest and CancelTest take, so the status is read
				// as one consistent snapshot.
				lock (this)
				{
					// With no current test the status is None and both times are zero.
					var status = new StressTestStatus()
					{
						TestState = StressTestState.None
					};

					if (this.currentTest != null)
					{
						status.TimeElapsed = this.currentTest.TimeElapsed;
						status.TimeRemaining = this.currentTest.TimeRemaining;
						status.TestState = this.currentTest.TestState;
					}

					return status;
				}
			}
		}

		/// <summary>Starts the specified test with the provided parameters.</summary>
		/// <returns>Returns true if successful, false if not.</returns>
		public bool StartTest(StressTestType testType, TimeSpan duration, bool performFrequencyChecks, bool performThrottleChecks)
		{
			lock (this)
			{
				Log.LogInformation("Starting Stress Test - Type: {0}, Duration: {1}, Frequency Check: {2}", testType, duration, performFrequencyChecks);

				// Only one test may run at a time. A finished or cancelled test may be replaced.
				if (currentTest != null && currentTest.TestState == StressTestState.Running)
				{
					return false;
				}

				// A test type without a case leaves currentTest unchanged.
				switch (testType)
				{
					case StressTestType.CpuTest:
						{
							var test = new TestLinPac(this.clientLib, this.processLauncher);
							test.Initialize();
							currentTest = test;
						}

						break;
					case StressTestType.MemoryTest:
						{
							var test = new TestLinPac(this.clientLib, this.processLauncher);
							test.Initialize();
							// The memory test reuses the CPU test class, and this flag is set
							// after Initialize.
							test.TestMemory = true;
							currentTest = test;
						}

						break;
					case StressTestType.GraphicsTest:
						{
							var test = new GraphicsTest();
							currentTest = test;
						}

						break;
				}

				if (currentTest != null)
				{
					System.Func<decimal> getFrequency = null;
					var expectedTurboFrequency = 0m;

					if (performFrequencyChecks)
					{
						// Frequency checks apply only to the CPU and memory tests. The graphics
						// test always gets a null reader and a zero expected frequency.
						switch (testType)
						{
							case StressTestType.CpuTest:
							case StressTestType.MemoryTest:
								{
									expectedTurboFrequency = this.GetExpectedTurboFrequency();
									Log.LogInformation("Stress test expected turbo frequency is {0} MHz (Zero = Unknown & Check Disabled).", expectedTurboFrequency);
									// Zero means the expected frequency is unknown. The frequency
									// reader then stays null, so the test skips the frequency
									// check.
									if (expectedTurboFrequency != 0m)
									{
										getFrequency = this.turboFreqReadMethod;
									}

									break;
								}
							case StressTestType.GraphicsTest:
							default:
								break;
						}
					}

					System.Func<decimal> getProcessorThrottle = null;
					if (performThrottleChecks)
					{
						getProcessorThrottle = this.procThrottleReadMethod;
					}

					currentTest.Start(duration, this.procTempReadMethod, expectedTurboFrequency, getFrequency, getProcessorThrottle);
					return true;
				}
			}

			return true;
		}

		/// <summary>Cancels the running test, if any.</summary>
		public void CancelTest()
		{
			lock (this)
			{
				if (currentTest == null)
				{
					return;
				}

				// A test that is not running is kept, so its final state stays readable through
				// CurrentStatus.
				if (currentTest.TestState == StressTestState.Running)
				{
					currentTest.Cancel();
					currentTest = null;
				}
			}
		}

		// Helper method to get the Expected Turbo Frequency.
		private decimal GetExpectedTurboFrequency()
		{
			var tuning = this.clientLib.Tuning;
			Contract.Assert(tuning != null, "Tuning connection must not be null");
			var expectedTurboFrequency = 0m;
			var turboRatio = 0m;

			var controls = tuning.GetAvailableControls();
			// SingleOrDefault throws if a control Id appears more than once, so each of these Ids
			// must be unique in the control list.
			var runtimeTurboOverride = controls.SingleOrDefault(v => v.Id == (uint)TuningSettingsId.RuntimeTurboOverride);
			var sixCoreTurboRatio = controls.SingleOrDefault(v => v.Id == (uint)TuningSettingsId.SixCoreTurboRatioLimit);
			var fourCoreTurboRatio = controls.SingleOrDefault(v => v.Id == (uint)TuningSettingsId.FourCoreTurboRatioLimit);
			var twoCoreTurboRatio = controls.SingleOrDefault(v => v.Id == (uint)TuningSettingsId.TwoCoreTurboRatioLimit);

			// The first control present wins, in this order: run-time override, then six-core,
			// then four-core, then two-core limit. If none is present the ratio stays zero.
			if (runtimeTurboOverride != null)
			{
				turboRatio = runtimeTurboOverride.ActiveValue;
				Log.LogInformation("Using run-time turbo override active value of {0} to determine expected frequency.", turboRatio);
			}
			else if (sixCoreTurboRatio != null)
			{
				turboRatio = sixCoreTurboRatio.ActiveValue;
				Log.LogInformation("Using six-core turbo ratio active value of {0} to determine expected frequency.", turboRatio);
			}
			else if (fourCoreTurboRatio != null)
			{
				turboRatio = fourCoreTurboRatio.ActiveValue;
				Log.LogInformation("Using four-core turbo ratio active value of {0} to determine expected frequency.", turboRatio);
			}
			else if (twoCoreTurboRatio != null)
			{
				turboRatio = twoCoreTurboRatio.ActiveValue;
				Log.LogInformation("Using two-core turbo ratio active value of {0} to determine expected frequency.", turboRatio);
			}

			var processorClockControl = controls.SingleOrDefault(v => v.Id == (uint)TuningSettingsId.ProcessorClock);
			var hostClockRatio = controls.SingleOrDefault(v => v.Id == (uint)TuningSettingsId.HostClockRatio);
			var convertReferenceClock = 1m;
			// When there is no host clock ratio control, the factor of 1 leaves the host clock
			// unchanged.
			if (hostClockRatio != null)
			{
				convertReferenceClock = hostClockRatio.ActiveValue;
				Log.LogInformation("Factoring in host clock ratio value of {0} into expected frequency calculation.", convertReferenceClock);
			}

			if (processorClockControl != null)
			{
				Log.LogInformation("Using host clock active value of {0} to determine expected frequency.", processorClockControl.ActiveValue);

				// Calculate the expected turbo frequency as the active host clock multiplied by the turbo ratio, and then subtract half a ratio step as an error bar.
				// Since we are checking if we don't reach this number the stress test will fail and not complete later if the CPU doesn't turbo high enough
				// and this runs multiple times leading the stress test driver to keep setting knobs throughout the test
				// By subtracting this margin we tell the stress test driver that the tuned frequency was acceptible and it should continue to run
				expectedTurboFrequency = (turboRatio * processorClockControl.ActiveValue * convertReferenceClock) - (processorClockControl.ActiveValue * convertReferenceClock / 2.0m);
			}
			else
			{
				Log.LogInformation("Host clock control not present for expected frequency calculation. Returning zero to disable.");
			}

			return expectedTurboFrequency;
		}

		/// <summary>
		/// This helper method loads test list to be excluded from the available tests
		/// </summary>
		/// <param name="fileName">Path to the skin XML</param>
		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Usage", "CA2202:Do not dispose objects multiple times", Justification = "Not disposed twice")]
		private void LoadTestList(string fileName)
		{
			try
			{
				using (Stream fileStream = File.Open(fileName, FileMode.Open))
				using (TextReader stringReader = new StreamReader(fileStream))
				using (XmlReader xmlReader = XmlReader.Create(stringReader, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
				{
					var xDocument = XDocument.Load(xmlReader);
					var testNameNodes = xDocument.Root.Descendants("TestName");
					foreach (XElement testName in testNameNodes)
					{
						string name = (string)testName;
						// Empty TestName elements are ignored.
						if (!String.IsNullOrEmpty(name))
						{
							this.testExcludeList.Add(name);
						}
					}
				}
			}
			catch (System.Exception exception)
			{
				Log.LogError(exception + "Exception thrown while attempting to read knob exclusion list");
			}
		}
	}
}
