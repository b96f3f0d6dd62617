/*
 * Checks the local game install against the server's file list and brings changed files up to
 * date. IsNewUpdateAvailableAsync reads and de-duplicates the list into CachedServerFiles, then
 * either hands it to the quick check in UpdateCheck or hashes every file through IsFileCorrupt,
 * collecting the misses in FilesToUpdate. CreateDownloadList turns that set into the index-aligned
 * lists of DownloadData, and DownloadUpdatesAsync fetches them, first through server packs when
 * enabled and then one WebClient per file, verifying md5 and writing a LiteDB manifest row for
 * each file. The last finished download runs FinalizeDownloadAsync, which unzips, then unlocks
 * Play or blocks it by the shared failedFiles count. Callers must keep that order: check, build
 * the list, download.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Drasavex.Properties;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace Drasavex.Classes
{
    /// <summary>
    /// Instanced once per launcher window for its UI updates, but the file lists, the update queue
    /// and the cancel flag are static, so every instance sees and changes the same queue.
    /// </summary>
    class Downloader
    {
        /// <summary>
        /// Returns a pseudo-handle for the calling thread, used only together with
        /// SetThreadPriority in GetFileHash.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern IntPtr GetCurrentThread();

        /// <summary>
        /// Called with the background-mode begin and end values below to lower, and later restore,
        /// the I/O and CPU priority of the hashing thread.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern bool SetThreadPriority(IntPtr hThread, int nPriority);

        // while hashing or verifying the users PC speed is not
        // capped, and it is slower even if it is set to AboveNormal Priority

        private const int THREAD_MODE_BACKGROUND_BEGIN = 0x00010000;
        /// <summary>
        /// Background mode is per thread, so the end value has to be sent from the same thread that
        /// sent the begin value; GetFileHash does both around a synchronous hash for that reason.
        /// </summary>
        private const int THREAD_MODE_BACKGROUND_END = 0x00020000;

        /// <summary>
        /// Upper bound on pack zips downloading at once in DownloadFromPacksAsync, separate from
        /// the per-file limit below.
        /// </summary>
        private const int PACK_THREADS = 4;

        /// <summary>
        /// Read only when DownloadUpdatesAsync creates its semaphore, so a change takes effect on
        /// the next download run, not on one in progress.
        /// </summary>
        public static int MAX_THREADS { get; set; } = 8;

        /// <summary>
        /// Lets only one update check run at a time, since each check clears and refills the shared
        /// FilesToUpdate and CachedServerFiles.
        /// </summary>
        private static readonly SemaphoreSlim _updateCheckSemaphore = new SemaphoreSlim(1, 1);
        
        /// <summary>
        /// The full check and FinalizeDownloadAsync both unpack zips; this keeps two passes from
        /// extracting or deleting the same archive at once.
        /// </summary>
        private static readonly SemaphoreSlim _unzipSemaphore = new SemaphoreSlim(1, 1);

        // Bytes of finished downloads across multiple files
        private long totalDownloadedBytesAcrossFiles = 0;
        // Files that failed to download or came out damaged in this run
        private int failedFiles = 0;
        // speed is measured across the samples of the last few seconds
        private const double SPEED_WINDOW_SECONDS = 3.0;
        // when the first byte of the update arrived; used for the average speed and the time left
        private long firstByteTicks = 0;
        // bytes received so far per running download, keyed by local path
        private readonly ConcurrentDictionary<string, long> activeDownloads = new ConcurrentDictionary<string, long>();

        // local paths we already logged a DOWNLOADING line for, so the log only gets one line per file
        private readonly ConcurrentDictionary<string, bool> loggedDownloads = new ConcurrentDictionary<string, bool>();

        // a few recent speed readings so the number on screen doesnt jump around on every refresh
        private readonly Queue<KeyValuePair<DateTime, long>> speedSamples = new Queue<KeyValuePair<DateTime, long>>();
        /// <summary>
        /// Swapped with Interlocked.CompareExchange in ReportProgress, so among callers racing
        /// within one 200 ms window only one gets to refresh the UI.
        /// </summary>
        private long lastUiUpdateTicks = 0; // throttle status bar (UI) updates

        /// <summary>
        /// One-shot switch: the next check reads and clears it, and while set every listed file is
        /// hashed instead of going through the quick check.
        /// </summary>
        public static bool FullCheckRequested = false;
        
        // false when the server file list could not be read or parsed
        public static bool FileListAvailable { get; private set; } = true;

        /// <summary>
        /// Indexed by the power of 1024 that SizeSuffix computes, so index 0 is plain bytes and
        /// each step up is one more factor of 1024.
        /// </summary>
        private static readonly string[] SizeSuffixes = new string[] { "bytes", "KB", "MB", "GB", "TB", "PB", "EB", "ZB", "YB" };

        // top-level files that are only downloaded when missing, never overwritten
        internal static readonly HashSet<string> KeepIfPresentRootFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "user.ini", "client.ini", "custom.ini", "connect.ini", "connects.ini",
            "belremex_autoplay.ini", "belremex_presets.dat", "belremex_items.dat",
            "d3do9_autoplay.ini", "d3do9_presets.dat", "d3do9_items.dat",
            "equipment_presets.ini", "talent_sets.ini",
        };

        // folder prefixes older server lists put in front of every path
        private static readonly string[] LegacyServerPrefixes = new string[] { "Drasavex LocalHost Samurai", "Drasavex LocalHost", "Drasavex Phoenix" };

        // cached copy of the file list from the server
        public static List<JSONLib.FilesList> CachedServerFiles { get; set; } = new List<JSONLib.FilesList>();
        // files that must get downloaded
        public static List<JSONLib.FilesList> FilesToUpdate { get; set; } = new List<JSONLib.FilesList>();

        // pack worker threads open and close manifest rows at the same time, LiteDB takes one
        // transaction at a time so hold the core db while a pack plus its rows land
        private static readonly object _packManifestLock = new object();

        /// <summary>
        /// Base of every remote file URL; DownloadFromPacksAsync also strips this exact prefix from
        /// queued URLs to match pack members, so it must not change between CreateDownloadList and
        /// the download.
        /// </summary>
        public static string GameFilesFolderUrl = BuildTarget.GameFilesFolderUrl;

        /// <summary>
        /// Polled only inside the UI callback that ReportProgress posts, so a cancel takes effect
        /// on the next progress event; CancelUpdating resets it.
        /// </summary>
        public static bool IsCancelRequested = false;

        // server path without the legacy prefix folder the server list carries (e.g. "Drasavex Phoenix/")
        private static string StripLegacyPrefix(string path)
        {
            // Null and empty paths come back unchanged, so callers get no exception here.
            if (string.IsNullOrEmpty(path))
            {
                return path;
            }
            // Leading separators are dropped first, so a path given as "/P/data/a.pak" for a
            // prefix "P" still loses its prefix and becomes "data/a.pak".
            path = path.TrimStart('/', '\\');
            foreach (string prefix in LegacyServerPrefixes)
            {
                // The prefix only counts when a separator follows it directly and something comes
                // after, so a folder whose name merely begins with the prefix text is kept whole.
                if (path.Length > prefix.Length && path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                    && (path[prefix.Length] == '/' || path[prefix.Length] == '\\'))
                {
                    // Only the first matching prefix is removed, once; anything after the
                    // separator is returned as is, separators included.
                    return path.Substring(prefix.Length + 1);
                }
            }
            return path;
        }

        /// <summary>
        /// The name is relative to the launcher's base directory, where the update writes every
        /// file.
        /// </summary>
        public static string GetGameExeRelativePath()
        {
            return GAME_EXE_NAME;
        }
        
        public const string GAME_EXE_NAME = "GrandFantasia.exe";

        /// <summary>
        /// Formats a byte count with a unit: the power of 1024 comes from a logarithm, e.g. 1536
        /// gives magnitude 1 and "1.5 KB"; 1,048,000 gives 1023.4 KB, which rounds to at least
        /// 1000, so it moves up to "1.0 MB".
        /// </summary>
        private static string SizeSuffix(long value, int decimalPlaces = 1)
        {
            // A negative count would build an invalid "n-1" format string, so it is rejected up
            // front.
            if (decimalPlaces < 0)
            {
                throw new ArgumentOutOfRangeException("decimalPlaces");
            }
            if (value < 0)
            {
                // Negative sizes are formatted by their magnitude with a minus sign in front.
                return "-" + SizeSuffix(-value, decimalPlaces);
            }
            if (value == 0)
            {
                // Zero is handled apart because the logarithm of 0 is negative infinity and cannot
                // give an index.
                return string.Format("{0:n" + decimalPlaces + "} bytes", 0);
            }

            // mag is 0 for bytes, 1 for KB, 2 for MB, etc.
            int mag = (int)Math.Log(value, 1024);
            // 1L << (mag * 10) is 1024 to the power mag, e.g. mag 2 divides by 1,048,576.
            decimal adjustedSize = (decimal)value / (1L << (mag * 10));

            // round up to the next unit when the rounded number reaches 1000
            if (Math.Round(adjustedSize, decimalPlaces) >= 1000)
            {
                mag += 1;
                adjustedSize /= 1024;
            }

            // The decimal count goes into the format, so with 2 places 1536 reads "1.50 KB",
            // grouped by the current culture.
            return string.Format("{0:n" + decimalPlaces + "} {1}", adjustedSize, SizeSuffixes[mag]);
        }

        // settings and cache files the user keeps: only their presence matters, never their content
        private static bool IsKeepIfPresent(string lowerPath)
        {
            // The caller hands in an already lowered path, so the base directory is lowered too
            // before the prefix comparison.
            string baseDir = AppDomain.CurrentDomain.BaseDirectory.ToLower();
            // Reduced to a base-relative path with backslashes and no leading separator, e.g.
            // "usersetting/keys.ini" becomes "usersetting\keys.ini".
            string relative = (lowerPath.StartsWith(baseDir) ? lowerPath.Substring(baseDir.Length) : lowerPath)
                .TrimStart('\\', '/')
                .Replace('/', '\\');
            // A zipped copy of a kept file is judged by the name it will have once extracted, so
            // "client.ini.zip" counts as "client.ini".
            if (relative.EndsWith(".zip"))
            {
                relative = relative.Substring(0, relative.Length - 4);
            }
            // A root file is one with no separator left in its relative path; the named list below
            // only applies at that level.
            bool isRootFile = relative.IndexOf('\\') < 0;

            // Hash cache files are matched on the full path's ending, so they count as kept in any
            // folder.
            if (lowerPath.EndsWith("hashes.json") || lowerPath.EndsWith(".hashcache.json"))
                return true;

            // A listed name counts only in the base folder; the same name inside a subfolder goes
            // through the normal hash check.
            if (isRootFile && KeepIfPresentRootFiles.Contains(relative))
                return true;

            // Everything under the usersetting folder is kept, at any depth.
            return relative.StartsWith("usersetting\\");
        }

        /// <summary>
        /// Maps a zipped server file to the path its extracted copy has on disk, e.g. "a.pak.zip"
        /// to "a.pak"; other paths come back unchanged.
        /// </summary>
        private static string InstalledLocalPath(string localFilePath)
        {
            if (!localFilePath.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                return localFilePath;
            return localFilePath.Substring(0, localFilePath.Length - 4);
        }

        /// <summary>
        /// Returns true when the file must be downloaded. Kept files count only by presence;
        /// otherwise a missing file, or a hash that matches neither the server nor the manifest's
        /// record, marks it, and any manifest row that no longer holds is removed.
        /// </summary>
        private static bool IsFileCorrupt(LiteDB.LiteDatabase db, string localFilePath, string serverHash)
        {
            string lowerPath = localFilePath.ToLower();

            if (IsKeepIfPresent(lowerPath))
            {
                // Presence is checked on the extracted name, so a kept file that exists only as a
                // zip still counts as missing.
                return !File.Exists(InstalledLocalPath(localFilePath));
            }

            // Same mapping as InstalledLocalPath, decided on the lowered path so ".ZIP" is caught
            // too.
            string installedPath = lowerPath.EndsWith(".zip") ? localFilePath.Substring(0, localFilePath.Length - 4) : localFilePath;

            // A file that is not on disk needs no hashing and is always downloaded.
            if (!File.Exists(installedPath))
                return true;

            // Manifest rows are keyed by the local path as listed, including ".zip" for a zipped
            // server file, not by the extracted name.
            DownloadManifest.Entry cachedEntry = DownloadManifest.GetEntry(db, localFilePath);

            // A full md5 of the file on every call; this is the slow step, run at background
            // priority by GetFileHash.
            string localMD5 = GetFileHash(installedPath);

            // A direct match with the server hash is enough; the manifest row is only written when
            // it is missing or holds another local hash, keeping any stored size and time, or 0
            // when there was no row.
            if (!string.IsNullOrEmpty(serverHash) && localMD5 == serverHash)
            {
                if (cachedEntry == null || cachedEntry.LocalHash != localMD5)
                {
                    DownloadManifest.UpdateEntry(db, localFilePath,
                        cachedEntry?.FileSize ?? 0,
                        cachedEntry?.ModifiedTime ?? 0,
                        serverHash, localMD5);
                }
                return false;
            }

            // Second way to pass: the server hash is empty or still the one recorded, and the
            // recorded local hash is non-empty and equal to the file's current md5, so an
            // unchanged file the manifest already vouched for is not fetched again.
            if (cachedEntry != null
                && (string.IsNullOrEmpty(serverHash) || cachedEntry.Hash == serverHash)
                && !string.IsNullOrEmpty(cachedEntry.LocalHash)
                && cachedEntry.LocalHash == localMD5)
            {
                return false;
            }

            // A row that failed both tests is dropped, so the next check does not trust it and the
            // file is downloaded again.
            if (cachedEntry != null)
                DownloadManifest.DeleteEntry(db, localFilePath);

            return true;
        }

        /// <summary>
        /// Lowercase hex md5 of the whole file with a 1 MB read buffer; any failure returns "",
        /// which differs from any non-empty server hash.
        /// </summary>
        private static string ComputeFileHash(string filePath)
        {
            try
            {
                using (MD5 md5 = MD5.Create())
                using (FileStream fs = new FileStream(
                    filePath,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read,
                    1024 * 1024))
                {
                    // BitConverter writes pairs like "AB-CD"; removing dashes and lowering gives
                    // the same format the server list carries.
                    return BitConverter.ToString(md5.ComputeHash(fs))
                        .Replace("-", "")
                        .ToLowerInvariant();
                }
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Hashes a file at background thread priority so the PC stays responsive while many files
        /// are hashed.
        /// </summary>
        private static string GetFileHash(string filePath)
        {
            bool lowered = false;
            try
            {
                // Drop thread priority while hashing so UI/game stay smooth.
                lowered = SetThreadPriority(GetCurrentThread(), THREAD_MODE_BACKGROUND_BEGIN);
            }
            catch
            {
                // MTA on or another thread already in background mode
            }

            try
            {
                return ComputeFileHash(filePath);
            }
            finally
            {
                // Background mode is only ended when it was entered; the hash runs synchronously,
                // so this finally block is on the same thread that entered it.
                if (lowered)
                {
                    try
                    {
                        SetThreadPriority(GetCurrentThread(), THREAD_MODE_BACKGROUND_END);
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// For downloaded zips the expected hash is compared with the md5 of the first entry's
        /// unpacked bytes, not of the archive; an empty or unreadable zip gives "".
        /// </summary>
        private static string GetZipEntryHash(string zipPath)
        {
            try
            {
                using (ZipArchive zip = ZipFile.OpenRead(zipPath))
                {
                    if (zip.Entries.Count == 0) return "";

                    using (MD5 md5 = MD5.Create())
                    using (Stream s = zip.Entries[0].Open())
                    {
                        return BitConverter.ToString(md5.ComputeHash(s)).Replace("-", "").ToLowerInvariant();
                    }
                }
            }
            catch { return ""; }
        }

        /// <summary>
        /// Caps at 99 hours and drops the smallest unit above a minute: 3725 s gives "1h 02m", 125
        /// s gives "2m 05s", and 0.4 s gives "1s", because the seconds never show as 0.
        /// </summary>
        private static string FormatTimeLeft(double seconds)
        {
            TimeSpan t = TimeSpan.FromSeconds(Math.Min(seconds, 99 * 3600));
            if (t.TotalHours >= 1)
                return $"{(int)t.TotalHours}h {t.Minutes:00}m";
            if (t.TotalMinutes >= 1)
                return $"{t.Minutes}m {t.Seconds:00}s";
            return $"{Math.Max(1, t.Seconds)}s";
        }

        /// <summary>
        /// Every UI change in this class goes through this window's Dispatcher, since the work runs
        /// on pool threads.
        /// </summary>
        public Downloader(LauncherWindow _launcherWindow)
        {
            this.launcherWindow = _launcherWindow;
        }

        /// <summary>
        /// Seconds may be fractional; the UTC instant is converted to the machine's local time zone
        /// before it is returned.
        /// </summary>
        public static DateTime UnixTimeStampToDateTime(double unixTimeStamp)
        {
            // Unix timestamp is seconds past epoch
            DateTime dtDateTime = new DateTime(1970, 1, 1, 0, 0, 0, 0, System.DateTimeKind.Utc);
            dtDateTime = dtDateTime.AddSeconds(unixTimeStamp).ToLocalTime();
            return dtDateTime;
        }

        // server files ending in .dist are stored locally without that extension
        private static string ConvertDistToIni(string _fileName)
        {
            // Names without the ".dist" ending pass through untouched.
            if (!_fileName.EndsWith(".dist")) return _fileName;
            // Replace removes the text wherever it occurs, e.g. "config.ini.dist" becomes
            // "config.ini".
            return _fileName.Replace(".dist", "");
        }

        /// <summary>
        /// Returns true when at least one listed file is missing or different, leaving those
        /// entries in FilesToUpdate for CreateDownloadList.
        /// </summary>
        public async Task<bool> IsNewUpdateAvailableAsync()
        {
            // Holds the check lock for the whole run, released in the finally block even when the
            // check throws.
            await _updateCheckSemaphore.WaitAsync();
            try
            {
                // The fetch, parse and hashing run on the thread pool, so the awaiting UI thread
                // stays free.
                return await Task.Run(async () =>
                {
                    // Called before the list is fetched, so it runs even when the server is
                    // unreachable.
                    SettingsBackup.RestoreMissingThenBackup();

                    // without a server file list nothing counts as changed, so a client kept offline still starts
                    string files_list_json = await JSONLib.GetFilesListJson();

                    List<List<JSONLib.FilesList>> files_listJson = null;
                    // A parse error is swallowed and leaves the list null, which is handled the
                    // same as no list at all.
                    try { if (!string.IsNullOrWhiteSpace(files_list_json)) files_listJson = JSONLib.FilesList.FromJson(files_list_json); }
                    catch (Exception) { }

                    // Set on every check, so callers can tell "no updates" apart from "no file
                    // list".
                    FileListAvailable = files_listJson != null;

                    // Without a list the cache and queue are emptied and the one-shot flag is
                    // cleared, so the launcher reports nothing to update and a later check starts
                    // fresh.
                    if (files_listJson == null)
                    {
                        CachedServerFiles = new List<JSONLib.FilesList>();
                        FilesToUpdate.Clear();
                        FullCheckRequested = false;
                        return false;
                    }

                    // Group by path to drop duplicate entries,
                    // ignoring any entry without a usable path
                    CachedServerFiles = files_listJson
                        .SelectMany(fileDataArray => fileDataArray)
                        .Where(f => !string.IsNullOrEmpty(f.FilePath))
                        .GroupBy(f => f.FilePath.Replace("\\", "/").ToLowerInvariant())
                        .Select(g => g.First())
                        .ToList();

                    // The queue is rebuilt from scratch; the grouping above has merged entries
                    // like "Data\A.pak" and "data/a.pak" into the first one seen.
                    FilesToUpdate.Clear();

                    // Read then cleared before anything else, so a full check is done exactly once
                    // per request even if this check fails later.
                    bool fullCheck = FullCheckRequested;
                    FullCheckRequested = false; // one-shot

                    // without a full check requested the quick check decides which files need hashing
                    if (!fullCheck)
                        return await QuickCheckAsync();

                    // Force the update check to see what is physically on the disk right now,
                    // so it does not fail to find or hash files that are inside a zip
                    await UnzipAndDeleteZipsAsync(AppDomain.CurrentDomain.BaseDirectory);

                    // setting semaphore size too high results in program lag
                    int semaphoreSize = 2;

                    // Bumped with Interlocked by the concurrent checker tasks to drive the
                    // progress text.
                    int checkedCount = 0;
                    int total = CachedServerFiles.Count;
                    // one shared handle for every checker thread
                    using (LiteDB.LiteDatabase db = DownloadManifest.GetDatabase())
                    using (SemaphoreSlim semaphore = new SemaphoreSlim(initialCount: semaphoreSize, maxCount: semaphoreSize))
                    using (CancellationTokenSource cancellationTokenSource = new CancellationTokenSource())
                    {
                        // Starts a task per listed file, but the semaphore of 2 lets only two hash
                        // at once; they all share the manifest handle opened above.
                        await Task.WhenAll(CachedServerFiles.Select(async fileData =>
                        {
                            await semaphore.WaitAsync(cancellationTokenSource.Token);
                            try
                            {
                                if (cancellationTokenSource.Token.IsCancellationRequested)
                                    return false;

                                // The same local path the downloader writes to, with the legacy
                                // prefix and ".dist" removed.
                                string completeLocalFilePath = GetCompleteLocalFilePath(fileData.FilePath);
                                bool isCorrupt = IsFileCorrupt(db, completeLocalFilePath, fileData.Hash);
                                // Progress is posted every 25th file and at the last one, e.g.
                                // 1000 files give 40 updates instead of 1000.
                                int now = Interlocked.Increment(ref checkedCount);
                                if (now % 25 == 0 || now == total) ShowCheckProgress("Verifying game files", now, total);

                                if (isCorrupt)
                                {
                                    Console.WriteLine("[DIFFERENT] " + fileData.FilePath + " | Server Hash: " + fileData.Hash);

                                    // Several checker tasks can add at once, and List is not
                                    // thread-safe.
                                    lock (FilesToUpdate)
                                    {
                                        FilesToUpdate.Add(fileData);
                                    }

                                    return true;
                                }

                                return false;
                            }
                            finally
                            {
                                semaphore.Release();
                            }
                        }));
                    }

                    // The result is read only after every task finished, so the count is final.
                    return FilesToUpdate.Count > 0;
                });
            }
            finally
            {
                _updateCheckSemaphore.Release();
            }
        }

        /// <summary>
        /// BeginInvoke posts without waiting, so a checker thread never blocks on the UI; the text
        /// reads like "Verifying game files... 1,250 / 3,000".
        /// </summary>
        private void ShowCheckProgress(string label, int done, int total)
        {
            launcherWindow.Dispatcher.BeginInvoke(new Action(() =>
            {
                launcherWindow.DL_TextPlaceholder.Text = string.Format("{0}... {1:N0} / {2:N0}", label, done, total);
            }));
        }

        /// <summary>
        /// Builds candidates in the exact order of CachedServerFiles, so position i of the returned
        /// flags refers back to CachedServerFiles[i].
        /// </summary>
        private async Task<bool> QuickCheckAsync()
        {
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;

            var candidates = CachedServerFiles.Select(f => new UpdateCheck.Candidate
            {
                RelPath = LocalRelativePath(f.FilePath),
                FileSize = f.FileSize,
                ModifiedTime = f.ModifiedTime,
                Hash = f.Hash
            }).ToList();

            // The disk index covers only the paths of the server list.
            UpdateCheck.DiskIndex disk = UpdateCheck.DiskIndex.Build(baseDir, candidates.Select(c => c.RelPath));
            // zips left on disk from an earlier update are extracted first, then the disk index is rebuilt
            if (await UnzipAndDeleteZipsAsync(baseDir, disk))
                disk = UpdateCheck.DiskIndex.Build(baseDir, candidates.Select(c => c.RelPath));

            // One flag per candidate, true where the file has to be downloaded.
            bool[] changed;
            using (LiteDB.LiteDatabase db = DownloadManifest.GetDatabase())
            {
                // The checker gets the hash function, the keep-if-present rule and the log and
                // progress callbacks from this class, so its hashing also runs at background
                // priority.
                changed = UpdateCheck.Run(db, candidates, disk, new UpdateCheck.Options
                {
                    BaseDir = baseDir,
                    HashFile = GetFileHash,
                    IsKeepIfPresent = IsKeepIfPresent,
                    Log = LauncherWindow.LogInfo,
                    Progress = (done, total) => ShowCheckProgress("Checking for new updates", done, total),
                    HashThreads = 4,
                });
            }

            // Runs on one thread after the check returned, so FilesToUpdate needs no lock here,
            // unlike in the full check.
            for (int i = 0; i < changed.Length; i++)
            {
                if (changed[i])
                {
                    JSONLib.FilesList fileData = CachedServerFiles[i];
                    Console.WriteLine("[DIFFERENT] " + fileData.FilePath + " | Server Hash: " + fileData.Hash);
                    FilesToUpdate.Add(fileData);
                }
            }

            return FilesToUpdate.Count > 0;
        }

        /// <summary>
        /// Path as it lies under the base folder: no legacy prefix and no ".dist", e.g.
        /// "data/a.ini.dist" becomes "data/a.ini".
        /// </summary>
        private static string LocalRelativePath(string _path)
        {
            return ConvertDistToIni(StripLegacyPrefix(_path));
        }

        /// <summary>
        /// The remote URL keeps the server name, ".dist" included; only the local copy drops it.
        /// </summary>
        private string GetCompleteRemoteFileURL(string _path)
        {
            return GameFilesFolderUrl + "/" + StripLegacyPrefix(_path);
        }

        /// <summary>
        /// Joins the base folder and the relative path with a backslash; forward slashes inside the
        /// relative path are left as they are.
        /// </summary>
        private string GetCompleteLocalFilePath(string _path)
        {
            _path = ConvertDistToIni(StripLegacyPrefix(_path));
            return AppDomain.CurrentDomain.BaseDirectory + "\\" + _path;
        }

        /// <summary>
        /// Text after the last '/'; with no slash, LastIndexOf gives -1 and the whole string comes
        /// back.
        /// </summary>
        private string FilePathToFileName(string _path)
        {
            return _path.Substring(_path.LastIndexOf('/') + 1);
        }

        /// <summary>
        /// Fills the three DownloadData lists in FilesToUpdate order, so index i in each refers to
        /// the same file; DownloadUpdatesAsync and the pack code rely on that alignment.
        /// </summary>
        public async Task CreateDownloadList()
        {
            await Task.Run(async () =>
            {
                // All counters and lists are static and shared, so they are reset before a new
                // queue is built.
                Downloader.DownloadData.DownloadList.Clear();
                Downloader.DownloadData.ModifiedTimeList.Clear();
                Downloader.DownloadData.HashList.Clear();
                Downloader.DownloadData.TotalSize = 0;
                Downloader.DownloadData.SizeDownloaded = 0;
                Downloader.DownloadData.CurrentFileSize = 0;
                Downloader.DownloadData.CurrentFileIndex = 0;
                Downloader.DownloadData.DownloadListCount = 0;

                // show the download area while the queue is built, so a wait on the first file is no dead screen
                launcherWindow.Dispatcher.Invoke(new Action(() =>
                {
                    // Runs synchronously on the UI thread before the loop, so the placeholder text
                    // is up before the queue is built.
                    launcherWindow.UpdateButton.IsEnabled = false;
                    launcherWindow.GridDLSize.Visibility = Visibility.Collapsed;
                    launcherWindow.GridDLName.Visibility = Visibility.Collapsed;
                    launcherWindow.SPDLPlaceholder.Visibility = Visibility.Visible;
                    launcherWindow.DL_FileNamePreFix.Text = "Downloading: ";
                    launcherWindow.DL_TextPlaceholder.Text = "Preparing download queue..";
                }));

                // Only files the last check flagged are queued.
                foreach (var fileData in FilesToUpdate)
                {
                    // Built exactly like GetCompleteRemoteFileURL; the pack code strips
                    // GameFilesFolderUrl + "/" from this string to find members.
                    string remotePath = GameFilesFolderUrl + "/" + StripLegacyPrefix(fileData.FilePath);
                    string localPath = GetCompleteLocalFilePath(fileData.FilePath);

                    // The key is the local path - unique per file
                    Downloader.DownloadData.DownloadList.Add(new KeyValuePair<string, string>(remotePath, localPath));
                    Downloader.DownloadData.ModifiedTimeList.Add(new KeyValuePair<string, long>(localPath, fileData.ModifiedTime));
                    Downloader.DownloadData.HashList.Add(new KeyValuePair<string, string>(localPath, fileData.Hash));
                    // The total starts as the server list sizes; the pack code and ReportProgress
                    // work from it and the pack code may replace it.
                    Downloader.DownloadData.TotalSize += fileData.FileSize;
                }

                // Kept in step with the list so readers of the count need not touch the list.
                Downloader.DownloadData.DownloadListCount = Downloader.DownloadData.DownloadList.Count;

                launcherWindow.Dispatcher.Invoke(new Action(() =>
                {
                    launcherWindow.DL_FileNamePreFix.Text = "";
                    launcherWindow.DL_TextPlaceholder.Text = "Checking for updates..";
                }));

                await Task.Delay(500);
            });
        }

        /// <summary>
        /// Sets button states directly at first, so it has to be called on the UI thread; the
        /// download loop itself moves to the thread pool.
        /// </summary>
        public async Task DownloadUpdatesAsync()
        {
            launcherWindow.Play_Main.IsEnabled = false;
            launcherWindow.Play_Test.IsEnabled = false;

            // Early exit when nothing needs downloading (all files verified/unchanged).
            if (DownloadData.DownloadList.Count == 0)
            {
                // Invoke from the UI thread runs the delegate inline, so the screen is final
                // before the method returns.
                launcherWindow.Dispatcher.Invoke(new Action(() =>
                {
                    launcherWindow.GridDLSize.Visibility = Visibility.Collapsed;
                    launcherWindow.GridDLName.Visibility = Visibility.Collapsed;
                    launcherWindow.DownloadBar1.Visibility = Visibility.Hidden;
                    launcherWindow.DownloadBar2.Visibility = Visibility.Hidden;
                    launcherWindow.SPDLPlaceholder.Visibility = Visibility.Visible;
                    launcherWindow.Play_Main.IsEnabled = true;
                    launcherWindow.Play_Test.IsEnabled = true;
                    launcherWindow.DL_TextPlaceholder.Text = "Your game is up to date, you can now start the game.";
                    launcherWindow.StartButton.IsEnabled = true;
                    launcherWindow.StartButton.Visibility = Visibility.Visible;
                    launcherWindow.UpdateButton.IsEnabled = false;
                    launcherWindow.UpdateButton.Visibility = Visibility.Hidden;
                    launcherWindow.DownloadBar1.Value = 100;
                    launcherWindow.DownloadBar2.Value = 100;
                    launcherWindow.DL_Speed.Text = "";
                    launcherWindow.OnDownloadsFinished();
                }));
                return;
            }

            // Switches the screen from the placeholder to the two progress bars before any byte
            // arrives.
            launcherWindow.Dispatcher.Invoke(new Action(() =>
            {
                launcherWindow.StartButton.IsEnabled = false;
                launcherWindow.StartButton.Visibility = Visibility.Visible;
                launcherWindow.UpdateButton.IsEnabled = false;
                launcherWindow.UpdateButton.Visibility = Visibility.Hidden;
                launcherWindow.StartButton.IsEnabled = false;
                launcherWindow.SPDLPlaceholder.Visibility = Visibility.Collapsed;
                launcherWindow.GridDLSize.Visibility = Visibility.Visible;
                launcherWindow.GridDLName.Visibility = Visibility.Visible;
                launcherWindow.DownloadBar1.Visibility = Visibility.Visible;
                launcherWindow.DownloadBar2.Visibility = Visibility.Visible;
            }));

            // Limit concurrent downloads to avoid crashes/socket exhaustion
            SemaphoreSlim semaphore = new SemaphoreSlim(MAX_THREADS);
            // One task per started file, completed by its callback, so the loop can wait for all
            // of them.
            List<Task> tasks = new List<Task>();

            // Counted by both the completion callback and the start-failure path; the call that
            // reaches totalFiles runs the wrap-up.
            int completedFiles = 0;

            // one write connection for the whole session, download completions arrive from several
            // threads and each one would otherwise open its own
            LiteDB.LiteDatabase sessionDb = DownloadManifest.GetDatabase();
            // 0 while the session connection is open; swapped to 1 by the first close.
            int sessionDbClosed = 0;
            // Safe to call more than once and from any thread: Interlocked.Exchange lets only the
            // first call dispose the connection.
            Action closeSessionDb = () =>
            {
                if (Interlocked.Exchange(ref sessionDbClosed, 1) == 0) sessionDb.Dispose();
            };


            // Closes the connection before finalizing, and skips the unzip and Play unlock after a
            // cancel.
            async Task OnAllDownloadsComplete()
            {
                closeSessionDb();
                if (!cancelled) await FinalizeDownloadAsync();
            }

            // Package files through their zips when the server has them and they save enough.
            if (BuildTarget.UsePacks)
            {
                try
                {
                    // Runs on the pool with the session connection; on success it shrinks the
                    // DownloadData lists to what no pack delivered.
                    await Task.Run(() => DownloadFromPacksAsync(sessionDb));
                }
                catch (Exception ex)
                {
                    // any error with packs just means the single file path runs: files on disk stay
                    // anyway, a crashed pass leaves behind tmp zips only
                    LauncherWindow.LogInfo("Packs skipped (" + ex.Message + "): single files");
                }
            }

            // Counted after the pack pass trimmed the list, so the completion target matches the
            // downloads actually started.
            int totalFiles = DownloadData.DownloadList.Count;
            if (totalFiles == 0)
            {
                // every file came from a pack, nothing left to download
                await OnAllDownloadsComplete();
                return;
            }

            // Run the download loop on a background thread so it doesn't block the UI.
            // Progress updates are dispatched to the UI thread via Dispatcher.Invoke.
            await Task.Run(async () =>
            {
                // Each pass waits for a free slot, so at most MAX_THREADS WebClients are active at
                // once.
                for (var i = 0; i < DownloadData.DownloadList.Count; ++i)
                {
                    var item = DownloadData.DownloadList[i];

                    var modifiedTime = DownloadData.ModifiedTimeList[i];
                    var hash = DownloadData.HashList[i];

                    await semaphore.WaitAsync();
                    // Checked after the wait, so a cancel stops any further download from
                    // starting.
                    if (cancelled) break;

                    // Completed by the callback, so Task.WhenAll below waits for the callbacks as
                    // well, not just for the starts.
                    var tcs = new TaskCompletionSource<bool>();

                    // Each download gets its own WebClient so cancellation / progress can be
                    // handled independently and the SemaphoreSlim can release immediately
                    var client = new WebClient();
                    // Paired with the client so both can be found in downloadContexts.
                    var swSpeed = new Stopwatch();
                    // CancelUpdating walks this list from the UI thread while callbacks add and
                    // remove entries, so every access is locked.
                    lock (downloadContexts)
                    {
                        downloadContexts.Add(Tuple.Create(client, swSpeed));
                    }

                    // Locals captured by the callbacks, so each closure keeps its own URL and path
                    // across loop passes.
                    string remoteUrl = item.Key;
                    string localPath = item.Value;

                    // Capture file-level progress per-download for accurate per-file percentages on the status bar
                    client.DownloadProgressChanged += (s, e) =>
                    {
                        // Last reported byte count of this file; ReportProgress adds these live
                        // counts to the finished total.
                        activeDownloads[localPath] = e.BytesReceived;
                        // One log line per file: the first event at 1% or less wins, and TryAdd
                        // blocks repeats.
                        if (e.ProgressPercentage <= 1 && loggedDownloads.TryAdd(localPath, true))
                            Console.WriteLine($"[DOWNLOADING] {Path.GetFileName(localPath)} ({SizeSuffix(e.TotalBytesToReceive)})");
                        ReportProgress(e.ProgressPercentage);
                    };

                    // The completion callback: release the concurrency lock, tally up stats,
                    // remove from bookkeeping, and fire the finalize task when the last one is done.
                    client.DownloadFileCompleted += async (s, e) =>
                    {
                        // The slot is freed first, so the next download starts while this one is
                        // still being hashed and recorded.
                        semaphore.Release();
                        try
                        {
                            long delta;
                            // Bytes last reported for this file, moved from the live table to the
                            // finished total, e.g. 900 reported bytes are added here.
                            activeDownloads.TryGetValue(localPath, out delta);
                            Interlocked.Add(ref totalDownloadedBytesAcrossFiles, delta);

                            activeDownloads.TryRemove(localPath, out _);
                            swSpeed.Stop();

                            if (e.Error != null)
                            {
                                // Skip the missing file and continue syncing others instead of crashing
                                Console.WriteLine("[WARNING] Skipping " + localPath + ": File not found on CDN or connection error (" + e.Error.Message + ").");
                                // one line per file says what actually happened
                                LauncherWindow.LogInfo("Download failed (" + e.Error.Message + "): " + remoteUrl);
                                // a damaged file is never kept
                                Interlocked.Increment(ref failedFiles);
                                // A failed file takes back the bytes added above, so the total
                                // counts only files kept on disk.
                                Interlocked.Add(ref totalDownloadedBytesAcrossFiles, -delta);
                                if (File.Exists(localPath))
                                {
                                    try { File.Delete(localPath); } catch { }
                                }
                            }
                            else if (!e.Cancelled)
                            {
                                // update actual file size - it may differ slightly from the reported size
                                FileInfo info = new FileInfo(localPath);
                                // Corrects the total to the real size, e.g. 900 reported and 1000
                                // on disk adds another 100.
                                Interlocked.Add(ref totalDownloadedBytesAcrossFiles, info.Length - delta);
                                // a zip is checked by the hash of its first entry, any other file by its own bytes
                                bool isZip = localPath.EndsWith(".zip", StringComparison.OrdinalIgnoreCase);
                                string receivedHash = isZip ? GetZipEntryHash(localPath) : GetFileHash(localPath);

                                // verify before the hash is recorded
                                if (!string.IsNullOrEmpty(hash.Value) && receivedHash != hash.Value)
                                {
                                    // An empty server hash skips the check; a mismatch is logged,
                                    // counted as failed, deleted and its manifest row removed, so
                                    // the next check downloads it again.
                                    LauncherWindow.LogInfo(string.Format("Download damaged (md5 {0}, expected {1}, {2} bytes): {3}",
                                        receivedHash, hash.Value, info.Length, localPath));
                                    Interlocked.Increment(ref failedFiles);
                                    try { File.Delete(localPath); } catch { }
                                    DownloadManifest.DeleteEntry(sessionDb, localPath);
                                    // The finally block still runs after this return, so the file
                                    // is counted as completed and the wrap-up can fire.
                                    return;
                                }
                                // A zip row gets no local hash yet; UnzipAndDeleteZipsAsync
                                // records the extracted file's hash once it is unpacked.
                                string updatedLocalHash = isZip ? null : receivedHash;

                                // Written through the shared session connection, along with the
                                // server time and hash, for later checks to trust.
                                DownloadManifest.UpdateEntry(sessionDb,
                                    localPath,
                                    info.Length,
                                    modifiedTime.Value,
                                    hash.Value,
                                    updatedLocalHash);
                            }
                        }
                        catch (Exception ex)
                        {
                            // A manifest error is shown to the user; the finally block below still
                            // counts the file.
                            launcherWindow.Dispatcher.Invoke(new Action(() =>
                            {
                                MessageBox.Show("Failed to update manifest for " + localPath + ": " + ex.ToString());
                            }));
                        }
                        finally
                        {
                            // Runs for success, failure and cancel alike, so every started file is
                            // counted exactly once.
                            client.Dispose();
                            lock (downloadContexts)
                            {
                                downloadContexts.RemoveAll(t => t.Item1 == client);
                            }

                            // Interlocked.Increment hands each callback a distinct number, so only
                            // one of them sees the total and runs the wrap-up.
                            int completed = Interlocked.Increment(ref completedFiles);
                            tcs.TrySetResult(true);

                            if (completed == totalFiles)
                            {
                                await OnAllDownloadsComplete();
                            }
                        }
                    };

                    try
                    {
                        string dir = Path.GetDirectoryName(localPath);
                        // The target folder is created first; a nested path that does not exist
                        // would otherwise fail the download.
                        if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) Directory.CreateDirectory(dir);
                        swSpeed.Start();
                        // Returns at once; the outcome arrives through the two events wired above.
                        client.DownloadFileAsync(new Uri(remoteUrl), localPath);
                    }
                    catch (Exception ex)
                    {
                        // A download that could not start takes the same path as a finished one:
                        // counted as failed, slot freed, counted as completed, and it may trigger
                        // the wrap-up.
                        launcherWindow.Dispatcher.Invoke(new Action(() =>
                        {
                            Console.WriteLine("[ERROR] Failed to start download for " + remoteUrl + ": " + ex.Message);
                        }));

                        LauncherWindow.LogInfo("Download could not start (" + ex.Message + "): " + remoteUrl);
                        Interlocked.Increment(ref failedFiles);
                        client.Dispose();
                        lock (downloadContexts)
                        {
                            downloadContexts.RemoveAll(t => t.Item1 == client);
                        }
                        int completed = Interlocked.Increment(ref completedFiles);
                        semaphore.Release();
                        tcs.TrySetResult(true);

                        if (completed == totalFiles) await OnAllDownloadsComplete();
                    }

                    // Added after the start attempt either way, so WhenAll also covers files that
                    // never started.
                    tasks.Add(tcs.Task);
                }

                // Wait for all downloads
                await Task.WhenAll(tasks);
            });

            // finalize is triggered by the last completion callback above
            closeSessionDb();
        }

        /// <summary>
        /// Download every server pack that carries enough of the queued files, install its members,
        /// then keep only the files no pack delivered in the download list and fix the counters.
        /// </summary>
        private async Task DownloadFromPacksAsync(LiteDB.LiteDatabase db)
        {
            // Base URL of the packs; the index is read from "packs.json" there, holding a "Packs"
            // array of objects with Name, Size and Files, each file being [path, md5, size].
            string packsRemote = BuildTarget.PacksUrl;

            string packsJson;
            using (var wc = new WebClient())
            {
                try
                {
                    // Without an index the method returns with the queue untouched, so every file
                    // downloads on its own.
                    packsJson = await wc.DownloadStringTaskAsync(new Uri(packsRemote + "/packs.json"));
                }
                catch (Exception ex)
                {
                    LauncherWindow.LogInfo("No packs.json (" + ex.Message + "): single files");
                    return;
                }
            }

            // Invalid JSON throws here, which the caller in DownloadUpdatesAsync logs before going
            // on with single files.
            Newtonsoft.Json.Linq.JArray packsArr = Newtonsoft.Json.Linq.JObject.Parse(packsJson)["Packs"] as Newtonsoft.Json.Linq.JArray;
            if (packsArr == null || packsArr.Count == 0)
            {
                return;
            }

            // Maps each queued file's server-relative path to its queue index, case-insensitive
            // with forward slashes, e.g. base + "/data/a.pak" to "data/a.pak".
            string gameFileBase = GameFilesFolderUrl + "/";
            var remoteLookup = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            for (int qi = 0; qi < DownloadData.DownloadList.Count; qi++)
            {
                string remote = DownloadData.DownloadList[qi].Key;
                // Only URLs built on GameFilesFolderUrl can be matched; any other entry stays a
                // single download.
                if (remote.StartsWith(gameFileBase, StringComparison.Ordinal))
                {
                    remoteLookup[remote.Substring(gameFileBase.Length).Replace('\\', '/')] = qi;
                }
            }

            // A pack member is only used when its md5 matches the server list; a pack is worth it
            // when at least half of its bytes are needed or it carries 300 or more of the queued files
            var plans = new List<PackPlan>();
            foreach (var packJToken in packsArr)
            {
                // Name and Size come straight from the index.
                var plan = new PackPlan
                {
                    Name = (string)packJToken["Name"],
                    Size = (long)packJToken["Size"]
                };

                // A name with a separator is skipped, so the temporary copy always lands directly
                // inside launcher_packs.
                if (!string.IsNullOrEmpty(plan.Name) && plan.Name.IndexOfAny(new[] { '/', '\\' }) < 0)
                {
                    var filesArray = packJToken["Files"] as Newtonsoft.Json.Linq.JArray;
                    if (filesArray != null)
                    {
                        foreach (var fileJToken in filesArray)
                        {
                            // Position 0 of a file entry is its path inside the pack, 1 its md5
                            // and 2 its size in bytes.
                            string remoteRelative = ((string)fileJToken[0]).Replace('\\', '/');

                            int listIndex;
                            if (remoteLookup.TryGetValue(remoteRelative, out listIndex))
                            {
                                string serverHash = DownloadData.HashList[listIndex].Value;
                                string memberHash = (string)fileJToken[1];

                                // Only a member whose md5 equals the queued server hash, ignoring
                                // case, is taken; a stale copy in the pack stays a single
                                // download.
                                if (string.Equals(memberHash, serverHash, StringComparison.OrdinalIgnoreCase))
                                {
                                    // The raw entry name is kept for the lookup inside the zip;
                                    // the normalized one was only for matching.
                                    plan.Members.Add(new KeyValuePair<int, string>(listIndex, (string)fileJToken[0]));
                                    plan.NeededBytes += (long)fileJToken[2];
                                }
                            }
                        }

                        // Kept when the needed bytes are at least half the pack or it carries 300
                        // or more queued files: a 100 MB pack with 60 MB needed passes, with 40 MB
                        // needed and 299 files it does not.
                        if (plan.Members.Count > 0 && (plan.NeededBytes * 2 >= plan.Size || plan.Members.Count >= 300))
                        {
                            plans.Add(plan);
                        }
                    }
                }
            }

            if (plans.Count == 0)
            {
                return;
            }

            // Bytes of queued files the chosen packs cover.
            long packedBytes = plans.Sum(x => x.NeededBytes);
            // The total grows by the unneeded part of the packs, e.g. 500 MB of packs carrying 400
            // MB of queued files adds 100 MB.
            DownloadData.TotalSize += plans.Sum(x => x.Size) - packedBytes;
            LauncherWindow.LogInfo(string.Format("Packs: {0} pack(s) for {1} file(s), {2}",
                plans.Count, plans.Sum(x => x.Members.Count), SizeSuffix(plans.Sum(x => x.Size))));

            // Temporary folder under the base directory for the pack zips, removed when the pass
            // ends.
            string tmpDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "launcher_packs");
            Directory.CreateDirectory(tmpDir);
            // Queue indices installed from packs, filled by ExtractPack from several threads.
            var delivered = new ConcurrentDictionary<int, bool>();
            // only a few packs download at the same time
            using (var gate = new SemaphoreSlim(PACK_THREADS))
            await Task.WhenAll(plans.Select(async plan =>
            {
                // Each pack is saved under its own name, which the name check above keeps inside
                // the temporary folder.
                string tmp = Path.Combine(tmpDir, plan.Name);
                // Every plan's task starts at once, but only PACK_THREADS pass this gate to
                // download.
                await gate.WaitAsync();
                bool got = false;
                try
                {
                    using (var wc = new WebClient())
                    {
                        wc.DownloadProgressChanged += (s, e) =>
                        {
                            activeDownloads[tmp] = e.BytesReceived;
                            ReportProgress(e.ProgressPercentage);
                        };
                        // Progress is keyed by the temporary path, so ReportProgress counts pack
                        // bytes in the running total.
                        await wc.DownloadFileTaskAsync(new Uri(packsRemote + "/" + plan.Name), tmp);
                    }
                    // a pack that did not come down whole must not hand out its members on part of data
                    got = new FileInfo(tmp).Length == plan.Size;
                    // A size mismatch is logged and the pack is not extracted; its members stay in
                    // the queue.
                    if (!got)
                    {
                        LauncherWindow.LogInfo(string.Format("Pack {0}: {1} bytes, expected {2}: single files",
                            plan.Name, new FileInfo(tmp).Length, plan.Size));
                    }
                }
                catch (Exception ex)
                {
                    LauncherWindow.LogInfo("Pack " + plan.Name + " failed (" + ex.Message + "): single files");
                }
                finally
                {
                    // The gate is freed before extraction, so the next pack downloads meanwhile;
                    // only a complete pack adds its bytes to the finished total, and the live
                    // entry is dropped either way.
                    gate.Release();
                    activeDownloads.TryRemove(tmp, out _);
                    Interlocked.Add(ref totalDownloadedBytesAcrossFiles, got ? plan.Size : 0);
                }

                if (got)
                {
                    // Extraction and hashing run on the pool so the download tasks are not held
                    // up.
                    await Task.Run(() => ExtractPack(tmp, plan, db, delivered));
                }
                // the tmp copy is a disk bridge only, never left behind to hold space or to confuse the zip passes
                try { File.Delete(tmp); } catch { }
            }));
            // Recursive delete of the folder after every pack finished; an error is ignored.
            try { Directory.Delete(tmpDir, true); } catch { }
            LauncherWindow.LogInfo(string.Format("Packs: {0} file(s) installed from packs, {1} left to download one by one",
                delivered.Count, DownloadData.DownloadList.Count - delivered.Count));

            // With nothing delivered the three lists and the total stay as CreateDownloadList
            // built them.
            if (delivered.Count == 0)
            {
                return;
            }

            // keep only what packs did not deliver and fix the counters on top of the size they had
            var remaining = Enumerable.Range(0, DownloadData.DownloadList.Count).Where(i => !delivered.ContainsKey(i)).ToList();
            // Sizes from FilesToUpdate, keyed by the same URL format as the queue, to price what
            // is still to download.
            var sizeByRemote = new Dictionary<string, long>(StringComparer.Ordinal);
            foreach (var f in FilesToUpdate)
            {
                sizeByRemote[GameFilesFolderUrl + "/" + StripLegacyPrefix(f.FilePath)] = f.FileSize;
            }
            long remainingBytes = 0;
            // Adds up the sizes of the files still queued; a URL with no size entry adds nothing.
            foreach (var i in remaining)
            {
                long sz;
                if (sizeByRemote.TryGetValue(DownloadData.DownloadList[i].Key, out sz)) remainingBytes += sz;
            }
            // All three lists are rebuilt from the same index list, so they stay aligned for the
            // download loop.
            DownloadData.DownloadList = remaining.Select(i => DownloadData.DownloadList[i]).ToList();
            DownloadData.ModifiedTimeList = remaining.Select(i => DownloadData.ModifiedTimeList[i]).ToList();
            DownloadData.HashList = remaining.Select(i => DownloadData.HashList[i]).ToList();
            DownloadData.DownloadListCount = DownloadData.DownloadList.Count;
            // The new total is bytes already received from packs plus what is left, e.g. 300 MB of
            // packs and 50 MB of remaining files give 350 MB.
            DownloadData.TotalSize = Interlocked.Read(ref totalDownloadedBytesAcrossFiles) + remainingBytes;
        }
        /// <summary>
        /// Write every member of an arrived pack to disk: hash-check against the server list, record the manifest
        /// row under the session's one write handle, and report back which list items stopped needing a download
        /// </summary>
        private void ExtractPack(string packPath, PackPlan plan, LiteDB.LiteDatabase db, ConcurrentDictionary<int, bool> delivered)
        {
            // Members that passed their hash check, written in one manifest transaction after the
            // archive is closed.
            var doneFiles = new List<PackDone>();
            try
            {
                using (ZipArchive zip = ZipFile.OpenRead(packPath))
                {
                    // Entries indexed by full name, ignoring case; with duplicate names the last
                    // one wins.
                    var byName = new Dictionary<string, ZipArchiveEntry>(StringComparer.OrdinalIgnoreCase);
                    foreach (ZipArchiveEntry entry in zip.Entries)
                    {
                        byName[entry.FullName] = entry;
                    }
                    foreach (var member in plan.Members)
                    {
                        int listIndex = member.Key;
                        // The target path comes from the queue, so the file lands where the single
                        // download would have put it.
                        string localPath = DownloadData.DownloadList[listIndex].Value;
                        ZipArchiveEntry entry;
                        if (!byName.TryGetValue(member.Value, out entry))
                        {
                            continue; // no-op - pack was built from an older listing
                        }
                        try
                        {
                            string dir = Path.GetDirectoryName(localPath);
                            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                            {
                                Directory.CreateDirectory(dir);
                            }
                            // Attributes like read-only are cleared before the overwrite, which
                            // would fail on such a file.
                            if (File.Exists(localPath))
                            {
                                File.SetAttributes(localPath, FileAttributes.Normal);
                            }
                            entry.ExtractToFile(localPath, true);

                            bool isZip = localPath.EndsWith(".zip", StringComparison.OrdinalIgnoreCase);
                            // Same rule as single downloads: a zip is checked by its first entry,
                            // any other file by its own bytes.
                            string written = isZip ? GetZipEntryHash(localPath) : GetFileHash(localPath);
                            string expected = DownloadData.HashList[listIndex].Value;
                            // A mismatch deletes the written file and leaves the member
                            // undelivered, so it stays in the queue.
                            if (!string.IsNullOrEmpty(expected) && written != expected)
                            {
                                LauncherWindow.LogInfo("Pack " + plan.Name + ": " + member.Value + " md5 " + written + ", expected " + expected + ": single file");
                                try { File.Delete(localPath); } catch { }
                                continue;
                            }
                            // Size taken from disk after the write.
                            FileInfo info = new FileInfo(localPath);
                            doneFiles.Add(new PackDone
                            {
                                Index = listIndex,
                                LocalPath = localPath,
                                Size = info.Length,
                                ModTime = DownloadData.ModifiedTimeList[listIndex].Value,
                                Hash = expected,
                                LocalHash = isZip ? null : written,
                            });
                        }
                        catch (Exception ex)
                        {
                            LauncherWindow.LogInfo("Pack " + plan.Name + ": " + member.Value + " not extracted (" + ex.Message + "): single file");
                            // A member that failed to extract is deleted, so no partial file is
                            // left behind; it stays in the queue.
                            try { File.Delete(localPath); } catch { }
                        }
                    }
                }
                lock (_packManifestLock) // one transaction, not one autocommit entry per file
                {
                    // The session connection is shared by all pack workers; the lock above ensures
                    // only one of them has a transaction open.
                    db.BeginTrans();
                    try
                    {
                        foreach (var d in doneFiles)
                        {
                            DownloadManifest.UpdateEntry(db, d.LocalPath, d.Size, d.ModTime, d.Hash, d.LocalHash);
                        }
                        db.Commit();
                        // Members count as delivered only after the commit, so every delivered
                        // file has its manifest row.
                        foreach (var d in doneFiles) delivered[d.Index] = true;
                    }
                    catch (Exception ex)
                    {
                        // On a failed commit the rows are rolled back and the written files
                        // deleted, so disk and manifest agree and the files are downloaded singly.
                        try { db.Rollback(); } catch { }
                        LauncherWindow.LogInfo("Pack " + plan.Name + ": manifest not written (" + ex.Message + "): single files");
                        foreach (var d in doneFiles)
                        {
                            try { File.Delete(d.LocalPath); } catch { }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // An archive that cannot be opened or read delivers nothing; its members stay
                // queued.
                LauncherWindow.LogInfo("Pack " + plan.Name + " unreadable (" + ex.Message + "): single files");
            }
        }

        /// <summary>
        /// Combines finished and live byte counts into the overall percentage, speed and time left,
        /// and posts them to the UI at most about every 200 ms.
        /// </summary>
        private void ReportProgress(int filePercent)
        {
            // Throttle: only refresh status bar every ~0.2s.
            long nowTicks = DateTime.UtcNow.Ticks;
            // The stamp is read once and used both for the interval test and as the compare value
            // in the swap.
            long lastTicks = Interlocked.Read(ref lastUiUpdateTicks);
            if (nowTicks - lastTicks < TimeSpan.FromMilliseconds(200).Ticks) return;
            // If another thread swapped the stamp first, this call drops out, so one update is
            // posted per window.
            if (Interlocked.CompareExchange(ref lastUiUpdateTicks, nowTicks, lastTicks) != lastTicks) return;

            // Sum bytes across in-flight downloads that are not yet added to totalDownloadedBytes
            long activeBytes = 0;
            // Bytes of files still downloading, not yet in the finished total.
            foreach (long bytes in activeDownloads.Values)
                activeBytes += bytes;

            // Finished plus in-flight bytes, the figure shown as downloaded.
            long currentTotalDownloaded = Interlocked.Read(ref totalDownloadedBytesAcrossFiles) + activeBytes;

            // Calculate overall percentage (capped at 100%)
            double globalPercent = DownloadData.TotalSize > 0 ? (((double)currentTotalDownloaded / DownloadData.TotalSize) * 100.0) : 0;
            // Size corrections and pack overhead can push the count past the total, so the
            // percentage is capped.
            if (globalPercent > 100.0) globalPercent = 100.0;

            DateTime now = DateTime.UtcNow;
            speedSamples.Enqueue(new KeyValuePair<DateTime, long>(now, currentTotalDownloaded));
            // Samples older than three seconds are dropped, but at least two always remain, so the
            // window can stretch over a pause between events.
            while (speedSamples.Count > 2 && (now - speedSamples.Peek().Key).TotalSeconds > SPEED_WINDOW_SECONDS)
                speedSamples.Dequeue();

            KeyValuePair<DateTime, long> sample = speedSamples.Peek();
            double window = (now - sample.Key).TotalSeconds;
            // Bytes gained since the oldest kept sample over its age, e.g. 30 MB over 3 s is 10
            // MB/s; windows under half a second read 0 to avoid spikes.
            double speedNow = window < 0.5 ? 0 : Math.Max(0, currentTotalDownloaded - sample.Value) / 1024.0 / 1024.0 / window;
            // Set once, at the first update with any bytes; the average speed and the time left
            // are measured from there.
            if (firstByteTicks == 0 && currentTotalDownloaded > 0) firstByteTicks = now.Ticks;
            double spentSeconds = firstByteTicks == 0 ? 0 : TimeSpan.FromTicks(now.Ticks - firstByteTicks).TotalSeconds;
            // Average since the first byte, using the current speed in the first second when the
            // average would be too noisy.
            double speedAverage = spentSeconds < 1 ? speedNow : currentTotalDownloaded / 1024.0 / 1024.0 / spentSeconds;
            // A user setting picks which of the two speeds is shown.
            double speed = Properties.Settings.Default.SpeedAverage ? speedAverage : speedNow;
            string timeLeft = "";
            long rest = DownloadData.TotalSize - currentTotalDownloaded;
            // Time left is shown only after three seconds and at more than 0.01 MB/s, from the
            // average speed: 600 MB left at 10 MB/s gives "1m 00s".
            if (speedAverage > 0.01 && rest > 0 && spentSeconds >= 3)
            {
                timeLeft = "  ·  ~" + FormatTimeLeft(rest / 1024.0 / 1024.0 / speedAverage);
            }

            // BeginInvoke keeps the download thread from waiting on the UI.
            launcherWindow.Dispatcher.BeginInvoke(new Action(() =>
            {
                launcherWindow.DL_FileNamePreFix.Text = "Downloading: ";
                launcherWindow.DL_FileName.Text = "Files";
                launcherWindow.DL_FilePercent.Text = $"{filePercent}%";
                launcherWindow.DownloadBar1.Value = filePercent;
                launcherWindow.DL_SizeDownloaded.Text = $"{SizeSuffix(currentTotalDownloaded, 2)}";
                launcherWindow.DL_TotalSize.Text = $"{SizeSuffix(DownloadData.TotalSize, 2)}";
                launcherWindow.DL_TotalPercentage.Text = $"{(long)globalPercent}%";
                launcherWindow.DownloadBar2.Value = (int)globalPercent;
                launcherWindow.DL_Speed.Text = $"{speed:0.00} MB/s" + timeLeft;

                // Cancellation is picked up here on the UI thread, on the next progress event
                // after the flag was set.
                if (IsCancelRequested)
                    CancelUpdating();
            }));
        }

        /// <summary>
        /// Runs once after the last download: fills the bars, unpacks the zips this update fetched,
        /// then unlocks Play or, with any failed file, offers Update again.
        /// </summary>
        private async Task FinalizeDownloadAsync()
        {
            // show a fully filled bar (and file 100%) before the unzip phase takes over its labels,
            // so no flash of the old state is left on screen between download and unzip
            launcherWindow.Dispatcher.Invoke(new Action(() =>
            {
                // Invoke waits for the UI thread, so the full bars are on screen before the unzip
                // pass changes the labels.
                launcherWindow.DL_FilePercent.Text = "100%";
                launcherWindow.DownloadBar1.Value = 100;
                launcherWindow.DownloadBar2.Value = 100;
                launcherWindow.DL_Speed.Text = "";
            }));

            // extract the zips this update downloaded
            await UnzipAndDeleteZipsAsync(AppDomain.CurrentDomain.BaseDirectory);
            launcherWindow.Dispatcher.Invoke(new Action(() =>
            {
                launcherWindow.GridDLSize.Visibility = Visibility.Collapsed;
                launcherWindow.SPDLPlaceholder.Visibility = Visibility.Visible;
                launcherWindow.GridDLName.Visibility = Visibility.Collapsed;
                launcherWindow.DownloadBar1.Visibility = Visibility.Hidden;
                launcherWindow.DownloadBar2.Visibility = Visibility.Hidden;
                launcherWindow.Play_Main.IsEnabled = true;
                launcherWindow.Play_Test.IsEnabled = true;
                // a file that did not arrive, or only arrived damaged, blocks Play
                int failed = Interlocked.CompareExchange(ref failedFiles, 0, 0);
                if (failed > 0)
                {
                    LauncherWindow.LogInfo(string.Format("Update finished with {0} file(s) missing: Play blocked until they download", failed));
                    launcherWindow.DL_TextPlaceholder.Text = string.Format("{0} file(s) failed to download. Press Update to retry before playing.", failed);
                    launcherWindow.StartButton.IsEnabled = false;
                    launcherWindow.StartButton.Visibility = Visibility.Hidden;
                    launcherWindow.UpdateButton.IsEnabled = true;
                    launcherWindow.UpdateButton.Visibility = Visibility.Visible;
                    // forget the throttle stamp so the click starts a fresh check
                    LauncherWindow.lastCheckedForUpdates = 0;
                    return;
                }
                launcherWindow.DL_TextPlaceholder.Text = "All downloads completed, you can now start the game.";
                launcherWindow.StartButton.IsEnabled = true;
                launcherWindow.StartButton.Visibility = Visibility.Visible;
                launcherWindow.UpdateButton.IsEnabled = false;
                launcherWindow.UpdateButton.Visibility = Visibility.Hidden;
                // The next check is held off for ten minutes: now in Unix milliseconds plus
                // 600000.
                LauncherWindow.lastCheckedForUpdates = new DateTimeOffset(DateTime.UtcNow).ToUnixTimeMilliseconds() + 600000L;
                // first launch only: ask which text language the game should use, before the first start
                launcherWindow.AskGameLanguageIfNeeded();
                launcherWindow.OnDownloadsFinished();
            }));
        }

        /// <summary>
        /// Sets the cancel flag and cancels every active client on the UI thread; their completion
        /// callbacks then run with Cancelled set, write no manifest row, and the wrap-up skips
        /// finalizing.
        /// </summary>
        private void CancelUpdating ()
        {
            launcherWindow.Dispatcher.Invoke(new Action(() =>
            {
                cancelled = true;
                lock (downloadContexts)
                {
                    // A snapshot is walked, since cancelling can fire callbacks that remove
                    // entries from the same list.
                    foreach (var context in downloadContexts.ToArray()) context.Item1.CancelAsync();
                }
                launcherWindow.GridDLSize.Visibility = Visibility.Collapsed;
                launcherWindow.SPDLPlaceholder.Visibility = Visibility.Visible;
                launcherWindow.GridDLName.Visibility = Visibility.Collapsed;
                launcherWindow.DownloadBar1.Visibility = Visibility.Hidden;
                launcherWindow.DownloadBar2.Visibility = Visibility.Hidden;
                launcherWindow.DL_TextPlaceholder.Text = "All downloads cancelled..";
                launcherWindow.DownloadBar1.Value = 0;
                launcherWindow.DownloadBar2.Value = 0;
                // Cleared so later progress events do not cancel again.
                IsCancelRequested = false;
                // the files are incomplete: Update, not Play, until they are downloaded
                launcherWindow.StartButton.IsEnabled = false;
                launcherWindow.StartButton.Visibility = Visibility.Hidden;
                launcherWindow.UpdateButton.IsEnabled = true;
                launcherWindow.UpdateButton.Visibility = Visibility.Visible;
                // A zero stamp lets the next Update click start a check at once.
                LauncherWindow.lastCheckedForUpdates = 0;
                launcherWindow.Play_Main.IsEnabled = true;
                launcherWindow.Play_Test.IsEnabled = true;
            }));
        }

        /// <summary>
        /// Extract every zip of the server list that is on disk and delete it afterwards. The hash of
        /// each extracted file is recorded in the manifest, zips that failed to extract lose their row.
        /// </summary>
        private async Task<bool> UnzipAndDeleteZipsAsync(string directory, UpdateCheck.DiskIndex disk = null)
        {
            // Waits for any other unzip pass; the finally block releases it on every return.
            await _unzipSemaphore.WaitAsync();
            // Set only when there is at least one zip, so the finally block resets the UI only
            // after a pass that showed it.
            bool unpackedAny = false;
            try
            {
            // map each zip the server list can put on disk to its manifest key (the local file path)
            Dictionary<string, string> zipToManifestKey = new Dictionary<string, string>(
                StringComparer.OrdinalIgnoreCase);
            // Only zips the server list can produce are considered; other zips on disk are left
            // alone.
            foreach (var f in CachedServerFiles)
            {
                string localRel = LocalRelativePath(f.FilePath);
                // A listed "data/a.pak" is looked for as "data/a.pak.zip", while a listed
                // "data/b.zip" is looked for as is.
                string zipRel = localRel + ".zip";
                if (localRel.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)) zipRel = localRel;
                // with a disk index, only zips it knows of are considered
                if (disk != null && !disk.Contains(zipRel)) continue;
                // The manifest key is the local path as listed, the same key the downloader used.
                string localPath = GetCompleteLocalFilePath(f.FilePath);
                string zipLocal = localPath;
                if (!zipLocal.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                {
                    zipLocal = zipLocal + ".zip";
                }

                // Full paths make the keys match the lookups during extraction; a path GetFullPath
                // rejects is skipped.
                try { zipToManifestKey[Path.GetFullPath(zipLocal)] = localPath; } catch { }
            }

            // Only zips that exist right now are extracted.
            string[] zipFiles = zipToManifestKey.Keys.Where(File.Exists).ToArray();
            // No zips means no UI change and false for the caller.
            if (zipFiles.Length == 0)
            {
                return false;
            }
            // From here the finally block resets the UI.
            unpackedAny = true;

            // manifest keys of zips that failed to extract: their rows are removed
            var failedKeys = new ConcurrentDictionary<string, bool>();
            // manifest keys: hashes read while unpacking, recorded once every zip is done
            var unpackedHashes = new ConcurrentDictionary<string, string>();

            // Counts the failure into failedFiles, which blocks Play when FinalizeDownloadAsync
            // reads it, and marks the row for deletion.
            Action<string> markFailed = zip =>
            {
                Interlocked.Increment(ref failedFiles);
                LauncherWindow.LogInfo("Unzip failed: " + zip);
                string key;
                if (zipToManifestKey.TryGetValue(Path.GetFullPath(zip), out key))
                {
                    failedKeys[key] = true;
                }
            };

            // Switches the file bar to count zips instead of bytes while the pass runs.
            launcherWindow.Dispatcher.Invoke(new Action(() =>
            {
                // show the file name row, its percent field displays the unzip count while this runs
                launcherWindow.DownloadBar1.Visibility = Visibility.Visible;
                launcherWindow.GridDLName.Visibility = Visibility.Visible;
                launcherWindow.DownloadBar2.Visibility = Visibility.Hidden;
                launcherWindow.GridDLSize.Visibility = Visibility.Hidden;
                launcherWindow.DL_FileName.Text = "";
                launcherWindow.DL_FileNamePreFix.Text = "";
                launcherWindow.DL_FilePercent.Text = "";
                launcherWindow.DownloadBar1.Maximum = zipFiles.Length;
                launcherWindow.DownloadBar1.Value = 0;
                launcherWindow.DL_TextPlaceholder.Text = "Unzipping in process. Please wait.";
                launcherWindow.StartUnzipDots();
            }));
            int extractedEntries = 0;
            // The progress text reads as extracted zips out of this count.
            int totalEntries = zipFiles.Length;

            int maxExtractionThreads = 4;
            // At most four archives extract at once.
            SemaphoreSlim semaphore = new SemaphoreSlim(maxExtractionThreads);

            var tasks = new List<Task>();

            foreach (var zipFile in zipFiles)
            {
                // Archives whose path contains either name are left on disk, never extracted or
                // deleted here.
                if (zipFile.IndexOf("updater.zip", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    zipFile.IndexOf("norrivo.zip", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    continue;
                }

                // The slot is taken before the task starts, so this loop never runs ahead of four
                // extractions.
                await semaphore.WaitAsync();

                tasks.Add(Task.Run(async () =>
                {
                    // Entries go into the zip's own folder.
                    string extractPath = Path.GetDirectoryName(zipFile);
                    try
                    {
                        // The root gets a trailing separator, so "C:\a\b" cannot also accept
                        // "C:\a\bc\x".
                        string extractRoot = Path.GetFullPath(extractPath);
                        if (!extractRoot.EndsWith(Path.DirectorySeparatorChar.ToString()))
                        {
                            extractRoot += Path.DirectorySeparatorChar;
                        }
                        using (ZipArchive archive = ZipFile.OpenRead(zipFile))
                        {
                            foreach (ZipArchiveEntry entry in archive.Entries)
                            {
                                // The entry name is resolved to a full path; one that leaves the
                                // zip's folder throws InvalidDataException and the archive counts
                                // as failed.
                                string destinationPath = Path.GetFullPath(Path.Combine(extractPath, entry.FullName));
                                if (!destinationPath.StartsWith(extractRoot, StringComparison.OrdinalIgnoreCase))
                                {
                                    throw new InvalidDataException("Zip entry outside its folder: " + entry.FullName);
                                }
                                // Parent folders are created per entry, since archives need not
                                // list folder entries.
                                string targetDir = Path.GetDirectoryName(destinationPath);

                                if (!Directory.Exists(targetDir))
                                {
                                    Directory.CreateDirectory(targetDir);
                                }

                                // The old file is made writable and removed; an error is ignored
                                // because the extract below overwrites anyway.
                                if (File.Exists(destinationPath))
                                {
                                    try
                                    {
                                        File.SetAttributes(destinationPath, FileAttributes.Normal);
                                        File.Delete(destinationPath);
                                    }
                                    catch { }
                                }

                                // Folder entries have an empty Name and only need the folder
                                // created above.
                                if (!string.IsNullOrEmpty(entry.Name))
                                {
                                    // Up to three attempts one second apart, only for IOException
                                    // such as a file in use; the third failure rethrows and fails
                                    // the archive.
                                    int retries = 3;
                                    bool extracted = false;
                                    while (retries > 0 && !extracted)
                                    {
                                        try
                                        {
                                            entry.ExtractToFile(destinationPath, true);
                                            extracted = true;
                                        }
                                        catch (IOException)
                                        {
                                            retries--;
                                            if (retries == 0) throw;
                                            Console.WriteLine($"[RETRY] File {entry.FullName} is in use, retrying in 1s... ({retries} attempts left)");
                                            await Task.Delay(1000);
                                        }
                                    }
                                }
                            }
                        }

                        // queued for the wrap-up below: the manifest is written once every zip is done
                        string unpackKey;
                        // The extracted file is taken to be the zip path without ".zip", e.g.
                        // "a.pak.zip" gives "a.pak", and its hash is saved for the manifest.
                        if (zipToManifestKey.TryGetValue(Path.GetFullPath(zipFile), out unpackKey))
                        {
                            string extractedFile = zipFile.Substring(0, zipFile.Length - 4);
                            if (File.Exists(extractedFile))
                            {
                                unpackedHashes[unpackKey] = GetFileHash(extractedFile);
                            }
                        }
                        // Deleted only after a clean extraction; one retry after 500 ms, and a zip
                        // left behind is picked up by the next pass.
                        try
                        {
                            File.Delete(zipFile);
                        }
                        catch
                        {
                            await Task.Delay(500);
                            try { File.Delete(zipFile); } catch { }
                        }
                    }
                    catch (InvalidDataException)
                    {
                        // Reached for a damaged archive or an entry pointing outside its folder.
                        this.launcherWindow.Dispatcher.Invoke(new Action(() =>
                        {
                            // Physically corrupt zip download. Skip gracefully so a later update can download it afresh.
                            Console.WriteLine("[ERROR] ZIP Corrupt: " + Path.GetFileName(zipFile) + ". It will be re-downloaded next time.");
                        }));
                        // The zip is deleted after being marked, so the next check sees the file
                        // missing and downloads it again.
                        markFailed(zipFile);
                        try { File.Delete(zipFile); } catch { } // removes the corrupted file so it can be downloaded again
                    }
                    catch (Exception ex)
                    {
                        this.launcherWindow.Dispatcher.Invoke(new Action(() =>
                        {
                            Console.WriteLine("[ERROR] Failed to extract " + Path.GetFileName(zipFile) + ": " + ex.Message);
                        }));
                        markFailed(zipFile);
                        try { File.Delete(zipFile); } catch { }
                    }
                    finally
                    {
                        // Counted in finally so the bar advances for failed archives too; the slot
                        // is freed last.
                        int done = Interlocked.Increment(ref extractedEntries);
                        launcherWindow.Dispatcher.Invoke(new Action(() =>
                        {
                            launcherWindow.DownloadBar1.Value = done;
                            launcherWindow.DL_FilePercent.Text = done + " / " + totalEntries;
                        }));
                        semaphore.Release();
                    }
                }));
            }

                // The manifest is written only after every extraction finished.
                await Task.WhenAll(tasks);

                // One connection records the new local hashes and removes the rows of failed zips,
                // so the next check re-queues exactly those.
                if (unpackedHashes.Count > 0 || failedKeys.Count > 0)
                {
                    using (var db = DownloadManifest.GetDatabase())
                    {
                        foreach (var kv in unpackedHashes)
                        {
                            DownloadManifest.SetLocalHash(db, kv.Key, kv.Value);
                        }
                        foreach (string key in failedKeys.Keys)
                        {
                            DownloadManifest.DeleteEntry(db, key);
                        }
                    }
                }
                // True tells the quick check to rebuild its disk index.
                return true;
            }
            finally
            {
                _unzipSemaphore.Release();
                // The UI is reset only when this pass showed the unzip screen.
                if (unpackedAny)
                {
                    launcherWindow.Dispatcher.Invoke(new Action(() =>
                    {
                        launcherWindow.StopUnzipDots();
                        launcherWindow.DownloadBar1.Value = launcherWindow.DownloadBar1.Maximum;
                        launcherWindow.DL_FilePercent.Text = "Unzipping complete";
                        launcherWindow.DL_FileName.Text = "";
                        launcherWindow.DL_FileNamePreFix.Text = "";
                        // a hash check can follow the unzip at startup: never leave it at 100%
                        launcherWindow.DL_TextPlaceholder.Text = "Checking game files...";
                        launcherWindow.GridDLSize.Visibility = Visibility.Collapsed;
                        launcherWindow.SPDLPlaceholder.Visibility = Visibility.Visible;
                        launcherWindow.GridDLName.Visibility = Visibility.Collapsed;
                        launcherWindow.DownloadBar1.Visibility = Visibility.Hidden;
                        launcherWindow.DownloadBar2.Visibility = Visibility.Hidden;
                        launcherWindow.DownloadBar1.Value = 100;
                        launcherWindow.DownloadBar2.Value = 100;
                    }));
                }
            }
        }

        /// <summary>
        /// Extracts a single zip into its own folder and deletes it; ExtractToDirectory throws when
        /// a target file already exists, which shows a message box and leaves the zip in place.
        /// </summary>
        private void UnzipAndDeleteIfZip(string filePath)
        {
            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
                return;

            if (!Path.GetExtension(filePath).Equals(".zip", StringComparison.OrdinalIgnoreCase))
                return;

            string extractDir = Path.GetDirectoryName(filePath);
            try
            {
                ZipFile.ExtractToDirectory(filePath, extractDir);
                File.Delete(filePath);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Failed to extract {Path.GetFileName(filePath)}: {ex.Message}");
            }
        }

        #region Data
        /// <summary>
        /// Target of every Dispatcher call in this class.
        /// </summary>
        private LauncherWindow launcherWindow;
        // track download context (WebClient + start time) per file - no progress polling needed; a cancel stops these
        private readonly List<Tuple<WebClient, Stopwatch>> downloadContexts = new List<Tuple<WebClient, Stopwatch>>();
        // set by a cancel: no further download starts and the update is not finalized
        private volatile bool cancelled = false;
        private DateTime WstartTime;
        private Stopwatch SWSpeed = new Stopwatch();
        #endregion

        /// <summary>
        /// Static queue shared with the UI: the three lists are index-aligned, entry i of each
        /// describes the same file.
        /// </summary>
        public class DownloadData
        {
            /// <summary>
            /// Updated whenever a list is built or trimmed.
            /// </summary>
            public static int DownloadListCount;
            /// <summary>
            /// Denominator of the overall percentage in ReportProgress.
            /// </summary>
            public static long TotalSize;
            public static long SizeDownloaded;
            public static long CurrentFileSize;
            public static int CurrentFileIndex;
            public static string CurrentFileName;
            public static string CurrentFilePath;

            /// <summary>
            /// Key is the remote URL, value the local path.
            /// </summary>
            public static List<KeyValuePair<string, string>> DownloadList = new List<KeyValuePair<string, string>>();
            /// <summary>
            /// Key is the local path, value the server's modified time written to the manifest.
            /// </summary>
            public static List<KeyValuePair<string, long>> ModifiedTimeList = new List<KeyValuePair<string, long>>();
            /// <summary>
            /// Key is the local path, value the server md5 each download is checked against.
            /// </summary>
            public static List<KeyValuePair<string, string>> HashList = new List<KeyValuePair<string, string>>();
        }

        // one pack member that landed at its final path with its hash correct, written under the
        // session's one manifest connection after the pack is extracted
        private class PackDone
        {
            /// <summary>
            /// Position in the DownloadData lists, used to drop the file from the queue once the
            /// commit succeeded.
            /// </summary>
            public int Index;
            public string LocalPath;
            public long Size;
            public long ModTime;
            public string Hash;
            public string LocalHash;
        }

        // one downloaded pack with the server files it carried, handed to ExtractPack()
        private class PackPlan
        {
            /// <summary>
            /// File name under PacksUrl and in the temporary folder; never contains a separator.
            /// </summary>
            public string Name;
            public long Size;               // pack zip size on the CDN
            public long NeededBytes;        // bytes of the queued files the pack carries
            public List<KeyValuePair<int, string>> Members = new List<KeyValuePair<int, string>>();   // download list index + archive entry name
        }
    }
}
