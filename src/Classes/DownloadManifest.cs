namespace Drasavex.Classes {
    using System;
    using System.IO;
    using System.Collections.Generic;
    using System.Linq;
    using LiteDB;

    public class DownloadManifest {
        private static string DbPath {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "downloaded_files.db"); }
        }

        /// <summary>
        /// Returns the path of the decompressed sibling of a downloaded .zip ("game.exe.zip" ->
        /// "game.exe"), otherwise the path itself.
        /// </summary>
        private static string InstalledPath(string filePath) {
            // Only the final ".zip" is removed. For example, "a.zip.zip" becomes "a.zip".
            return filePath.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)
                ? filePath.Substring(0, filePath.Length - 4)
                : filePath;
        }

        /// <summary>
        /// Records the stamp (size + write time) of the installed file on an Entry, so the entry can
        /// be tied to the file it describes.
        /// </summary>
        private static void Stamp(Entry entry, string filePath) {
            try {
                var st = new FileInfo(InstalledPath(filePath));
                // A missing installed file leaves the stamp at its previous values, or at 0 on a
                // new entry.
                if (!st.Exists) return;
                entry.LocalSize = st.Length;
                entry.LocalWriteTicks = st.LastWriteTimeUtc.Ticks;
            } catch {}
        }

        /// <summary>
        /// True when `entry` was recorded for a file whose size and write time are still what is on
        /// disk - legacy entries (`LocalSize=0`) never match.
        /// </summary>
        public static bool StampMatches(Entry entry, string filePath) {
            // A null entry or one with no stamp never matches, so callers must recompute the local
            // hash.
            if (entry == null || entry.LocalSize <= 0) return false;
            try {
                var st = new FileInfo(InstalledPath(filePath));
                return st.Exists && st.Length == entry.LocalSize
                    && st.LastWriteTimeUtc.Ticks == entry.LocalWriteTicks;
            } catch {
                return false;
            }
        }

        /// <summary>
        /// Manifest keys are relative to the game folder and forward-slashed, so moving the folder
        /// keeps the manifest valid.
        /// </summary>
        private static string Key(string filePath) {
            var baseDir = AppDomain.CurrentDomain.BaseDirectory;
            // The prefix test relies on BaseDirectory ending with a separator. TrimStart then
            // removes any separator left over from a path given without one.
            if (filePath.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase))
                filePath = filePath.Substring(baseDir.Length);
            return filePath.Replace("\\", "/").TrimStart('/');
        }

        // One-shot latch so the key migration runs at most once per process; every open of the
        // database must pass through GetDatabase to get this.
        private static bool _keysMigrated = false;
        private static readonly object _migrateLock = new object();

        /// <summary>
        /// Opens the manifest database. The first open in a process also migrates legacy absolute keys.
        /// </summary>
        public static LiteDatabase GetDatabase() {
            // The database is opened before the lock is taken. Only the one-time migration is
            // serialized.
            var db = new LiteDatabase(DbPath);
            lock (_migrateLock) {
                if (!_keysMigrated) {
                    // The latch is set before the migration runs, so a migration that throws is
                    // not retried in this process. Because the marker is only written on success,
                    // it is retried on the next start.
                    _keysMigrated = true;
                    try { MigrateAbsoluteKeys(db); } catch (Exception) {}
                }
            }
            return db;
        }

        /// <summary>
        /// ONE-SHOT, marker at "meta"/"relative_keys": rewrites entries written with an ABSOLUTE path
        /// into the relative, forward-slashed key form. Entries under the current game folder are
        /// taken first when several collapse to the same key. Deletes and inserts run in one
        /// transaction.
        /// </summary>
        private static void MigrateAbsoluteKeys(LiteDatabase db) {
            var meta = db.GetCollection("meta", BsonAutoId.ObjectId);
            // The marker makes the migration one-time across processes as well.
            if (meta.FindById("relative_keys") != null) return; // already done
            var manifest = db.GetCollection<Entry>("manifest", BsonAutoId.ObjectId);
            var baseDir = AppDomain.CurrentDomain.BaseDirectory;
            var abs = manifest.FindAll()
                .Where(e => e.FilePath != null && e.FilePath.Contains(":\\"))
                .ToList();
            if (abs.Count > 0) {
                var merged = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
                // The sort puts entries under the current game folder first, so they win when
                // several paths collapse to the same key.
                foreach (var e in abs.OrderBy(e => !e.FilePath.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase) ? 1 : 0)) {
                    // The key is the text after the first double backslash. An absolute entry
                    // without one is skipped when merging, but it is still deleted below.
                    var i = e.FilePath.IndexOf("\\\\", StringComparison.Ordinal);
                    if (i < 0) continue;
                    var tail = e.FilePath.Substring(i + 2).Replace("\\", "/").TrimStart('/');
                    if (tail.Length == 0) continue;
                    if (merged.ContainsKey(tail)) continue;
                    merged[tail] = new Entry {
                        FilePath = tail, FileSize = e.FileSize, ModifiedTime = e.ModifiedTime,
                        Hash = e.Hash, LocalHash = e.LocalHash,
                    };
                }
                // Deletes and inserts share one transaction, so a crash between them cannot lose
                // entries.
                db.BeginTrans();
                // Every absolute entry is deleted, including the duplicates that were not merged.
                foreach (var e in abs) manifest.Delete(e.FilePath);
                foreach (var row in merged.Values)
                    if (manifest.FindById(row.FilePath) == null) manifest.Insert(row);
                db.Commit();
            }
            // The marker is written after the commit, and even when there was nothing to migrate.
            meta.Upsert(new BsonDocument { ["_id"] = "relative_keys", ["done"] = true });
        }

        public static bool IsUpToDate(LiteDatabase db, string filePath, long fileSize, long modifiedTime, string hash = "") {
            // Lookups use the same relative key as writes, so absolute and relative input paths
            // find the same entry.
            var entry = db.GetCollection<Entry>("manifest", BsonAutoId.ObjectId).FindById(Key(filePath));
            // When both sides carry a hash, the hash decides.
            if (entry != null && !string.IsNullOrEmpty(hash) && !string.IsNullOrEmpty(entry.Hash))
                return entry.Hash == hash;
            // Legacy (repo never served a hash for this file): size+time, unchanged behavior.
            return entry != null && entry.FileSize == fileSize && entry.ModifiedTime == modifiedTime;
        }

        /// <summary>
        /// Registers that a file is up to date locally. `localHash`: the hash of the content currently
        /// on disk when it differs from the manifest `hash` (e.g. the decompressed sibling of a .zip).
        /// When given, the installed file's size and write time are stamped on the entry too.
        /// </summary>
        public static void UpdateEntry(LiteDatabase db, string filePath, long fileSize, long modifiedTime, string hash = "", string localHash = null) {
            var col = db.GetCollection<Entry>("manifest", BsonAutoId.ObjectId);
            // Upsert replaces the whole entry, so a previous stamp is dropped unless a local hash
            // is given again.
            var entry = new Entry { FilePath = Key(filePath), FileSize = fileSize, ModifiedTime = modifiedTime, Hash = hash, LocalHash = localHash };
            // A stamp is taken only together with a local hash, because the stamp exists to tie
            // that hash to the file on disk.
            if (!string.IsNullOrEmpty(localHash)) Stamp(entry, filePath);
            col.Upsert(entry);
        }

        /// <summary>
        /// Returns the manifest entry for a file, or null if it's not in the manifest yet.
        /// </summary>
        public static Entry GetEntry(LiteDatabase db, string filePath) {
            return db.GetCollection<Entry>("manifest", BsonAutoId.ObjectId).FindById(Key(filePath));
        }

        /// <summary>
        /// Refreshes ONLY the local-content hash (and its stamp) for an entry that already exists, no
        /// `FileSize`/`ModifiedTime`/`Hash` changes.
        /// </summary>
        public static void SetLocalHash(LiteDatabase db, string filePath, string localHash) {
            var col = db.GetCollection<Entry>("manifest", BsonAutoId.ObjectId);
            var entry = col.FindById(Key(filePath));
            // A file that is not in the manifest is left alone rather than being added with only a
            // local hash.
            if (entry == null) return;
            entry.LocalHash = localHash;
            Stamp(entry, filePath); // ties the hash to the file that produced it
            col.Update(entry);
        }

        /// <summary>
        /// Removes a file's manifest entry. After this, IsUpToDate refuses.
        /// </summary>
        public static void DeleteEntry(LiteDatabase db, string filePath) {
            db.GetCollection<Entry>("manifest", BsonAutoId.ObjectId).Delete(Key(filePath));
        }

        /// <summary>
        /// Path-scoped open for callers with no LiteDatabase of their own in hand. The database is
        /// opened, used and released per call.
        /// </summary>
        public static bool IsUpToDate(string filePath, long fileSize, long modifiedTime, string hash = "") {
            // Each call opens and disposes its own database, so each call pays the cost of an
            // open.
            using (var db = GetDatabase()) {
                return IsUpToDate(db, filePath, fileSize, modifiedTime, hash);
            }
        }

        public static void UpdateEntry(string filePath, long fileSize, long modifiedTime, string hash = "") {
            using (var db = GetDatabase()) {
                // This overload never passes a local hash, so it always writes an entry without a
                // stamp.
                UpdateEntry(db, filePath, fileSize, modifiedTime, hash);
            }
        }

        public class Entry {
            /// <summary>
            /// The key form produced by Key is the id, so there is at most one entry per relative
            /// path.
            /// </summary>
            [BsonId]
            public string FilePath { get; set; }
            public long FileSize { get; set; }
            public long ModifiedTime { get; set; }
            public string Hash { get; set; }
            // Hash of the file's content on disk when that content is NOT what `FileSize`/`ModifiedTime`
            // describe (e.g. those are the downloaded archive's).
            public string LocalHash { get; set; }
            // Size and write time of the installed file when LocalHash was recorded.
            public long LocalSize { get; set; }
            /// <summary>
            /// LocalWriteTicks holds UTC ticks, and is compared exactly in StampMatches.
            /// </summary>
            public long LocalWriteTicks { get; set; }
        }
    }
}
