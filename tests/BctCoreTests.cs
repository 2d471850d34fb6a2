/*
 * Exercises the hardware core in-process over a simulated system. A shared fixture initializes it
 * twice: first with no simulation file, so the null services are registered, then over the sample
 * system.txt. Each test resolves its model from IoC and reads or writes through it. All tests in
 * the collection share one fixture and so one simulator, whose state carries from test to test,
 * and several tests write the earlier value back before they end. The XMP and run-time turbo tests
 * build their own BasicSystemSimulator from an edited copy of the sample, leaving the shared one
 * untouched.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BctCore.DataStructures;
using BctCore.Interfaces;
using BctCore.Models;
using BravaRex.Common;
using BravaRex.HardwareAccess;
using BravaRex.HardwareAccessInterfaces;
using BravaRex.HardwareServices;
using BravaRex.HardwareServices.SystemSimulator;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Initializes BctCore once without a simulation file, then once over the sample system.txt.
    /// </summary>
    public class BctCoreFixture
    {
        /// <summary>
        /// The order matters: the first pass must run, and its watchdog and control count must be
        /// captured, before the sample file is in place. The second Initialize re-registers the
        /// services the tests later resolve.
        /// </summary>
        public BctCoreFixture()
        {
            var simulationFile = Path.Combine(FileSystemCommon.IntelAppDataDirectory, "system.txt");
            // Removing a file left by an earlier run makes the first pass run with no simulation
            // file.
            File.Delete(simulationFile);
            // Passing null leaves no simulator overloaded for the first pass.
            BctCore.SystemSimulation.OverloadSimulator(null);
            new SystemInitialization().Initialize();
            // Captured now, because the second Initialize registers other services under the same
            // interfaces.
            this.WatchdogWithoutSimulation = IoC.Resolve<IWatchdogService>();
            this.ControlsWithoutSimulation = IoC.Resolve<ITunableControlsModel>().TunableControls.Count;

            // File.Copy needs the target directory, and CreateDirectory does nothing if it already
            // exists.
            Directory.CreateDirectory(FileSystemCommon.IntelAppDataDirectory);
            // Overwrite is true so a copy left by an earlier run is replaced.
            File.Copy(SampleFile, simulationFile, true);
            this.Initialization = new SystemInitialization();
            this.Initialization.Initialize();
        }

        /// <summary>
        /// The sample is read from the test output directory; some tests load or edit its text to
        /// build separate simulators.
        /// </summary>
        public static string SampleFile => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "system.txt");

        public IWatchdogService WatchdogWithoutSimulation { get; }

        public int ControlsWithoutSimulation { get; }

        public SystemInitialization Initialization { get; }
    }

    /// <summary>
    /// xUnit creates one BctCoreFixture for the whole collection and hands the same instance to
    /// each test class in it.
    /// </summary>
    [CollectionDefinition("BctCore")]
    public class BctCoreCollection : ICollectionFixture<BctCoreFixture>
    {
    }

    [Collection("BctCore")]
    public class BctCoreTests
    {
        private readonly BctCoreFixture fixture;

        /// <summary>
        /// xUnit builds a new BctCoreTests for each test but passes the same fixture every time.
        /// </summary>
        public BctCoreTests(BctCoreFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void InitializeWithoutASimulationFileCompletesOnTheNullServices()
        {
            // Without a simulation file, the watchdog resolves to the null implementation and no
            // tunable controls are found.
            Assert.IsType<NullWatchdogService>(this.fixture.WatchdogWithoutSimulation);
            Assert.Equal(0, this.fixture.ControlsWithoutSimulation);
        }

        [Fact]
        public void InitializeOverTheSampleSimulatesEveryPartAndLogsIt()
        {
            Assert.True(this.fixture.Initialization.IocBiosLoaded);
            Assert.True(this.fixture.Initialization.AcpiDriverLoaded);
            Assert.True(this.fixture.Initialization.WatchdogLoaded);
            Assert.IsType<BasicSystemSimulator>(IoC.Resolve<IMsrService>());
            Assert.IsType<SimulatedSystemMethods>(IoC.Resolve<ISystemMethods>());
            Assert.IsType<BctRestartManager>(IoC.Resolve<IRestartManager>());
            // The messages come from the ISystemLog registered by the second pass, which logs one
            // line for each simulated part.
            var messages = IoC.Resolve<ISystemLog>().Messages.Select(m => m.Message).ToList();
            Assert.Contains("MSRs are being simulated", messages);
            Assert.Contains("ACPI Table are being simulated", messages);
        }

        [Fact]
        public void AcpiRecordsListTheBiosMethodCalls()
        {
            var model = new AcpiRecordsModel();
            model.Initialize();
            var gaci = model.AcpiRecordList.Single(r => r.MethodName == AcpiMethodCallType.GACI.ToString());
            Assert.Equal("/graphics/base_checkmark_32.png", gaci.ImagePath);
            // GACI's output length is written as twelve entries of 36 bytes, and twelve is also
            // the count of ids in the tunable control list checked later.
            Assert.Equal(12 * 36, gaci.OutputLength);
            // A GDSV call with input 2 must be among the records.
            Assert.Contains(model.AcpiRecordList, r => r.MethodName == AcpiMethodCallType.GDSV.ToString() && r.Input == "2");

            // A read that answers a failing status, with no exception, is shown as a failure.
            Assert.Throws<InvalidOperationException>(() => IoC.Resolve<IAcpiRealtimeControlsModel>().RefreshValue(4));
            // A second model is initialized so its list includes the read just made. Last picks
            // the most recent read of id 4, since RealtimeAcpiControlsReadAndWrite may have run
            // first and added its own.
            model = new AcpiRecordsModel();
            model.Initialize();
            var failed = model.AcpiRecordList.Last(r => r.MethodName == AcpiMethodCallType.Read.ToString() && r.Input == "4");
            Assert.NotEqual(0, failed.StatusCode);
            Assert.Equal("/graphics/error.png", failed.ImagePath);
        }

        [Fact]
        public void RealtimeAcpiControlsReadAndWrite()
        {
            var model = IoC.Resolve<IAcpiRealtimeControlsModel>();
            // Only ids 29 to 34 are realtime controls, and the first of them offers 45 possible
            // values.
            Assert.Equal(new uint[] { 29, 30, 31, 32, 33, 34 }, model.Controls.Select(c => c.Id).ToArray());
            Assert.Equal(45, model.Controls.First().PossibleValues.Count);
            // 50 is accepted and reads back as 50. 81 is refused with false rather than an
            // exception, while reading id 4 throws.
            Assert.True(model.ApplyChange(34, 50));
            Assert.Equal(50u, model.RefreshValue(34));
            Assert.False(model.ApplyChange(34, 81));
            Assert.Throws<InvalidOperationException>(() => model.RefreshValue(4));
        }

        [Fact]
        public void AcpiMonitoringReadsEachSensorInItsUnits()
        {
            var model = IoC.Resolve<IAcpiMonitoringModel>();
            // Values are checked after a single PerformMonitorRead. Monitors is turned into a
            // dictionary keyed by type, so ToDictionary would throw if the sample held two
            // monitors of one type.
            model.PerformMonitorRead();
            var monitors = model.Monitors.ToDictionary(m => m.Type);
            Assert.Equal(50.05m, monitors[MonitorType.Thermal].Value);
            // The thermal monitor keeps the raw 3232 from the simulator beside its converted
            // 50.05; the dump test reads the same raw value back.
            Assert.Equal(3232u, monitors[MonitorType.Thermal].HardwareValue);
            Assert.Equal(1.2m, monitors[MonitorType.Voltage].Value);
            Assert.Equal(1500m, monitors[MonitorType.Fan].Value);
            Assert.Equal(1u, monitors[MonitorType.Fan].MonitorId);
            Assert.Equal(TimeSpan.FromSeconds(1), model.SamplingPeriod);
        }

        [Fact]
        public void SmiProposesAndWritesTheSettingsBlock()
        {
            var model = IoC.Resolve<ISmiModel>();
            var item = model.SmiItems.Single(i => i.Id == 19);
            // In the sample, control 19 starts at 24 both as its BIOS value and as its display
            // value.
            Assert.Equal(24u, item.ActiveBiosValue);
            Assert.Equal(24m, item.ActiveDisplayValue);

            // The proposed value is taken from SupportedValues. The preview is the raw block that
            // WriteChanges would send, parsed back into entries to find control 19 at 30.
            item.ProposedValue = item.SupportedValues.Single(v => v.DisplayValue == 30m);
            var preview = SmiHardwareSerialization.FromReadValues(model.GetWritePreview());
            Assert.Equal(30u, preview.Single(e => e.ControlId == 19).SettingValue);
            // WriteChanges writes the block, RefreshValues rereads it, and the proposal is cleared
            // afterward.
            model.WriteChanges();
            Assert.Equal(30u, model.RefreshValues()[19]);
            Assert.Null(item.ProposedValue);

            // Writing 24 directly restores the sample's value for later tests; an unknown id such
            // as 999 throws.
            model.WriteDirectChange(19, 24);
            Assert.Equal(24u, item.ActiveBiosValue);
            Assert.Throws<InvalidOperationException>(() => model.WriteDirectChange(999, 1));
            // The write must also appear among the SMI records, with input data and port value
            // 178.
            Assert.Contains(model.SmiRecords, r => r.ControlCode == (int)SmiMethodCallType.Write && r.InputData != null && r.SmiPortValue == 178);
        }

        [Fact]
        public void MsrFieldsReadAndWriteThroughTheService()
        {
            var model = IoC.Resolve<IMsrModel>();
            // The sample reports 6 cores and a maximum non-turbo ratio of 37. ReadCpuInfo's text
            // carries register 0x35 as 0x6000C, which the dump test also reads back.
            Assert.Equal(6, model.MsrItems.Single(i => i.XtuName == "CORE_COUNT").Value);
            Assert.Equal(37, model.MsrItems.Single(i => i.XtuName == "MAX_NON_TURBO_RATIO").Value);
            Assert.Contains("|0x35|0x6000C|", model.ReadCpuInfo());

            var access = new MsrAccess(IoC.Resolve<IMsrService>());
            // MsrAccess reads and writes one field inside a register. Writing ratio 40 reads back
            // 40, while the whole register 0x199 reads 0x2800, which is 40 (0x28) shifted left by
            // 8 bits with the other bits zero.
            access.WriteMsr(MsrFieldId.PERF_CTL_RATIO, 40);
            Assert.Equal(40ul, access.ReadMsr(MsrFieldId.PERF_CTL_RATIO));
            Assert.Equal(0x2800ul, IoC.Resolve<IMsrService>().ReadMsr(0x199));
            // Writing 47 back before the test ends leaves the field as other tests in this
            // collection find it.
            access.WriteMsr(MsrFieldId.PERF_CTL_RATIO, 47);
        }

        [Fact]
        public void OcMailboxListsEachFieldThatAnswers()
        {
            var model = IoC.Resolve<IOcMailboxModel>();
            // Items and table rows are counted apart: four items answer, while the table read back
            // parses into three raw commands.
            Assert.Equal(4, model.OcMailboxItems.Count);
            Assert.Equal(0x53, model.OcMailboxItems.Single(i => i.BiosName == "IA Core Max OC Ratio").Value);
            var table = model.ReadCpuInfo();
            Assert.StartsWith("[OCMAILBOXCOMMANDS]", table);
            Assert.Equal(3, TableReader<RawOcMailboxCommand>.ReadItems(table).Count);
        }

        [Fact]
        public void IccClocksReadAndWriteTheirFrequencies()
        {
            var model = IoC.Resolve<IIccControlsModel>();
            // Single requires the sample to hold exactly one clock: id 1, at 100, with 21 matching
            // frequencies.
            var clock = model.ClockItems.Single();
            Assert.Equal(1u, clock.ControlId);
            Assert.Equal(100m, clock.CurrentValue);
            Assert.Equal(21, clock.MatchFrequencies.Count());
            // 101 is written and becomes CurrentValue while BootValue stays 100. 200 is refused,
            // and writing 100 restores the starting value.
            Assert.True(model.Write(1, 101m));
            Assert.Equal(101m, model.ClockItems.Single().CurrentValue);
            Assert.Equal(100m, model.ClockItems.Single().BootValue);
            Assert.False(model.Write(1, 200m));
            Assert.True(model.Write(1, 100m));
        }

        [Fact]
        public void XmpProfilesMergeBothProfiles()
        {
            var model = IoC.Resolve<IXmpProfilesModel>();
            // Control 19's two profile values are merged into one record: 32 from profile 1 and 30
            // from profile 2.
            var control = model.XmpProfiles.Single();
            Assert.Equal(19u, control.Id);
            Assert.Equal(32m, control.Profile1Value);
            Assert.Equal(30m, control.Profile2Value);
            Assert.Contains("[XMP.2]", model.DumpControls());

            // A BIOS without XMP profiles dumps them as empty.
            var withoutXmp = new BasicSystemSimulator();
            // The regex removes each "[XMP.n]" header together with everything after it, up to and
            // including the next '@', which drops both profile sections. Load must still succeed
            // on what is left.
            Assert.True(withoutXmp.Load(Regex.Replace(File.ReadAllText(BctCoreFixture.SampleFile), @"\[XMP\.\d\][^@]*@", string.Empty)));
            var empty = new XmpProfilesModel(new XmpDataAccess(withoutXmp));
            Assert.Empty(empty.XmpProfiles);
            // Even with no profiles, the dump still writes the [XMP.2] header.
            Assert.Contains("[XMP.2]", empty.DumpControls());
        }

        [Fact]
        public void RunTimeTurboIsOfferedOnItsModelOnly()
        {
            // On the shared sample, the model resolved from IoC is not supported and offers no
            // values.
            Assert.False(IoC.Resolve<IRunTimeTurboModel>().IsSupported);
            Assert.Empty(IoC.Resolve<IRunTimeTurboModel>().SupportedValues);

            var simulator = new BasicSystemSimulator();
            // Replacing the sample's CPUID leaf 1 entry with another signature makes a
            // RealTimeTurboOverrideAccess over this separate simulator report support. It then
            // shows 47 as active, lists values from 37, accepts 40 and refuses 48. The
            // SnbERealTimeTurbo access over the same simulator stays unsupported.
            Assert.True(simulator.Load(File.ReadAllText(BctCoreFixture.SampleFile).Replace("|0x1|0x906EA|", "|0x1|0x206A7|")));
            var model = new RunTimeTurboModel(new RealTimeTurboOverrideAccess(simulator));
            Assert.True(model.IsSupported);
            Assert.Equal(47m, model.ActiveValue);
            Assert.Equal(37m, model.SupportedValues.First());
            Assert.True(model.SetActiveValue(40));
            Assert.Equal(40m, model.ActiveValue);
            Assert.False(model.SetActiveValue(48));
            Assert.False(new RunTimeTurboModel(new SnbERealTimeTurbo(simulator)).IsSupported);
        }

        [Fact]
        public void WatchdogStartsWithinItsTimeouts()
        {
            var watchdog = IoC.Resolve<IWatchdogAccess>();
            Assert.True(watchdog.WatchdogPresent);
            // Starting the access sets Running, and the service reports a 120-second countdown.
            // After Stop, Ping throws, so Ping needs a running timer.
            watchdog.StartWatchdogTimer();
            Assert.True(watchdog.Running);
            var service = IoC.Resolve<IWatchdogService>();
            Assert.Equal(TimeSpan.FromSeconds(120), service.CurrentCountdownTime);
            service.Ping();
            service.Stop();
            Assert.False(watchdog.Running);
            Assert.Throws<InvalidOperationException>(() => service.Ping());
        }

        [Fact]
        public void TunableControlsJoinTheAcpiListWithTheSmiValues()
        {
            var model = IoC.Resolve<ITunableControlsModel>();
            // The ids come back in ascending order; they include the realtime ids 29 to 34 and the
            // SMI control 19.
            Assert.Equal(new uint[] { 1, 2, 3, 4, 19, 27, 29, 30, 31, 32, 33, 34 }, model.TunableControls.Select(k => k.Id).ToArray());
            var voltage = model.TunableControls.Single(k => k.Id == 4);
            Assert.True(voltage.IsValid);
            // Control 4 maps both ways between data and display values: 0 gives 1.00 and 52 gives
            // 1.52. A display value with no match, such as 9, gives 0 rather than throwing.
            Assert.Equal(1.00m, voltage.ActiveValue);
            Assert.Equal(0u, voltage.ActiveBiosValue);
            Assert.Equal("Continuous", voltage.ValueType);
            Assert.Equal("Discrete", model.TunableControls.Single(k => k.Id == 2).ValueType);
            Assert.Equal(1.52m, model.FindHardwareValue(4, 52));
            Assert.Equal(52u, model.FindDataValue(4, 1.52m));
            Assert.Equal(0u, model.FindDataValue(4, 9m));
            // An unknown id gives a null dictionary, not an empty one.
            Assert.Null(model.GetSupportedValueDictionary(999));
            Assert.Equal(53, model.GetSupportedValueDictionary(4).Count);
            Assert.Empty(model.TunableControls.Single(k => k.Id == 34).ValidationResults);
            Assert.StartsWith("[BIOS]", model.DumpControls());
            // PerformSmiRestart is called last, and the test requires only that it does not throw.
            model.PerformSmiRestart();
        }

        [Fact]
        public void RestartManagerKeepsTheRestartTaskOnceAnApplyNeedsIt()
        {
            // The Windows task scheduler is not here: each call that reaches it fails.
            var manager = new BctRestartManager();
            // The first cleanup reaches the scheduler and throws, and so does the request to start
            // on reboot. Once that request has been made, the cleanup returns without throwing.
            Assert.Throws<PlatformNotSupportedException>(() => manager.CleanupRebootIfNecessary());
            Assert.Throws<PlatformNotSupportedException>(() => manager.StartOnReboot(true));
            manager.CleanupRebootIfNecessary();
        }

        [Fact]
        public void SystemLogKeepsAndRaisesEachMessage()
        {
            var log = new SystemLog();
            StatusMessage raised = null;
            // The handler stores the message it is raised with. One logged message gives one raise
            // and one kept entry.
            log.OnSystemMessage += m => { raised = m; return true; };
            log.LogSystemMessage(StatusType.Error, "lost");
            Assert.Equal("lost", raised.Message);
            Assert.Single(log.Messages);
        }

        [Fact]
        public void SystemDumpWritesASimulationFileThatLoadsAgain()
        {
            var dump = SystemDumpModel.Dump();
            Assert.DoesNotContain("ERROR:", dump);
            // Every listed section must be present, and no "ERROR:" marker may appear.
            foreach (var section in new[] { "[SIMULATION_OPTIONS]", "[SMIADDRESS]", "[MSR]", "[CPUID]", "[OCMAILBOXCOMMANDS]", "[BIOS]", "[DISCRETE.2]", "[XMP.1]", "[WATCHDOG]", "[PLATFORMDETECT]", "[ACPIMONITORINGTHERMAL]", "[MCHBAROFFSET]", "[PCIDATA]", "[ICCINPUT]", "[VALIDATION_ERRORS]" })
            {
                Assert.Contains(section, dump);
            }

            // Loading the dump into a fresh simulator must reproduce the live values: the ICC
            // option, register 0x35, the PCI device id, the raw thermal 3232, the 432-byte GACI
            // output and the same number of SMI entries as the live service.
            var reloaded = new BasicSystemSimulator();
            Assert.True(reloaded.Load(dump));
            Assert.True(reloaded.GetSimulationOptions().SimulateIcc);
            Assert.Equal(0x6000Cul, reloaded.ReadMsr(0x35));
            Assert.Equal(0x3E988086u, reloaded.ReadPciData(PciAddress.DeviceId));
            Assert.Equal(3232u, reloaded.ReadMonitor(0xA1000001));
            uint status;
            Assert.Equal(12 * 36, reloaded.GetAvailableControls(out status).Length);
            Assert.Equal(SmiHardwareSerialization.FromReadValues(IoC.Resolve<ISmiHardwareService>().Read()).Count(), SmiHardwareSerialization.FromReadValues(reloaded.Read()).Count());
        }
    }
}
