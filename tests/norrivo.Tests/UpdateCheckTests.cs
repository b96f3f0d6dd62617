/*
 * Tests UpdateCheck.Run, which decides for each served candidate whether it differs from the game
 * folder and keeps matching files as rows in the LiteDB "manifest" collection. Each test gets a
 * fresh temporary game folder with a data subfolder and an in-memory database, and Dispose removes
 * both. Check builds a DiskIndex for the candidates' paths and then calls Run, so the returned
 * flags line up with the candidates in order: true means different, false means unchanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Drasavex.Classes;
using LiteDB;
using Xunit;

namespace norrivo.Tests
{
    public class UpdateCheckTests : IDisposable
    {
        private readonly string _game = Path.Combine(Path.GetTempPath(), "norrivo-game-" + Guid.NewGuid().ToString("N"));
        private readonly LiteDatabase _db = new LiteDatabase(new MemoryStream());

        public UpdateCheckTests()
        {
            Directory.CreateDirectory(Path.Combine(_game, "data"));
        }

        public void Dispose()
        {
            _db.Dispose();
            Directory.Delete(_game, true);
        }

        /// <summary>
        /// Gives lowercase hex with no dashes, so a hash computed here can be compared directly
        /// with the row's LocalHash.
        /// </summary>
        private static string Md5(string text)
        {
            using (var md5 = MD5.Create())
                return BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "").ToLowerInvariant();
        }

        private static string Md5File(string path)
        {
            // A missing file hashes to an empty string, which no real MD5 hex equals.
            return File.Exists(path) ? Md5(File.ReadAllText(path)) : "";
        }

        private void Put(string rel, string text)
        {
            File.WriteAllText(Path.Combine(_game, rel), text);
        }

        private bool[] Check(params UpdateCheck.Candidate[] files)
        {
            var disk = UpdateCheck.DiskIndex.Build(_game, Array.ConvertAll(files, f => f.RelPath));
            return UpdateCheck.Run(_db, files, disk, new UpdateCheck.Options
            {
                BaseDir = _game,
                HashFile = Md5File,
                IsKeepIfPresent = p => p.EndsWith("user.ini"),
            });
        }

        private static UpdateCheck.Candidate Served(string rel, string text)
        {
            // FileSize is the character count, which equals the byte count for these ASCII texts,
            // and every candidate gets the same ModifiedTime of 100.
            return new UpdateCheck.Candidate { RelPath = rel, FileSize = text.Length, ModifiedTime = 100, Hash = Md5(text) };
        }

        private DownloadManifest.Entry Row(string key)
        {
            // Rows are keyed by the candidate's relative path.
            return _db.GetCollection<DownloadManifest.Entry>("manifest").FindById(key);
        }

        [Fact]
        public void MissingFilesAreDifferentAndMatchingOnesAreStamped()
        {
            Put("data/a.pak", "same");
            bool[] changed = Check(Served("data/a.pak", "same"), Served("data/b.pak", "gone"));

            Assert.Equal(new[] { false, true }, changed);
            var row = Row("data/a.pak");
            Assert.Equal(Md5("same"), row.LocalHash);
            // 4 is the length of "same", recorded as the local size.
            Assert.Equal(4, row.LocalSize);
            Assert.Null(Row("data/b.pak"));
        }

        [Fact]
        public void AFileChangedOnDiskIsDifferentAndLosesItsRow()
        {
            Put("data/a.pak", "same");
            Check(Served("data/a.pak", "same"));
            // The second Check sees a hash that no longer matches the served one, so it reports a
            // difference and removes the row stamped by the first call.
            Put("data/a.pak", "edited by hand");

            Assert.Equal(new[] { true }, Check(Served("data/a.pak", "same")));
            Assert.Null(Row("data/a.pak"));
        }

        [Fact]
        public void KeepIfPresentFilesCountOnlyByTheirPresence()
        {
            Put("User.ini", "the player's own");
            // A present User.ini counts as unchanged even though its text differs from the server
            // copy, while the absent data/user.ini counts as different.
            Assert.Equal(new[] { false, true }, Check(Served("User.ini", "server copy"), Served("data/user.ini", "x")));
        }

        [Fact]
        public void AServedZipIsJudgedByItsExtractedSibling()
        {
            Put("data/a.pak", "unpacked");
            // Each zip is checked through its path without ".zip": a.pak exists with matching text
            // so it is false, and b.pak is missing so it is true.
            Assert.Equal(new[] { false, true }, Check(Served("data/a.pak.zip", "unpacked"), Served("data/b.pak.zip", "unpacked")));
        }
    }
}
