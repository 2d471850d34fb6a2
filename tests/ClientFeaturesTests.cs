/*
 * Runs the client library's auto-tuning and profile features against the CoreServerFixture shared
 * by the "Client" collection, so changes applied here stay in place for CoreServerTests.
 * Auto-tuning works from a database copied into the application data directory. Profiles use a new
 * database in a temporary folder, and a loaded profile is applied through the tuning connection's
 * propose and apply calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using BravaRex.Common;
using BravaRex.Core.Client;
using BravaRex.Core.Client.AutoTuning;
using Xunit;

namespace Tests
{
    [Collection("Client")]
    public class ClientFeaturesTests
    {
        private readonly CoreServerFixture fixture;

        public ClientFeaturesTests(CoreServerFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void AutoTuningEndsCompleteWithoutARaiseWhereItsStressTestsCannotRun()
        {
            Directory.CreateDirectory(FileSystemCommon.IntelAppDataDirectory);
            // Copying the bundled AutoTuning.db over any earlier copy makes the session start from
            // state None.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AutoTuning.db"), Path.Combine(FileSystemCommon.IntelAppDataDirectory, "AutoTuning.db"), true);
            // Control 31 is read afresh on each call, so the value after the session can be
            // compared with the one before.
            Func<decimal> highestTurbo = () => this.fixture.Tuning.GetAvailableControls().Single(c => c.Id == 31).ActiveValue;
            decimal before = highestTurbo();

            var autoTuning = new AutoTuning(this.fixture.Tuning, this.fixture.Monitoring);
            autoTuning.Initialize();
            Assert.Equal(AutoTuneState.None, autoTuning.State);
            Assert.True(autoTuning.StartTuning(AutoTuneTarget.Turbo));
            // Waits at most 300 × 100 ms, 30 seconds, for the session to leave Initializing; the
            // assertion below fails if it is still there.
            for (int i = 0; i < 300 && autoTuning.State == AutoTuneState.Initializing; i++)
            {
                Thread.Sleep(100);
            }

            // The stress tests go through the launcher's pipe, which Mono cannot reach: they fail,
            // and the session ends at the value it started from.
            Assert.Equal(AutoTuneState.Complete, autoTuning.State);
            Assert.Equal(before, highestTurbo());
            autoTuning.StopTuning();

            // The database keeps the state the session ended in; only Turbo can be tuned.
            var next = new AutoTuning(this.fixture.Tuning, this.fixture.Monitoring);
            next.Initialize();
            Assert.Equal(AutoTuneState.Complete, next.State);
            Assert.False(next.StartTuning(AutoTuneTarget.ReferenceClock));
            // Calling Initialize again still leaves the state at Complete.
            next.Initialize();
            Assert.Equal(AutoTuneState.Complete, next.State);
        }

        [Fact]
        public void ProfilesAreKeptInTheirDatabaseAndApplyThroughTheTuningLibrary()
        {
            // A GUID-named folder under the temp path gives each run a database that does not yet
            // exist; Initialize creates both the folder and the file.
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            var database = Path.Combine(folder, "Profiles2.sdf");
            var profiles = new ClientTuningProfiles();
            Assert.True(profiles.Initialize(database));
            Assert.Empty(profiles.GetProfiles());
            Assert.True(File.Exists(database));

            var tuning = this.fixture.Client.Tuning;
            var profile = this.fixture.Tuning.GetDefaultProfile();
            profile.Name = "Faster";
            profile.ControlSettings.Single(s => s.Id == 31).Value = "47";
            var created = profiles.CreateProfile(profile);
            Assert.NotEqual(Guid.Empty, created.Id);
            Assert.Equal("47", created.ControlSettings.Single(s => s.Id == 31).Value);
            Assert.Equal(profile.ControlSettings.Count, created.ControlSettings.Count);

            // RenameProfile and ShallowUpdate store the name and the visibility. The reloaded
            // settings count is unchanged, so ShallowUpdate leaves the settings alone.
            profiles.RenameProfile(created.Id, "Fastest");
            created.IsUserVisible = false;
            created.Name = "Fastest";
            profiles.ShallowUpdate(created);
            var loaded = profiles.LoadProfile(created.Id);
            Assert.Equal("Fastest", loaded.Name);
            Assert.False(loaded.IsUserVisible);
            Assert.Equal(created.ControlSettings.Count, loaded.ControlSettings.Count);

            // UpdateProfile stores the reduced list, leaving only control 31.
            loaded.ControlSettings.RemoveAll(s => s.Id != 31);
            profiles.UpdateProfile(loaded);
            Assert.Single(profiles.GetProfiles().Single().ControlSettings);

            List<ClientTuningProposalResult> delta;
            bool reboot;
            // The stored strings are parsed to decimals, and ApplyChanges gets the reboot flag
            // that ProposeChange reported.
            var proposals = loaded.ControlSettings.Select(s => new ClientTuningProposal { Id = s.Id, Value = decimal.Parse(s.Value) }).ToList();
            Assert.True(tuning.ProposeChange(proposals, out delta, out reboot));
            Assert.True(tuning.ApplyChanges(reboot));
            Assert.Equal(47m, tuning.GetAvailableControls().Single(c => c.Id == 31).ActiveValue);

            // After the delete, both the list and a lookup by id come back empty.
            profiles.DeleteProfile(loaded);
            Assert.Empty(profiles.GetProfiles());
            Assert.Null(profiles.LoadProfile(loaded.Id));
        }
    }
}
