/*
 * Exercises SettingsBackup.RestoreMissingThenBackup against the shared game folder through three
 * rounds: a first call copies the settings into SettingsBackup, a second call restores files that
 * were emptied or deleted, and a third shows that an edited, non-empty file is kept and copied
 * over its backup. Joining the GameFolder collection keeps xUnit from running this test in
 * parallel with other tests in that collection.
 */
using System.IO;
using Drasavex.Classes;
using Xunit;

namespace norrivo.Tests
{
    [Collection(GameFolder.Name)]
    public class SettingsBackupTests
    {
        [Fact]
        public void MissingOrEmptyFilesAreRestoredAndChangedOnesBackedUp()
        {
            // Clear leftovers from earlier runs so the first call below starts with no backup to
            // restore from.
            GameFolder.Remove("client.ini", "custom.ini", "User.ini", "UserSetting", "SettingsBackup");
            try
            {
                File.WriteAllText(GameFolder.PathOf("client.ini"), "Width=1600");
                Directory.CreateDirectory(GameFolder.PathOf("UserSetting"));
                File.WriteAllText(GameFolder.PathOf("UserSetting/hero.ini"), "Hotkeys=1");
                // Nothing is missing yet, so this call only backs up, which the next assert
                // checks.
                SettingsBackup.RestoreMissingThenBackup();
                Assert.Equal("Width=1600", File.ReadAllText(GameFolder.PathOf("SettingsBackup/client.ini")));

                // An emptied file is treated like a missing one: the next call brings back
                // "Width=1600" from the backup, and the deleted hero.ini comes back with it.
                File.WriteAllText(GameFolder.PathOf("client.ini"), "");
                File.Delete(GameFolder.PathOf("UserSetting/hero.ini"));
                SettingsBackup.RestoreMissingThenBackup();
                Assert.Equal("Width=1600", File.ReadAllText(GameFolder.PathOf("client.ini")));
                Assert.Equal("Hotkeys=1", File.ReadAllText(GameFolder.PathOf("UserSetting/hero.ini")));

                // a non-empty file is never overwritten: its change goes into the backup instead
                File.WriteAllText(GameFolder.PathOf("client.ini"), "Width=800");
                SettingsBackup.RestoreMissingThenBackup();
                Assert.Equal("Width=800", File.ReadAllText(GameFolder.PathOf("client.ini")));
                Assert.Equal("Width=800", File.ReadAllText(GameFolder.PathOf("SettingsBackup/client.ini")));
            }
            finally
            {
                // Runs even when an assert fails, so the shared folder is left without these files
                // for the next test.
                GameFolder.Remove("client.ini", "UserSetting", "SettingsBackup");
            }
        }
    }
}
