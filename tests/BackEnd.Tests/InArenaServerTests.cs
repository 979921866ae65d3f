/*
 * Launches the InArenaServer program in a fresh folder for each test and talks to it as line
 * clients over loopback TCP. It checks the settings file, the subscription checks, which kinds
 * reach which subscriber, the replay for late clients, the client list sent to the plug-in, and
 * pings. StartServer writes ServerParams.ini with the test's free port and a log under folder/logs
 * before starting. Subscribe connects and sends Parameters at once. Many checks wait for a minimum
 * count and then sleep, so messages that should not arrive have time to show up.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using DataObjects;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>The in-arena server program with its client manager, over loopback TCP.</summary>
    public class InArenaServerTests
    {
        /// <summary>
        /// The program built under 003_InArenaServer, started by its file name with no .exe suffix.
        /// </summary>
        static string ServerExe => Path.Combine(Built.Output("003_InArenaServer"), "InArenaServer");

        static RunningProgram StartServer(string folder, int port)
        {
            // Each test gets its own port and its own log at logs/server.log, which the
            // concurrency test reads back.
            File.WriteAllText(Path.Combine(folder, "ServerParams.ini"),
                "[SERVER_CONFIG]\nSERVER_PORT=" + port + "\nLOG_FOLDER=" + folder + "/logs/\nLOG_FNAME=server.log\nLOG_THRESOLD=ALL\n");
            // A start without the two trailing arguments is expected to fail, as the first test
            // checks.
            return new RunningProgram(ServerExe, folder, "W_HIDE", folder);
        }

        static LineClient Subscribe(int port, string types, int fromMessageId = -1)
        {
            var c = new LineClient(port);
            // The default of -1 asks for no replay; the replay tests pass 0 or 3.
            c.Send(new Parameters { types = types, fromMessageId = fromMessageId });
            return c;
        }

        [Fact]
        public void Start_WritesDefaultSettings_ThenReadsThemOnTheNextStart()
        {
            // The folder starts without settings, so the first run must write the defaults.
            string folder = Built.NewFolder();
            string ini = Path.Combine(folder, "ServerParams.ini");
            using (var first = new RunningProgram(ServerExe, folder, "W_HIDE", folder))
            {
                // Waiting for LOG_FNAME means the file has been written out, not merely created.
                Assert.True(Built.WaitFor(() => File.Exists(ini) && File.ReadAllText(ini).Contains("LOG_FNAME"), 10000), first.Output);
            }
            string defaults = File.ReadAllText(ini);
            Assert.Contains("[SERVER_CONFIG]", defaults);
            Assert.Contains("SERVER_PORT=50200", defaults);
            Assert.Contains("LOG_THRESOLD=ALL", defaults);
            // The default log folder is IAServerLogs under the working folder.
            Assert.Contains("LOG_FOLDER=" + folder + "/IAServerLogs/", defaults);

            int port = Built.FreePort();
            // Changing the port, log folder and log name proves that the second run reads the
            // file: its log must appear at other/mine.log.
            File.WriteAllText(ini, defaults.Replace("SERVER_PORT=50200", "SERVER_PORT=" + port)
                .Replace(folder + "/IAServerLogs/", folder + "/other/").Replace("InArenaServer.log", "mine.log"));
            using (var second = new RunningProgram(ServerExe, folder, "W_HIDE", folder))
            using (var client = Subscribe(port, "st"))
            {
                string log = Path.Combine(folder, "other", "mine.log");
                Assert.True(Built.WaitFor(() => File.Exists(log) && File.ReadAllText(log).Contains("Server boot completed"), 10000), second.Output);
            }

            // Without the extra arguments the program must exit with a nonzero code and print
            // PARAMS NOT RECEIVED!.
            using (var none = new RunningProgram(ServerExe, folder))
            {
                Assert.True(none.Process.WaitForExit(10000));
                Assert.NotEqual(0, none.Process.ExitCode);
                Assert.Contains("PARAMS NOT RECEIVED!", none.Output);
            }
        }

        [Fact]
        public void Subscription_ValidParametersKeepTheClient_SilentClientIsCutOff()
        {
            string folder = Built.NewFolder();
            int port = Built.FreePort();
            using var server = StartServer(folder, port);
            using var valid = Subscribe(port, "st,se,ac#LIVESTATS");
            // silent never sends Parameters and invalid names an unknown kind; both must be cut
            // off within 9 s while valid stays connected.
            using var silent = new LineClient(port);
            using var invalid = Subscribe(port, "xx#LIVESTATS");
            Assert.True(Built.WaitFor(() => silent.Closed && invalid.Closed, 9000), "a client without valid parameters stays connected");
            Assert.False(valid.Closed);
        }

        [Fact]
        public void Relay_EachKindReachesItsSubscribersOnly_NeverThePlugin()
        {
            string folder = Built.NewFolder();
            int port = Built.FreePort();
            using var server = StartServer(folder, port);
            // The PLUGIN client produces messages; the others cover an explicit list, the default
            // list and a list with no system.
            using var plugin = Subscribe(port, "se,ac,mi,te,sc,box#PLUGIN");
            using var statusSetupActions = Subscribe(port, "st,se,ac#LIVESTATS");
            using var defaults = Subscribe(port, "#LIVESTATS");
            using var others = Subscribe(port, "of,su,pbp");
            // Gives the server time to register every subscription before the first message.
            Thread.Sleep(500);

            var box = new Boxscore();
            box.teams.Add(new BoxScore_Team());
            // A fractional decimal checks that the value survives the relay unchanged.
            box.teams[0].total.team.sPoints = 1234.5m;
            var produced = new object[]
            {
                new Status(), new Setup(), new Teams(), new Officials(), new Summary(), new MatchInformation(),
                box, new Playbyplay(),
                new DataObjects.Action { actionNumber = 1, forwardToClients = true },
                new DataObjects.Action { actionNumber = 2, forwardToClients = false },
            };
            foreach (var m in produced) plugin.Send(m);

            // Waits for the minimum counts, then sleeps so any wrong extra messages arrive before
            // the comparison.
            Assert.True(Built.WaitFor(() => others.Messages.Count >= 3 && defaults.Messages.Count >= 6 && statusSetupActions.Messages.Count >= 3, 5000));
            Thread.Sleep(500);
            // Pings are dropped from the comparison, and the kinds are sorted so arrival order
            // does not matter.
            string Kinds(LineClient c) => string.Join(",", c.Messages.Select(m => (string)m["type"]).Where(t => t != LineClient.TypeOf(new Ping())).OrderBy(t => t));
            string Expected(params object[] samples) => string.Join(",", samples.Select(LineClient.TypeOf).OrderBy(t => t));

            Assert.Equal(Expected(new Status(), new Setup(), new DataObjects.Action()), Kinds(statusSetupActions));
            // With no kinds named, the client must get exactly the six default kinds.
            Assert.Equal(Expected(new Setup(), new DataObjects.Action(), new MatchInformation(), new Teams(), new Boxscore(), new Playbyplay()), Kinds(defaults));
            // A list with no system part still gets its three kinds.
            Assert.Equal(Expected(new Officials(), new Summary(), new Playbyplay()), Kinds(others));
            Assert.Equal(1, (int)statusSetupActions.OfType(new DataObjects.Action()).Single()["actionNumber"]);
            Assert.Equal(1234.5m, (decimal)defaults.OfType(new Boxscore()).Single()["teams"][0]["total"]["team"]["sPoints"]);
            // The plug-in may get only client lists and pings, never the match messages it sent.
            Assert.DoesNotContain(plugin.Messages, m => (string)m["type"] != LineClient.TypeOf(new ClientsInfo()) && (string)m["type"] != LineClient.TypeOf(new Ping()));
        }

        [Fact]
        public void Connect_ReplaysTheLatestAndTheKeptMessages_ClearMemoryEmptiesIt()
        {
            string folder = Built.NewFolder();
            int port = Built.FreePort();
            using var server = StartServer(folder, port);
            // This client sends as PLUGIN; later checks show that only its ClearMemory empties the
            // kept messages.
            using var producer = Subscribe(port, "se#PLUGIN");
            Thread.Sleep(300);
            var info1 = new MatchInformation(); info1.match.matchName = "first";
            var info2 = new MatchInformation(); info2.match.matchName = "second";
            var box2 = new Boxscore(); box2.teams.Add(new BoxScore_Team { teamNumber = 2 });
            var pbp2 = new Playbyplay(); pbp2.actions.Add(new Playbyplay_Action { actionNumber = 7 });
            // Two messages of each kind show what the server keeps: only the latest, or each one
            // after fromMessageId.
            foreach (var m in new object[]
            {
                info1, info2, new Status { clock = "10:00" }, new Status { clock = "09:00" },
                new Teams { messageId = 1 }, new Teams { messageId = 3 },
                new DataObjects.Action { messageId = 2, actionNumber = 2 }, new DataObjects.Action { messageId = 4, actionNumber = 4 },
                new Summary { messageId = 5 }, new Officials { messageId = 6 }, new Setup { messageId = 7 },
                new Boxscore(), box2, new Playbyplay(), pbp2,
            }) producer.Send(m);
            // Gives the server time to take every message before the late client connects.
            Thread.Sleep(1000);

            // From message 3, the test expects the second match information, the 09:00 status, the
            // latest box score and play-by-play, Teams 3, Action 4 and the Summary. Setup 7 is not
            // expected even though se is subscribed, and of is not subscribed.
            using var late = Subscribe(port, "st,mi,te,ac,su,box,pbp,se", 3);
            Assert.True(Built.WaitFor(() => late.Messages.Count >= 7, 5000));
            Thread.Sleep(500);
            var got = late.Messages;
            Assert.Equal(new[] { "second" }, late.OfType(new MatchInformation()).Select(m => (string)m["match"]["matchName"]));
            Assert.Equal(new[] { "09:00" }, late.OfType(new Status()).Select(m => (string)m["clock"]));
            Assert.Equal(new[] { 3 }, late.OfType(new Teams()).Select(m => (int)m["messageId"]));
            Assert.Equal(new[] { 4 }, late.OfType(new DataObjects.Action()).Select(m => (int)m["messageId"]));
            Assert.Single(late.OfType(new Summary()));
            Assert.Empty(late.OfType(new Officials()));
            Assert.Empty(late.OfType(new Setup()));
            Assert.Equal(7, (int)late.OfType(new Playbyplay()).Single()["actions"][0]["actionNumber"]);
            Assert.Equal(2, (int)late.OfType(new Boxscore()).Single()["teams"][0]["teamNumber"]);
            // The replay must open with match information, then status.
            Assert.Equal(LineClient.TypeOf(new MatchInformation()), (string)got[0]["type"]);
            Assert.Equal(LineClient.TypeOf(new Status()), (string)got[1]["type"]);

            // A TV client may neither add match data nor clear what is kept.
            late.Send(new Teams { messageId = 8 });
            late.Send(new ClearMemory());
            Thread.Sleep(500);
            using var afterTv = Subscribe(port, "te", 0);
            Assert.True(Built.WaitFor(() => afterTv.OfType(new Teams()).Count >= 2, 3000));
            Thread.Sleep(300);
            Assert.Equal(new[] { 1, 3 }, afterTv.OfType(new Teams()).Select(m => (int)m["messageId"]));

            // ClearMemory from the plug-in empties everything kept, so a new client reading from 0
            // gets nothing within 1.5 s.
            producer.Send(new ClearMemory());
            Thread.Sleep(500);
            using var afterClear = Subscribe(port, "st,mi,te,ac,su,box,pbp", 0);
            Thread.Sleep(1500);
            Assert.Empty(afterClear.Messages);
        }

        [Fact]
        public void ClientsThatComeAndLeaveTogether_EachGetTheirReplay_AndTheServerRunsOn()
        {
            string folder = Built.NewFolder();
            int port = Built.FreePort();
            using var server = StartServer(folder, port);
            using var plugin = Subscribe(port, "se#PLUGIN");
            Thread.Sleep(300);
            // Three kept messages of different kinds, so each replay holds at least three.
            foreach (var m in new object[] { new Teams { messageId = 1 }, new Officials { messageId = 2 }, new Summary { messageId = 3 } }) plugin.Send(m);
            Thread.Sleep(500);

            // Each round, three clients subscribe in parallel and then leave in parallel, which
            // stresses replay and disconnect running at the same time.
            for (int round = 0; round < 10; round++)
            {
                var tvs = Enumerable.Range(0, 3).Select(_ => new LineClient(port)).ToList();
                System.Threading.Tasks.Parallel.ForEach(tvs, c => c.Send(new Parameters { types = "te,of,su#LIVESTATS", fromMessageId = 0 }));
                // Pings do not count towards the three replayed messages.
                Assert.True(Built.WaitFor(() => tvs.All(c => c.Messages.Count(m => (string)m["type"] != LineClient.TypeOf(new Ping())) >= 3), 5000), "round " + round + ": a client missed its replay");
                System.Threading.Tasks.Parallel.ForEach(tvs, c => c.Dispose());
            }
            Thread.Sleep(500);
            // Afterwards the server must still be running and its log must contain no Exception.
            Assert.False(server.Process.HasExited, server.Output);
            string log = File.ReadAllText(Path.Combine(folder, "logs", "server.log"));
            Assert.DoesNotContain("Exception", log);
        }

        [Fact]
        public void PluginGetsTheClientList_AndEveryClientIsPinged()
        {
            string folder = Built.NewFolder();
            int port = Built.FreePort();
            using var server = StartServer(folder, port);
            using var plugin = Subscribe(port, "se#PLUGIN");
            Thread.Sleep(300);
            // tv is disposed by hand below, so its leaving shows up in the plug-in's list.
            var tv = Subscribe(port, "st,box#LIVESTATS");
            var clientsInfoType = LineClient.TypeOf(new ClientsInfo());

            // The plug-in's client list must name exactly one client: tv, with its kinds and its
            // loopback address.
            Assert.True(Built.WaitFor(() => plugin.OfType(new ClientsInfo()).Any(m => ((JArray)m["inArenaClientsinfo"]).Count == 1), 5000));
            var listed = plugin.OfType(new ClientsInfo()).Last()["inArenaClientsinfo"][0];
            Assert.Equal(new[] { "st", "box" }, listed["SubscribedMessageTypes"].Select(t => (string)t));
            Assert.Equal("127.0.0.1", (string)listed["ClientIP"]);

            tv.Dispose();
            Assert.True(Built.WaitFor(() => ((JArray)plugin.OfType(new ClientsInfo()).Last()["inArenaClientsinfo"]).Count == 0, 5000));

            // A ping must come within 13 s and carry a timestampdate field.
            Assert.True(Built.WaitFor(() => plugin.OfType(new Ping()).Count >= 1, 13000), "no ping within 13 s");
            Assert.NotNull(plugin.OfType(new Ping())[0]["timestampdate"]);
        }
    }
}
