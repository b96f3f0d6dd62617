/*
 * Decides, for each file in the patch list, whether the local copy already matches or must be
 * downloaded. It keeps a LiteDB "manifest" collection of earlier verifications so later launches
 * can skip hashing. Run loads the whole manifest into a dictionary, then evaluates each Candidate
 * in at most two passes: a cheap pass against a DiskIndex built from one listing per directory,
 * and a parallel pass that hashes only the files the first pass could not settle. Evaluate never
 * writes to the database; it returns an Op, and Run applies all Ops in one transaction. The
 * returned bool array lines up with the candidate list, and true means download.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Drasavex.Classes
{
    // Compares the patch manifest against what is already on disk to decide
    // which files the launcher actually has to download.
    internal static class UpdateCheck
    {
        /// <summary>
        /// One file from the server's patch list. If RelPath ends in ".zip", the local copy is the
        /// name without that suffix. An empty Hash marks a file that is not patch-tracked.
        /// </summary>
        public sealed class Candidate
        {
            public string RelPath;
            public long FileSize;
            public long ModifiedTime;
            public string Hash;
        }

        public sealed class Options
        {
            /// <summary>
            /// Evaluate joins this to RelPath with a single backslash.
            /// </summary>
            public string BaseDir;
            /// <summary>
            /// May return null or empty for an unreadable file; Evaluate counts that as current
            /// when the manifest row already matched.
            /// </summary>
            public Func<string, string> HashFile;        // content hash of LOCAL bytes
            /// <summary>
            /// Receives the full local path, lowercased, not the relative path. A true result means
            /// the file is checked for existence only.
            /// </summary>
            public Func<string, bool> IsKeepIfPresent;   // local, already-lowercased path
            public Action<string> Log;
            /// <summary>
            /// Called with (done, total). In the hashing pass it runs on worker threads, every 25th
            /// file and once at the end.
            /// </summary>
            public Action<int, int> Progress;
            /// <summary>
            /// Run raises values below 1 to 1.
            /// </summary>
            public int HashThreads = 4;
        }

        /// <summary>
        /// Size in bytes and last write time as UTC ticks; both stay 0 when only the file's
        /// existence could be established.
        /// </summary>
        internal struct Stat { public long Size; public long Ticks; }

        // relative path -> (size, ticks). Populated with one directory
        // enumeration per directory the manifest expects; never per file.
        public sealed class DiskIndex
        {
            /// <summary>
            /// Keys are normalized relative paths with backslashes, compared case-insensitively.
            /// </summary>
            private readonly System.Collections.Generic.Dictionary<string, Stat> _files =
                new System.Collections.Generic.Dictionary<string, Stat>(
                    System.StringComparer.OrdinalIgnoreCase);

            public int Count { get { return _files.Count; } }

            public static DiskIndex Build(string baseDir,
                System.Collections.Generic.IEnumerable<string> relPaths)
            {
                var idx = new DiskIndex();
                var dirs = new System.Collections.Generic.HashSet<string>(
                    System.StringComparer.OrdinalIgnoreCase);
                foreach (var p in relPaths)
                {
                    string n = Normalize(p);
                    int slash = n.LastIndexOf('\\');
                    dirs.Add(slash < 0 ? "" : n.Substring(0, slash));
                }

                foreach (var rel in dirs)
                {
                    try
                    {
                        var di = new System.IO.DirectoryInfo(rel.Length == 0 ? baseDir
                            : System.IO.Path.Combine(baseDir, rel));
                        // A missing directory adds nothing; TryStat later falls back to a per-file
                        // check for those paths.
                        if (!di.Exists) continue;

                        foreach (var f in di.EnumerateFiles())
                        {
                            string key = rel.Length == 0 ? f.Name : rel + "\\" + f.Name;
                            // Uses indexer assignment rather than Add, so a name seen twice
                            // overwrites the earlier value instead of throwing.
                            idx._files[key] = new Stat
                            {
                                Size = f.Length,
                                Ticks = f.LastWriteTimeUtc.Ticks,
                            };
                        }
                    }
                    catch { /* missing/locked dir: those files are just "absent" */ }
                }

                return idx;
            }

            public static string Normalize(string relPath)
            {
                // Only leading separators are trimmed, e.g. "/data/a.ini" becomes "data\a.ini".
                return relPath.Replace('/', '\\').TrimStart('\\');
            }

            public bool Contains(string relPath)
            {
                return _files.ContainsKey(Normalize(relPath));
            }

            internal bool TryGet(string relPath, out Stat stat)
            {
                return _files.TryGetValue(Normalize(relPath), out stat);
            }
        }

        /// <summary>
        /// A pending manifest change for one candidate. DeleteKey and Upsert may both be set, and
        /// Run applies the delete first.
        /// </summary>
        private sealed class Op
        {
            public string DeleteKey;
            public DownloadManifest.Entry Upsert;
        }

        // Manifest keys are '/'-separated, no leading '/'.
        public static string ManifestKey(string relPath)
        {
            // The inverse of DiskIndex.Normalize: "\data\a.ini" becomes "data/a.ini". The key
            // keeps any ".zip" suffix.
            return relPath.Replace('\\', '/').TrimStart('/');
        }

        /// <summary>
        /// NeedsHash only comes out of the first pass, because that pass runs with hashing
        /// disallowed.
        /// </summary>
        private enum Verdict { Same, Different, NeedsHash }

        public static bool[] Run(LiteDB.LiteDatabase db,
            IList<Candidate> files, DiskIndex disk, Options o)
        {
            var timer = System.Diagnostics.Stopwatch.StartNew();
            // Rows are read as raw documents so that columns missing from
            // older rows simply default.
            var manifestCol = db.GetCollection<DownloadManifest.Entry>("manifest");
            // The typed collection above serves the FindById fallback and the final writes; this
            // dictionary serves the lookups made during both passes.
            var manifest = new System.Collections.Generic.Dictionary<string, DownloadManifest.Entry>(
                System.StringComparer.OrdinalIgnoreCase);
            foreach (var doc in db.GetCollection("manifest").FindAll())
            {
                var e = ToEntry(doc);
                // Rows whose _id is not a string come back with a null FilePath and are skipped.
                // Keys that differ only in case keep the last row read.
                if (e.FilePath != null) manifest[e.FilePath] = e;
            }

            long t1 = timer.ElapsedMilliseconds;

            int total = files.Count;
            // different and ops are indexed like files, so each parallel worker writes only its
            // own index i.
            bool[] different = new bool[total];
            var ops = new Op[total];

            // Pass 1: everything the manifest + directory index can settle
            // without hashing. Progress counts these immediately.
            var pending = new System.Collections.Generic.List<int>();
            for (int i = 0; i < total; i++)
            {
                // Pass 1 uses the disk index with hashing disallowed. Any Op it makes for a
                // NeedsHash file is replaced in pass 2.
                Verdict v = Evaluate(files[i], manifest, manifestCol, disk, o, false, out ops[i]);
                if (v == Verdict.NeedsHash) pending.Add(i); else different[i] = v == Verdict.Different;
            }

            int done = total - pending.Count;
            if (o.Progress != null) o.Progress(done, total);

            long t2 = timer.ElapsedMilliseconds;

            // Pass 2: only genuinely ambiguous files hash, in parallel.
            if (pending.Count > 0)
            {
                System.Threading.Tasks.Parallel.ForEach(pending,
                    new System.Threading.Tasks.ParallelOptions
                    { MaxDegreeOfParallelism = System.Math.Max(1, o.HashThreads) },
                    i =>
                    {
                        // Pass 2 passes a null index, so TryStat reads each file's size and time
                        // directly. Evaluate then starts over for that file with hashing allowed.
                        different[i] = Evaluate(files[i], manifest, manifestCol, null, o,
                            true, out ops[i]) == Verdict.Different;

                        int n = System.Threading.Interlocked.Increment(ref done);
                        // Example: with total 1,000 and 900 files settled in pass 1, progress is
                        // reported at 925, 950, and so on up to 1,000.
                        if (o.Progress != null && (n % 25 == 0 || n == total))
                            o.Progress(n, total);
                    });
            }

            long t3 = timer.ElapsedMilliseconds;

            // One transaction for every manifest correction. No-op when the
            // common case needed none.
            int writes = ops.Count(op => op != null);
            if (writes > 0)
            {
                // If any write or the commit throws, the transaction is rolled back, any rollback
                // failure is ignored, and the original exception reaches the caller.
                db.BeginTrans();
                try
                {
                    foreach (var op in ops)
                    {
                        if (op == null) continue;
                        // Delete comes before upsert, so when both target the same key the row
                        // ends up replaced rather than removed.
                        if (op.DeleteKey != null) manifestCol.Delete(op.DeleteKey);
                        if (op.Upsert != null) manifestCol.Upsert(op.Upsert);
                    }
                    db.Commit();
                }
                catch { try { db.Rollback(); } catch { } throw; }
            }

            // The disk count reads 0 when no index was passed.
            if (o.Log != null)
                o.Log("Update check: " + total.ToString("N0") + " files, " + (disk != null ? disk.Count : 0).ToString("N0")
                    + " on disk listed; manifest " + manifest.Count.ToString("N0") + " entries read in "
                    + t1 + " ms, " + "compared in " + (t2 - t1) + " ms, " + pending.Count
                    + " hashed in " + (t3 - t2) + " ms, "
                    + writes + " manifest writes in " + (timer.ElapsedMilliseconds - t3) + " ms");

            return different;
        }

        private static Verdict Evaluate(Candidate f,
            System.Collections.Generic.Dictionary<string, DownloadManifest.Entry> manifest,
            LiteDB.ILiteCollection<DownloadManifest.Entry> manifestCol,
            DiskIndex disk, Options o, bool allowHash, out Op op)
        {
            op = null;
            // lowerPath is lowercased with the current culture and is used only for the
            // keep-if-present test and the ".zip" checks.
            string localPath = o.BaseDir + "\\" + f.RelPath;
            string lowerPath = localPath.ToLower();

            // Custom config files are only fetched when missing.
            if (o.IsKeepIfPresent(lowerPath))
            {
                bool isZip = lowerPath.EndsWith(".zip");
                string rel = isZip ? f.RelPath.Substring(0, f.RelPath.Length - 4) : f.RelPath;
                string local = isZip ? localPath.Substring(0, localPath.Length - 4) : localPath;
                return Exists(disk, rel, local) ? Verdict.Same : Verdict.Different;
            }

            // zip deflate is not byte-reproducible, so the hash is of the
            // decompressed copy.
            string relPath = f.RelPath;
            string localDecompressed = localPath;
            if (lowerPath.EndsWith(".zip"))
            {
                relPath = f.RelPath.Substring(0, f.RelPath.Length - 4);
                localDecompressed = localPath.Substring(0, localPath.Length - 4);
            }

            Stat stat;
            // A missing local file is always a download.
            if (!TryStat(disk, relPath, localDecompressed, out stat))
                return Verdict.Different;

            // Built from the server path, so the key keeps ".zip" even though stat and hash use
            // the unpacked file.
            string key = ManifestKey(f.RelPath);
            DownloadManifest.Entry entry;
            // Rows not in the preloaded dictionary are looked up in the database by id instead.
            if (!manifest.TryGetValue(key, out entry))
                entry = manifestCol.FindById(key);

            // Both branches below lead to the patch-hash check: a file never found up to date, and
            // one the up-to-date branch judged changed. In the second case its queued delete is
            // kept whatever the verdict.
            bool patchKnown = !string.IsNullOrEmpty(f.Hash);

            string liveHash = null;

            // Example: a row stamped with LocalSize 1,024 and ticks T, against a 1,024-byte disk
            // file written at T, is accepted with no hash and no write.
            if (IsUpToDate(entry, f))
            {
                // Disk stamped by us: byte-identical to what we verified.
                if (entry.LocalSize > 0 && stat.Size == entry.LocalSize && stat.Ticks == entry.LocalWriteTicks)
                    return Verdict.Same;

                // Stamp missing (a manifest row from before LocalSize/Ticks): one
                // content hash, stamped after.
                bool hasStamp = entry.LocalSize > 0;

                // No stamp and not a DLL/EXE: trust the prior copy and stamp it.
                string lowerDecompressed = localDecompressed.ToLowerInvariant();
                // On an unstamped row, only DLL and EXE files are hashed; other files take the
                // cheap path below.
                bool executable = lowerDecompressed.EndsWith(".dll") || lowerDecompressed.EndsWith(".exe");
                // For non-zip files the server hash describes the local bytes, so a live hash
                // equal to entry.Hash also counts as a match.
                bool patchHashOwnsThis = !key.EndsWith(".zip", StringComparison.OrdinalIgnoreCase);

                // No hashing is done on this path, so it settles in pass 1. The stamp written is
                // the stat just read.
                if (!hasStamp && !executable)
                {
                    op = new Op { Upsert = Stamped(Copy(entry, entry.LocalHash), stat) };
                    return Verdict.Same;
                }

                if (!allowHash) return Verdict.NeedsHash;

                // Computed once and reused below, so a file that turns out to have changed is not
                // read a second time.
                liveHash = o.HashFile(localDecompressed);

                // Unreadable (locked by the client): count it as current rather
                // than re-downloading a file the game is using.
                if (string.IsNullOrEmpty(liveHash))
                    return Verdict.Same;

                // Accepted when the live hash equals the recorded LocalHash, when a non-zip file's
                // live hash equals the server hash, or when a zip row has no LocalHash to compare
                // with. The row is then rewritten with the live hash and a freshly read stamp.
                if (!(!string.IsNullOrEmpty(entry.LocalHash) || patchHashOwnsThis)
                    || liveHash == entry.LocalHash
                    || (patchHashOwnsThis && liveHash == entry.Hash))
                {
                    op = new Op { Upsert = Stamped(Copy(entry, liveHash), localDecompressed) };
                    return Verdict.Same;
                }

                // Changed on disk: the manifest entry can go.
                op = new Op { DeleteKey = key };
                if (o.Log != null) o.Log("Changed on disk, re-downloading: " + localDecompressed);
            }

            // Not patch-tracked: no hash to verify against.
            if (!patchKnown) return Verdict.Different;

            if (!allowHash) return Verdict.NeedsHash;

            // An empty hash from an unreadable file never equals a non-empty f.Hash, so such a
            // file ends up Different.
            string hash = liveHash ?? o.HashFile(localDecompressed);

            if (hash == f.Hash)
            {
                // A fresh row built from the server's values replaces whatever was stored. Its
                // stamp fields start at 0 until Stamped reads the file.
                var stamped = new DownloadManifest.Entry
                {
                    FilePath = key,
                    FileSize = f.FileSize,
                    ModifiedTime = f.ModifiedTime,
                    Hash = f.Hash,
                    LocalHash = hash,
                };
                // Any delete queued above is carried along with the upsert, so the net effect in
                // Run is a replace.
                op = new Op { DeleteKey = op?.DeleteKey, Upsert = Stamped(stamped, localDecompressed) };
                return Verdict.Same;
            }

            return Verdict.Different;
        }

        private static bool IsUpToDate(DownloadManifest.Entry entry, Candidate f)
        {
            // When both sides have a hash, only the hashes count. Otherwise the server's size and
            // modified time must both equal the row's values. A null entry is never up to date.
            if (entry != null && !string.IsNullOrEmpty(f.Hash) && !string.IsNullOrEmpty(entry.Hash))
                return entry.Hash == f.Hash;
            return entry != null && entry.FileSize == f.FileSize && entry.ModifiedTime == f.ModifiedTime;
        }

        private static bool Exists(DiskIndex disk, string relPath, string localPath)
        {
            Stat st;
            // Falls back to the disk when the index is null or lacks the path.
            if (disk != null && disk.TryGet(relPath, out st))
                return true;
            return System.IO.File.Exists(localPath);
        }

        private static bool TryStat(DiskIndex disk, string relPath, string localPath, out Stat stat)
        {
            if (disk != null && disk.TryGet(relPath, out stat))
                return true;

            // Survey failed, empty index, or a directory it could not list.
            stat = default(Stat);
            // If the file exists but its info can't be read, it still counts as present with a
            // zero stat. A zero stat can't match a stored stamp, because a stamp is used only when
            // its size is above zero.
            try
            {
                if (!System.IO.File.Exists(localPath)) return false;
                var fi = new System.IO.FileInfo(localPath);
                stat = new Stat { Size = fi.Length, Ticks = fi.LastWriteTimeUtc.Ticks };
                return true;
            }
            catch { return System.IO.File.Exists(localPath); }
        }

        private static DownloadManifest.Entry ToEntry(LiteDB.BsonDocument d)
        {
            // Missing fields, or fields of another BSON type, default to null or 0. A row written
            // before LocalSize and LocalWriteTicks existed therefore reads as unstamped.
            LiteDB.BsonValue v;
            return new DownloadManifest.Entry
            {
                FilePath = d.TryGetValue("_id", out v) && v.IsString ? v.AsString : null,
                FileSize = d.TryGetValue("FileSize", out v) && v.IsNumber ? v.AsInt64 : 0,
                ModifiedTime = d.TryGetValue("ModifiedTime", out v) && v.IsNumber ? v.AsInt64 : 0,
                Hash = d.TryGetValue("Hash", out v) && v.IsString ? v.AsString : null,
                LocalHash = d.TryGetValue("LocalHash", out v) && v.IsString ? v.AsString : null,
                LocalSize = d.TryGetValue("LocalSize", out v) && v.IsNumber ? v.AsInt64 : 0,
                LocalWriteTicks = d.TryGetValue("LocalWriteTicks", out v) && v.IsNumber ? v.AsInt64 : 0,
            };
        }

        /// <summary>
        /// Copies every field except LocalHash, which is replaced. Stamped then changes this copy,
        /// not the row object held in Run's dictionary.
        /// </summary>
        private static DownloadManifest.Entry Copy(DownloadManifest.Entry e, string localHash)
        {
            return new DownloadManifest.Entry
            {
                FilePath = e.FilePath,
                FileSize = e.FileSize,
                ModifiedTime = e.ModifiedTime,
                Hash = e.Hash,
                LocalHash = localHash,
                LocalSize = e.LocalSize,
                LocalWriteTicks = e.LocalWriteTicks,
            };
        }

        // Stamp the entry from the stat already in hand (free), or by re-reading
        // the copy that actually survived. A stale size/ticks stamp would send a
        // pristine .dll/.exe straight into the hash path every launch.
        private static DownloadManifest.Entry Stamped(DownloadManifest.Entry e, Stat s)
        {
            // Uses the stat already in hand, so no extra file access is needed.
            e.LocalSize = s.Size;
            e.LocalWriteTicks = s.Ticks;
            return e;
        }

        /// <summary>
        /// If the file can't be read, the entry keeps the stamp it already had: the old row's
        /// values for a Copy, zeros for a new row.
        /// </summary>
        private static DownloadManifest.Entry Stamped(DownloadManifest.Entry e, string actualLocal)
        {
            try
            {
                var fi = new System.IO.FileInfo(actualLocal);
                if (fi.Exists)
                {
                    e.LocalSize = fi.Length;
                    e.LocalWriteTicks = fi.LastWriteTimeUtc.Ticks;
                }
            }
            catch { }
            return e;
        }
    }
}
