namespace Drasavex.Classes {
    
    using System;
    using System.Collections.Generic;
    using System.IO;

    /// <summary>
    /// Mirror of the settings files in the client folder (User.ini, client.ini, custom.ini, the
    /// launcher's and game's preset/setting stores, and UserSetting\*.ini) into SettingsBackup\ inside
    /// the client folder. Startup restores any file that is missing or empty and backs up any that
    /// differ. Never restores over a non-empty file.
    /// </summary>
    public static class SettingsBackup {
        /// <summary>
        /// The backup folder sits inside the game folder, so moving or deleting the game folder
        /// also moves or deletes the backups.
        /// </summary>
        private const string FolderName = "SettingsBackup";
        private const string UserSettingDir = "UserSetting";

        // The settings files kept in the client folder root. UserSetting\*.ini files are gathered
        // from both the game folder AND the backup folder, so a file that only survives in the
        // backup still gets restored.
        private static readonly string[] RootFiles = {
            "User.ini",
            "client.ini",
            "custom.ini",
            "belremex_autoplay.ini",
            "belremex_presets.dat",
            "equipment_presets.ini",
            "talent_sets.ini",
        };

        private static string GameDir {
            get { return AppDomain.CurrentDomain.BaseDirectory; }
        }

        private static string BackupDir {
            get { return Path.Combine(GameDir, FolderName); }
        }

        /// <summary>
        /// Names are relative to the game folder and deduplicated case-insensitively. A UserSetting
        /// file present in both places is yielded once.
        /// </summary>
        private static IEnumerable<string> Files() {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var f in RootFiles) {
                if (seen.Add(f)) yield return f;
            }
            foreach (var folder in new[] { GameDir, BackupDir }) {
                var dir = Path.Combine(folder, UserSettingDir);
                string[] found;
                // A listing that fails for one folder skips only that folder. Files found in the
                // other folder are still yielded.
                try { found = Directory.Exists(dir) ? Directory.GetFiles(dir, "*.ini") : new string[0]; }
                catch { continue; }
                foreach (var f in found) {
                    var rel = Path.Combine(UserSettingDir, Path.GetFileName(f));
                    if (seen.Add(rel)) yield return rel;
                }
            }
        }

        /// <summary>
        /// Restore any missing settings file, then back up any that differ. Runs on
        /// every launcher start, before anything else touches the files.
        /// </summary>
        public static void RestoreMissingThenBackup() {
            int restored = 0, backedUp = 0;
            foreach (var name in Files()) {
                var live = Path.Combine(GameDir, name);
                var copy = Path.Combine(BackupDir, name);
                try {
                    // An empty file counts as absent, so a settings file truncated to zero bytes
                    // is restored from a non-empty backup.
                    var liveOk = File.Exists(live) && new FileInfo(live).Length > 0;
                    var copyOk = File.Exists(copy) && new FileInfo(copy).Length > 0;

                    // A backup is restored only when the live file is missing or empty. A
                    // non-empty live file is never overwritten.
                    if (!liveOk && copyOk) {
                        Directory.CreateDirectory(Path.GetDirectoryName(live));
                        // File.Copy keeps the source's write time, so after a copy SameFile sees
                        // the pair as equal and the next start does not copy again.
                        File.Copy(copy, live, true);
                        restored++;
                    } else if (liveOk) {
                        // Copy when missing here OR when the stored copy no longer matches what's on
                        // disk (size + mtime differ).
                        if (!copyOk || !SameFile(live, copy)) {
                            Directory.CreateDirectory(Path.GetDirectoryName(copy));
                            File.Copy(live, copy, true);
                            backedUp++;
                        }
                    }
                } catch (Exception) {
                    // Settings backup is best-effort - never block the launcher because of it.
                }
            }
            // Nothing is logged when no file changed.
            if (restored > 0 || backedUp > 0) {
                Console.WriteLine($"SettingsBackup: restored {restored}, saved {backedUp}");
            }
        }

        private static bool SameFile(string a, string b) {
            var ia = new FileInfo(a);
            var ib = new FileInfo(b);
            // Content is not compared, so an edit that keeps both the size and the write time goes
            // undetected.
            return ia.Length == ib.Length && ia.LastWriteTimeUtc == ib.LastWriteTimeUtc;
        }
    }
}
