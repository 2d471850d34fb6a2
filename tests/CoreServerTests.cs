/*
 * Tests the client library in direct mode. One CoreServerFixture, shared by the "Client"
 * collection, registers and initializes a ClientLibrary over the sample system.txt. It exposes the
 * library's connections cast to their concrete types, and when the collection ends it closes the
 * client and stops the direct server connection. Each test instance first discards pending
 * proposals, then proposes, applies, monitors or looks up through those connections; applied
 * values persist from test to test. XtuServiceTests instead starts XtuService.exe under
 * mono-service as its own process and reads its log.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using BravaRex.Common;
using BravaRex.Core.Client;
using BravaRex.HardwareServices;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The client library in direct mode over the core server and the sample system.txt.
    /// </summary>
    public class CoreServerFixture : IDisposable
    {
        public CoreServerFixture()
        {
            IoC.RegisterInstance<IClientLibrary>(this.Client);
            // The first argument turns on direct connection, which
            // ClientLibraryListsTheSystemAndItsHardware checks through DirectConnect; the second
            // points the server at the sample.
            this.Client.Initialize(true, BctCoreFixture.SampleFile);
        }

        public ClientLibrary Client { get; } = new ClientLibrary();

        /// <summary>
        /// Each cast throws InvalidCastException if the client hands back a different
        /// implementation.
        /// </summary>
        public TuningConnection Tuning => (TuningConnection)this.Client.Tuning;

        public MonitoringConnection Monitoring => (MonitoringConnection)this.Client.Monitoring;

        public ServiceInfoConnection ServiceInfo => (ServiceInfoConnection)this.Client.ServiceInfo;

        public void Dispose()
        {
            // The client is closed before the direct server connection it used is stopped.
            this.Client.Close();
            IoC.Resolve<IDirectServerConnection>().Stop();
        }
    }

    [CollectionDefinition("Client")]
    public class ClientCollection : ICollectionFixture<CoreServerFixture>
    {
    }

    [Collection("Client")]
    public class CoreServerTests
    {
        private const uint OneCoreRatio = 29;
        private const uint MaximumTurboFrequency = 0xD0000002;
        private readonly CoreServerFixture fixture;

        public CoreServerTests(CoreServerFixture fixture)
        {
            this.fixture = fixture;
            // xUnit constructs this class once per test, so discarding here drops proposals
            // another test left pending; values already applied stay.
            fixture.Tuning.DiscardChanges();
        }

        private ClientTuningControl Control(uint id) => this.fixture.Tuning.GetAvailableControls().Single(c => c.Id == id);

        /// <summary>
        /// Asserts that ProposeChange's result matches the expected acceptance, then returns the
        /// delta listing each affected control with its resulting value.
        /// </summary>
        private List<ClientTuningProposalResult> Propose(uint id, decimal value, bool accepted = true)
        {
            List<ClientTuningProposalResult> delta;
            bool requiresReboot;
            Assert.Equal(accepted, this.fixture.Tuning.ProposeChange(new List<ClientTuningProposal> { new ClientTuningProposal { Id = id, Value = value } }, out delta, out requiresReboot));
            return delta;
        }

        [Fact]
        public void TuningListsTheControlsWithTheirMetadataAndAppliesAChange()
        {
            var clock = this.Control(1);
            Assert.Equal("Reference Clock", clock.Name);
            Assert.Equal("MHz", clock.Units);
            Assert.Equal(100m, clock.ActiveValue);
            Assert.True(clock.RequiresReboot);

            var ratio = this.Control(OneCoreRatio);
            Assert.Equal("1-Core Turbo Ratio Limit", ratio.Name);
            Assert.False(ratio.RequiresReboot);
            // The raise starts from the current active value, since an earlier test may already
            // have applied one. From 47, for example, raised is 48 and the maximum turbo frequency
            // is expected to become 4800.
            decimal raised = ratio.ActiveValue + 1;

            var delta = this.Propose(OneCoreRatio, raised);
            Assert.Contains(delta, d => d.Id == OneCoreRatio && d.Value == raised);
            Assert.Contains(delta, d => d.Id == MaximumTurboFrequency && d.Value == 100 * raised);
            Assert.Equal(raised, this.Control(OneCoreRatio).ProposedValue);

            // false is passed because this ratio does not require a reboot.
            Assert.True(this.fixture.Tuning.ApplyChanges(false));
            Assert.Equal(raised, this.Control(OneCoreRatio).ActiveValue);
            Assert.Equal(100 * raised, this.Control(MaximumTurboFrequency).ActiveValue);
        }

        [Fact]
        public void TuningRefusesAValueOutsideTheSupportedOnesAndDiscardsAProposal()
        {
            // 81 is refused. Control 30 is then proposed at 50 and discarded, which returns it
            // with its active value and resets ProposedValue to that value.
            this.Propose(OneCoreRatio, 81, false);
            this.Propose(OneCoreRatio + 1, 50);
            var discarded = this.fixture.Tuning.DiscardChanges();
            var active = this.Control(OneCoreRatio + 1).ActiveValue;
            Assert.Contains(discarded, d => d.Id == OneCoreRatio + 1 && d.Value == active);
            Assert.Equal(active, this.Control(OneCoreRatio + 1).ProposedValue);
        }

        [Fact]
        public void DependentControlsFollowTheirResolvers()
        {
            // Proposing EIST off also sets turbo enable to 0 and marks it disabled in the same
            // delta.
            var delta = this.Propose((uint)TuningControlId.EistControl, 0);
            var turbo = delta.Single(d => d.Id == (uint)TuningControlId.CoreTurboBoostEnable);
            Assert.Equal(0m, turbo.Value);
            Assert.False(turbo.Enabled);

            // The package TDP control is the on/off lock of the package power limits: while it is
            // locked (1), it can be proposed off.
            var tdp = this.Control((uint)TuningControlId.SandybridgePackageTdp);
            Assert.Equal(1m, tdp.ActiveValue);
            Assert.Equal("Discrete", tdp.ControlType);
            // The proposal of 0 is only checked in the delta, and the next test's constructor
            // discards it.
            Assert.Contains(this.Propose(tdp.Id, 0), d => d.Id == tdp.Id && d.Value == 0);
        }

        [Fact]
        public void TuningAnswersTheXmpAndDefaultProfiles()
        {
            var profiles = this.fixture.Tuning.GetXmpProfiles();
            // Control 19's value is 32 in the first XMP profile and 30 in the second.
            Assert.Equal(new[] { 32m, 30m }, profiles.Select(p => p.Single(v => v.Id == 19).Value).ToArray());

            var profile = this.fixture.Tuning.GetDefaultProfile();
            Assert.Equal("Default", profile.Name);
            // The default profile stores the one-core ratio as the string "47" and leaves out the
            // frequency control that a change to the ratio sets.
            Assert.Equal("47", profile.ControlSettings.Single(s => s.Id == OneCoreRatio).Value);
            Assert.DoesNotContain(profile.ControlSettings, s => s.Id == MaximumTurboFrequency);
        }

        [Fact]
        public void MonitoringReadsTheThrottlingTheProcessorReports()
        {
            var monitors = this.fixture.Monitoring.GetAvailableMonitors();
            // The ids are sorted before comparing, so the order they are listed in does not
            // matter.
            Assert.Equal(new uint[] { 3, 22, 23 }, monitors.Select(m => m.Id).OrderBy(i => i).ToArray());
            Assert.Equal("Thermal Throttling", monitors.Single(m => m.Id == 3).Name);
            Assert.Equal(1m, monitors.Single(m => m.Id == 3).Maximum);

            var msr = IoC.Resolve<IMsrService>();
            // Setting register 0x64F to 0x2 in the shared simulator makes monitor 3 read 1; the
            // finally block writes 0 back so later tests do not see it.
            msr.WriteMsr(0x64F, 0x2);
            try
            {
                var watch = Stopwatch.StartNew();
                // Monitoring updates on its own schedule, so the value is polled every 100 ms for
                // up to 5 seconds.
                while (this.fixture.Monitoring.GetValue(3) != 1 && watch.Elapsed < TimeSpan.FromSeconds(5))
                {
                    Thread.Sleep(100);
                }

                Assert.Equal(1m, this.fixture.Monitoring.GetValue(3));
                Assert.Equal(0m, this.fixture.Monitoring.GetValue(22));
                // An unknown monitor id reads 0 rather than throwing.
                Assert.Equal(0m, this.fixture.Monitoring.GetValue(12345));

                // A reader's enumeration outlives the next polling pass.
                var values = IoC.Resolve<BravaRex.XtuApplication.IMonitoring>().CurrentValues.GetEnumerator();
                Assert.True(values.MoveNext());
                Thread.Sleep(1500);
                // The test passes only if this second MoveNext does not throw; its result is not
                // checked.
                values.MoveNext();
            }
            finally
            {
                msr.WriteMsr(0x64F, 0);
            }
        }

        [Fact]
        public void ServiceInformationLooksUpTheProcessorAndTheWatchdog()
        {
            var info = this.fixture.ServiceInfo;
            string value;
            int number;
            Assert.True(info.TryLookupItem("ProcessorFamily", out value));
            Assert.Equal("CoffeeLake", value);
            Assert.True(info.TryLookupItem("BrandString", out value));
            Assert.StartsWith("Simulated Six-Core Processor @ 3.70GHz", value);
            Assert.True(info.TryLookupItem("InstructionSets", out value));
            Assert.Contains("SSE4.1", value);
            Assert.True(info.TryLookupIntItem("NumLogicalCpuCores", out number));
            Assert.Equal(12, number);
            Assert.False(info.TryLookupItem("NoSuchItem", out value));
            // An integer lookup of an item whose value is not a number returns false.
            Assert.False(info.TryLookupIntItem("ProcessorFamily", out number));

            var watchdog = IoC.Resolve<IWatchdogService>();
            // Stopped first so the false check holds whatever another test left running, and
            // stopped again at the end.
            watchdog.Stop();
            Assert.False(info.IsWatchdogRunning());
            watchdog.Start(TimeSpan.FromSeconds(60));
            Assert.True(info.IsWatchdogRunning());
            watchdog.Stop();
        }

        [Fact]
        public void ClientLibraryListsTheSystemAndItsHardware()
        {
            var client = this.fixture.Client;
            Assert.True(client.DirectConnect);
            Assert.Equal("CoffeeLake", client.ServiceInfo.Processor.ProcessorFamily());
            Assert.True(client.ServiceInfo.Processor.IsSystemUnlocked());
            Assert.Equal(12u, client.ServiceInfo.Processor.GetLogicalCpuCoreCount());

            // Asked first, before the service information library has been read.
            var info = new ClientLibrary().GetAvailableSystemInfo();
            Assert.Equal("6", info.Single(i => i.Id == "PhysicalCpuCores").Value);
            Assert.Equal("Unlimited", info.Single(i => i.Id == "OverclockableTurboBins").Value);

            var hardware = client.GetHardware();
            Assert.Equal("CoffeeLake", hardware.Single(h => h.Id == "ProcessorFamily").Value);
            // The session id is part of the system information but not of the hardware list.
            Assert.DoesNotContain(hardware, h => h.Name == "XTU Session Id");
            Assert.Contains(info, i => i.Name == "XTU Session Id");
        }
    }

    /// <summary>
    /// Not in a collection, so it gets no fixture and runs the service as a separate process.
    /// </summary>
    public class XtuServiceTests
    {
        [Fact]
        public void MonoServiceRunsTheServiceThatHostsTheCoreServer()
        {
            // The core server's set-up moves the log to BET.log; the hosts are told of there.
            var log = Path.Combine(FileSystemCommon.BetLogDataDirectory, "BET.log");
            // The log's length is taken before the start, so only text appended by this run is
            // read.
            long start = File.Exists(log) ? new FileInfo(log).Length : 0;
            var lockFile = Path.GetTempFileName();
            // Only the unused path is kept; mono-service writes the daemon's process id into it.
            File.Delete(lockFile);
            var service = Process.Start(new ProcessStartInfo("mono-service", "-l:" + lockFile + " XtuService.exe")
            {
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                UseShellExecute = false
            });
            // mono-service returns once the daemon is running on its own, which keeps going after
            // this.
            service.WaitForExit();

            string hosted = string.Empty;
            var watch = Stopwatch.StartNew();
            // Polls every 200 ms for up to 30 seconds, until the ServiceInfo hosting line appears.
            // The log is reopened each time with FileShare.ReadWrite, because the service still
            // holds it open for writing.
            while (watch.Elapsed < TimeSpan.FromSeconds(30) && !hosted.Contains("ServiceInfo at"))
            {
                Thread.Sleep(200);
                using (var reader = new StreamReader(new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                {
                    reader.BaseStream.Seek(start, SeekOrigin.Begin);
                    hosted = reader.ReadToEnd();
                }
            }

            var daemon = File.ReadAllText(lockFile).Trim();
            // kill sends its default signal to the daemon's process id; the daemon has stopped
            // once its /proc entry is gone, waited for up to 30 seconds.
            Process.Start("kill", daemon).WaitForExit();
            watch.Restart();
            while (Directory.Exists("/proc/" + daemon) && watch.Elapsed < TimeSpan.FromSeconds(30))
            {
                Thread.Sleep(200);
            }

            Assert.False(Directory.Exists("/proc/" + daemon), "The service did not stop");
            Assert.Contains("Hosting Tuning at net.pipe://localhost/ExtremeTuningUtility/Tuning", hosted);
            Assert.Contains("Hosting Monitoring at net.pipe://localhost/ExtremeTuningUtility/Monitoring", hosted);
            Assert.Contains("Hosting ServiceInfo at net.pipe://localhost/ExtremeTuningUtility/ServiceInfo", hosted);
        }
    }
}
