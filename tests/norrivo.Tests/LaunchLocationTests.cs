/*
 * Checks LaunchLocation.ArchiveReason, which gives a reason when an exe path lies in a temp root
 * or an archive tool's folder, and null otherwise. The paths are only built, never created.
 */
using System.IO;
using Drasavex.Classes;
using Xunit;

namespace norrivo.Tests
{
    public class LaunchLocationTests
    {
        private static readonly string Root = Path.Combine(Path.GetTempPath(), "norrivo-root");

        [Fact]
        public void AStartInsideATempRootIsReported()
        {
            string reason = LaunchLocation.ArchiveReason(Path.Combine(Root, "norrivo.exe"), new[] { Root });
            Assert.StartsWith("inside the temp folder", reason);
        }

        [Fact]
        public void ASiblingFolderThatOnlyStartsLikeTheRootIsNot()
        {
            // norrivo-root2 starts with the root's text but is a different folder, so the match
            // has to be on whole folder names.
            Assert.Null(LaunchLocation.ArchiveReason(Path.Combine(Root + "2", "game", "norrivo.exe"), new[] { Root }));
        }

        [Theory]
        [InlineData("Temp1_Game.zip")]
        [InlineData("7zO4A2B")]
        [InlineData("Rar$EXa1234")]
        [InlineData("Game.7z")]
        public void ArchiveToolFoldersAreReported(string folder)
        {
            string exe = Path.Combine(Path.GetTempPath(), "games", folder, "norrivo.exe");
            // With an empty root list these folders are still recognised by their names, and the
            // reason quotes the folder.
            Assert.Equal("inside the archive folder " + folder, LaunchLocation.ArchiveReason(exe, new string[0]));
        }

        [Fact]
        public void AnOrdinaryFolderGivesNoReason()
        {
            Assert.Null(LaunchLocation.ArchiveReason(Path.Combine(Path.GetTempPath(), "Games", "Game", "norrivo.exe"), new[] { Root }));
            // An empty path gives null rather than an error.
            Assert.Null(LaunchLocation.ArchiveReason("", new[] { Root }));
        }
    }
}
