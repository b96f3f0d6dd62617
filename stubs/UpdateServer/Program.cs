// Stand-in for the game's update server: the launcher API (POST /api), the game file server (/files), its packs
// (/packs) and the launcher download (/launcher), serving one game folder on this machine. It answers what the
// launcher asks and nothing more.
//
//   UpdateServer <game folder> [--port 8080] [--launcher norrivo.exe] [--offline] [--gm-only] [--players N]
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

string gameDir = null, launcherExe = null;
int port = 8080, players = 0;
bool online = true, gmOnly = false;
for (int i = 0; i < args.Length; i++)
{
    switch (args[i])
    {
        case "--port": port = int.Parse(args[++i]); break;
        case "--launcher": launcherExe = Path.GetFullPath(args[++i]); break;
        case "--offline": online = false; break;
        case "--gm-only": gmOnly = true; break;
        case "--players": players = int.Parse(args[++i]); break;
        default: gameDir = Path.TrimEndingDirectorySeparator(Path.GetFullPath(args[i])); break;
    }
}
if (gameDir == null || !Directory.Exists(gameDir))
{
    Console.Error.WriteLine("usage: UpdateServer <game folder> [--port 8080] [--launcher norrivo.exe] [--offline] [--gm-only] [--players N]");
    return 2;
}

string newsPath = Path.Combine(AppContext.BaseDirectory, "news.json");

// md5 as the launcher compares it: a .zip is judged by its first entry, which is what it holds once extracted
static string Md5(Stream s) => Convert.ToHexString(MD5.HashData(s)).ToLowerInvariant();
static string Hash(string path)
{
    if (!path.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
    {
        using var file = File.OpenRead(path);
        return Md5(file);
    }
    using var zip = ZipFile.OpenRead(path);
    if (zip.Entries.Count == 0) return "";
    using var entry = zip.Entries[0].Open();
    return Md5(entry);
}

List<JsonObject> FileList() => Directory.EnumerateFiles(gameDir, "*", SearchOption.AllDirectories).Select(path =>
{
    var info = new FileInfo(path);
    return new JsonObject
    {
        ["filePath"] = Path.GetRelativePath(gameDir, path).Replace('\\', '/'),
        ["fileSize"] = info.Length,
        ["modifiedTime"] = new DateTimeOffset(info.LastWriteTimeUtc).ToUnixTimeSeconds(),
        ["hash"] = Hash(path),
    };
}).ToList();

// One pack with every game file, built once at start; its entries are named by their filePath.
string packPath = Path.Combine(Path.GetTempPath(), "updateserver-" + Environment.ProcessId + "-game.zip");
var packFiles = new JsonArray();
using (var pack = ZipFile.Open(packPath, ZipArchiveMode.Create))
{
    foreach (var file in FileList())
    {
        string rel = (string)file["filePath"];
        pack.CreateEntryFromFile(Path.Combine(gameDir, rel), rel);
        packFiles.Add(new JsonArray(rel, (string)file["hash"], (long)file["fileSize"]));
    }
}
var packsJson = new JsonObject
{
    ["Packs"] = new JsonArray(new JsonObject { ["Name"] = "game.zip", ["Size"] = new FileInfo(packPath).Length, ["Files"] = packFiles }),
}.ToJsonString();

string Api(string type)
{
    if (type == "files_list" || type == "files_list_dev")
        return new JsonArray(new JsonArray(FileList().ToArray())).ToJsonString();
    if (type == "server_live_status" || type == "server_dev_status")
        return new JsonObject { ["success"] = online, ["response"] = gmOnly }.ToJsonString();
    if (type == "server_live_status_online" || type == "server_dev_status_online")
        return new JsonObject { ["success"] = online, ["response"] = players }.ToJsonString();
    if (type == "articles_list")
    {
        var articles = JsonNode.Parse(File.ReadAllText(newsPath))["articles"].AsArray();
        return new JsonArray(articles.Select((a, i) => (JsonNode)new JsonObject
        {
            ["id"] = i + 1,
            ["title"] = (string)a["title"],
            ["description"] = (string)a["description"],
            ["url"] = (string)a["url"],
            ["img_url"] = (string)a["image"],
            ["date"] = (string)a["date"],
        }).ToArray()).ToJsonString();
    }
    return null;
}

// the file of the game folder at a request path, null when missing or outside the folder
string GameFile(string rel)
{
    string path = Path.GetFullPath(Path.Combine(gameDir, Uri.UnescapeDataString(rel)));
    return path.StartsWith(gameDir + Path.DirectorySeparatorChar) && File.Exists(path) ? path : null;
}

var listener = new HttpListener();
listener.Prefixes.Add("http://localhost:" + port + "/");
listener.Start();
Console.WriteLine("Serving " + gameDir + " on http://localhost:" + port + "/ (Ctrl+C stops)");
Console.CancelKeyPress += (s, e) => { listener.Stop(); File.Delete(packPath); };

while (listener.IsListening)
{
    HttpListenerContext context;
    try { context = listener.GetContext(); }
    catch (HttpListenerException) { break; }
    var request = context.Request;
    var response = context.Response;
    string path = request.Url.AbsolutePath;
    byte[] body = null;
    string file = null;
    try
    {
        if (request.HttpMethod == "POST" && path == "/api")
        {
            string form = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
            string type = form.Split('&').Select(p => p.Split('=', 2)).Where(p => p[0] == "type")
                .Select(p => WebUtility.UrlDecode(p.Length > 1 ? p[1] : "")).FirstOrDefault();
            string json = type == null ? null : Api(type);
            if (json != null) body = Encoding.UTF8.GetBytes(json);
        }
        else if (path.StartsWith("/files/"))
            file = GameFile(path.Substring("/files/".Length));
        else if (path == "/packs/packs.json")
            body = Encoding.UTF8.GetBytes(packsJson);
        else if (path == "/packs/game.zip")
            file = packPath;
        else if (path == "/news.json")
            file = newsPath;
        else if (path == "/launcher/version.json" && launcherExe != null)
            body = Encoding.UTF8.GetBytes(new JsonObject { ["version"] = AssemblyName.GetAssemblyName(launcherExe).Version.ToString() }.ToJsonString());
        else if (path == "/launcher/norrivo.exe" && launcherExe != null)
            file = launcherExe;

        if (file != null) body = File.ReadAllBytes(file);
        response.StatusCode = body != null ? 200 : request.HttpMethod == "POST" ? 400 : 404;
        Console.WriteLine(request.HttpMethod + " " + request.Url.PathAndQuery + " -> " + response.StatusCode);
        if (body != null) response.OutputStream.Write(body, 0, body.Length);
    }
    catch (Exception ex)
    {
        Console.WriteLine(request.HttpMethod + " " + path + " failed: " + ex.Message);
        response.StatusCode = 500;
    }
    response.Close();
}
return 0;
