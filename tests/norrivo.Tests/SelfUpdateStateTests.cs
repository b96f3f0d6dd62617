/*
 * Checks SelfUpdateState, which decides whether the launcher updates itself to a served version.
 * It holds back a target after repeated failures or after applies that left the old version
 * running, and it stores its counters as a pipe-separated line.
 */
using System;
using Drasavex.Classes;
using Xunit;

namespace norrivo.Tests
{
    public class SelfUpdateStateTests
    {
        /// <summary>
        /// A fixed UTC instant keeps the hour and day windows exact.
        /// </summary>
        private static readonly DateTime Now = new DateTime(2026, 12, 1, 12, 0, 0, DateTimeKind.Utc);

        [Fact]
        public void DecideUpdatesOnlyToANewerParsableVersion()
        {
            var state = new SelfUpdateState();
            Assert.Equal(SelfUpdateDecision.Update, state.Decide("1.0.0.0", "1.0.1", Now));
            Assert.Equal(SelfUpdateDecision.UpToDate, state.Decide("1.0.1.0", "1.0.1", Now));
            Assert.Equal(SelfUpdateDecision.UpToDate, state.Decide("1.0.0.0", "latest", Now));
        }

        [Fact]
        public void TwoFailuresThrottleTheTargetForADay()
        {
            var state = new SelfUpdateState();
            state.RecordFailure("1.0.1", Now);
            // One failure does not hold the target back. After the second, five minutes later, it
            // is skipped an hour on and tried again after 25 hours.
            Assert.Equal(SelfUpdateDecision.Update, state.Decide("1.0.0.0", "1.0.1", Now));
            Assert.Equal(2, state.RecordFailure("1.0.1", Now.AddMinutes(5)));
            Assert.Equal(SelfUpdateDecision.SkipAfterFailures, state.Decide("1.0.0.0", "1.0.1", Now.AddHours(1)));
            Assert.Equal(SelfUpdateDecision.Update, state.Decide("1.0.0.0", "1.0.1", Now.AddHours(25)));
            // a newer release is not held back by the failures of the old target
            Assert.Equal(SelfUpdateDecision.Update, state.Decide("1.0.0.0", "1.0.2", Now.AddHours(1)));
        }

        [Fact]
        public void AppliesThatLeaveTheOldVersionBlockTheTarget()
        {
            var state = new SelfUpdateState();
            state.RecordApplied("1.0.1", Now);
            Assert.Equal(SelfUpdateDecision.BlockedAppliedButStillOld, state.Decide("1.0.0.0", "1.0.1", Now.AddHours(1)));
            Assert.Equal(SelfUpdateDecision.Update, state.Decide("1.0.0.0", "1.0.1", Now.AddHours(25)));
            state.RecordApplied("1.0.1", Now);
            state.RecordApplied("1.0.1", Now);
            Assert.Equal(SelfUpdateDecision.BlockedAppliedButStillOld, state.Decide("1.0.0.0", "1.0.1", Now.AddDays(30)));
            Assert.Equal(SelfUpdateDecision.Update, state.Decide("1.0.0.0", "1.0.2", Now.AddHours(1)));
        }

        [Fact]
        public void ParseReadsShortLinesAndFormatRoundTrips()
        {
            // A line with only target and failures parses with zero applies and DateTime.MinValue
            // as the last apply time.
            var shortLine = SelfUpdateState.Parse("1.0.1|2");
            Assert.Equal("1.0.1", shortLine.Target);
            Assert.Equal(2, shortLine.Failures);
            Assert.Equal(0, shortLine.Applied);
            Assert.Equal(DateTime.MinValue, shortLine.LastAppliedUtc);

            var state = new SelfUpdateState();
            state.RecordFailure("1.0.1", Now);
            state.RecordApplied("1.0.1", Now.AddHours(2));
            var back = SelfUpdateState.Parse(state.Format());
            Assert.Equal(state.Format(), back.Format());
            Assert.Equal(Now.AddHours(2), back.LastAppliedUtc);

            // A failure count that isn't a number drops the whole line, leaving an empty target.
            Assert.Equal("", SelfUpdateState.Parse("1.0.1|x").Target);
        }

        [Fact]
        public void ReachedByComparesTheRunningVersionWithTheTarget()
        {
            var state = SelfUpdateState.Parse("1.0.1|0");
            Assert.True(state.ReachedBy("1.0.1.0"));
            // 1.2 is past 1.0.1, so a newer running version also counts as reached; a state with
            // no target is never reached.
            Assert.True(state.ReachedBy("1.2"));
            Assert.False(state.ReachedBy("1.0.0.9"));
            Assert.False(new SelfUpdateState().ReachedBy("9.9"));
        }

        [Fact]
        public void ParseVersionIgnoresAPrefixAndABom()
        {
            Assert.Equal(new Version(1, 2, 0, 0), SelfUpdateState.ParseVersion("v1.2"));
            // A trailing byte-order mark is ignored, and unset parts come back as 0, as v1.2 gives
            // 1.2.0.0.
            Assert.Equal(new Version(1, 2, 3, 0), SelfUpdateState.ParseVersion("1.2.3\uFEFF"));
            Assert.Null(SelfUpdateState.ParseVersion("one"));
            // Two equal texts that aren't versions are not the same version.
            Assert.False(SelfUpdateState.SameVersion("one", "one"));
        }
    }
}
