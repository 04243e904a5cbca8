/*
 * Checks the file-backed save system inside a temporary folder unique to each test instance. A
 * saved campaign must load back with identical serialized JSON. A corrupted file must fall back to
 * its .bak copy. Autosave slots must rotate, slot names must be sanitized, and loads must handle
 * missing content or other schema versions. xUnit builds a new instance for each test and calls
 * Dispose afterwards, which deletes that folder.
 */
using System;
using System.IO;
using System.Linq;
using TabsBannerlord.Core.Battle;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.Persistence;
using TabsBannerlord.Core.Serialization;
using TabsBannerlord.Core.State;
using Xunit;

namespace TabsBannerlord.Tests
{
    public class SavesTests : IDisposable
    {
        /// <summary>
        /// A new GUID per instance keeps each test's files out of every other test's List results.
        /// </summary>
        readonly string _folder = Path.Combine(Path.GetTempPath(), "tabs-saves-" + Guid.NewGuid().ToString("N"));
        SaveSystem Saves() { return new SaveSystem(_folder); }
        public void Dispose() { if (Directory.Exists(_folder)) Directory.Delete(_folder, true); }
        /// <summary>
        /// Comparing serialized JSON checks whole states for equality without asserting member by
        /// member.
        /// </summary>
        static string Json(CampaignState s) { return JsonSerializer.Serialize(s); }

        [Fact]
        public void ASavedCampaignLoadsBackEqual()
        {
            var c = Fixture.Campaign();
            var enc = BattlesTests.Meet(c, c.State.PlayerPartyId, c.State.Parties.First(p => p.ClanId == "clan.solari").Id);
            c.ChooseAutoResolve();
            // Ten steps after choosing auto-resolve leave a committed encounter in the state. A
            // campaign rebuilt from the loaded state must still show that encounter as committed.
            for (int i = 0; i < 10; i++) c.Step();
            var saves = Saves();
            var written = saves.Save(c.State, "My Campaign!", SaveKind.Manual, "manual save");
            Assert.True(written.Success, written.Error);
            // The display name "My Campaign!" maps to slot "my-campaign": it is lower-cased, the
            // space becomes a hyphen and the exclamation mark is dropped. Load accepts the display
            // name as well.
            Assert.Equal(saves.PathFor("my-campaign"), written.Path);
            var loaded = saves.Load("My Campaign!", c.Content);
            Assert.True(loaded.Success, loaded.Error);
            Assert.Equal(Json(c.State), Json(loaded.State));
            Assert.False(loaded.RecoveredFromBackup || loaded.Migrated);
            Assert.Equal("my-campaign", loaded.Header.Slot);
            Assert.Equal("Player", loaded.Header.PlayerName);
            var again = new Campaign(c.Content, loaded.State);
            Assert.Equal(EncounterPhase.Committed, again.State.Encounters.Single(e => e.Id == enc.Id).Phase);
        }

        [Fact]
        public void ADamagedSaveIsRecoveredFromItsBackupAndAnUnreadableOneIsListed()
        {
            var c = Fixture.Campaign();
            var saves = Saves();
            saves.Save(c.State, "campaign", SaveKind.Manual, "first");
            string first = Json(c.State);
            c.Step();
            var second = saves.Save(c.State, "campaign", SaveKind.Autosave, "second");
            // The second save to the same slot reports generation 2, keeps the previous file as
            // .bak and leaves no .tmp file behind.
            Assert.Equal(2, second.Generation);
            string path = saves.PathFor("campaign");
            Assert.True(File.Exists(path + ".bak") && !File.Exists(path + ".tmp"));
            // One changed character in the body breaks the checksum.
            string text = File.ReadAllText(path);
            // The escaped quotes match the state body as it is stored inside the file as a JSON
            // string. The NotEqual check proves the replacement really happened.
            File.WriteAllText(path, text.Replace("\\\"Minute\\\":490", "\\\"Minute\\\":491"));
            Assert.NotEqual(text, File.ReadAllText(path));
            // List reports the damaged file as unreadable, with no header and a checksum problem.
            // Load still succeeds from the .bak, which holds the first save, and adds a notice
            // mentioning the backup.
            var listed = saves.List().Single();
            Assert.False(listed.Readable);
            Assert.Null(listed.Header);
            Assert.Contains("checksum", listed.Problem);
            var loaded = saves.Load("campaign", c.Content);
            Assert.True(loaded.Success, loaded.Error);
            Assert.True(loaded.RecoveredFromBackup);
            Assert.Equal(first, Json(loaded.State));
            Assert.Contains(loaded.Notices, n => n.Contains("backup"));
            // A save with no backup that cannot be read fails to load, and shows as unreadable.
            File.WriteAllText(saves.PathFor("broken"), "{ not json");
            Assert.False(saves.Load("broken", c.Content).Success);
            Assert.False(saves.List().Single(s => s.Slot == "broken").Readable);
        }

        [Fact]
        public void ListsDeletesAndRotatesAutosaves()
        {
            var c = Fixture.Campaign();
            var saves = Saves();
            Assert.Empty(saves.List());
            // With an empty folder and a rotation of two, the first autosave slot is suffix 1, and
            // suffix 2 comes next. Once -1 is backdated a day and -2 is written, the older -1 is
            // chosen again, and List orders newest first.
            Assert.Equal("campaign-auto-1", saves.NextAutosaveSlot(2, "campaign"));
            saves.Save(c.State, saves.NextAutosaveSlot(2, "campaign"), SaveKind.Autosave, "daily");
            Assert.Equal("campaign-auto-2", saves.NextAutosaveSlot(2, "campaign"));
            File.SetLastWriteTimeUtc(saves.PathFor("campaign-auto-1"), DateTime.UtcNow.AddDays(-1));
            saves.Save(c.State, "campaign-auto-2", SaveKind.Autosave, "daily");
            Assert.Equal("campaign-auto-1", saves.NextAutosaveSlot(2, "campaign"));
            Assert.Equal(new[] { "campaign-auto-2", "campaign-auto-1" }, saves.List().Select(s => s.Slot));
            // Delete returns an empty string on success and also removes the slot's .gen file.
            // Deleting a slot that is already gone returns a non-empty message.
            Assert.Equal("", saves.Delete("campaign-auto-2"));
            Assert.False(File.Exists(saves.PathFor("campaign-auto-2") + ".gen"));
            Assert.NotEqual("", saves.Delete("campaign-auto-2"));
            // A name made only of spaces, dots and slashes falls back to "campaign". "A / b_c"
            // becomes "a-b_c", and the underscore is kept.
            Assert.Equal("campaign", SaveSystem.SanitizeSlot(" ../ "));
            Assert.Equal("a-b_c", SaveSystem.SanitizeSlot("A / b_c"));
        }

        [Fact]
        public void LoadingRepairsGoneUnitsAndRefusesWhatCannotBeRepaired()
        {
            var c = Fixture.Campaign();
            // Three troops of a unit id unknown to the content are saved. The load reports them as
            // missing content, adds a notice beginning "3 troops", and leaves nine healthy
            // recruits in the party.
            c.State.PlayerParty.Troops.Add("unit.north.gone", 3);
            // The save records the content manifest, and Load compares it with the content it is
            // given. A save naming another pack id fails with an error naming that pack.
            c.State.Content = c.Content.Manifest;
            var saves = Saves();
            saves.Save(c.State, "campaign", SaveKind.Manual, "");
            var loaded = saves.Load("campaign", c.Content);
            Assert.True(loaded.Success, loaded.Error);
            Assert.Equal(new[] { "unit unit.north.gone" }, loaded.MissingContent);
            Assert.Equal(9, loaded.State.PlayerParty.Troops.Healthy("unit.north.recruit"));
            Assert.Contains(loaded.Notices, n => n.StartsWith("3 troops"));
            // A save from an older schema loads, marked as brought forward.
            string path = saves.PathFor("campaign");
            // Schema version 0 loads and is flagged Migrated. Version 2 is refused with a "newer
            // version" error, and the backup is deleted first so the load cannot recover from it.
            File.WriteAllText(path, File.ReadAllText(path).Replace("\"SchemaVersion\": 1", "\"SchemaVersion\": 0"));
            Assert.True(saves.Load("campaign", c.Content).Migrated);
            c.State.Content = new Core.Content.ContentManifest { PackId = "pack.other" };
            saves.Save(c.State, "campaign", SaveKind.Manual, "");
            Assert.Contains("pack pack.other", saves.Load("campaign", c.Content).Error);
            // A save from a newer schema is refused rather than misread.
            File.WriteAllText(path, File.ReadAllText(path).Replace("\"SchemaVersion\": 1", "\"SchemaVersion\": 2"));
            File.Delete(path + ".bak");
            Assert.Contains("newer version", saves.Load("campaign", c.Content).Error);
        }
    }
}
