using System;
using System.Collections.Generic;
using System.IO;
using BravaRex.Common;
using BravaRex.Common.Database;
using PerfTuneCommon;
using XtuCoreClient;

namespace BravaRex.Core.Client
{
    /// <summary>
    /// A database backed tuning profile list implementation.
    /// </summary>
    public class ClientTuningProfiles : IClientTuningProfiles
    {
        /// <summary>
        /// The database file lives under the XTU data directory unless Initialize is given an
        /// override path.
        /// </summary>
        private const string ProfilesDbFileName = "Profiles2.sdf";
        private const string ProfileStore = "ProfileStore";
        private const string ProfileStoreControlSettings = "ProfileStoreControlSettings";
        private const string ProfileStoreHardwareSettings = "ProfileStoreHardwareSettings";

        // Properties
        private const string ProfileIdProperty = "ProfileId";

        /// <summary>
        /// Empty until Initialize runs, so every other member depends on Initialize being called
        /// first.
        /// </summary>
        private string profilePath = string.Empty; 

        public bool Initialize(string overrideFileLocation)
        {
            // setup profile tuning configuration file path
            profilePath = Path.Combine(FileSystemCommon.XtuDataDirectory, ClientTuningProfiles.ProfilesDbFileName);

            // override with debug location if desired
            if (!string.IsNullOrEmpty(overrideFileLocation))
            {
                // The override replaces the whole path, not just the directory, so it must name
                // the database file itself.
                profilePath = overrideFileLocation;
            }

            // clear out hwbot properties for compatibility
            if (!IoC.Resolve<IUiPlatformDetect>().IsHWBOTSupported)
            {
                // Runs on every start when HWBOT is unsupported, so the removed columns stay gone
                // even if an older build added them back.
                this.ClearHWBOTProperties();
            }

            return true;
        }

        /// <summary>
        /// Loads the profiles.
        /// </summary>
        public List<ClientTuningProfile> GetProfiles()
        {
            List<ClientTuningProfile> profiles;
            
            using (var db = new SqlCompactAdapter(this.profilePath, true))
            {
                // Adds columns that the current ClientTuningProfile type has but an older database
                // lacks, before any read that would expect them.
                db.AddMissingColumnsInTable<ClientTuningProfile>(ProfileStore); // adv mode support
                profiles = db.Retrieve<ClientTuningProfile>(ProfileStore);

                if (profiles != null)
                {
                    foreach (var profile in profiles)
                    {
                        // Clearing first keeps settings from an earlier load from being duplicated
                        // when the same objects are refilled.
                        profile.ControlSettings.Clear();
                        profile.ControlSettings.AddRange(db.Select<ClientTuningProfile.ControlSetting>(ProfileStoreControlSettings, new[] { ProfileIdProperty }, new object[] { profile.Id }));
    
                        // Hardware settings are loaded only on HWBOT platforms, so elsewhere each
                        // profile keeps whatever HardwareSettings it already held.
                        if (IoC.Resolve<IUiPlatformDetect>().IsHWBOTSupported)
                        {
                            profile.HardwareSettings.Clear();
                            profile.HardwareSettings.AddRange(db.Select<ClientTuningProfile.HardwareSetting>(ProfileStoreHardwareSettings, new[] { ProfileIdProperty }, new object[] { profile.Id }));
                        }
                    } 
                }

                // When an old schema is detected, the file is recreated and the profiles read
                // above are written back with their result fields reset.
                if (db.IsOldDatabase)
                {
                    // We need to reset some columns that have variable bit length based on the environment, and we want to force the recreation of the DB since we know it is not going to serialize the boot results (no leftover)
                    bool success = db.CreateDatabase(this.profilePath);
                    if (success && profiles != null)
                    {
                        foreach (var profile in profiles)
                        {
                            // "- -" is the placeholder for a missing result, because results
                            // stored in the old database are not carried across.
                            profile.Score = "- -";
                            profile.HighestCPUTemperature = "- -";
                            profile.MaxProcFrequency = "- -";
                            // UpdateProfile opens its own connection to the recreated file, so the
                            // reset values and settings are written before the Store call below.
                            this.UpdateProfile(profile);
                        }
                    }

                    // Store runs even when profiles is null, and also when CreateDatabase fails.
                    db.Store(profiles, ProfileStore);
                }
            }

            return profiles;
        }

        /// <summary>
        /// Creates a persisted profile.
        /// </summary>
        /// <param name="profile">the profile to update.</param>
        /// <returns>the updated profile.</returns>
        public ClientTuningProfile CreateProfile(ClientTuningProfile profile)
        {
            if (profile == null)
            {
                throw new ArgumentNullException("profile");
            }

            using (var db = new SqlCompactAdapter(this.profilePath, true))
            {
                // A new Guid is always assigned, so any Id the caller set is overwritten.
                profile.Id = Guid.NewGuid();
                db.Insert(profile, ProfileStore);
                // Insert writes only the profile row; UpdateProfile then writes the control and
                // hardware settings with the new ProfileId.
                this.UpdateProfile(profile);

                // reload as a sanity check
                var storedProfile = this.LoadProfile(profile.Id);
                // The result comes from a fresh read, so it holds only what the database actually
                // stored, and it is null if the row was not found.
                return storedProfile;
            }
        }

        /// <summary>
        /// Delete persisted profile.
        /// </summary>
        /// <param name="profile">the profile doing the deleting.</param>
        public void DeleteProfile(ClientTuningProfile profile)
        {
            if (profile == null)
            {
                throw new ArgumentNullException("profile");
            }

            using (var db = new SqlCompactAdapter(this.profilePath, true))
            {
                // The profile row goes first, then its child settings by ProfileId; nothing wraps
                // these in a transaction.
                db.Delete<ClientTuningProfile>(ProfileStore, "Id", profile.Id);
                db.Delete<ClientTuningProfile.ControlSetting>(ProfileStoreControlSettings, ProfileIdProperty, profile.Id);
                if (IoC.Resolve<IUiPlatformDetect>().IsHWBOTSupported)
                {
                    db.Delete<ClientTuningProfile.HardwareSetting>(ProfileStoreHardwareSettings, ProfileIdProperty, profile.Id);
                }
            }
        }

        /// <summary>
        /// Loads a stored profile.
        /// </summary>
        /// <param name="id">the id of the stored profile.</param>
        /// <returns>a client tuning profile, null if that profile doesn't exist.</returns>
        public ClientTuningProfile LoadProfile(Guid id)
        {
            ClientTuningProfile profile;
            using (var db = new SqlCompactAdapter(this.profilePath, true))
            {
                // Ids are Guids, so at most one row is expected and only the first match is used.
                var profiles = db.Select<ClientTuningProfile>(ProfileStore, new[] { "Id" }, new object[] { id });
                if (profiles == null || profiles.Count == 0)
                {
                    return null;
                }

                profiles[0].ControlSettings.Clear();
                profiles[0].ControlSettings.AddRange(db.Select<ClientTuningProfile.ControlSetting>(ProfileStoreControlSettings, new[] { ProfileIdProperty }, new object[] { id }));
    
                if (IoC.Resolve<IUiPlatformDetect>().IsHWBOTSupported)
                {
                    profiles[0].HardwareSettings.Clear();
                    profiles[0].HardwareSettings.AddRange(db.Select<ClientTuningProfile.HardwareSetting>(ProfileStoreHardwareSettings, new[] { ProfileIdProperty }, new object[] { id }));
                }

                profile = profiles[0];
            }

            return profile;
        }

        /// <summary>
        /// Renames a persisted profile.
        /// </summary>
        /// <param name="profileId">the profile to update.</param>
        /// <param name="newName">the new named profile.</param>
        public void RenameProfile(Guid profileId, string newName)
        {
            using (new SqlCompactAdapter(this.profilePath, true))
            {
                // LoadProfile returns null for an unknown id, which makes the next line throw
                // NullReferenceException.
                ClientTuningProfile profile = this.LoadProfile(profileId);
                profile.Name = newName;
                this.UpdateProfile(profile);
            }
        }

        /// <summary>
        /// Writes only the ProfileStore row matched by Id; the child setting tables are left
        /// unchanged.
        /// </summary>
        public void ShallowUpdate(ClientTuningProfile p)
        {
            using (var db = new SqlCompactAdapter(this.profilePath, true))
            {
                // update everything but the control settings (think properties)
                db.Update(new List<ClientTuningProfile> { p }, ClientTuningProfiles.ProfileStore, "Id");
            }
        }

        /// <summary>
        /// Updates a persisted profile.
        /// </summary>
        /// <param name="profile">the profile to update.</param>
        public void UpdateProfile(ClientTuningProfile profile)
        {
            bool hwbotSupported = IoC.Resolve<IUiPlatformDetect>().IsHWBOTSupported;

            using (var db = new SqlCompactAdapter(this.profilePath, true))
            {
                // ShallowUpdate opens a second connection while this one is still open.
                this.ShallowUpdate(profile);

                // Every setting is stamped with the owning Id, so the delete-by-ProfileId below
                // and later selects find them.
                profile.ControlSettings.ForEach(setting => setting.ProfileId = profile.Id);
                if (hwbotSupported)
                {
                    profile.HardwareSettings.ForEach(setting => setting.ProfileId = profile.Id);
                }

                // remove previous and reinsert serialized settings
                if (db.Retrieve<ClientTuningProfile.ControlSetting>(ProfileStoreControlSettings).Count > 0)
                {
                    // Old rows are deleted before the insert so settings that the profile no
                    // longer has do not remain.
                    db.Delete<ClientTuningProfile.ControlSetting>(ProfileStoreControlSettings, ClientTuningProfiles.ProfileIdProperty, profile.Id);
                }

                // Control settings are always reinserted, even when the list is empty, which
                // leaves the profile with no settings.
                db.Insert(profile.ControlSettings, ProfileStoreControlSettings);

                if (hwbotSupported)
                {
                    // remove previous and reinsert serialized settings
                    if (db.Retrieve<ClientTuningProfile.HardwareSetting>(ProfileStoreHardwareSettings).Count > 0)
                    {
                        db.Delete<ClientTuningProfile.HardwareSetting>(ProfileStoreHardwareSettings, ClientTuningProfiles.ProfileIdProperty, profile.Id);
                    }

                    db.Insert(profile.HardwareSettings, ProfileStoreHardwareSettings);
                }
            }
        }

        /// <summary>
        /// Removes HWBOT columns from the database for platform compatibility (ex; whitecity)
        /// </summary>
        private void ClearHWBOTProperties()
        {
            var propertiesToDelete = new[] { "Score", "PreventExport", "OverclockingRestricted", "EngineeringSample" };
            // "Name" here is a ControlSetting column, not the profile's name.
            var controlPropertiesToDelete = new[] { "Name", "Units", "Min", "Max", "ReadOnly", "ControlType", "Category" };
            using(var db = new SqlCompactAdapter(this.profilePath, true))
            {
                db.RemoveProperties<ClientTuningProfile>(propertiesToDelete);
                db.RemoveProperties<ClientTuningProfile.ControlSetting>(controlPropertiesToDelete);
            }            
        }
    }
}
