/*
 * Checks the launcher's writers of custom.ini and client.ini in the shared game folder: the game
 * language, the renderer choice and the display settings, each changing only its own keys. Both
 * files are removed before and after every test, and Dispose also resets the stored user settings.
 * The Collection keeps these tests from running alongside other classes that use the same folder.
 */
using System.IO;
using System.Text;
using Drasavex.Classes;
using Drasavex.Properties;
using Xunit;

namespace norrivo.Tests
{
    // The player's game choices, kept in the ini files of the game folder.
    [Collection(GameFolder.Name)]
    public class GameSettingsTests : System.IDisposable
    {
        /// <summary>
        /// Files are read and written as Latin-1 so the accented comment line round-trips byte for
        /// byte.
        /// </summary>
        private static readonly Encoding Latin1 = Encoding.GetEncoding(28591);

        public GameSettingsTests()
        {
            GameFolder.Remove("custom.ini", "client.ini");
        }

        public void Dispose()
        {
            GameFolder.Remove("custom.ini", "client.ini");
            Settings.Default.Reset();
        }

        private static string Read(string name)
        {
            return File.ReadAllText(GameFolder.PathOf(name), Latin1);
        }

        private static void Write(string name, string text)
        {
            File.WriteAllText(GameFolder.PathOf(name), text, Latin1);
        }

        [Fact]
        public void ASavedLanguageIsPickedAndKeepsTheOtherLines()
        {
            // The file already holds a Language line, yet CurrentIndex is -1 and WasPicked is
            // false for it.
            Write("custom.ini", "; Configuração\r\nLanguage = de\r\nSound=1");
            Assert.Equal(-1, GameLanguage.CurrentIndex());
            Assert.False(GameLanguage.WasPicked);

            Assert.True(GameLanguage.Save(GameLanguage.Choices[2]));

            Assert.Equal(2, GameLanguage.CurrentIndex());
            Assert.True(GameLanguage.WasPicked);
            // Save rewrites that line as Language=es without spaces and keeps the other lines,
            // including the missing final line break.
            Assert.Equal("; Configuração\r\nLanguage=es\r\nSound=1", Read("custom.ini"));
        }

        [Fact]
        public void TheGraphicsEngineIsWrittenAndAGameStartRecordsIt()
        {
            // Applying "off" with false writes nothing, not even an empty custom.ini.
            Assert.True(GameRenderer.Apply("off", false));
            Assert.False(File.Exists(GameFolder.PathOf("custom.ini")));

            Assert.True(GameRenderer.Apply("dx11", true));
            // After the call with true LastActive is still null; after the call with false it
            // reports dx9.
            Assert.Null(GameRenderer.LastActive());
            Assert.True(GameRenderer.Apply("dx9", false));
            Assert.Equal("Renderer=dx9\r\n", Read("custom.ini"));
            Assert.Equal("dx9", GameRenderer.LastActive());

            // without dgVoodoo in the game folder, automatic takes DirectX 9
            Write("custom.ini", "Renderer=dx11\r\n");
            Assert.True(GameRenderer.Apply("auto", true));
            Assert.Equal("Renderer=dx9\r\n", Read("custom.ini"));
        }

        [Fact]
        public void TheStoredEngineChoiceRoundTripsAndAnUnknownOneIsAutomatic()
        {
            GameRenderer.Store("dx9");
            Assert.Equal("dx9", GameRenderer.Stored());
            // Stored gives the name back, and IndexOf places dx9 third among the choices.
            Assert.Equal(2, GameRenderer.IndexOf(GameRenderer.Stored()));

            // A name outside the choices, set straight into the settings, reads back as auto and
            // indexes as 0.
            Settings.Default.GameRenderer = "vulkan";
            Assert.Equal("auto", GameRenderer.Stored());
            Assert.Equal(0, GameRenderer.IndexOf("vulkan"));
        }

        [Fact]
        public void TheDisplayRoundTripsAndKeepsTheOtherLines()
        {
            // With no client.ini, Read reports windowed.
            Assert.True(GameDisplay.Read().Windowed);
            Write("client.ini", "[Client]\r\nWidth=800\r\nGamma=5\r\n");

            Assert.True(GameDisplay.Save(new GameDisplay.Settings { Windowed = false, Width = 1920, Height = 1080, Frequency = 144 }));

            var read = GameDisplay.Read();
            Assert.False(read.Windowed);
            Assert.Equal(1920, read.Width);
            Assert.Equal(1080, read.Height);
            Assert.Equal(144, read.Frequency);
            // Width is changed where it stood and Gamma kept. The absent keys are appended in the
            // order Save lists them, each ending in CRLF.
            Assert.Equal("[Client]\r\nWidth=1920\r\nGamma=5\r\nWindowed=0\r\nHeight=1080\r\nFrequency=144\r\n", Read("client.ini"));
        }

        [Fact]
        public void ASaveThatCantWriteReturnsFalse()
        {
            // A directory where client.ini should be makes the write fail, and Save returns false
            // instead of throwing.
            Directory.CreateDirectory(GameFolder.PathOf("client.ini"));
            Assert.False(GameDisplay.Save(new GameDisplay.Settings { Width = 800, Height = 600 }));
        }

        [Fact]
        public void TheFrequencyIsTheSavedOneTheHighestOrTheSavedOneAgain()
        {
            var mode = new GameDisplay.Mode(1920, 1080);
            mode.Frequencies.AddRange(new[] { 60, 144, 75 });
            Assert.Equal(75, GameDisplay.PickFrequency(mode, 75));
            Assert.Equal(144, GameDisplay.PickFrequency(mode, 120));
            // An empty Frequencies list, as in this 800x600 mode, keeps the saved 120.
            Assert.Equal(120, GameDisplay.PickFrequency(new GameDisplay.Mode(800, 600), 120));
        }
    }
}
