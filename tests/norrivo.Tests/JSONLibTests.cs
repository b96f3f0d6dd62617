/*
 * Runs JSONLib's API calls against an HttpListener on a free loopback port. The constructor starts
 * the listener and a background serve loop, then points the static JSONLib.LauncherAPIUrl at it.
 * Dispose closes the listener, which ends the loop, and restores the configured endpoint. xUnit
 * builds a new instance for each test, so every test gets its own listener, answers and list of
 * asked types.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Drasavex.Classes;
using Xunit;

namespace norrivo.Tests
{
    // The launcher API on this machine: it answers each form "type" from a table and notes what was asked.
    public class JSONLibTests : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _address;
        private readonly List<string> _asked = new List<string>();
        private readonly Dictionary<string, string> _answers = new Dictionary<string, string>
        {
            { "files_list", "[[{\"filePath\":\"data/a.pak\",\"fileSize\":3,\"modifiedTime\":5,\"hash\":\"9a0364b9e99bb480dd25e1f0284c8555\"}]]" },
            { "server_live_status", "{\"success\":true,\"response\":true}" },
            { "server_live_status_online", "{\"success\":true,\"response\":42}" },
        };

        public JSONLibTests()
        {
            // Port 0 makes the system choose a free port, which is read and released for the
            // HttpListener to use.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // An HttpListener prefix must end in a slash.
            _address = "127.0.0.1:" + port + "/api/";
            _listener.Prefixes.Add("http://" + _address);
            _listener.Start();
            // Serve runs unawaited on the thread pool. Once the listener is closed,
            // GetContextAsync throws and the catch ends the loop.
            Task.Run(Serve);
            JSONLib.LauncherAPIUrl = "http://" + _address;
        }

        private async Task Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch { return; }
                string form = new StreamReader(context.Request.InputStream).ReadToEnd();
                // The type is all text after the first "type=", URL-decoded.
                string type = WebUtility.UrlDecode(form.Substring(form.IndexOf("type=") + 5));
                // Serve runs on a different thread from the tests, which read _asked.
                lock (_asked) _asked.Add(type);
                string answer;
                // An unknown type gets 400 with an empty body; answer is null then, hence the ??
                // fallback.
                context.Response.StatusCode = _answers.TryGetValue(type, out answer) ? 200 : 400;
                byte[] body = Encoding.UTF8.GetBytes(answer ?? "");
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            _listener.Close();
            // LauncherAPIUrl is static, so it is put back for later tests.
            JSONLib.LauncherAPIUrl = Drasavex.Properties.Settings.Default.LauncherApiEndpoint;
        }

        [Fact]
        public async Task TheFileListIsAskedForWithTheTargetsTypeAndParsed()
        {
            var lists = JSONLib.FilesList.FromJson(await JSONLib.GetFilesListJson());

            // Exactly one request went out, and its type is JSONLib.api_type_key.
            Assert.Equal(new[] { JSONLib.api_type_key }, _asked);
            // The answer is a list of lists, and each level must hold one item.
            var file = Assert.Single(Assert.Single(lists));
            Assert.Equal("data/a.pak", file.FilePath);
            Assert.Equal(3, file.FileSize);
            Assert.Equal(5, file.ModifiedTime);
            Assert.Equal("9a0364b9e99bb480dd25e1f0284c8555", file.Hash);
        }

        [Fact]
        public async Task StatusAndPlayerCountParse()
        {
            var status = JSONLib.ServerStatus.FromJson(await JSONLib.GetServerLiveStatus(BuildTarget.StatusApiType));
            var players = JSONLib.ServerOnlineStatus.FromJson(await JSONLib.GetServerPlayersOnline(BuildTarget.StatusApiType));

            Assert.True(status.Online);
            Assert.True(status.IsGmOnly);
            Assert.Equal(42, players.PlayersOnline);
            // The two calls are awaited in turn, so their types arrive in this order.
            Assert.Equal(new[] { "server_live_status", "server_live_status_online" }, _asked);
        }

        [Fact]
        public async Task AnHttpsEndpointThatFailsIsNeverDowngradedToHttp()
        {
            // The listener speaks plain HTTP, so the TLS handshake to an https address fails.
            JSONLib.LauncherAPIUrl = "https://" + _address;

            await Assert.ThrowsAsync<System.Net.Http.HttpRequestException>(JSONLib.GetFilesListJson);
            Assert.Equal("", await JSONLib.GetServerLiveStatus());
            // The file list throws, the status call gives empty text, and the address is left as
            // https.
            Assert.Equal("https://" + _address, JSONLib.LauncherAPIUrl);
        }

        [Fact]
        public async Task AFailingFileListIsAnError()
        {
            // With no files_list answer the server replies 400, which the test expects to surface
            // as an HttpRequestException.
            _answers.Remove("files_list");
            await Assert.ThrowsAsync<System.Net.Http.HttpRequestException>(JSONLib.GetFilesListJson);
        }
    }
}
