// Stand-in for the game client that the launcher starts (Downloader.GAME_EXE_NAME): it notes how it was started,
// its arguments and the Server line of connect.ini, in game_starts.txt beside itself, and exits.
using System;
using System.IO;
using System.Linq;

class Program
{
    static void Main(string[] args)
    {
        string dir = AppDomain.CurrentDomain.BaseDirectory;
        string connect = Path.Combine(dir, "connect.ini");
        string server = File.Exists(connect)
            ? File.ReadLines(connect).FirstOrDefault(l => l.TrimStart().StartsWith("Server", StringComparison.OrdinalIgnoreCase))
            : null;
        File.AppendAllText(Path.Combine(dir, "game_starts.txt"),
            DateTime.Now.ToString("s") + " args: " + string.Join(" ", args) + " | " + (server ?? "no Server line") + Environment.NewLine);
    }
}
