/*
 * Checks DownloadManifest's records of downloaded files: when a file counts as up to date, and
 * that absolute and backslash paths reach the same relative key. It also checks that absolute
 * legacy keys are rewritten once when the database is opened. The first class works on an
 * in-memory LiteDB database. The migration class uses downloaded_files.db in the shared game
 * folder, hence its Collection.
 */
using System.IO;
using System.Reflection;
using Drasavex.Classes;
using LiteDB;
using Xunit;

namespace norrivo.Tests
{
    public class DownloadManifestTests
    {
        [Fact]
        public void TheHashDecidesWhenBothSidesHaveOne()
        {
            using (var db = new LiteDatabase(new MemoryStream()))
            {
                DownloadManifest.UpdateEntry(db, "data/a.pak", 10, 100, "h1");
                // With both hashes present the hash decides: the other two values differ from the
                // stored 10 and 100, yet the file is current.
                Assert.True(DownloadManifest.IsUpToDate(db, "data/a.pak", 99, 999, "h1"));
                Assert.False(DownloadManifest.IsUpToDate(db, "data/a.pak", 10, 100, "h2"));
                // without a served hash, size and time decide
                Assert.True(DownloadManifest.IsUpToDate(db, "data/a.pak", 10, 100));
                Assert.False(DownloadManifest.IsUpToDate(db, "data/a.pak", 11, 100));
            }
        }

        [Fact]
        public void AnAbsoluteAndARelativePathFindTheSameRow()
        {
            using (var db = new LiteDatabase(new MemoryStream()))
            {
                // The row is stored under the relative key with forward slashes, so a lookup,
                // delete or check by either spelling reaches it.
                DownloadManifest.UpdateEntry(db, GameFolder.Dir + "\\data\\a.pak", 10, 100, "h1");
                Assert.Equal("data/a.pak", DownloadManifest.GetEntry(db, "data/a.pak").FilePath);
                DownloadManifest.DeleteEntry(db, "data\\a.pak");
                Assert.False(DownloadManifest.IsUpToDate(db, GameFolder.Dir + "\\data\\a.pak", 10, 100, "h1"));
            }
        }
    }

    [Collection(GameFolder.Name)]
    public class DownloadManifestMigrationTests
    {
        private static void ForgetMigrationOfThisProcess()
        {
            // _keysMigrated is a private static flag read by name, so renaming it breaks these
            // tests. Setting it back to false lets the next GetDatabase call run the migration
            // again in this process.
            typeof(DownloadManifest).GetField("_keysMigrated", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
        }

        private static void AddRow(string key)
        {
            using (var db = new LiteDatabase(GameFolder.PathOf("downloaded_files.db")))
                db.GetCollection<DownloadManifest.Entry>("manifest").Insert(new DownloadManifest.Entry { FilePath = key, Hash = "h1" });
        }

        [Fact]
        public void AbsoluteLegacyKeysAreMigratedOnce()
        {
            GameFolder.Remove("downloaded_files.db");
            try
            {
                // After migration this absolute key is found as data/a.pak, and the collection
                // still holds one row.
                AddRow(@"C:\Games\Game\\data\a.pak");
                ForgetMigrationOfThisProcess();
                using (var db = DownloadManifest.GetDatabase())
                {
                    Assert.Equal("h1", DownloadManifest.GetEntry(db, "data/a.pak").Hash);
                    Assert.Equal(1, db.GetCollection("manifest").Count());
                }

                // Although the flag is reset, a legacy row added after the first migration is
                // expected to stay unconverted.
                AddRow(@"C:\Games\Game\\data\b.pak");
                ForgetMigrationOfThisProcess();
                using (var db = DownloadManifest.GetDatabase())
                    Assert.Null(DownloadManifest.GetEntry(db, "data/b.pak"));
            }
            finally
            {
                GameFolder.Remove("downloaded_files.db");
            }
        }
    }
}
