/*
 * Tests the plug-in's web cast from end to end. Each test seeds a database from match.sql, adds
 * match 7's Matches_Codes rows, loads the match through host commands and the matchIdChanged
 * message, then moves the web cast to a local engine's port with ChangePortWebCast and starts it
 * with keycode FIX-7. StreamEngineRun runs the StreamEngine program from its build output in a
 * folder of its own, and the tests read back that engine's JSON-lines record file named after the
 * key. WithholdingEngine is an in-process TCP server that answers hello and acknowledges only when
 * the test asks. The tests check publishing order and numbering, reconnecting and resuming,
 * stopping, port changes, engine ids that run too far ahead, acknowledgement timing, resending,
 * catching up, and how actions and teams are built.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>The stream-engine stand-in on a port of its own, recording into its own folder.</summary>
    public sealed class StreamEngineRun : IDisposable
    {
        /// <summary>
        /// Port and folder are fixed per instance, so calling Start after disposing the engine
        /// reopens it on the same port, with the same record file, as the reconnect and resend
        /// tests need.
        /// </summary>
        public readonly int Port = Built.FreePort();
        public readonly string Folder = Built.NewFolder();
        public RunningProgram Engine;

        public StreamEngineRun() => Start();

        public void Start()
        {
            // The engine gets the port and folder as arguments and runs with the folder as its
            // working directory.
            Engine = new RunningProgram(Path.Combine(Built.Output("stubs/StreamEngine"), "StreamEngine"), Folder, Port.ToString(), Folder);
            // Waits up to 10 s for "listening" in the engine's output; on failure that output
            // becomes the assertion message.
            Assert.True(Built.WaitFor(() => Engine.Output.Contains("listening"), 10000), Engine.Output);
        }

        public string File(string fixture) => Path.Combine(Folder, fixture + ".jsonl");

        /// <summary>
        /// SkipLast(1) drops the text after the final '\n', which is empty for a complete file and
        /// a partly written line otherwise; DateParseHandling.None keeps date-like strings exactly
        /// as written.
        /// </summary>
        public List<JObject> Records(string fixture) =>
            !System.IO.File.Exists(File(fixture)) ? new List<JObject>() :
            System.IO.File.ReadAllText(File(fixture)).Split('\n').SkipLast(1).Where(l => l.Length > 0) // complete lines only
                .Select(l => JsonConvert.DeserializeObject<JObject>(l, new JsonSerializerSettings { DateParseHandling = DateParseHandling.None })).ToList();

        /// <summary>
        /// Asserts at least count records, not exactly count, so tests that must rule out extras
        /// sleep and read Records again.
        /// </summary>
        public List<JObject> WaitRecords(string fixture, int count, int timeoutMs = 20000)
        {
            Built.WaitFor(() => Records(fixture).Count >= count, timeoutMs);
            var records = Records(fixture);
            Assert.True(records.Count >= count, "engine holds " + records.Count + " of " + count + ":\n" + Engine.Output);
            return records;
        }

        public void Dispose() => Engine.Dispose();
    }

    /// <summary>
    /// A scripted engine for the acknowledgement rule: it takes hello, answers auth and asks for
    /// the id after the last it acknowledged, records what arrives and acknowledges only when told.
    /// </summary>
    public sealed class WithholdingEngine : IDisposable
    {
        /// <summary>
        /// Port 0, so Port reports whatever the OS assigned once Start has run.
        /// </summary>
        readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        /// <summary>
        /// Connection is the 1-based order in which connections were accepted; Id is the messageId
        /// of each message received on it.
        /// </summary>
        readonly List<(int Connection, int Id)> received = new List<(int, int)>();
        readonly List<StreamWriter> writers = new List<StreamWriter>();
        /// <summary>
        /// Volatile because Ack writes it on the test thread while Serve threads read it when
        /// answering hello.
        /// </summary>
        volatile int acked;
        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;
        public int Connections { get { lock (received) return writers.Count; } }
        public List<(int Connection, int Id)> Received { get { lock (received) return received.ToList(); } }

        public WithholdingEngine()
        {
            listener.Start();
            new Thread(() =>
            {
                // The accept loop ends when Dispose stops the listener and AcceptTcpClient throws.
                try { while (true) { var tcp = listener.AcceptTcpClient(); new Thread(() => Serve(tcp)) { IsBackground = true }.Start(); } }
                catch (Exception) { }
            }) { IsBackground = true }.Start();
        }

        void Serve(TcpClient tcp)
        {
            var reader = new StreamReader(tcp.GetStream());
            // AutoFlush puts each reply on the wire at once; "\n" ends each line.
            var writer = new StreamWriter(tcp.GetStream()) { NewLine = "\n", AutoFlush = true };
            int connection;
            // The number is taken under the lock as the count after adding, so the first
            // connection is 1 and the second is 2.
            lock (received) { writers.Add(writer); connection = writers.Count; }
            try
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    var m = JObject.Parse(line);
                    // hello gets auth ok and then a resend request for acked + 1; for example,
                    // after Ack(1) a new connection is asked for message 2. Message lines are
                    // recorded, other ops are ignored, and a line that is not JSON throws and ends
                    // this connection's loop.
                    if ((string)m["op"] == "hello")
                        lock (writer) { writer.WriteLine("{\"op\":\"auth\",\"ok\":true}"); writer.WriteLine("{\"op\":\"resend\",\"messageId\":" + (acked + 1) + "}"); }
                    else if ((string)m["op"] == "message")
                        lock (received) received.Add((connection, (int)m["messageId"]));
                }
            }
            catch (Exception) { }
        }

        /// <summary>Acknowledges message id on the latest connection.</summary>
        public void Ack(int id)
        {
            StreamWriter writer;
            // The latest connection is the last writer added.
            lock (received) writer = writers.Last();
            // Locking the writer keeps the ack line from interleaving with a hello reply written
            // on that connection's thread.
            lock (writer) writer.WriteLine("{\"op\":\"ack\",\"messageId\":" + id + "}");
            // Stored after sending, so a later connection's hello asks for id + 1.
            acked = id;
        }

        public void Dispose() => listener.Stop();
    }

    public class WebCastTests
    {
        /// <summary>
        /// Key is both the keycode sent with StartWebCast and the name of the engine's record file.
        /// </summary>
        const int Match = 7;
        const string Key = "FIX-7";
        /// <summary>
        /// AddCode stores an action's time as SetStart plus its second times 1000, in milliseconds.
        /// </summary>
        const long SetStart = 1700000000000;
        // Contract enum values as the engine receives them (DataContracts/ContractEnum.cs, All.cs).
        const int Period = 2, Attack = 5, Block = 7, Dig = 10, Point = 15, Reception = 17, Serve = 20;
        /// <summary>
        /// Subtype values as the engine receives them, matched against subType in the assertions.
        /// </summary>
        const int SubStart = 1, SubAce = 11, SubAttack = 12;

        /// <summary>
        /// Read from disk on each access, so every PluginRun starts from the same seed script.
        /// </summary>
        static string Seed => File.ReadAllText(Path.Combine(Built.RepoRoot, "tests", "BackEnd.Tests", "data", "i6", "match.sql"));

        /// <summary>A Matches_Codes row with home 1-6 and away 11-16 on court.</summary>
        static void AddCode(PluginRun run, int set, int actionNumber, int second, string hv, string shirt, string skill, string effect,
            int scoreHome, int scoreAway, string exSkType = "", string homeSix = "1,2,3,4,5,6")
        {
            // homeSix supplies the six home shirts, while the away six are always 11 to 16.
            var home = homeSix.Split(',');
            // The connection is disposed when the method returns, after the insert.
            using var db = PluginRun.Open(run.HostDbFile);
            PluginRun.Exec(db, "INSERT INTO Matches_Codes (ID_Matches, SetNumber, ActionNumber, time, HV, PlyN, Skill, Effect, ExSkType, ScoreHome, ScoreAway, " +
                "P1H, P2H, P3H, P4H, P5H, P6H, P1A, P2A, P3A, P4A, P5A, P6A) VALUES (@m, @set, @n, @t, @hv, @p, @s, @e, @x, @sh, @sa, " +
                "@h1, @h2, @h3, @h4, @h5, @h6, '11','12','13','14','15','16')",
                ("@m", Match), ("@set", set), ("@n", actionNumber), ("@t", SetStart + second * 1000L), ("@hv", hv), ("@p", shirt), ("@s", skill),
                ("@e", effect), ("@x", exSkType), ("@sh", scoreHome), ("@sa", scoreAway),
                ("@h1", home[0]), ("@h2", home[1]), ("@h3", home[2]), ("@h4", home[3]), ("@h5", home[4]), ("@h6", home[5]));
        }

        /// <summary>The host adds a scouted action and tells the plug-in (command id = 100 + action number).</summary>
        static void HostAddsAction(PluginRun run, int actionNumber, int second, string hv, string shirt, string skill, string effect, int scoreHome, int scoreAway)
        {
            // Always set 1.
            AddCode(run, 1, actionNumber, second, hv, shirt, skill, effect, scoreHome, scoreAway);
            // The command id 100 + n keeps these commands apart from the low ids that LoadedMatch
            // and its callbacks use.
            run.WriteHostCommand(100 + actionNumber, Match, "UpdateCodes", ("actionNumber", actionNumber.ToString()), ("operation", "0"));
            // The command row is written before the notification is sent.
            run.Send("NewPluginCommand", ("mid", Match.ToString()));
        }

        /// <summary>
        /// The plug-in with match 7 loaded (set 1: serve, reception, attack point, serve error), which
        /// queues setup, summary, officials, teams and five actions (set start first) for the engine.
        /// </summary>
        static PluginRun LoadedMatch(Action<PluginRun> moreCodes = null)
        {
            // Waits for setInArenaServerStatus before adding rows and host commands.
            var run = new PluginRun(Seed);
            run.WaitReply("setInArenaServerStatus");
            AddCode(run, 1, 1, 10, "H", "1", "S", "+", 0, 0);
            AddCode(run, 1, 2, 11, "V", "17", "R", "#", 0, 0);
            AddCode(run, 1, 3, 13, "V", "12", "A", "#", 0, 1);
            AddCode(run, 1, 4, 20, "V", "11", "S", "=", 1, 1);
            // Command 1 is InitMatchInformation, and commands 2 to 5 are UpdateCodes for actions 1
            // to 4.
            run.WriteHostCommand(1, Match, "InitMatchInformation");
            for (int n = 1; n <= 4; n++)
                run.WriteHostCommand(1 + n, Match, "UpdateCodes", ("actionNumber", n.ToString()), ("operation", "0"));
            // Extra rows and commands are added before matchIdChanged, so they are present when
            // the match loads.
            moreCodes?.Invoke(run);
            run.Send("matchIdChanged", ("mid", Match.ToString()), ("oldMID", "0"));
            run.WaitReply("setMatchLoaded");
            return run;
        }

        static void StartWebCast(PluginRun run, int port)
        {
            // The start is sent only after a reply confirms the new WebCastPort, so it connects to
            // the engine under test.
            run.Send("ChangePortWebCast", ("webcast_port", port.ToString()));
            run.WaitReply("setWebCastChangedPort", r => PluginRun.Param(r, "WebCastPort") == port.ToString());
            run.Send("StartWebCast", ("keycode", Key));
        }

        /// <summary>
        /// True for an updateFeedStatus whose feed is WEBCAST and whose status matches.
        /// </summary>
        static bool FeedStatus(JObject r, string status) => PluginRun.Param(r, "feed") == "WEBCAST" && PluginRun.Param(r, "status") == status;

        /// <summary>
        /// For example, "setup,summary,officials,teams,action".
        /// </summary>
        static string Types(IEnumerable<JObject> records) => string.Join(",", records.Select(r => (string)r["type"]));

        /// <summary>
        /// Ids must run 1..count, each once and in order, and each record's messageId must equal
        /// its body's messageId.
        /// </summary>
        static void AssertNumberedOnceInOrder(List<JObject> records, int count)
        {
            Assert.Equal(Enumerable.Range(1, count), records.Select(r => (int)r["messageId"]));
            Assert.All(records, r => Assert.Equal((int)r["messageId"], (int)r["body"]["messageId"]));
        }

        /// <summary>
        /// Single throws when the id is missing or repeated, so this also checks uniqueness.
        /// </summary>
        static JObject Body(List<JObject> records, int id) => (JObject)records.Single(r => (int)r["messageId"] == id)["body"];

        // ---- jobs -------------------------------------------------------------------------------

        [Fact]
        public void StartWebCast_PublishesTheMatchOnceInOrder_ThenNewActionsAsTheyCome()
        {
            using var engine = new StreamEngineRun();
            using var run = LoadedMatch();
            StartWebCast(run, engine.Port);
            run.WaitReply("setWebCastStatusChanged", r => PluginRun.Param(r, "WebCastStatus") == "True");

            // Nine records: four match messages, then the set start and the four coded actions.
            var records = engine.WaitRecords(Key, 9);
            run.WaitReply("updateFeedStatus", r => FeedStatus(r, "updated"));
            Assert.Equal("setup,summary,officials,teams,action,action,action,action,action", Types(records));
            AssertNumberedOnceInOrder(records, 9);

            var setup = Body(records, 1);
            Assert.Equal(5, (int)setup["periods"]["number"]);
            Assert.Equal(25, (int)setup["pointsForWin"]);
            Assert.Equal(15, (int)setup["pointsForWinTieBreak"]);
            Assert.Equal(850, (int)Body(records, 2)["attendance"]);
            Assert.Equal(new[] { "Rita", "Sam" }, Body(records, 3)["matchOfficials"].Select(o => (string)o["firstName"]));
            var teams = Body(records, 4)["teams"];
            Assert.Equal(new[] { "Home Hawks", "Away Owls" }, teams.Select(t => (string)t["detail"]["teamName"]));
            var libero = teams[0]["players"].Single(p => (string)p["shirtNumber"] == "7");
            Assert.Equal("LIBERO", (string)libero["playingPosition"]);
            Assert.False((bool)libero["starter"]);

            // Record 5 is the set start of period 1, carrying libero shirt 7 for both teams.
            var start = Body(records, 5);
            Assert.Equal((Period, SubStart, 1), ((int)start["actionType"], (int)start["subType"], (int)start["period"]));
            Assert.Equal(new[] { "libero:1:7", "libero:2:7" }, start["qualifiers"].Select(q => (string)q));
            var serve = Body(records, 6);
            // The expected clocks follow the seconds since the first serve: the serve at second 10
            // is "00:00:00", the reception at 11 is "00:01:00" and the attack at 13 is "00:03:00".
            Assert.Equal((Serve, 1, 1, 1, "00:00:00"), ((int)serve["actionType"], (int)serve["actionNumber"], (int)serve["teamNumber"], (int)serve["pno"], (string)serve["clock"]));
            Assert.Equal(new[] { "positive" }, serve["qualifiers"].Select(q => (string)q));
            var reception = Body(records, 7);
            Assert.Equal((Reception, 2, 7, "00:01:00"), ((int)reception["actionType"], (int)reception["teamNumber"], (int)reception["pno"], (string)reception["clock"]));
            var attack = Body(records, 8);
            // setScore1 and setScore2 come from the code row's scores, which are 0-1 for the
            // attack.
            Assert.Equal((Attack, "0", "1", "00:03:00"), ((int)attack["actionType"], (string)attack["setScore1"], (string)attack["setScore2"], (string)attack["clock"]));
            var serveError = Body(records, 9);
            // The serve coded "=" is expected with success false and the row's 1-1 score.
            Assert.Equal((Serve, false, "1", "1"), ((int)serveError["actionType"], (bool)serveError["success"], (string)serveError["setScore1"], (string)serveError["setScore2"]));
            // Sets won: none yet, set 1 is under way.
            Assert.All(records.Skip(4), r => Assert.Equal(("0", "0"), ((string)r["body"]["score1"], (string)r["body"]["score2"])));

            // Action 5 at second 25 is expected with clock "00:15:00", that is 25 - 10 = 15, and
            // with its row's 2-1 score.
            HostAddsAction(run, 5, 25, "H", "3", "A", "#", 2, 1);
            records = engine.WaitRecords(Key, 10);
            // Exactly 10 records, so the new action is published alone and nothing earlier is sent
            // again.
            Assert.Equal(10, records.Count);
            var kill = Body(records, 10);
            Assert.Equal((Attack, 5, 1, 3, "2", "1", "00:15:00"), ((int)kill["actionType"], (int)kill["actionNumber"], (int)kill["teamNumber"], (int)kill["pno"],
                (string)kill["setScore1"], (string)kill["setScore2"], (string)kill["clock"]));
        }

        [Fact]
        public void InterruptedConnection_IsReopened_AndPublishingResumesAfterTheLastAcknowledged()
        {
            using var engine = new StreamEngineRun();
            using var run = LoadedMatch();
            StartWebCast(run, engine.Port);
            engine.WaitRecords(Key, 9);

            // Only the engine process ends; its port and record file stay for the restart.
            engine.Engine.Dispose();
            // A False status with a non-empty message shows the plug-in has seen the connection
            // drop.
            run.WaitReply("setWebCastStatusChanged", r => PluginRun.Param(r, "WebCastStatus") == "False" && PluginRun.Param(r, "WebCastStatusMessage") != "");
            // The action is added while no engine is listening, so it has to be held and sent
            // after reconnecting.
            HostAddsAction(run, 5, 25, "H", "3", "A", "#", 2, 1);
            // The restarted engine already holds 9 records, so publishing must continue at 10.
            engine.Start();

            var records = engine.WaitRecords(Key, 10);
            // Sleeps, then reads again, so a duplicate that arrives after the tenth record would
            // still fail the order check.
            Thread.Sleep(500);
            records = engine.Records(Key);
            AssertNumberedOnceInOrder(records, 10);
            Assert.Equal(5, (int)Body(records, 10)["actionNumber"]);
            // Two True statuses: the first start and the reconnection.
            Assert.Equal(2, run.RepliesOf("setWebCastStatusChanged").Count(r => PluginRun.Param(r, "WebCastStatus") == "True"));
        }

        [Fact]
        public void StopWebCast_EndsPublishing_AndChangePortWebCast_MovesTheNextStartToTheNewPort()
        {
            using var first = new StreamEngineRun();
            using var run = LoadedMatch();
            StartWebCast(run, first.Port);
            first.WaitRecords(Key, 9);

            run.Send("StopWebCast");
            run.WaitReply("stopWebCastComplete");
            var statuses = run.RepliesOf("setWebCastStatusChanged");
            // The last status reply after stopping is False.
            Assert.Equal("False", PluginRun.Param(statuses.Last(), "WebCastStatus"));

            // The second engine has a new port and an empty folder.
            using var second = new StreamEngineRun();
            StartWebCast(run, second.Port);
            // The new engine holds nothing of the fixture, so everything goes again from 1.
            var records = second.WaitRecords(Key, 9);
            AssertNumberedOnceInOrder(records, 9);
            // Same message types at the new port, and the first engine still has exactly 9, so
            // nothing reached the old port after the stop.
            Assert.Equal(Types(first.Records(Key)), Types(records));
            Assert.Equal(9, first.Records(Key).Count);
        }

        [Fact]
        public void EngineAheadByMoreThanTenIds_ReportsInvalidIds_ClosesTheConnection_AndAllowsANewStart()
        {
            using var engine = new StreamEngineRun();
            // The engine's file already holds ids 1 to 20, while the plug-in has nine messages
            // queued.
            File.WriteAllLines(engine.File(Key), Enumerable.Range(1, 20).Select(i => "{\"messageId\":" + i + ",\"type\":\"action\",\"body\":{}}"));
            using var run = LoadedMatch();
            StartWebCast(run, engine.Port);

            run.WaitReply("setWebCastStatusChanged", r => PluginRun.Param(r, "WebCastStatusMessage") == "InvalidSE_ID");
            // The report carrying InvalidSE_ID also sets WebCastStatus to False.
            Assert.Equal("False", PluginRun.Param(run.RepliesOf("setWebCastStatusChanged").First(r => PluginRun.Param(r, "WebCastStatusMessage") == "InvalidSE_ID"), "WebCastStatus"));
            run.WaitReply("updateFeedStatus", r => FeedStatus(r, "closing_connection"));
            // The engine still holds only its own 20 records, so nothing was sent.
            Assert.Equal(20, engine.Records(Key).Count);

            // The thread has ended: a new start runs again (and meets the same ids).
            run.Send("StartWebCast", ("keycode", Key));
            // A second InvalidSE_ID report within 15 s shows the new start ran the same check
            // again.
            Assert.True(Built.WaitFor(() => run.RepliesOf("setWebCastStatusChanged").Count(r => PluginRun.Param(r, "WebCastStatusMessage") == "InvalidSE_ID") == 2, 15000),
                run.Plugin.Output);
        }

        // ---- rules: acknowledgement, resend, catch-up ------------------------------------------

        [Fact]
        public void Ack_NothingMoreIsSentUntilTheAck_AndWithoutOneFor30s_TheConnectionIsRebuiltAndTheMessageResent()
        {
            using var engine = new WithholdingEngine();
            using var run = LoadedMatch();
            StartWebCast(run, engine.Port);
            // After the first message arrives, the 1500 ms pause checks that nothing else follows
            // without an ack.
            Assert.True(Built.WaitFor(() => engine.Received.Count == 1, 15000), run.Plugin.Output);
            Thread.Sleep(1500);
            Assert.Equal(new[] { (1, 1) }, engine.Received);

            // Acknowledging 1 on the same connection lets message 2 through.
            engine.Ack(1);
            Assert.True(Built.WaitFor(() => engine.Received.Count == 2, 5000));
            Assert.Equal((1, 2), engine.Received[1]);

            // Message 2 is never acknowledged: after 30 s a new connection sends it again as 2.
            Assert.True(Built.WaitFor(() => engine.Received.Count == 3, 40000), run.Plugin.Output);
            // The new connection asks for acked + 1 = 2 in its hello reply, so the third record is
            // connection 2 with id 2; the 40 s wait covers the 30 s timeout plus reconnecting.
            Assert.Equal((2, 2), engine.Received[2]);
        }

        [Fact]
        public void Resend_EngineThatLostItsLastMessages_GetsThemAgainWithTheSameIdsAndContent()
        {
            using var engine = new StreamEngineRun();
            using var run = LoadedMatch();
            StartWebCast(run, engine.Port);
            var before = engine.WaitRecords(Key, 9);

            engine.Engine.Dispose();
            // Keeps only the first six lines, so the engine restarts holding ids 1 to 6.
            File.WriteAllLines(engine.File(Key), File.ReadAllLines(engine.File(Key)).Take(6));
            engine.Start();

            var records = engine.WaitRecords(Key, 9);
            Thread.Sleep(500);
            records = engine.Records(Key);
            AssertNumberedOnceInOrder(records, 9);
            // Ids 7 to 9 must come back with bodies identical, as JSON text, to the first time
            // they were sent.
            for (int id = 7; id <= 9; id++)
                Assert.Equal(Body(before, id).ToString(), Body(records, id).ToString());
        }

        [Fact]
        public void CatchUp_EngineAheadByAFewIds_TakesItsFirstMessagesAsHeld_AndGoesOnWithoutAGap()
        {
            using var engine = new StreamEngineRun();
            // The engine holds ids 1 and 2 as bare action records.
            File.WriteAllLines(engine.File(Key), Enumerable.Range(1, 2).Select(i => "{\"messageId\":" + i + ",\"type\":\"action\",\"body\":{}}"));
            using var run = LoadedMatch();
            StartWebCast(run, engine.Port);

            // The engine's 1 and 2 are taken to be setup and summary, the first two messages.
            var records = engine.WaitRecords(Key, 9);
            Thread.Sleep(500);
            records = engine.Records(Key);
            Assert.Equal(Enumerable.Range(1, 9), records.Select(r => (int)r["messageId"]));
            // The two held records stay as they were, and publishing continues at 3 with
            // officials, with no gap and no InvalidSE_ID.
            Assert.Equal("action,action,officials,teams,action,action,action,action,action", Types(records));
            Assert.DoesNotContain(run.RepliesOf("setWebCastStatusChanged"), r => PluginRun.Param(r, "WebCastStatusMessage") == "InvalidSE_ID");
        }

        // ---- rules: what the senders build -------------------------------------------------------

        [Fact]
        public void ActionTypes_TheBoxScoreNames_ArePublishedAsTheContractNames()
        {
            using var engine = new StreamEngineRun();
            using var run = LoadedMatch(r =>
            {
                AddCode(r, 1, 5, 30, "H", "4", "D", "+", 1, 1);
                AddCode(r, 1, 6, 31, "H", "5", "F", "/", 1, 1);
                AddCode(r, 1, 7, 32, "H", "4", "B", "#", 2, 1);
                AddCode(r, 1, 8, 40, "H", "2", "P", "", 3, 1, "S");
                AddCode(r, 1, 9, 50, "V", "12", "P", "", 3, 2, "A");
                // Commands 6 to 10 announce actions 5 to 9.
                for (int n = 5; n <= 9; n++)
                    r.WriteHostCommand(1 + n, Match, "UpdateCodes", ("actionNumber", n.ToString()), ("operation", "0"));
            });
            StartWebCast(run, engine.Port);
            // 14 records: the usual 9 plus the five extra actions.
            var records = engine.WaitRecords(Key, 14);
            // Skip(9) leaves only the five extra actions, in the order they were coded.
            var actions = records.Skip(9).Select(r => r["body"]).ToList();
            Assert.Equal(new[] { Dig, Dig, Block, Point, Point }, actions.Select(a => (int)a["actionType"]));
            // Subtypes the contract lacks (positive, veryPoor, attackValid) are left out.
            Assert.Equal(new int?[] { null, null, null, SubAce, SubAttack }, actions.Select(a => (int?)a["subType"]));
            // The third extra action, a block coded "#", is expected to carry blockSolo.
            Assert.Equal(new[] { "blockSolo" }, actions[2]["qualifiers"].Select(q => (string)q));
        }

        [Fact]
        public void Teams_CarryTheCurrentSetsCourt_AndActionsOfSet2_CountSet1AsWon()
        {
            using var engine = new StreamEngineRun();
            using var run = LoadedMatch(r =>
            {
                using (var db = PluginRun.Open(r.HostDbFile))
                {
                    // Set 1 ends 25-20, and the set 2 row names liberos 7 and 17.
                    PluginRun.Exec(db, "UPDATE Matches_Sets SET ScoreHome=25, ScoreAway=20, Ended=1 WHERE ID_Matches=7 AND SetNumber=1");
                    PluginRun.Exec(db, "INSERT INTO Matches_Sets (ID_Matches, SetNumber, ScoreHome, ScoreAway, ShirtLiberoHome1, ShirtLiberoAway1) VALUES (7, 2, 0, 1, '7', '17')");
                }
                // Set 2: shirt 7 plays in place of shirt 6.
                AddCode(r, 2, 5, 900, "H", "7", "S", "=", 0, 1, homeSix: "1,2,3,4,5,7");
                // Announces action 5, the set 2 serve whose home six has shirt 7 in place of shirt
                // 6.
                r.WriteHostCommand(6, Match, "UpdateCodes", ("actionNumber", "5"), ("operation", "0"));
                // The lineup command is expected to produce a second teams message after the
                // actions.
                r.WriteHostCommand(7, Match, "SetLineup");
            });
            StartWebCast(run, engine.Port);
            // 12 records: the four match messages, seven actions and a final teams message.
            var records = engine.WaitRecords(Key, 12);
            Assert.Equal("setup,summary,officials,teams,action,action,action,action,action,action,action,teams", Types(records.Take(12)));
            // Reads a home player's "active" flag and treats a missing flag as off court.
            bool OnCourt(JObject teamsBody, string shirt) => (bool?)teamsBody["teams"][0]["players"].Single(p => (string)p["shirtNumber"] == shirt)["active"] ?? false;
            Assert.True(OnCourt(Body(records, 4), "6"));
            // Shirt 6 is on court in the first teams message but not in the one sent after the set
            // 2 lineup.
            Assert.False(OnCourt(Body(records, 12), "6"));
            var set2 = Body(records, 11);
            // Record 11 is a period 2 action whose score1 of "1" counts set 1, won 25-20, for the
            // home team.
            Assert.Equal((2, "1", "0"), ((int)set2["period"], (string)set2["score1"], (string)set2["score2"]));
        }
    }
}
