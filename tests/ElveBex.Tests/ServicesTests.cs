/*
 * Tests the add-in's web clients, each against a local Python server script from
 * stubs/<name>/server.py. Server picks a free loopback port, starts the script on it and waits
 * until it accepts connections. The test then points a client at Server.Url, makes its calls and
 * asserts on what comes back. Disposing the Server kills the script's process.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using ElveBex.DraroTro;
using ElveBex.Manuals;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ElveBex.Tests
{
    /// <summary>
    /// The services the jobs talk to: each client against its stand-in server (stubs/*/server.py) started here on a free 127.0.0.1 port.
    /// </summary>
    [Collection("ThisAddIn")]
    public class ServicesTests
    {
        private sealed class Server : IDisposable
        {
            private readonly Process process;
            public readonly string Url;

            /// <summary>
            /// stub names the folder under stubs; args is appended after the port on the script's
            /// command line.
            /// </summary>
            public Server(string stub, string args)
            {
                // Binding to port 0 lets the system choose a free port, which is read back and
                // released for the script to take.
                var listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                int port = ((IPEndPoint)listener.LocalEndpoint).Port;
                listener.Stop();
                Url = "http://127.0.0.1:" + port;
                process = Process.Start(new ProcessStartInfo("python3",
                    "\"" + Path.Combine(TestAddIn.RepoRoot(), "stubs", stub, "server.py") + "\" " + port + " " + args)
                { UseShellExecute = false });
                // Up to 100 connect attempts, 100 ms apart because the sleep runs in the
                // increment, so about 10 seconds before TimeoutException.
                for (int i = 0; i < 100; i++, Thread.Sleep(100))
                    try { using (new TcpClient("127.0.0.1", port)) return; } catch (SocketException) { }
                throw new TimeoutException(stub + " did not start");
            }

            public void Dispose()
            {
                // Kill only if the script is still running.
                if (!process.HasExited) process.Kill();
                process.Dispose();
            }
        }

        [Fact]
        public void WebService_TableSentByApiClient_ComesBackThroughGetDataCascade()
        {
            TestAddIn.Get();
            // The user and password given to the script are the same ones the client logs in with.
            using (var server = new Server("WebService", "--user planner --password secret"))
            {
                APIClient.SetLoginParameters(server.Url, "planner", "secret");
                var table = new DataTable();
                table.Columns.Add("Region");
                table.Columns.Add("Sales", typeof(int));
                table.Rows.Add("North", 15);
                table.Rows.Add("South", 20);

                // Sends the two rows with VrCode 3 and TaskCode T1 as parameters; 0 means success.
                Assert.Equal(0, APIClient.SendTable("plan/sales", "Rows", "{\"Source\":\"ElveBex\"}",
                    new List<(string, string)> { ("VrCode", "3"), ("TaskCode", "T1") }, out JObject answer, table, out string err));
                Assert.NotNull(answer);

                // Columns passed by ref with no dictionaries, so values come back unchanged, as in
                // "North|15".
                var columns = new List<(string Name, MShDictionary Dict, bool IsRefKey, string ExclPref)> { ("Region", null, false, null), ("Sales", null, false, null) };
                var data = new List<object[]>();
                // Reading with VrCode 3, the same version the table was sent with, returns both
                // rows.
                Assert.Equal(0, APIClient.GetDataCascade("plan/sales", ("VrCode", "3"), "Rows", ref columns, null, data, out err));
                Assert.Equal(new[] { "North|15", "South|20" }, data.Select(r => string.Join("|", r)));

                // the answer belongs to another version: refused
                Assert.Equal(9009, APIClient.GetDataCascade("plan/sales", ("VrCode", "4"), "Rows", ref columns, null, new List<object[]>(), out err));
            }
        }

        [Fact]
        public void PyWebService_RunsTheNamedProgramOnTheData_AndReturnsItsResult()
        {
            ThisAddIn addIn = TestAddIn.Get();
            using (var server = new Server("PyWebService", ""))
            {
                // The Python client takes its base URL and login setting from the client
                // parameters, here with no user name and password.
                addIn.ClntParameters.baseUrlPython = server.Url;
                addIn.ClntParameters.IsReqUsrNmPsswPy = false;
                var body = new { PyData = "{\"SALES\":{\"North\":1.5}}", PySels = "{}", PyAxisElem = "{}", PyPrgText = (string)null };

                // The echo program's result is expected to carry PyData back, so SALES/North is
                // 1.5.
                Assert.Equal(0, RestAPIWebPy.RestPostContent("newtask/echo", body, out JToken task, out string err));
                JToken result = Result(task.Value<string>("TaskID"));
                Assert.Equal(1.5, (double)result["Result"]["SALES"]["North"]);
            }
        }

        /// <summary>
        /// Polls the task every 100 ms, up to 100 times; Status 0 means not finished yet, and any
        /// other value returns the answer.
        /// </summary>
        private static JToken Result(string taskId)
        {
            for (int i = 0; i < 100; i++, Thread.Sleep(100))
            {
                Assert.Equal(0, RestAPIWebPy.RestGetContent("gettaskresult/" + taskId, out object content, out string err, "JSON"));
                if (((JToken)content).Value<int>("Status") != 0) return (JToken)content;
            }
            throw new TimeoutException("task " + taskId);
        }

        [Fact]
        public void WikiJs_ListsSearchesAndOpensPages()
        {
            // A unique temporary folder, so runs do not share pages.
            string pages = Path.Combine(Path.GetTempPath(), "ElveBexWiki_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(pages, "guide"));
            // The assertions below take a page's title from its first heading and its path from
            // the file's path without .md, such as guide/areas.
            File.WriteAllText(Path.Combine(pages, "guide", "areas.md"), "# Области\nКак строить области данных\nОбласть держит показатели.");
            File.WriteAllText(Path.Combine(pages, "start.md"), "# Начало работы\nПервые шаги\nОткройте навигатор.");
            // The server's token is the same one the connection sends as ApiToken.
            using (var server = new Server("WikiJs", "--pages \"" + pages + "\" --token t0k"))
            {
                var wiki = new WikijsConnection { BaseUrl = server.Url, ApiToken = "t0k" };
                // The async calls are waited on synchronously with GetAwaiter().GetResult().
                List<WikiPageListItem> list = wiki.GetPagesAsync("ru").GetAwaiter().GetResult();
                Assert.Equal(new[] { "Начало работы", "Области" }, list.Select(p => p.Title).OrderBy(t => t));

                WikiPageListItem hit = Assert.Single(wiki.SearchPagesAsync("области", "ru").GetAwaiter().GetResult());
                Assert.Equal("guide/areas", hit.Path);
                WikiPageDetail page = wiki.GetPageAsync(hit, "ru").GetAwaiter().GetResult();
                Assert.Contains("Область держит показатели.", page.Content);
            }
        }
    }
}
