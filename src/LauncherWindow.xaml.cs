/*
 * Runs the launcher's main window: it replaces the launcher itself when a newer build is
 * announced, asks the Downloader whether game files are outdated, and then shows either the Update
 * or the Start button before starting the game client with the chosen server address and
 * arguments. A double-click on a saved account stores pending launch arguments that
 * ContinuePendingLaunch uses only after the update check or download has finished, so the order is
 * always check, optional update, then launch. lastCheckedForUpdates is shared by all paths as an
 * expiry in Unix milliseconds: Play starts the game directly only while that expiry lies in the
 * future. Self-update attempts are recorded through SelfUpdateGuard so that repeated failures, or
 * a swap that did not take effect, stop further tries. The window also owns a tray icon, a Win32
 * hook that limits maximized size to the monitor's work area, and a UI scale clamped to the
 * current screen.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Newtonsoft.Json;
using Drasavex.New_Controls;
using Drasavex.Classes;
using Drasavex.Properties;
using SWF = System.Windows.Forms;

namespace Drasavex;

public partial class LauncherWindow : Window
{
    /// <summary>
    /// Must stay in ascending order: StepUiScale walks it forward for the next larger step and
    /// backward for the next smaller one.
    /// </summary>
    public static readonly double[] UI_SCALE_STEPS = { 0.6, 0.7, 0.8, 0.9, 1.0, 1.1, 1.25 };

    /// <summary>
    /// Marker read by CheckForceDeleteAsync and written by UpdateForceDeleteStatusAsync; while it
    /// is missing or its force_deleted flag is false, a full verification of the game files is
    /// requested.
    /// </summary>
    private static string FORCE_DELETE_CHECK_PATH = AppDomain.CurrentDomain.BaseDirectory + "/extra.json";

    /// <summary>
    /// When true, ExitApplication writes a failed settings save to the console; otherwise that
    /// failure is ignored.
    /// </summary>
    private static bool debug = false;
    public const bool ENABLE_TRAY_MINIMIZE = false;
    public const bool ENABLE_VERSION_CHECK = true;
    private const bool DEBUG_JSON_ONLY = false;

    /// <summary>
    /// Game executable path relative to the launcher folder; GameExePath joins it with the base
    /// directory, and the server tile handlers reload it from Downloader.
    /// </summary>
    public static string exeRun = Downloader.GetGameExeRelativePath();
    /// <summary>
    /// Holds the time until which the last check stays valid, not the time of the check. Zero
    /// forces a new check on the next Play. Example: a check finishing at 1,000,000 ms stores
    /// 1,600,000, so Play at 1,300,000 launches at once and Play at 1,700,000 checks again.
    /// </summary>
    public static long lastCheckedForUpdates = 0;

    /// <summary>
    /// Written into the client's connect files by LaunchGame unless useLocalServer is set.
    /// </summary>
    private static readonly string LIVE_SERVER_ADDRESS = BuildTarget.ServerAddress;
    private const string LOCAL_SERVER_ADDRESS = "127.0.0.1,6543";
    /// <summary>
    /// Set by Play_Local_Click and cleared by Play_Main_Click; LaunchGame reads it to pick which
    /// address goes into the connect files.
    /// </summary>
    public static bool useLocalServer = false;

    private SWF.NotifyIcon _notifyIcon;
    private SWF.ContextMenuStrip _contextMenu;
    /// <summary>
    /// Cancelled and then disposed in CleanupResources; once set to null it stays null.
    /// </summary>
    private CancellationTokenSource _mainCts = new CancellationTokenSource();
    private bool _isExplicitClose = false;
    /// <summary>
    /// Created on first use by StartUnzipDots and reused afterwards; _unzipDots holds the dot count
    /// shown, from 1 to 3.
    /// </summary>
    private DispatcherTimer _unzipDotsTimer;
    private int _unzipDots;
    /// <summary>
    /// Keeps CheckForUpdates from overlapping itself; a call made while it is set returns at once.
    /// </summary>
    private bool _isCheckingForUpdates = false;
    /// <summary>
    /// Game arguments and login kept from an account double-click until ContinuePendingLaunch uses
    /// or discards them; null means no login is waiting.
    /// </summary>
    private string _pendingLaunchArgs;
    private string _pendingLaunchLogin;
    /// <summary>
    /// True from the start of UpdateButton_Click until OnDownloadsFinished; a double-click during
    /// that time only waits for the download.
    /// </summary>
    private bool _isDownloading = false;
    /// <summary>
    /// Static so the "update did not take effect" message shows once per process, even though the
    /// self-update check runs again on every update check.
    /// </summary>
    private static bool _updateBlockedShown = false;

    /// <summary>
    /// Size of the layout at scale 1.0; ApplyUiScale divides the work area by these, less
    /// SCREEN_MARGIN, to find the largest scale that fits.
    /// </summary>
    private const double DESIGN_W = 1280;
    private const double DESIGN_H = 800;
    private const double SCREEN_MARGIN = 24;

    /// <summary>
    /// Matches a key=value line whose first non-blank character is not ';' and whose value has the
    /// form host,port. Group 1 keeps the key, any spacing and the '=', so "Server = abc , 12" is
    /// rewritten as "Server = " followed by the new address.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex ServerLineRegex =
        new Regex(@"^(\s*[^;\s][^=]*=)\s*[0-9A-Za-z.\-]+\s*,\s*\d+\s*$");
    
    /// <summary>
    /// UTC start instants for the beta and the live launch; the constructor hands them to Play_Main
    /// converted to local time.
    /// </summary>
    private static readonly DateTime BETA_START_UTC = new DateTime(2026, 11, 14, 15, 0, 0, DateTimeKind.Utc);
    private static readonly DateTime LIVE_START_UTC = new DateTime(2026, 11, 20, 22, 0, 0, DateTimeKind.Utc);

    public LauncherWindow()
    {
        // Must run first: UiScale and the other named elements are created by InitializeComponent.
        InitializeComponent();

        // recenter is false because the window is not loaded yet; only the scale transform is set.
        ApplyUiScale(Drasavex.Properties.Settings.Default.UiScale, recenter: false);
        // Starts background removal of files left by an earlier self-update, without blocking the
        // constructor.
        CleanupAfterSelfUpdate();
        System.Windows.Application.Current.Exit += OnApplicationExit;
        
        app_selected.Text = "Selected: Legends" + BuildTarget.Label;
        Play_Main.ServerTitle = "Legends" + BuildTarget.Label;
        Play_Main.ServerApiType = BuildTarget.StatusApiType;
        Play_Main.BetaStartDate = BETA_START_UTC.ToLocalTime();
        Play_Main.StartDate = LIVE_START_UTC.ToLocalTime();
        Play_Main.IsSelected = true;

        // The window handle exists only from SourceInitialized on, so the message hook is added
        // there.
        SourceInitialized += (s, e) =>
        {
            HwndSource hwndSource = HwndSource.FromHwnd(new WindowInteropHelper(this).Handle);
            hwndSource.AddHook(new HwndSourceHook(WindowProc));
        };

        InitializeNotifyIcon();
    }

    private void OnApplicationExit(object sender, ExitEventArgs e)
    {
    }

    /// <summary>
    /// The tray icon uses the running executable's own icon; a left click, a double click or the
    /// Open item restores the window, and Close runs the full exit path.
    /// </summary>
    private void InitializeNotifyIcon()
    {
        _notifyIcon = new SWF.NotifyIcon();
        _notifyIcon.Icon = System.Drawing.Icon.ExtractAssociatedIcon(Process.GetCurrentProcess().MainModule.FileName);
        _notifyIcon.Visible = true;
        _notifyIcon.Text = "GF-Legends Launcher";

        _notifyIcon.DoubleClick += (s, e) => ShowWindow();
        _notifyIcon.MouseClick += (s, e) => {
            if (e.Button == SWF.MouseButtons.Left) ShowWindow();
        };

        _contextMenu = new SWF.ContextMenuStrip();
        _contextMenu.Items.Add("Open", null, (s, e) => ShowWindow());
        _contextMenu.Items.Add("Close", null, (s, e) => ExitApplication());

        _notifyIcon.ContextMenuStrip = _contextMenu;
    }

    public void BringToFront()
    {
        ShowWindow();
    }

    /// <summary>
    /// Setting Topmost to true and straight back to false raises the window above others without
    /// leaving it pinned on top.
    /// </summary>
    private void ShowWindow()
    {
        Show();
        WindowState = WindowState.Normal;
        Activate();
        Topmost = true;
        Topmost = false;
    }

    /// <summary>
    /// Releases the tray icon and token first, then saves settings, then closes. Close triggers
    /// OnClosing, which calls CleanupResources again; by then every field is null, so the second
    /// pass only removes the exit handler once more.
    /// </summary>
    private async void ExitApplication()
    {
        _isExplicitClose = true;
        CleanupResources();

        try {
            Settings.Default.Save();
        } catch (Exception ex) {
            if (debug) Console.WriteLine("[DEBUG] Error during final notification: " + ex.Message);
        }
        Close();
    }

    /// <summary>
    /// Cancels the token before disposing it, and sets each field to null, so repeated calls from
    /// ExitApplication and OnClosing do no work twice.
    /// </summary>
    private void CleanupResources()
    {
        _mainCts?.Cancel();

        // To prevent stacking handlers if recreated
        System.Windows.Application.Current.Exit -= OnApplicationExit;

        if (_notifyIcon != null)
        {
            _notifyIcon.Visible = false;
            _notifyIcon.Dispose();
            _notifyIcon = null;
        }
        if (_contextMenu != null)
        {
            _contextMenu.Dispose();
            _contextMenu = null;
        }
        if (_mainCts != null)
        {
            try { _mainCts.Dispose(); } catch { }
            _mainCts = null;
        }
    }
    
    private async void ExitApplicationBtn()
    {
        ExitApplication();
    }

    /// <summary>
    /// Every way of closing, including the window's own close, goes through here, so the tray icon
    /// never stays behind after the window is gone.
    /// </summary>
    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        CleanupResources();
        base.OnClosing(e);
    }

    /// <summary>
    /// Handles only WM_GETMINMAXINFO; setting handled to true stops WPF from applying its default
    /// maximize bounds afterwards.
    /// </summary>
    private static IntPtr WindowProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == 0x24) // WM_GETMINMAXINFO (36)
        {
            WmGetMinMaxInfo(hwnd, lParam);
            handled = true;
        }
        return IntPtr.Zero;
    }
    /// <summary>
    /// Makes a maximized window fill the work area of the nearest monitor rather than the whole
    /// screen, leaving the taskbar visible. The position is relative to the monitor's own origin.
    /// Example: a 1920x1080 monitor with a 40 px taskbar at the bottom has work area 0,0 to
    /// 1920,1040, giving position 0,0 and size 1920x1040; with a 60 px taskbar on the left the
    /// position becomes 60,0 and the size 1860x1080.
    /// </summary>
    private static void WmGetMinMaxInfo(IntPtr hwnd, IntPtr lParam)
    {
        MINMAXINFO minmaxinfo = (MINMAXINFO)Marshal.PtrToStructure(lParam, typeof(MINMAXINFO));
        const int MONITOR_DEFAULTTONEAREST = 2;
        IntPtr monitor = MonitorFromWindow(hwnd, MONITOR_DEFAULTTONEAREST);
        
        // When no monitor is found the structure is written back unchanged, keeping the system
        // defaults.
        if (monitor != IntPtr.Zero)
        {
            MONITORINFO monitorinfo = new MONITORINFO();
            GetMonitorInfo(monitor, monitorinfo);
            RECT rcWork = monitorinfo.rcWork;
            RECT rcMonitor = monitorinfo.rcMonitor;
            minmaxinfo.ptMaxPosition.x = Math.Abs(rcWork.left - rcMonitor.left);
            minmaxinfo.ptMaxPosition.y = Math.Abs(rcWork.top - rcMonitor.top);
            minmaxinfo.ptMaxSize.x = Math.Abs(rcWork.right - rcWork.left);
            minmaxinfo.ptMaxSize.y = Math.Abs(rcWork.bottom - rcWork.top);
        }
        // The edited structure has to be copied back into the message buffer, or Windows never
        // sees the changes.
        Marshal.StructureToPtr(minmaxinfo, lParam, true);
    }
    [DllImport("User32")]
    internal static extern IntPtr MonitorFromWindow(IntPtr handle, int flags);
    /// <summary>
    /// Field order matches the Win32 RECT layout, because GetMonitorInfo fills it through
    /// MONITORINFO.
    /// </summary>
    public struct RECT
    {
        public int left;
        public int top;
        public int right;
        public int bottom;

        public static readonly RECT Empty;

        public int Width { get { return Math.Abs(right - left); } }
        public int Height { get { return bottom - top; } }

        public RECT(int left, int top, int right, int bottom)
        {
            this.left = left;
            this.top = top;
            this.right = right;
            this.bottom = bottom;
        }

        public RECT(RECT rcSrc)
        {
            left = rcSrc.left;
            top = rcSrc.top;
            right = rcSrc.right;
            bottom = rcSrc.bottom;
        }

        /// <summary>
        /// True when the width or height is zero or negative.
        /// </summary>
        public bool IsEmpty
        {
            get { return left >= right || top >= bottom; }
        }

        public override string ToString()
        {
            if (this == Empty) { return "RECT {Empty}"; }
            return "RECT { left : " + left + " / top : " + top + " / right : " + right + " / bottom : " + bottom + " }";
        }

        public override bool Equals(object obj)
        {
            if (!(obj is RECT)) { return false; }
            return (this == (RECT)obj);
        }

        public override int GetHashCode()
        {
            return left.GetHashCode() + top.GetHashCode() + right.GetHashCode() + bottom.GetHashCode();
        }

        /// <summary>
        /// Compares all four edges; Equals and ToString both depend on this operator.
        /// </summary>
        public static bool operator ==(RECT rect1, RECT rect2)
        {
            return (rect1.left == rect2.left && rect1.top == rect2.top && rect1.right == rect2.right && rect1.bottom == rect2.bottom);
        }

        public static bool operator !=(RECT rect1, RECT rect2)
        {
            return !(rect1 == rect2);
        }
    }
    [DllImport("user32")]
    internal static extern bool GetMonitorInfo(IntPtr hMonitor, MONITORINFO lpmi);
    public struct POINT
    {
        public int x;
        public int y;

        public POINT(int x, int y)
        {
            this.x = x;
            this.y = y;
        }
    }
    /// <summary>
    /// Declared as a class so it is passed by reference to GetMonitorInfo; cbSize is preset to the
    /// marshalled size, which the call requires before it fills the rectangles.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    public class MONITORINFO
    {
        public int cbSize = Marshal.SizeOf(typeof(MONITORINFO));
        public RECT rcMonitor;
        public RECT rcWork;
        public int dwFlags;
        public MONITORINFO()
        {
        }
    }
    /// <summary>
    /// Field order matches the structure Windows sends with WM_GETMINMAXINFO; only ptMaxSize and
    /// ptMaxPosition are changed here.
    /// </summary>
    public struct MINMAXINFO
    {
        public POINT ptReserved;
        public POINT ptMaxSize;
        public POINT ptMaxPosition;
        public POINT ptMinTrackSize;
        public POINT ptMaxTrackSize;
    }

    /// <summary>
    /// Loads the saved accounts first, then starts the update check, which runs on without blocking
    /// the load.
    /// </summary>
    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        RefreshAccounts();
        CheckForUpdates();
    }

    /// <summary>
    /// Returns true only after the new launcher was started and shutdown was requested;
    /// CheckForUpdates then exits the process. Every other result, whether up to date, blocked, or
    /// failed, returns false after showing the state in the version label, so the game update check
    /// goes on.
    /// </summary>
    public async Task<bool> CheckAndUpdateSelfAsync()
    {
        app_version.Text = "Version: GF-Legends " + Assembly.GetExecutingAssembly().GetName().Version.ToString();
        string versionText = "Version: GF-Legends " + Assembly.GetExecutingAssembly().GetName().Version.ToString();
        // Builds that do not update themselves stop here, after the version label is set.
        if (!BuildTarget.SelfUpdates)
        {           
            return false;
        }

        string latestVersion;
        try
        {
            // Reads the announced version from a JSON document; a network error, bad JSON or an
            // empty version field ends the attempt quietly with false.
            using (WebClient client = new WebClient())
            {
                var json = await client.DownloadStringTaskAsync(BuildTarget.LauncherVersionUrl);
                dynamic updateInfo = JsonConvert.DeserializeObject(json);
                latestVersion = updateInfo.version;
                if (string.IsNullOrEmpty(latestVersion))
                    return false;
            }
        }
        catch (Exception)
        {
            return false;
        }
        String downloadUrl = BuildTarget.LauncherNewUrl;
        // Adds the URL-escaped version as a query parameter: a URL without '?' gets "?v=" plus the
        // version, and one that already has a query gets "&v=" plus the version.
        downloadUrl += (downloadUrl.Contains("?") ? "&" : "?") + "v=" + Uri.EscapeDataString(latestVersion);
        String currentVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();

        // A record whose target this version has reached is finished and cleared.
        SelfUpdateState state = SelfUpdateGuard.Load();
        // A stored record whose target the running version has reached is finished: it is logged
        // if it had been applied, then deleted, so Decide starts from a clean state.
        if (state.Target.Length > 0 && state.ReachedBy(currentVersion))
        {
            if (state.Applied > 0)
            {
                LogInfo("Launcher self-update to " + state.Target + ": in place");
            }
            SelfUpdateGuard.Clear();
            state = new SelfUpdateState();
        }

        // Decide uses the stored failures and applied count together with both versions and the
        // current time; any result other than the three handled below goes on to download and
        // swap.
        SelfUpdateDecision decision = state.Decide(currentVersion, latestVersion, DateTime.UtcNow);
        if (decision == SelfUpdateDecision.UpToDate)
        {
            return false;
        }
        if (decision == SelfUpdateDecision.SkipAfterFailures)
        {
            app_version.Text = versionText + " (update to " + latestVersion + " failed: download the launcher again from the site)";
            return false;
        }
        if (decision == SelfUpdateDecision.BlockedAppliedButStillOld)
        {
            app_version.Text = versionText + " (update to " + latestVersion + " did not take effect: download the launcher again from the site)";
            // The status text is set on every check, but the log line and the stop message only
            // once per process.
            if (!_updateBlockedShown)
            {
                _updateBlockedShown = true;
                LogInfo($"Launcher self-update to {latestVersion}: applied {state.Applied} time(s) but {currentVersion} is still running ({Process.GetCurrentProcess().MainModule.FileName}); not updating again");
                App.ShowStopMessage(PlayerText.UpdateDidNotApply(PlayerText.Lang(null), currentVersion, latestVersion));
            }
            return false;
        }

        string baseDir = AppDomain.CurrentDomain.BaseDirectory;
        string tempFile = Path.Combine(baseDir, "norrivo_new.exe");
        // The folder is tested before downloading so that a launcher folder that cannot be written
        // never wastes a download; this failure also counts toward the retry limit.
        if (!CanWriteTo(baseDir, out string writeError))
        {
            LogInfo("Launcher self-update to " + latestVersion + ": the launcher folder is not writable (" + writeError + ")");
            SelfUpdateGuard.RecordFailure(latestVersion);
            app_version.Text = versionText + " (update to " + latestVersion + " needs a writable folder: move the game out of Program Files)";
            return false;
        }
        app_version.Text = versionText + " Last version: " + latestVersion + "... Downloading...";

        try
        {
            using (WebClient client = new WebClient())
            {
                // Asks caches not to serve a stored copy of the launcher file.
                client.Headers[HttpRequestHeader.CacheControl] = "no-cache";
                await client.DownloadFileTaskAsync(downloadUrl, tempFile);
            }
            // The downloaded launcher must carry the announced version.
            String downloadedVersion = System.Reflection.AssemblyName.GetAssemblyName(tempFile).Version.ToString();
            if (!SelfUpdateState.SameVersion(downloadedVersion, latestVersion))
            {
                throw new System.IO.InvalidDataException("downloaded launcher is " + downloadedVersion + ", expected " + latestVersion);
            }
        }
        catch (Exception ex)
        {
            LogError("Launcher self-update to " + latestVersion + ": download failed", ex);
            SelfUpdateGuard.RecordFailure(latestVersion);
            try
            {
                if (File.Exists(tempFile))
                {
                    File.Delete(tempFile);
                }
            } catch { }
            app_version.Text = versionText;
            return false;
        }

        // The swap renames the running executable aside, because a running file on Windows can be
        // renamed but not overwritten, and then moves the download into its place.
        string currentExe = Process.GetCurrentProcess().MainModule.FileName;
        string oldExe = currentExe + ".old";

        try
        {
            // File.Move fails when the target exists, so a previous .old copy is removed first.
            if (File.Exists(oldExe))
            {
                try
                {
                    File.SetAttributes(oldExe, FileAttributes.Normal);
                    File.Delete(oldExe);
                }
                catch
                {
                    // The old copy is still locked: move the running launcher aside under a unique name instead.
                    oldExe = currentExe + "." + DateTime.Now.Ticks + ".old";
                }
            }

            // From here on the running launcher lives under oldExe until the new one starts.
            File.Move(currentExe, oldExe);
            
            try 
            {
                // If moving the download into place fails, the running launcher is renamed back
                // before the error is passed on, so the launcher path is never left empty.
                File.Move(tempFile, currentExe);
            }
            catch
            {
                File.Move(oldExe, currentExe);
                throw;
            }
        }
        catch (Exception ex)
        {
            // Both rename failures end here; the download is deleted and the failure counted.
            LogError("Launcher self-update to " + latestVersion + ": could not replace " + currentExe, ex);
            SelfUpdateGuard.RecordFailure(latestVersion);
            try
            {
                if (File.Exists(tempFile))
                {
                    File.Delete(tempFile);
                }
            } catch { }
            app_version.Text = versionText;
            return false;
        }

        // Keep the record as it was before this attempt, so it can be put back if the new launcher does not start.
        SelfUpdateState beforeApply = SelfUpdateState.Parse(state.Format());
        // Saved before the new process starts, so that process can see it was started by a swap
        // and check whether it reached the target.
        state.RecordApplied(latestVersion, DateTime.UtcNow);
        SelfUpdateGuard.Save(state);
        LogInfo($"Launcher self-update to {latestVersion}: swapped in ({state.Applied}), starting it");
        try
        {
            // Let the new launcher take the single-instance hold.
            App.ReleaseSingleInstance();
            // The "--updated" argument is passed to the new launcher, which runs from the same
            // folder.
            Process.Start(new ProcessStartInfo
            {
                FileName = currentExe,
                Arguments = "--updated",
                WorkingDirectory = Path.GetDirectoryName(currentExe),
                UseShellExecute = false
            });
        }
        catch (Exception ex)
        {
            // The new launcher did not start: restore the previous copy and the previous record.
            LogError("Launcher self-update to " + latestVersion + ": the new launcher did not start", ex);
            // The record from before the swap is put back first, and the failure is then added to
            // it.
            SelfUpdateGuard.Save(beforeApply);
            SelfUpdateGuard.RecordFailure(latestVersion);
            try
            {
                // currentExe now holds the new file, so it is deleted before the old copy is moved
                // back under its name.
                File.Delete(currentExe);
                File.Move(oldExe, currentExe);
            }
            catch (Exception restoreError)
            {
                LogError("Launcher self-update: restoring the previous launcher failed", restoreError);
            }
            // This instance carries on: take the single-instance hold back.
            App.ReacquireSingleInstance();
            app_version.Text = versionText;
            return false;
        }

        // Shuts down this instance; the true result makes CheckForUpdates call Environment.Exit at
        // once.
        System.Windows.Application.Current.Shutdown();
        return true;
    }

    /// <summary>Removes what an earlier self-update left behind. Runs in the background and retries while files
    /// are still locked.</summary>
    private static void CleanupAfterSelfUpdate()
    {
        // Tries up to 15 times, one second apart, and stops at the first pass where nothing was
        // locked. The pattern "<exe name>*.old" covers both the plain .old copy and the copies
        // with a tick count in the name.
        Task.Run(async () =>
        {
            string currentExe = Process.GetCurrentProcess().MainModule.FileName;
            string folder = Path.GetDirectoryName(currentExe);
            for (int attempt = 0; attempt < 15; attempt++)
            {
                bool locked = false;
                try
                {
                    List<string> superseded = new List<string>(Directory.GetFiles(folder, Path.GetFileName(currentExe) + "*.old"));
                    superseded.Add(Path.Combine(folder, "UpdaterHelper.exe"));
                    superseded.Add(Path.Combine(folder, "UpdaterHelper.exe.download"));
                    if (attempt == 0)
                    {
                        // A leftover download of an earlier swap, only on the first pass.
                        superseded.Add(Path.Combine(folder, "norrivo_new.exe"));
                    }
                    foreach (string candidate in superseded)
                    {
                        if (File.Exists(candidate))
                        {
                            try
                            {
                                File.SetAttributes(candidate, FileAttributes.Normal);
                                File.Delete(candidate);
                            }
                            catch
                            {
                                locked = true;
                            }
                        }
                    }
                }
                catch { }
                if (!locked)
                {
                    return;
                }
                await Task.Delay(1000);
            }
        });
    }

    /// <summary>
    /// Proves write, rename and delete rights by using a probe file; on failure it returns the
    /// exception message and tries to remove whichever probe name was left.
    /// </summary>
    private static bool CanWriteTo(string dir, out string error)
    {
        error = null;
        string probe = Path.Combine(dir, "launcher_write_test.tmp");
        try
        {
            File.WriteAllText(probe, "x");
            // The swap renames files, so the folder has to allow a rename too, not just a write.
            File.Move(probe, probe + "2");
            File.Delete(probe + "2");
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            try { if (File.Exists(probe)) File.Delete(probe); } catch { }
            try { if (File.Exists(probe + "2")) File.Delete(probe + "2"); } catch { }
            return false;
        }
    }
    /// <summary>Stores the launcher self-update record in the local application data folder, with a file beside
    /// the launcher as fallback.</summary>
    private static class SelfUpdateGuard
    {
        private const string FileName = "selfupdate.txt";

        /// <summary>
        /// Null when the local application data folder cannot be resolved; Load, Save and Clear
        /// then use only the file beside the launcher.
        /// </summary>
        private static string AppDataPath
        {
            get
            {
                try
                {
                    string folder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                    return string.IsNullOrEmpty(folder) ? null : Path.Combine(folder, "GF Legends Launcher", FileName);
                }
                catch
                {
                    return null;
                }
            }
        }

        private static string ExeDirPath
        {
            get => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "launcher_selfupdate.txt");
        }

        /// <summary>
        /// The first location that has a file and can be read wins; a read or parse error moves on
        /// to the next one, and a fresh empty state is returned when neither works.
        /// </summary>
        public static SelfUpdateState Load()
        {
            foreach (string path in new[] { AppDataPath, ExeDirPath })
            {
                try
                {
                    if (path != null && File.Exists(path))
                    {
                        return SelfUpdateState.Parse(File.ReadAllText(path));
                    }
                }
                catch { }
            }
            return new SelfUpdateState();
        }

        // Writes the given state and keeps a single copy; when the application data folder cannot be written,
        // the launcher folder is used instead.
        public static void Save(SelfUpdateState s)
        {
            string text = s.Format();
            try
            {
                string path = AppDataPath;
                if (path != null)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    File.WriteAllText(path, text);
                    // The fallback copy is dropped only after the main copy was written.
                    try
                    {
                        if (File.Exists(ExeDirPath))
                        {
                            File.Delete(ExeDirPath);
                        }
                    }
                    catch { }
                    return;
                }
            }
            catch { }
            try
            {
                File.WriteAllText(ExeDirPath, text);
            }
            catch { }
        }

        public static void Clear()
        {
            foreach (string path in new[] { AppDataPath, ExeDirPath })
            {
                try
                {
                    if (path != null && File.Exists(path))
                    {
                        File.Delete(path);
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Reads the record, adds the failure, and writes it back, so failures add up across
        /// launches. Every failure at or past MaxFailures is logged with the wait time.
        /// </summary>
        public static void RecordFailure(string target)
        {
            SelfUpdateState s = Load();
            int count = s.RecordFailure(target, DateTime.UtcNow);
            Save(s);
            if (count >= SelfUpdateState.MaxFailures)
            {
                LogInfo($"Launcher self-update to {target} failed {count} times: not retrying for {SelfUpdateState.RetryAfter.TotalHours:0} h");
            }
        }
    }

    private void Grid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
        DragMove();
    }

    private void BtnMinimize_Click(object sender, RoutedEventArgs e)
    {
        WindowState = WindowState.Minimized;
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e)
    {
        ExitApplicationBtn();
    }

    /// <summary>
    /// Starts the game with the fixed argument string while the last check is still valid, and
    /// otherwise runs a new check. The catch turns a Process.Start error thrown by LaunchGame into
    /// the "not found" message.
    /// </summary>
    private void PlayButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (lastCheckedForUpdates > DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())
                LaunchGame("EasyFun");
            else
                CheckForUpdates();
        }
        catch
        {
            System.Windows.MessageBox.Show("The executable at \"" + exeRun + "\" was not found.");
        }
    }

    /// <summary>
    /// Computed on every access, so it follows exeRun after a server tile changes it.
    /// </summary>
    private static string GameExePath => System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exeRun);
    private static bool IsGameInstalled => System.IO.File.Exists(GameExePath);
    
    /// <summary>
    /// Order: the executable must exist, a game language must be chosen, the connect files get the
    /// server address, the stored renderer is written, and only then is the client started and the
    /// launcher minimized. An error from Process.Start goes to the caller's catch.
    /// </summary>
    private void LaunchGame(string arguments)
    {
        string exePath = GameExePath;
        if (!System.IO.File.Exists(exePath))
        {
            // Nothing is installed, so the next Play has to check for updates again.
            lastCheckedForUpdates = 0;
            DL_TextPlaceholder.Text = "The game is not downloaded yet. Press Play to check for updates and download it.";
            return;
        }
        if (!AskGameLanguageIfNeeded())
        {
            // The player closed the language choice: nothing is started.
            DL_TextPlaceholder.Text = "Choose the game language to start playing.";
            return;
        }

        // Point the game client at the selected server.
        WriteServerAddress(Path.GetDirectoryName(exePath), useLocalServer ? LOCAL_SERVER_ADDRESS : LIVE_SERVER_ADDRESS);

        // Write the stored graphics engine choice before the game starts.
        try
        {
            // A renderer that cannot be written is logged, but the game still starts.
            if (!GameRenderer.Apply(GameRenderer.Stored(), false))
            {
                LogInfo("Could not write the graphics engine to custom.ini");
            }
        }
        catch (Exception ex)
        {
            LogError("Could not apply the graphics engine", ex);
        }

        Process.Start(new ProcessStartInfo
        {
            FileName = exePath,
            Arguments = arguments ?? "",
            WorkingDirectory = Path.GetDirectoryName(exePath),
            UseShellExecute = true
        });
        WindowState = WindowState.Minimized;
    }

    /// <summary>
    /// Shows "Unzipping" with one to three spaced dots changing every 450 ms. The count steps 1, 2,
    /// 3, 1: from 3, (3 % 3) + 1 = 1. Joining the characters with spaces turns "..." into ". . .".
    /// </summary>
    public void StartUnzipDots()
    {
        DL_FileName.Text = "";
        _unzipDots = 1;
        DL_FileNamePreFix.Text = "Unzipping .";

        if (_unzipDotsTimer == null)
        {
            _unzipDotsTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(450) };
            _unzipDotsTimer.Tick += (s, e) =>
            {
                _unzipDots = (_unzipDots % 3) + 1;
                DL_FileNamePreFix.Text = "Unzipping " + string.Join(" ", new string('.', _unzipDots).ToCharArray());
            };
        }

        _unzipDotsTimer.Start();
    }

    /// <summary>
    /// Stops the timer but keeps it, so the next StartUnzipDots reuses the same timer and handler.
    /// </summary>
    public void StopUnzipDots()
    {
        _unzipDotsTimer?.Stop();
    }

    /// <summary>
    /// Opens the language choice when the game is installed and no language has been picked yet. Returns false when the
    /// player closed the dialog without choosing.
    /// </summary>
    public bool AskGameLanguageIfNeeded() {
        // With no game installed there is nothing to set up, so the launch is allowed. ShowDialog
        // returns null or false when the dialog is closed without choosing, and both give false.
        if (!IsGameInstalled || GameLanguage.WasPicked) return true;
        var dialog = new LanguageWindow { Owner = this };
        return dialog.ShowDialog() == true;
    }

    /// <summary>
    /// Rewrites every host,port line in both connect files. Only connect.ini is created when it is
    /// missing; a missing connects.ini is skipped. A file is rewritten only when a line actually
    /// changed, and it is then saved with CRLF endings and a final CRLF.
    /// </summary>
    private static void WriteServerAddress(string clientDir, string address)
    {
        // Latin-1 keeps every other byte unchanged when the Server line is rewritten
        var latin1 = Encoding.GetEncoding(28591);
        foreach (string name in new[] { "connect.ini", "connects.ini" })
        {
            string path = Path.Combine(clientDir, name);
            try
            {
                if (!File.Exists(path))
                {
                    if (name == "connect.ini") File.WriteAllText(path, "Server=" + address + "\r\n", latin1);
                    continue;
                }

                string[] lines = File.ReadAllLines(path, latin1);
                bool changed = false;
                for (int i = 0; i < lines.Length; i++)
                {
                    Match m = ServerLineRegex.Match(lines[i]);
                    if (!m.Success) continue;
                    string replaced = m.Groups[1].Value + address;
                    // Equal lines stay untouched, so a file already holding the address is not
                    // written again.
                    if (replaced != lines[i]) { lines[i] = replaced; changed = true; }
                }
                if (changed) File.WriteAllText(path, string.Join("\r\n", lines) + "\r\n", latin1);
            }
            catch (Exception) { /* Leave the client's existing connect file alone if it's locked or unreadable */ }
        }
    }

    
    /// <summary>
    /// The placeholder is shown only when the account store returns no entries.
    /// </summary>
    private void RefreshAccounts() {
        var accounts = AccountStore.Load();
        AccountsList.ItemsSource = accounts;
        AccountsEmpty.Visibility = accounts.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void BtnAddAccount_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new AddAccountWindow { Owner = this };
        if (dialog.ShowDialog() == true) RefreshAccounts();
    }

    private void BtnRemoveAccount_Click(object sender, RoutedEventArgs e)
    {
        // Marks the click as handled so it does not also reach the list item under the button.
        e.Handled = true;
        // The login comes from the button's Tag; a button without a login does nothing.
        string login = (sender as FrameworkElement)?.Tag as string;
        if (string.IsNullOrEmpty(login)) return;
        if (MessageBox.Show("Remove the saved account \"" + login + "\"?", "Accounts",
            MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
        {
            try
            {
                AccountStore.Remove(login);
            }
            catch (Exception ex)
            {
                // The saved accounts file could not be read, so it is left as it is.
                MessageBox.Show("The saved accounts could not be read: " + ex.Message, "Accounts",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            RefreshAccounts();
        }
    }

    private void AccountsList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Finds the list item under the click; a double-click on empty list space or the scrollbar
        // finds none and is ignored.
        var container = ItemsControl.ContainerFromElement(AccountsList, e.OriginalSource as DependencyObject) as ListBoxItem;
        if (!(container?.DataContext is SavedAccount account)) return;

        // A null password means the saved secret could not be read for this Windows user, so
        // nothing is launched.
        string password = AccountStore.GetPassword(account);
        if (password == null)
        {
            MessageBox.Show("The password saved for \"" + account.Login + "\" can't be read on this Windows user. Remove the account and save it again.",
                "Accounts", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        _pendingLaunchArgs = "EasyFun -a " + account.Login + " -p " + password;
        _pendingLaunchLogin = account.Login;

        // Each branch leaves the pending login to whatever runs next: a running check calls
        // ContinuePendingLaunch when it ends, a visible Update button starts the download now, a
        // recent check launches now, an older one is checked again, and a running download
        // launches through OnDownloadsFinished.
        bool checkedRecently = lastCheckedForUpdates > DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        
        if (_isCheckingForUpdates)
        {
            DL_TextPlaceholder.Text = "Checking for updates before logging in as " + account.Login + "...";
        }
        else if (UpdateButton.IsEnabled && UpdateButton.Visibility == Visibility.Visible)
        {
            ContinuePendingLaunch(true);
        }
        else if (StartButton.IsEnabled && checkedRecently)
        {
            ContinuePendingLaunch(false);
        }
        else if (StartButton.IsEnabled)
        {
            DL_TextPlaceholder.Text = "Checking for updates before logging in as " + account.Login + "...";
            CheckForUpdates();
        }
        else if (_isDownloading)
        {
            DL_TextPlaceholder.Text = "Finishing the update, then logging in as " + account.Login + "...";
        }
        else
        {
            DL_TextPlaceholder.Text = "Checking for updates before logging in as " + account.Login + "...";
            CheckForUpdates();
        }
    }

    /// <summary>
    /// With updates it only starts the download and keeps the pending login for
    /// OnDownloadsFinished. Without updates it clears the pending fields before launching, so a
    /// pending login is launched at most once.
    /// </summary>
    public void ContinuePendingLaunch(bool updatesAvailable)
    {
        if (_pendingLaunchArgs == null) return;

        if (updatesAvailable)
        {
            DL_TextPlaceholder.Text = "Updating before logging in as " + _pendingLaunchLogin + "...";
            UpdateButton_Click(UpdateButton, new RoutedEventArgs());
            return;
        }

        string args = _pendingLaunchArgs;
        _pendingLaunchArgs = null;
        _pendingLaunchLogin = null;
        try
        {
            LaunchGame(args);
        }
        catch
        {
            System.Windows.MessageBox.Show("The executable at \"" + exeRun + "\" was not found.");
        }
    }

    /// <summary>
    /// The Downloader gets this window so it can update the status and controls; the catch clears
    /// the pending login before OnDownloadsFinished, so a failed update never starts the game.
    /// </summary>
    private async void UpdateButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            _isDownloading = true;
            Downloader downloader = new Downloader(this);
            await downloader.CreateDownloadList();
            await downloader.DownloadUpdatesAsync();
        }
        catch (Exception ex)
        {
            // a failed update starts no pending login on incomplete files
            LogError("Update failed", ex);
            DL_TextPlaceholder.Text = "The update failed (" + RootMessage(ex) + ").";
            _pendingLaunchArgs = null;
            _pendingLaunchLogin = null;
            OnDownloadsFinished();
        }
    }

    /// <summary>
    /// Clears the download flag and then lets a waiting login go ahead with no further update.
    /// </summary>
    public void OnDownloadsFinished()
    {
        _isDownloading = false;
        ContinuePendingLaunch(false);
    }

    public void PerformRepair()
    {
        PerformFullCheck();
    }

    /// <summary>
    /// Requests a verification of every game file against the server's list, then checks for updates.
    /// </summary>
    public void PerformFullCheck()
    {
        Downloader.FullCheckRequested = true;
        DL_TextPlaceholder.Text = "Verifying game files...";
        CheckForUpdates();
    }

    /// <summary>
    /// The snapshot of FullCheckRequested is what lets the finally block see a verification asked
    /// for during this run. Example: with no marker file, CheckForceDeleteAsync calls
    /// PerformRepair, which sets the flag and calls CheckForUpdates; that call returns at the
    /// guard, and the finally block then queues a new check that does the verification.
    /// </summary>
    private async void CheckForUpdates()
    {
        if (_isCheckingForUpdates) return;
        _isCheckingForUpdates = true;
        bool fullCheckAlreadyPending = Downloader.FullCheckRequested;

        try
        {
            // A successful self-update ends the process at once, skipping the game update check.
            if (await CheckAndUpdateSelfAsync())
            {
                Environment.Exit(0);
                return;
            }

            // May request a full verification; the repeat check is queued by the finally block
            // below.
            await CheckForceDeleteAsync();

            StartButton.IsEnabled = false;

            Downloader downloader = new Downloader(this);

            SPDLPlaceholder.Visibility = Visibility.Visible;
            DL_TextPlaceholder.Text = "Checking for new updates.";

            UpdateButton.Visibility = Visibility.Hidden;
            StartButton.Visibility = Visibility.Hidden;

            // The server tiles are disabled only after this one-second pause, then re-enabled in
            // each branch below.
            await Task.Delay(1000);
            Play_Main.IsEnabled = false;
            Play_Test.IsEnabled = false;

            bool updateAvailable = await downloader.IsNewUpdateAvailableAsync();

            if (updateAvailable)
            {
                StartButton.IsEnabled = false;
                StartButton.Visibility = Visibility.Hidden;
                UpdateButton.IsEnabled = true;
                UpdateButton.Visibility = Visibility.Visible;
                Play_Main.IsEnabled = true;
                Play_Test.IsEnabled = true;
                DL_TextPlaceholder.Text = "Updates are available!";
            }
            else
            {
                StartButton.IsEnabled = true;
                StartButton.Visibility = Visibility.Visible;
                UpdateButton.IsEnabled = false;
                UpdateButton.Visibility = Visibility.Hidden;
                Play_Main.IsEnabled = true;
                Play_Test.IsEnabled = true;
                // The status text depends on whether the server had a file list and whether the
                // game is already installed.
                DL_TextPlaceholder.Text = Downloader.FileListAvailable
                    ? "Your game is up to date. You can now start the game."
                    : IsGameInstalled
                        ? "No update list on the server yet. Playing with your current files."
                        : "The update server has no game files yet. Press Play to try again later.";
            }

            // Example: a check at 1,000,000 ms stores 1,600,000. With no file list and no
            // installed game it stores 0, so the next Play checks again.
            lastCheckedForUpdates = (!Downloader.FileListAvailable && !IsGameInstalled)
                ? 0
                : DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + 600000; // the result holds for 10 minutes; with no
                                                                          // file list and no game, the next Play
                                                                          // checks again.

            _isCheckingForUpdates = false;

            // Hands the result to a waiting login; this does nothing when no login is pending.
            ContinuePendingLaunch(updateAvailable);
        }
        catch (Exception ex)
        {
            string reason = RootMessage(ex);
            LogError("Update check failed", ex);
            StartButton.IsEnabled = true;
            StartButton.Visibility = Visibility.Visible;
            UpdateButton.IsEnabled = false;
            UpdateButton.Visibility = Visibility.Hidden;
            Play_Main.IsEnabled = true;
            _isCheckingForUpdates = false;
            // With a game installed, the player may start the current files and the result holds
            // for one minute; without a game the waiting login is dropped.
            if (IsGameInstalled)
            {
                DL_TextPlaceholder.Text = "Could not check for updates (" + reason + "). You can still start the game.";
                // Example: a failed check at 1,000,000 ms stores 1,060,000, so Play starts the
                // game until then.
                lastCheckedForUpdates = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + 60000; // 1 minute back-off
                ContinuePendingLaunch(false);
            }
            else
            {
                DL_TextPlaceholder.Text = "Could not reach the update server (" + reason + "). Press Play to try again.";
                lastCheckedForUpdates = 0; // there is nothing to start with yet, so the next Play must check again
                _pendingLaunchArgs = null;
                _pendingLaunchLogin = null;
            }
        }
        finally
        {
            // Cleared again here because the guard must be released on every path, including a
            // return after a self-update.
            _isCheckingForUpdates = false;

            // A verification requested while this check ran is started now.
            if (Downloader.FullCheckRequested && !fullCheckAlreadyPending)
                Dispatcher.BeginInvoke(new Action(CheckForUpdates));
        }
    }

    // The innermost exception message, for a short status line.
    private static string RootMessage(Exception ex)
    {
        while (ex.InnerException != null) ex = ex.InnerException;
        return ex.Message.Trim().TrimEnd('.');
    }

    // Diagnostics go to launcher.log next to the .exe.
    internal static void LogError(string what, Exception ex)
    {
        LogInfo(string.Format("{0}: {1}\r\n", what, ex));
    }

    /// <summary>
    /// Every line carries a timestamp and the launcher version; a write error is ignored, so
    /// logging never stops the caller.
    /// </summary>
    internal static void LogInfo(string line)
    {
        try
        {
            File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "launcher.log"),
                string.Format("[{0:yyyy-MM-dd HH:mm:ss}] v{1} {2}\r\n", DateTime.Now, Assembly.GetExecutingAssembly().GetName().Version, line));
        }
        catch { }
    }

    /// <summary>
    /// A missing marker or a false force_deleted flag requests a verification and then writes the
    /// flag as true, so this runs once per launcher folder. Unreadable JSON or a value that cannot
    /// be cast lands in the empty catch and requests nothing.
    /// </summary>
    private async Task<bool> CheckForceDeleteAsync()
    {
        try
        {
            string filePath = FORCE_DELETE_CHECK_PATH;
            if (File.Exists(filePath))
            {
                string jsonString = await Task.Run(() => File.ReadAllText(filePath));
                dynamic data = JsonConvert.DeserializeObject(jsonString);

                // A missing force_deleted field gives null, which becomes false and requests the
                // verification.
                if (!(bool)(data.force_deleted ?? false))
                {
                    PerformRepair();
                    await UpdateForceDeleteStatusAsync(true);
                    return true;
                }
            }
            else
            {
                PerformRepair();
                await UpdateForceDeleteStatusAsync(true);
                return true;
            }
        }
        catch (Exception) { }
        return false;
    }

    /// <summary>
    /// Stores only the force_deleted flag, replacing the file; a write error is ignored, so the
    /// verification is requested again on the next check.
    /// </summary>
    private async Task UpdateForceDeleteStatusAsync(bool status)
    {
        try
        {
            var data = new { force_deleted = status };
            string jsonData = JsonConvert.SerializeObject(data);
            
            await Task.Run(() => 
            {
                File.WriteAllText(FORCE_DELETE_CHECK_PATH, jsonData);
            });
        }
        catch (Exception) { }
    }

    private void BtnHome_Click(object sender, RoutedEventArgs e) {
        // Each link comes from the application settings, and a failure to open it is ignored.
        try { Process.Start(Drasavex.Properties.Settings.Default.HomeUrl); } catch { }
    }
    private void BtnDownloads_Click(object sender, RoutedEventArgs e) {
        try { Process.Start(Drasavex.Properties.Settings.Default.DownloadsUrl); } catch { }
    }
    private void BtnSupport_Click(object sender, RoutedEventArgs e) {
        try { Process.Start(Drasavex.Properties.Settings.Default.SupportUrl); } catch { }
    }
    private void BtnForum_Click(object sender, RoutedEventArgs e) {
        try { Process.Start(Drasavex.Properties.Settings.Default.ForumUrl); } catch { }
    }
    private void BtnDiscord_Click(object sender, RoutedEventArgs e) {
        try { Process.Start(Drasavex.Properties.Settings.Default.DiscordUrl); } catch { }
    }
    private void BtnInstagram_Click(object sender, RoutedEventArgs e) {
        try { Process.Start(Drasavex.Properties.Settings.Default.InstagramUrl); } catch { }
    }
    private void BtnFacebook_Click(object sender, RoutedEventArgs e) {
        try { Process.Start(Drasavex.Properties.Settings.Default.FacebookUrl); } catch { }
    }
    private void BtnWhatsapp_Click(object sender, RoutedEventArgs e) {
        try { Process.Start(Drasavex.Properties.Settings.Default.WhatsappUrl); } catch { }
    }
    private void BtnTelegram_Click(object sender, RoutedEventArgs e) {
        try { Process.Start(Drasavex.Properties.Settings.Default.TelegramUrl); } catch { }
    }
    private void BtnTwitch_Click(object sender, RoutedEventArgs e) {
        try { Process.Start(Drasavex.Properties.Settings.Default.TwitchUrl); } catch { }
    }
    private void BtnYoutube_Click(object sender, RoutedEventArgs e) {
        try { Process.Start(Drasavex.Properties.Settings.Default.YoutubeUrl); } catch { }
    }
    private void BtnSettings_Click(object sender, RoutedEventArgs e) {
        // Open the settings popup
        var dlg = new SettingsWindow(Downloader.MAX_THREADS, Properties.Settings.Default.UiScale, Properties.Settings.Default.SpeedAverage);
        dlg.Owner = this;
        bool? result = dlg.ShowDialog();
        if (result == true) {
            // The thread count is a static on Downloader and takes effect for later downloads.
            Downloader.MAX_THREADS = dlg.SelectedThreads;
            // Compared with a tolerance because the scale is a double; an unchanged scale is
            // neither saved nor applied again.
            if (Math.Abs(dlg.SelectedUiScale - Properties.Settings.Default.UiScale) > 0.001)
                SaveUiScale(dlg.SelectedUiScale); // SaveUiScale also applies and persists it
            // The speed-average setting is saved only when it changed.
            if (dlg.SelectedSpeedAverage != Properties.Settings.Default.SpeedAverage) {
                Properties.Settings.Default.SpeedAverage = dlg.SelectedSpeedAverage;
                Properties.Settings.Default.Save();
            }
        }
    }

    private void Play_Origins_Click(object sender, RoutedEventArgs e)
    {
    }
    
    /// <summary>
    /// Waits for the server status to refresh before selecting this tile. The download and
    /// modified-time lists are reset so the check that follows builds them for this server's file
    /// list.
    /// </summary>
    private async void Play_Main_Click(object sender, RoutedEventArgs e)
    {
        await Play_Main.RefreshServerStatus();
        
        Play_Main.IsSelected = true;
        Play_Test.IsSelected = false;
        Play_Origins.IsSelected = false;
        Play_Local.IsSelected = false;
        Play_Local2.IsSelected = false;

        useLocalServer = false;

        JSONLib.api_type_key = BuildTarget.FileListApiType;
        exeRun = Downloader.GetGameExeRelativePath();
        app_selected.Text = "Selected: Legends" + BuildTarget.Label;
        Downloader.DownloadData.DownloadList = new List<KeyValuePair<string, string>>();
        Downloader.DownloadData.ModifiedTimeList = new List<KeyValuePair<string, long>>();
        Downloader.GameFilesFolderUrl = BuildTarget.GameFilesFolderUrl;

        CheckForUpdates();
    }

    private void Play_Test_Click(object sender, RoutedEventArgs e)
    {
        // Only shows the message and marks the tile; no server, path or update check changes here.
        System.Windows.MessageBox.Show("Connecting to Test Server...");

        Play_Main.IsSelected = false;
        Play_Test.IsSelected = true;
        Play_Origins.IsSelected = false;
        Play_Local.IsSelected = false;
        Play_Local2.IsSelected = false;
        app_selected.Text = "Selected: Test";
    }

    /// <summary>
    /// Same setup as the main tile, but the local address will be written into the connect files
    /// and the server status is not refreshed.
    /// </summary>
    private void Play_Local_Click(object sender, RoutedEventArgs e)
    {
        Play_Main.IsSelected = false;
        Play_Test.IsSelected = false;
        Play_Origins.IsSelected = false;
        Play_Local.IsSelected = true;
        Play_Local2.IsSelected = false;

        useLocalServer = true;

        JSONLib.api_type_key = BuildTarget.FileListApiType;
        exeRun = Downloader.GetGameExeRelativePath();
        app_selected.Text = "Selected: Local Host";
        Downloader.DownloadData.DownloadList = new List<KeyValuePair<string, string>>();
        Downloader.DownloadData.ModifiedTimeList = new List<KeyValuePair<string, long>>();
        Downloader.GameFilesFolderUrl = BuildTarget.GameFilesFolderUrl;

        CheckForUpdates();
    }

    private void Play_Local2_Click(object sender, RoutedEventArgs e)
    {
    }
    
    /// <summary>The working area of the monitor the window is on (not the whole desktop), in device-independent units.
    /// Falls back to the primary monitor's work area.</summary>
    private System.Windows.Rect CurrentWorkArea()
    {
        System.Windows.Rect area = System.Windows.SystemParameters.WorkArea;
        try
        {
            IntPtr hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            PresentationSource source = PresentationSource.FromVisual(this);
            if (hwnd != IntPtr.Zero && source != null && source.CompositionTarget != null)
            {
                System.Drawing.Rectangle wa = SWF.Screen.FromHandle(hwnd).WorkingArea; // physical pixels
                // Convert device pixels to WPF device-independent units with the window's DPI transform
                Matrix m = source.CompositionTarget.TransformFromDevice;
                area = new System.Windows.Rect(wa.Left * m.M11, wa.Top * m.M22, wa.Width * m.M11, wa.Height * m.M22);
            }
        }
        catch { }
        return area;
    }

    /// <summary>Current UI scale (the LayoutTransform factor applied to the whole window).</summary>
    public double CurrentUiScale => UiScale.ScaleX;

    /// <summary>Applies a UI scale. <paramref name="setting"/> is the saved preference: 0 = auto/fit (scale to 100% when it
    /// fits, or shrink to fit the screen), otherwise the factor clamped to the screen size, keeping a 24 px margin.
    /// The scale never goes below 0.5.</summary>
    public void ApplyUiScale(double setting, bool recenter = true)
    {
        // Example: a 1366x728 work area gives (1366 - 24) / 1280 = 1.05 and (728 - 24) / 800 =
        // 0.88, so the maximum is 0.88. A setting of 0 or 1.25 then gives 0.88, and a very small
        // screen is raised to 0.5 even if the window no longer fits.
        System.Windows.Rect area = CurrentWorkArea();
        double maxScale = Math.Min((area.Width - SCREEN_MARGIN) / DESIGN_W, (area.Height - SCREEN_MARGIN) / DESIGN_H);
        double scale = setting <= 0 ? Math.Min(1.0, maxScale) : Math.Min(setting, maxScale);
        scale = Math.Max(0.5, scale);

        UiScale.ScaleX = scale;
        UiScale.ScaleY = scale;

        // Centering waits until layout has run at Loaded priority, so ActualWidth and ActualHeight
        // reflect the new scale; Math.Max keeps a window larger than the screen at the work area's
        // top left.
        if (recenter && IsLoaded)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                System.Windows.Rect wa = CurrentWorkArea();
                Left = wa.Left + Math.Max(0, (wa.Width - ActualWidth) / 2);
                Top = wa.Top + Math.Max(0, (wa.Height - ActualHeight) / 2);
            }), System.Windows.Threading.DispatcherPriority.Loaded);
        }
    }

    /// <summary>Saves the UI scale preference and applies it (and re-centers the window).</summary>
    public void SaveUiScale(double setting)
    {
        // Saves the raw preference, including 0 for auto, while ApplyUiScale may show a smaller
        // clamped value.
        Properties.Settings.Default.UiScale = setting;
        Properties.Settings.Default.Save();
        ApplyUiScale(setting);
    }

    /// <summary>
    /// Moves from the scale actually shown to the next step above or below, with a 0.001 tolerance.
    /// Example: at a fitted 0.88, up picks 0.9 and down picks 0.8; at 1.25 up finds nothing, so
    /// nothing is saved.
    /// </summary>
    private void StepUiScale(int dir)
    {
        double cur = CurrentUiScale;
        double next = cur;
        if (dir > 0)
        {
            foreach (double s in UI_SCALE_STEPS) if (s > cur + 0.001) { next = s; break; }
        }
        else
        {
            for (int i = UI_SCALE_STEPS.Length - 1; i >= 0; i--) if (UI_SCALE_STEPS[i] < cur - 0.001) { next = UI_SCALE_STEPS[i]; break; }
        }
        if (Math.Abs(next - cur) > 0.001)
            SaveUiScale(next);
    }

    private void Window_PreviewMouseWheel(object sender, MouseWheelEventArgs e) {
        // Only Ctrl plus the wheel changes the scale; other wheel use passes through to the
        // controls.
        if ((Keyboard.Modifiers & ModifierKeys.Control) != ModifierKeys.Control) return;
        StepUiScale(e.Delta > 0 ? 1 : -1);
        e.Handled = true;
    }

    private void Trigger_Local(object sender, KeyEventArgs e)
    {
        // Requires Ctrl alone, without Alt or Shift, so Ctrl+Alt+Shift+K below is not taken as a
        // scale key. Ctrl+0 saves the setting 0, which means fit to screen.
        if ((Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Alt | ModifierKeys.Shift)) == ModifierKeys.Control)
        {
            if (e.Key == Key.OemPlus || e.Key == Key.Add) { StepUiScale(1); e.Handled = true; return; }
            if (e.Key == Key.OemMinus || e.Key == Key.Subtract) { StepUiScale(-1); e.Handled = true; return; }
            if (e.Key == Key.D0 || e.Key == Key.NumPad0) { SaveUiScale(0); e.Handled = true; return; }
        }

        // Outside live builds, Ctrl+Alt+Shift+K shows the local server tile.
        if (!BuildTarget.IsLive && // not on live
            e.Key == Key.K &&
            (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control &&
            (Keyboard.Modifiers & ModifierKeys.Alt) == ModifierKeys.Alt &&
            (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift)
        {
            Play_Local.Visibility = Visibility.Visible;
            e.Handled = true;
        }
    }

    // Borderless window: dragging the background moves it like a titlebar would.
    private void DragArea_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed)
            DragMove();
    }

    /// <summary>
    /// DragMove works only while the left button is down, so the state is checked first.
    /// </summary>
    private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed)
            DragMove();
    }
}
