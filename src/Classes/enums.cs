/*
 * Declares three enums; each is a plain list of named values, numbered from 0 by default.
 */
namespace Drasavex.Classes
{
    public enum GameEnvironment
    {
        Live,
        Dev,
    }

    public enum SelfUpdateDecision
    {
        UpToDate,
        Update,
        SkipAfterFailures,
        BlockedAppliedButStillOld,
    }
}

namespace Drasavex.New_Controls
{
    public enum OnlineStatus
    {
        Online,
        GMOnly,
        Offline,
        Automatic,
    }
}
