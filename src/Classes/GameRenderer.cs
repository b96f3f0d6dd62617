using System;
using System.Collections.Generic;
using System.IO;
using Drasavex.Properties;

namespace Drasavex.Classes
{
    // The graphics engine the game client runs on, written as Renderer=<engine> into custom.ini.
    public static class GameRenderer
    {
        public class Choice : GameIni.Choice
        {
            public Choice(string code, string name) : base(code, name) { }
        }

        public static readonly Choice[] Choices =
        {
            new Choice("auto", "Automatic"),
            new Choice("dx11", "DirectX 11 (dgVoodoo)"),
            new Choice("dx9", "DirectX 9"),
            new Choice("off", "Disabled"),
        };

        // The player's choice lives in the launcher's settings, so it survives a failed write to the game folder.
        public static string Stored()
        {
            string code = Settings.Default.GameRenderer;
            return Array.Exists(Choices, c => c.Code == code) ? code : "auto";
        }

        public static void Store(string code)
        {
            Settings.Default.GameRenderer = code;
            Settings.Default.Save();
        }

        public static int IndexOf(string code)
        {
            return Math.Max(0, Array.FindIndex(Choices, c => c.Code == code));
        }

        // "off" leaves custom.ini alone (the game folder's !dgVoodoo-toggle.bat decides then); "auto" takes
        // DirectX 11 when dgVoodoo is in the game folder and the PC has Direct3D 11, else DirectX 9.
        public static bool Apply(string code, bool fromSettings)
        {
            if (code == "off") return true;
            string engine = code;
            if (code == "auto")
            {
                bool dgVoodoo = File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "dgVoodoo.conf"));
                bool d3d11 = File.Exists(Path.Combine(Environment.SystemDirectory, "d3d11.dll"));
                engine = dgVoodoo && d3d11 ? "dx11" : "dx9";
            }
            if (!GameIni.Write("custom.ini", new Dictionary<string, string> { { "Renderer", engine } }))
                return false;
            // a game start records what it ran with, so the settings can show it for "auto"
            if (!fromSettings)
            {
                Settings.Default.GameRendererLastActive = engine;
                Settings.Default.Save();
            }
            return true;
        }

        // the engine written on the last game start, null when none was
        public static string LastActive()
        {
            string engine = Settings.Default.GameRendererLastActive;
            return string.IsNullOrEmpty(engine) ? null : engine;
        }
    }
}
