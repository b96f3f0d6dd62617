using System;
using System.IO;
using Xunit;

namespace norrivo.Tests
{
    // Tests that write into the launcher's own folder (AppDomain.CurrentDomain.BaseDirectory), which is
    // the game folder: they run one at a time and remove what they wrote.
    [CollectionDefinition(Name, DisableParallelization = true)]
    public class GameFolder
    {
        public const string Name = "game folder";

        public static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;

        public static string PathOf(string name)
        {
            return Path.Combine(Dir, name);
        }

        public static void Remove(params string[] names)
        {
            foreach (string name in names)
            {
                string path = PathOf(name);
                if (Directory.Exists(path)) Directory.Delete(path, true);
                else if (File.Exists(path)) File.Delete(path);
            }
        }
    }
}
