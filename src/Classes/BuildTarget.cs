using Drasavex.Properties;

namespace Drasavex.Classes
{
    // What this build of the launcher serves: the live game or the dev one.
    public static class BuildTarget
    {
        public const GameEnvironment Target = GameEnvironment.Live;

        public static bool IsLive => Target == GameEnvironment.Live;

        // Shown behind the game's name on a dev build
        public static string Label => IsLive ? "" : " Dev";

        // api types the launcher API answers for this target
        public static string StatusApiType => IsLive ? "server_live_status" : "server_dev_status";
        public static string FileListApiType => IsLive ? "files_list" : "files_list_dev";

        // only the live launcher replaces itself with the published one
        public static bool SelfUpdates => IsLive;
        public static bool UsePacks => true;

        public static string ServerAddress => Settings.Default.GameServerAddress;
        public static string GameFilesFolderUrl => Settings.Default.GameFilesFolderUrl;
        public static string PacksUrl => Settings.Default.PacksUrl;
        public static string LauncherVersionUrl => Settings.Default.LauncherVersionUrl;
        public static string LauncherNewUrl => Settings.Default.LauncherNewUrl;
    }
}
