/*
 * Starts the launcher, but only when it is not running from a temporary or archive-tool folder. It
 * keeps a single running copy through a named mutex. A later start sets a named event and quits,
 * and a thread-pool wait on that event moves to the UI dispatcher to bring the first copy's window
 * forward. Other code can give up and take back the mutex through ReleaseSingleInstance and
 * ReacquireSingleInstance.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Windows;
using Drasavex.Classes;

namespace Drasavex
{
    public partial class App : Application
    {
        // One launcher at a time: a second start only brings the running one to the front.
        private const string SingleInstanceName = "Drasavex.Launcher.SingleInstance";
        private const string BringToFrontName = "Drasavex.Launcher.BringToFront";

        private static Mutex _singleInstance;

        static App()
        {
            // litedb, newtonsoft.json and system.buffers come from the exe's own resources when they are not beside it
            Costura.AssemblyLoader.Attach();
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            string exePath = Process.GetCurrentProcess().MainModule.FileName;
            // ArchiveReason gives null for an ordinary folder and otherwise a text naming the
            // folder. That text only goes to the log; the player sees the localized message.
            string reason = LaunchLocation.ArchiveReason(exePath, LaunchLocation.TempRoots());
            if (reason != null)
            {
                LauncherWindow.LogInfo("Started " + reason + ": " + exePath);
                ShowStopMessage(PlayerText.RunFromArchive(PlayerText.Lang(null)));
                Shutdown();
                return;
            }

            // The event is created or opened before the mutex check, so a second copy sets the
            // same named event the first one waits on. AutoReset makes each Set wake the wait
            // once.
            var bringToFront = new EventWaitHandle(false, EventResetMode.AutoReset, BringToFrontName);
            if (!TakeSingleInstance())
            {
                bringToFront.Set();
                Shutdown();
                return;
            }
            // A timeout of -1 waits forever, and executeOnlyOnce false keeps the wait registered,
            // so every later start brings the window forward again. The callback runs on a pool
            // thread, so it uses BeginInvoke to reach the window.
            ThreadPool.RegisterWaitForSingleObject(bringToFront, (state, timedOut) =>
                Dispatcher.BeginInvoke(new Action(() => (MainWindow as LauncherWindow)?.BringToFront())), null, -1, false);

            new LauncherWindow().Show();
        }

        public static void ShowStopMessage(string text)
        {
            MessageBox.Show(text, PlayerText.Title, MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        private static bool TakeSingleInstance()
        {
            _singleInstance = new Mutex(false, SingleInstanceName);
            try
            {
                // WaitOne(0) tries without blocking and gives false at once when another launcher
                // holds the mutex.
                if (_singleInstance.WaitOne(0)) return true;
            }
            catch (AbandonedMutexException)
            {
                // the launcher that held it ended without letting go: the hold is ours now
                return true;
            }
            // On failure the handle is dropped and _singleInstance stays null, so
            // ReleaseSingleInstance then does nothing.
            _singleInstance.Dispose();
            _singleInstance = null;
            return false;
        }

        public static void ReleaseSingleInstance()
        {
            if (_singleInstance == null) return;
            // ReleaseMutex throws unless it runs on the thread that took the mutex.
            _singleInstance.ReleaseMutex();
            _singleInstance.Dispose();
            _singleInstance = null;
        }

        public static void ReacquireSingleInstance()
        {
            // The result is not looked at; when the take fails, _singleInstance stays null.
            TakeSingleInstance();
        }
    }
}
