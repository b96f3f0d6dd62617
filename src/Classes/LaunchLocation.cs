namespace Drasavex.Classes {

    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Runtime.InteropServices;
    using System.Text;
    using System.Text.RegularExpressions;

    /// <summary>
    /// Where the launcher itself is running from: detects a start from inside a temp folder or from
    /// a folder an archive tool extracted into.
    /// </summary>
    public static class LaunchLocation {

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern uint GetLongPathName(string shortPath, StringBuilder longPath, uint bufferSize);

        /// <summary>
        /// A directory name an archive tool uses for extraction: Explorer's `Temp&lt;n&gt;_...`, 7-Zip's
        /// `7zO`/`7zE` followed by hex digits, WinRAR's `Rar$...`, or a folder named like an archive
        /// file (`.zip`, `.rar`, `.7z`).
        /// </summary>
        private static readonly Regex ArchiveSegment = new Regex(
            @"^(Temp\d+_.*|7z[OE][0-9A-F]*|Rar\$.*|.*\.(zip|rar|7z))$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// Returns a reason when the exe's folder is one of the passed-in temp roots or lies below one,
        /// or when any segment of its folder path looks like an archive tool's extraction folder;
        /// otherwise null.
        /// </summary>
        public static string ArchiveReason(string exePath, IEnumerable<string> tempRoots) {
            // A null or empty exe path gives no reason, so the caller shows no warning when the
            // location is unknown.
            if (string.IsNullOrEmpty(exePath)) return null;
            // The directory is normalized the same way as the temp roots, so an 8.3 short name on
            // one side still matches the long name on the other.
            var dir = Normalize(Path.GetDirectoryName(exePath));
            // Normalize returns null only for blank input, for example when GetDirectoryName is
            // given a root path.
            if (dir == null) return null;

            foreach (var tr in tempRoots) {
                var root = Normalize(tr);
                // Roots shorter than four characters are skipped. A bare drive such as "C:" or
                // "C:\" trims to two characters, and matching it would flag every path on that
                // drive.
                if (string.IsNullOrEmpty(root) || root.Length < 4) continue;
                // The separator is appended before the prefix test so that a root of C:\Temp does
                // not match the sibling folder C:\Temp2\game.
                if (dir.Equals(root, StringComparison.OrdinalIgnoreCase)
                        || dir.StartsWith(root + "\\", StringComparison.OrdinalIgnoreCase)) {
                    // The first matching root wins. Any later roots and the archive-segment check
                    // are not consulted.
                    return "inside the temp folder " + root;
                }
            }

            // Every segment of the normalized folder path is tested, including the drive, so a
            // match in a parent folder also counts. Both separator kinds are split because
            // Normalize can leave forward slashes in place.
            foreach (var seg in dir.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries)) {
                // The pattern is anchored, so it must match the whole segment. For example,
                // "Temp3_game.zip" matches, while "MyTemp3_x" does not.
                if (ArchiveSegment.IsMatch(seg))
                    return "inside the archive folder " + seg;
            }
            // Null means no temp root contains the folder and no segment looks like an extraction
            // folder.
            return null;
        }

        /// <summary>
        /// The temp folders an archive tool may extract into: GetTempPath, %TEMP%, %TMP% and
        /// LocalAppData\Temp.
        /// </summary>
        public static List<string> TempRoots() {
            // Duplicates are kept. The roots often coincide, and ArchiveReason only needs one of
            // them to match.
            var roots = new List<string>();
            // Blank and whitespace-only values are dropped. Each source is tried on its own, so
            // one failing lookup does not lose the others.
            void add(string p) { try { if (!string.IsNullOrWhiteSpace(p)) roots.Add(p); } catch {} }

            // GetTempPath is guarded because it can throw when the temp path cannot be resolved.
            try { add(Path.GetTempPath()); } catch {}
            add(Environment.GetEnvironmentVariable("TEMP"));
            add(Environment.GetEnvironmentVariable("TMP"));
            try {
                // LocalAppData\Temp is added explicitly as well, in case TEMP and TMP have been
                // redirected away from it.
                add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Temp"));
            } catch {}
            return roots;
        }

        // Trims quotes and trailing separators, makes the path full and expands any 8.3 short-name
        // segments, so prefix/segment comparisons do not miss a real temp path.
        private static string Normalize(string path) {
            if (string.IsNullOrWhiteSpace(path)) return null;
            // Surrounding quotes, as often found in environment values, are removed before the
            // path is made full.
            var p = path.Trim().Trim('"');
            // If GetFullPath throws, the trimmed text is used as it stands.
            try { p = Path.GetFullPath(p); } catch {}
            try {
                var sb = new StringBuilder(1024);
                // GetLongPathName returns the required length when the buffer is too small, and 0
                // on failure. In both cases the path is left unchanged.
                var n = GetLongPathName(p, sb, (uint)sb.Capacity);
                // A result equal to or above the capacity means truncation, so only a length
                // strictly inside the buffer is accepted.
                if (n > 0 && n < sb.Capacity) p = sb.ToString();
            } catch {}
            // Trailing separators are removed so that ArchiveReason can append exactly one "\"
            // before its prefix test.
            return p.TrimEnd('\\', '/');
        }
    }

    /// <summary>
    /// Persistent state for the launcher self-update flow: the latest version the updater was run
    /// for, how many passes for it ended in failure (`Failures`), how many times the update was
    /// reported as applied while the old launcher still ran (`Applied`), and when each was last
    /// recorded.
    /// Stored as one pipe-separated line (Target|Failures|FailTicksUtc|Applied|AppTicksUtc).
    ///
    /// Failures and Applied are independent counters. Failures throttle retries for the target;
    /// applies that still leave the old version running block it. A different target starts both at
    /// zero, and both lose their effect after a quiet spell of `RetryAfter`.
    /// </summary>
    public class SelfUpdateState {
        /// <summary>
        /// Target is empty by default, and an empty target parses to no version, so IsFor never
        /// matches an empty state.
        /// </summary>
        public string Target = "";        // latest version it was tried for
        public int Failures = 0;          // consecutive failed passes for Target
        /// <summary>
        /// MinValue means "never recorded". Because of it, the first RecordFailure always finds the
        /// retry window elapsed.
        /// </summary>
        public DateTime LastFailureUtc = DateTime.MinValue;
        public int Applied = 0;           // reported applies for Target while the old launcher still ran
        public DateTime LastAppliedUtc = DateTime.MinValue;
        /// <summary>
        /// How long a blocked or throttled target stays alone before it is tried again.
        /// </summary>
        public static readonly TimeSpan RetryAfter = TimeSpan.FromHours(24);
        /// <summary>
        /// After two failures within RetryAfter, Decide skips the target until 24 hours pass since
        /// the last failure.
        /// </summary>
        public const int MaxFailures = 2;
        /// <summary>
        /// Three applies block the target permanently, with no time limit. Fewer applies block it
        /// only for RetryAfter after the last one.
        /// </summary>
        public const int MaxApplied = 3;

        public static SelfUpdateState Parse(string text) {
            var state = new SelfUpdateState();
            // Empty text yields a fresh state with zero counters and no target.
            if (string.IsNullOrWhiteSpace(text)) return state;
            // Missing trailing fields keep their defaults, so older, shorter lines still parse.
            var parts = text.Trim().Split('|');
            try {
                state.Target = parts[0].Trim();
                if (parts.Length > 1) state.Failures = int.Parse(parts[1], System.Globalization.CultureInfo.InvariantCulture);
                if (parts.Length > 2) state.LastFailureUtc = new DateTime(long.Parse(parts[2], System.Globalization.CultureInfo.InvariantCulture), DateTimeKind.Utc);
                if (parts.Length > 3) state.Applied = int.Parse(parts[3], System.Globalization.CultureInfo.InvariantCulture);
                if (parts.Length > 4) state.LastAppliedUtc = new DateTime(long.Parse(parts[4], System.Globalization.CultureInfo.InvariantCulture), DateTimeKind.Utc);
            } catch { return new SelfUpdateState(); }
            return state;
        }

        public string Format() {
            // The invariant culture keeps the stored numbers free of culture-specific formatting,
            // so Parse reads back exactly what Format wrote.
            var c = System.Globalization.CultureInfo.InvariantCulture;
            return string.Join("|", new[] {
                Target,
                Failures.ToString(c),
                LastFailureUtc.Ticks.ToString(c),
                Applied.ToString(c),
                LastAppliedUtc.Ticks.ToString(c),
            });
        }

        /// <summary>
        /// Parses a version, ignoring a leading "v" and a BOM; versions given with two, three or four
        /// components compare equal ("120.0.0" == "120.0.0.0"). Returns null when unparsable.
        /// </summary>
        public static Version ParseVersion(string v) {
            if (v == null) return null;
            // The BOM is trimmed after "v", and only from the ends. A version text starting with a
            // BOM followed by "v" would therefore keep the "v".
            v = v.Trim().TrimStart('v', 'V').Trim('\uFEFF');
            Version parsed;
            if (!Version.TryParse(v, out parsed)) return null;
            return Normalize4(parsed);
        }

        /// <summary>
        /// `Version.TryParse` keeps fewer than four components AS GIVEN ("120.0.2" has Revision=-1), and
        /// `Version`'s equality requires equal component counts. Missing components are padded with 0.
        /// </summary>
        private static Version Normalize4(Version v) {
            // For example, "120.0.2" parses with Revision -1 and becomes 120.0.2.0.
            return new Version(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));
        }

        public static bool SameVersion(string a, string b) {
            var va = ParseVersion(a);
            var vb = ParseVersion(b);
            // Two unparsable versions never count as the same, even when the text is identical.
            return va != null && vb != null && va == vb;
        }

        private bool IsFor(string latest) {
            return SameVersion(Target, latest);
        }

        /// <summary>
        /// Decides whether the updater should run for `latest`. Counters only apply when they were
        /// recorded for that same version.
        /// </summary>
        public SelfUpdateDecision Decide(string current, string latest, DateTime nowUtc) {
            var cur = ParseVersion(current);
            var lat = ParseVersion(latest);
            // Any unparsable version counts as up to date, so the updater never runs on a version
            // it cannot compare.
            if (cur == null || lat == null || cur >= lat) return SelfUpdateDecision.UpToDate;

            if (IsFor(latest)) {
                // The applied check comes first, so a target that is blocked by applies reports
                // that reason even when failures would also throttle it.
                if (Applied >= MaxApplied || (Applied > 0 && nowUtc - LastAppliedUtc < RetryAfter))
                    return SelfUpdateDecision.BlockedAppliedButStillOld;
                // The throttle needs both conditions: enough failures, and the last failure inside
                // RetryAfter. Once 24 hours have passed, Update is returned even though Failures
                // is still 2.
                if (Failures >= MaxFailures && nowUtc - LastFailureUtc < RetryAfter) {
                    return SelfUpdateDecision.SkipAfterFailures;
                }
            }
            // A state recorded for a different target never holds back a newer latest version.
            return SelfUpdateDecision.Update;
        }

        private void StartFor(string target) {
            if (IsFor(target)) return;
            // Switching to a new target clears both counters together with their timestamps.
            Target = target;
            Failures = 0;
            LastFailureUtc = DateTime.MinValue;
            Applied = 0;
            LastAppliedUtc = DateTime.MinValue;
        }

        /// <summary>
        /// Records one finished pass that ended this version's update in a failure. Returns the number of
        /// consecutive failures for `target` - at `MaxFailures` (2) the caller's next pass will leave it
        /// alone until the backoff expires or `latest` moves on.
        /// </summary>
        public int RecordFailure(string target, DateTime nowUtc) {
            StartFor(target);
            // A failure arriving after a quiet spell of RetryAfter starts a new run of consecutive
            // failures. For example, one failure followed by another 25 hours later returns 1, not
            // 2.
            if (nowUtc - LastFailureUtc >= RetryAfter) Failures = 0;
            Failures++;
            LastFailureUtc = nowUtc;
            return Failures;
        }

        /// <summary>
        /// Records one finished pass for `target` that the batch reported as successful.
        /// </summary>
        public void RecordApplied(string target, DateTime nowUtc) {
            StartFor(target);
            // Applied has no time-based reset here. It only clears when the target changes.
            Applied++;
            LastAppliedUtc = nowUtc;
        }

        /// <summary>
        /// True once the running version is at or past Target.
        /// </summary>
        public bool ReachedBy(string current) {
            var cur = ParseVersion(current);
            var target = ParseVersion(Target);
            // An empty or unparsable Target is never reached.
            return target != null && cur != null && cur >= target;
        }
    }
}
