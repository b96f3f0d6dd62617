using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Drasavex.Classes
{
    // key=value lines of the game client's ini files, which sit in the game folder (the launcher's own folder)
    public static class GameIni
    {
        // Latin-1 maps every byte to one char and back, so the lines that are not rewritten keep their bytes
        private static readonly Encoding Latin1 = Encoding.GetEncoding(28591);

        // one of the player's choices that the launcher writes into an ini file
        public class Choice
        {
            public string Code { get; }
            public string Name { get; }

            public Choice(string code, string name)
            {
                Code = code;
                Name = name;
            }

            // lists and tiles show the choice by its name
            public override string ToString() => Name;
        }

        private static string PathOf(string file)
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file);
        }

        private static bool TryValue(string line, string key, out string value)
        {
            value = null;
            int eq = line.IndexOf('=');
            if (eq < 0 || !string.Equals(line.Substring(0, eq).Trim(), key, StringComparison.OrdinalIgnoreCase))
                return false;
            value = line.Substring(eq + 1).Trim();
            return true;
        }

        // The value of the first line that sets the key; null when the file or the key is missing.
        public static string Read(string file, string key)
        {
            try
            {
                string path = PathOf(file);
                if (!File.Exists(path)) return null;
                foreach (string line in File.ReadAllLines(path, Latin1))
                {
                    if (TryValue(line, key, out string value)) return value;
                }
            }
            catch { }
            return null;
        }

        // Replaces the line of each key, or appends one; false when the file can't be read or written.
        public static bool Write(string file, IDictionary<string, string> values)
        {
            try
            {
                string path = PathOf(file);
                string text = File.Exists(path) ? File.ReadAllText(path, Latin1) : "";
                // split on '\n' only: a line's '\r' stays with it and is written back as it was
                List<string> lines = new List<string>(text.Split('\n'));
                foreach (var kv in values)
                {
                    string line = kv.Key + "=" + kv.Value;
                    int i = lines.FindIndex(l => TryValue(l, kv.Key, out _));
                    if (i >= 0)
                    {
                        lines[i] = line + (lines[i].EndsWith("\r") ? "\r" : "");
                        continue;
                    }
                    // the last piece is what follows the last line break: a new line goes before it
                    if (lines[lines.Count - 1].Length > 0)
                    {
                        lines[lines.Count - 1] += "\r";
                        lines.Add("");
                    }
                    lines.Insert(lines.Count - 1, line + "\r");
                }
                File.WriteAllText(path, string.Join("\n", lines), Latin1);
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
