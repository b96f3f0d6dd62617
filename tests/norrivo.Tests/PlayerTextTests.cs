/*
 * Checks that PlayerText.Lang maps Portuguese, Spanish and French cultures to pt, es and fr, and
 * falls back to en for German.
 */
using System.Globalization;
using Drasavex.Classes;
using Xunit;

namespace norrivo.Tests
{
    public class PlayerTextTests
    {
        [Theory]
        [InlineData("pt-BR", "pt")]
        [InlineData("es-ES", "es")]
        [InlineData("fr-FR", "fr")]
        [InlineData("de-DE", "en")]
        public void LangPicksATranslatedLanguageElseEnglish(string culture, string expected)
        {
            Assert.Equal(expected, PlayerText.Lang(new CultureInfo(culture)));
        }
    }
}
