using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BravaRex.Core.Client;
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
        public void ProfilesAreKeptInTheirDatabaseAndApplyThroughTheTuningLibrary()
        {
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

            profiles.RenameProfile(created.Id, "Fastest");
            created.IsUserVisible = false;
            created.Name = "Fastest";
            profiles.ShallowUpdate(created);
            var loaded = profiles.LoadProfile(created.Id);
            Assert.Equal("Fastest", loaded.Name);
            Assert.False(loaded.IsUserVisible);
            Assert.Equal(created.ControlSettings.Count, loaded.ControlSettings.Count);

            loaded.ControlSettings.RemoveAll(s => s.Id != 31);
            profiles.UpdateProfile(loaded);
            Assert.Single(profiles.GetProfiles().Single().ControlSettings);

            List<ClientTuningProposalResult> delta;
            bool reboot;
            var proposals = loaded.ControlSettings.Select(s => new ClientTuningProposal { Id = s.Id, Value = decimal.Parse(s.Value) }).ToList();
            Assert.True(tuning.ProposeChange(proposals, out delta, out reboot));
            Assert.True(tuning.ApplyChanges(reboot));
            Assert.Equal(47m, tuning.GetAvailableControls().Single(c => c.Id == 31).ActiveValue);

            profiles.DeleteProfile(loaded);
            Assert.Empty(profiles.GetProfiles());
            Assert.Null(profiles.LoadProfile(loaded.Id));
        }
    }
}
