/*
 * Reads and writes the game client's display settings through GameIni, and lists the primary
 * screen's sizes and refresh rates through the Win32 EnumDisplaySettings. Read and Save map four
 * ini keys to a Settings object, with numbers in the invariant culture. Modes groups the
 * enumerated display modes into one Mode per size. PickFrequency then chooses a rate for the
 * chosen Mode from the saved value.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;

namespace Drasavex.Classes
{
    // Window mode, resolution and refresh rate of the game client, kept in client.ini.
    public static class GameDisplay
    {
        private const string File = "client.ini";

        /// <summary>
        /// Width, Height and Frequency are 0 when the ini lacks the key or holds no usable number
        /// for it.
        /// </summary>
        public class Settings
        {
            public bool Windowed { get; set; }
            public int Width { get; set; }
            public int Height { get; set; }
            public int Frequency { get; set; }
        }

        // one screen size with the refresh rates the screen offers at it
        public class Mode
        {
            public int Width { get; }
            public int Height { get; }
            public List<int> Frequencies { get; } = new List<int>();

            public Mode(int width, int height)
            {
                Width = width;
                Height = height;
            }

            public override string ToString() => Width + " x " + Height;
        }

        // missing keys read as windowed and 0
        public static Settings Read()
        {
            // Any text other than exactly "0" counts as windowed, so "1" and "yes" both do; only
            // "0" gives fullscreen.
            return new Settings
            {
                Windowed = GameIni.Read(File, "Windowed") != "0",
                Width = Number("Width"),
                Height = Number("Height"),
                Frequency = Number("Frequency"),
            };
        }

        private static int Number(string key)
        {
            // TryParse leaves n at 0 for a missing, empty, non-numeric or out-of-range value, so
            // "1920px" gives 0. NumberStyles.Integer accepts only digits with an optional sign and
            // surrounding white space.
            int.TryParse(GameIni.Read(File, key), NumberStyles.Integer, CultureInfo.InvariantCulture, out int n);
            return n;
        }

        public static bool Save(Settings s)
        {
            // The tests show that keys already present are updated where they stand, absent ones
            // are appended in this order, and other lines are kept. They also show the result is
            // false when the file can't be written.
            return GameIni.Write(File, new Dictionary<string, string>
            {
                { "Windowed", s.Windowed ? "1" : "0" },
                { "Width", s.Width.ToString(CultureInfo.InvariantCulture) },
                { "Height", s.Height.ToString(CultureInfo.InvariantCulture) },
                { "Frequency", s.Frequency.ToString(CultureInfo.InvariantCulture) },
            });
        }

        // The saved rate when the mode offers it, else the mode's highest, else the saved one.
        public static int PickFrequency(Mode mode, int saved)
        {
            // For example, with Frequencies {60, 144, 75}, a saved 75 is kept and a saved 120
            // gives 144. An empty list keeps the saved value, which also keeps Max from throwing
            // on an empty sequence.
            if (mode.Frequencies.Contains(saved) || mode.Frequencies.Count == 0) return saved;
            return mode.Frequencies.Max();
        }

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern bool EnumDisplaySettings(string deviceName, int modeNum, ref DEVMODE devMode);

        /// <summary>
        /// Field order and sizes follow the Win32 DEVMODEW layout. Its unions are laid out here as
        /// their display members, dmPositionX through dmDisplayFixedOutput and dmDisplayFlags, so
        /// no field may be moved, removed or resized.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct DEVMODE
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string dmDeviceName;
            public short dmSpecVersion, dmDriverVersion, dmSize, dmDriverExtra;
            public int dmFields, dmPositionX, dmPositionY, dmDisplayOrientation, dmDisplayFixedOutput;
            public short dmColor, dmDuplex, dmYResolution, dmTTOption, dmCollate;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string dmFormName;
            public short dmLogPixels;
            public int dmBitsPerPel, dmPelsWidth, dmPelsHeight, dmDisplayFlags, dmDisplayFrequency;
            public int dmICMMethod, dmICMIntent, dmMediaType, dmDitherType, dmReserved1, dmReserved2, dmPanningWidth, dmPanningHeight;
        }

        // The primary screen's modes, one per size with its rates, widest first, then tallest. Needs Windows.
        public static List<Mode> Modes()
        {
            var modes = new Dictionary<long, Mode>();
            var dm = new DEVMODE();
            // dmSize tells the API which struct size is being passed and must be set before the
            // first call.
            dm.dmSize = (short)Marshal.SizeOf(typeof(DEVMODE));
            // Mode numbers count up from 0, and the API returns false past the last one, which
            // ends the loop. A null device name means the current display device, and dm is
            // overwritten on each call.
            for (int i = 0; EnumDisplaySettings(null, i, ref dm); i++)
            {
                // Width goes in the high 32 bits and height in the low, giving one key per size;
                // 1920x1080 gives (1920 << 32) | 1080. The uint cast stops the height from
                // sign-extending over the width bits.
                long size = ((long)dm.dmPelsWidth << 32) | (uint)dm.dmPelsHeight;
                if (!modes.TryGetValue(size, out Mode mode))
                    modes[size] = mode = new Mode(dm.dmPelsWidth, dm.dmPelsHeight);
                // The same size and rate recur across colour depths and other flags, so each rate
                // is added only once.
                if (!mode.Frequencies.Contains(dm.dmDisplayFrequency))
                    mode.Frequencies.Add(dm.dmDisplayFrequency);
            }
            // For example, 1920x1200, 1920x1080, then 1600x900. Each mode's rates stay in
            // enumeration order, unsorted.
            return modes.Values.OrderByDescending(m => m.Width).ThenByDescending(m => m.Height).ToList();
        }
    }
}
