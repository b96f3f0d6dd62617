using System;
using System.Collections.Generic;

namespace Drasavex.Classes
{
    // The text language of the game client, kept as Language=<code> in custom.ini.
    public static class GameLanguage
    {
        private const string File = "custom.ini";
        private const string Key = "Language";

        public class Choice : GameIni.Choice
        {
            public Choice(string code, string name) : base(code, name) { }
        }

        // the languages that PlayerText carries
        public static readonly Choice[] Choices =
        {
            new Choice("en", "English"),
            new Choice("pt", "Português"),
            new Choice("es", "Español"),
            new Choice("fr", "Français"),
        };

        // index of the stored language in Choices, -1 when none or an unknown one is stored
        public static int CurrentIndex()
        {
            string code = GameIni.Read(File, Key);
            return Array.FindIndex(Choices, c => string.Equals(c.Code, code, StringComparison.OrdinalIgnoreCase));
        }

        public static bool WasPicked => CurrentIndex() >= 0;

        public static bool Save(Choice choice)
        {
            return GameIni.Write(File, new Dictionary<string, string> { { Key, choice.Code } });
        }
    }
}
