/*
 * End-to-end tests of the plug-in's jobs that talk to remote services. RemoteServices runs a
 * Python web service on fixed machine-wide ports, and each test starts it, or leaves it off to
 * test failure, before starting the plug-in through PluginRun. A test sends a host command, waits
 * for the plug-in's reply under its own name and checks the reply's parameters, the rows written
 * to the host SQLite database, or what the service recorded. The helpers count replies of a type
 * before sending, so only the reply this command caused is read. Because using blocks dispose in
 * reverse order, the plug-in stops before the service and the stream engine.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>
    /// The stand-in of the remote web services (stubs/RemoteServices/remote_services.py) on
    /// 127.0.0.1:443/80, serving the prematch documents of tests/BackEnd.Tests/data/i5/.
    /// Needs root and stubs/RemoteServices/setup_hosts.sh run once (host names, trusted certificate).
    /// </summary>
    public sealed class RemoteServices : IDisposable
    {
        /// <summary>
        /// This is the match key the service's prematch data answers for; the tests also send it
        /// with diagnostics, while an unknown key gets the invalid-key reply.
        /// </summary>
        public const string Key = "GRC-2024-0012";
        /// <summary>
        /// Passed to the script as --results-dir and used as its folder; LastPostedDiagnostics
        /// reads the diagnostics.jsonl file the service writes here.
        /// </summary>
        public readonly string Results = Built.NewFolder();
        /// <summary>
        /// Replaced on each start attempt in the constructor.
        /// </summary>
        private RunningProgram server;

        public RemoteServices()
        {
            string script = Path.Combine(Built.RepoRoot, "stubs", "RemoteServices", "remote_services.py");
            string prematch = Path.Combine(Built.RepoRoot, "tests", "BackEnd.Tests", "data", "i5");
            // Ports 443/80 are machine-wide: wait while another run still holds them.
            Built.WaitFor(() =>
            {
                // Each attempt first ends the previous attempt's server, so that at most one is
                // left running.
                server?.Dispose();
                server = new RunningProgram("python3", Results, script, "--prematch-dir", prematch, "--results-dir", Results);
                // The inner wait ends early if the script exits, for example because another run
                // still holds a port, so the outer loop can try again.
                Built.WaitFor(() => server.Process.HasExited || server.Output.Contains("http listening"), 5000);
                return !server.Process.HasExited && server.Output.Contains("http listening");
            }, 60000);
            // The outer wait gives up after 60 seconds; this then fails the test with the script's
            // output if the last attempt has ended.
            Assert.True(!server.Process.HasExited, "remote_services.py did not start:\n" + server.Output);
        }

        /// <summary>
        /// The tests search this for the request lines the service logged.
        /// </summary>
        public string Output => server.Output;

        /// <summary>The last diagnostics result posted to the service.</summary>
        public JObject LastPostedDiagnostics =>
            (JObject)JObject.Parse(File.ReadLines(Path.Combine(Results, "diagnostics.jsonl")).Last())["result"];

        /// <summary>
        /// Tests call this in the middle of a run to make the service unreachable for the plug-in.
        /// </summary>
        public void Dispose() => server.Dispose();
    }

    public class RemoteServicesTests
    {
        /// <summary>
        /// The full sequence of diagnostic types in the order a complete run reports them, from the
        /// start marker to the end marker; tests compare the whole sequence.
        /// </summary>
        private static readonly string[] AllDiagnostics =
            { "StartDiagnostics", "InternetPresent", "DownloadSpeed", "UploadSpeed", "SynchTime", "StatsEngineStatus", "TVFeedStatus", "PowerStatus", "BatteryStatus", "EndDiagnostics" };

        private static PluginRun StartPlugin()
        {
            var run = new PluginRun();
            // Waiting for the first status reply means the plug-in is up before any command is
            // sent.
            run.WaitReply("setInArenaServerStatus");
            return run;
        }

        /// <summary>Starts the plug-in with one more environment variable (TZ, LC_ALL).</summary>
        private static PluginRun StartPlugin(string variable, string value)
        {
            // The variable is set for the whole test process only while the plug-in starts. The
            // finally block restores it even if the start fails, and when it was unset, before is
            // null and setting null removes it again.
            string before = Environment.GetEnvironmentVariable(variable);
            Environment.SetEnvironmentVariable(variable, value);
            try { return StartPlugin(); }
            finally { Environment.SetEnvironmentVariable(variable, before); }
        }

        /// <summary>Sends a command and returns the next reply of the given command.</summary>
        private static JObject Ask(PluginRun run, string reply, string command, params (string, string)[] parameters)
        {
            // The reply name can differ from the command name. The count taken before sending
            // picks out the new reply: with two earlier replies, before is 2 and element [2] is
            // returned.
            int before = run.RepliesOf(reply).Count;
            run.Send(command, parameters);
            // The wait allows up to 40 seconds and shows the plug-in's output if nothing new
            // arrives.
            Assert.True(Built.WaitFor(() => run.RepliesOf(reply).Count > before, 40000), "no " + reply + "; plug-in:\n" + run.Plugin.Output);
            return run.RepliesOf(reply)[before];
        }

        private static string Retrieve(PluginRun run, string key)
        {
            JObject reply = Ask(run, "LoadMatchFromKeyResult", "RetrieveMatchFromKey", ("keycode", key));
            Assert.Equal("True", PluginRun.Param(reply, "result"));
            // The returned mid is the host database's Matches._id, which the tests paste into
            // their SQL.
            return PluginRun.Param(reply, "mid");
        }

        private static List<(string property, string server, string local)> Mismatches(PluginRun run, string mid, out string teamsInverted)
        {
            JObject reply = Ask(run, "GameMismatchResult", "GetGameMismatch", ("mid", mid));
            // Checking mid rejects an answer about another match.
            Assert.Equal(mid, PluginRun.Param(reply, "mid"));
            teamsInverted = PluginRun.Param(reply, "teams_inverted");
            // mismatch_list is a JSON array carried as a string parameter; it is parsed into
            // (property, server value, local value) triples in the order the plug-in listed them.
            return JArray.Parse(PluginRun.Param(reply, "mismatch_list"))
                .Select(m => ((string)m["property_name"], (string)m["server_value"], (string)m["local_value"])).ToList();
        }

        /// <summary>Runs the diagnostics; returns type → (value, result) in the order reported.</summary>
        private static List<(string type, string value, string result)> Diagnose(PluginRun run, Action afterStart = null)
        {
            int before = run.RepliesOf("setDiagnosticResult").Count;
            run.Send("RunSystemDiagnostics", ("keycode", RemoteServices.Key));
            // Reported rereads all replies each time it is called and skips those that came before
            // this run.
            List<(string, string, string)> Reported() => run.RepliesOf("setDiagnosticResult").Skip(before)
                .Select(r => (PluginRun.Param(r, "DiagnosticType"), PluginRun.Param(r, "DiagnosticValue"), PluginRun.Param(r, "DiagnosticResult"))).ToList();
            if (afterStart != null)
            {
                // The action waits for a first result, up to 10 seconds, so it lands while the
                // diagnosis is still running.
                Assert.True(Built.WaitFor(() => Reported().Count > 0, 10000));
                afterStart();
            }
            // A run counts as finished only when EndDiagnostics appears, up to 90 seconds;
            // everything reported up to then is returned, the markers included.
            Assert.True(Built.WaitFor(() => Reported().Any(r => r.Item1 == "EndDiagnostics"), 90000), "no EndDiagnostics; plug-in:\n" + run.Plugin.Output);
            return Reported();
        }

        private static RunningProgram StartStreamEngine(out int port)
        {
            port = Built.FreePort();
            string folder = Built.NewFolder();
            // The engine gets a free port and its own folder, and the caller disposes it.
            var engine = new RunningProgram(Path.Combine(Built.Output("stubs/StreamEngine"), "StreamEngine"), folder, port.ToString(), folder);
            // The engine is not used until it has printed "listening".
            Assert.True(Built.WaitFor(() => engine.Output.Contains("listening"), 10000), engine.Output);
            return engine;
        }

        /// <summary>
        /// The diagnostics tests point this port either at the stream engine, so StatsEngineStatus
        /// passes, or at a free port nobody listens on, so it fails.
        /// </summary>
        private static void UseWebCastPort(PluginRun run, int port) =>
            Assert.Equal(port.ToString(), PluginRun.Param(Ask(run, "setWebCastChangedPort", "ChangePortWebCast", ("webcast_port", port.ToString())), "WebCastPort"));

        /// <summary>
        /// Single fails the test unless the query returns exactly one row; the first column is
        /// returned as a string.
        /// </summary>
        private static string One(PluginRun run, string sql) => Convert.ToString(PluginRun.Query(run.HostDbFile, sql).Single()[0]);

        // ---- one test per job ----

        [Fact]
        public void RetrieveMatchFromKey_WritesTheServerMatchIntoTheHostDatabase()
        {
            using var services = new RemoteServices();
            using var run = StartPlugin();

            string mid = Retrieve(run, RemoteServices.Key);

            // The integer columns come back as long, so the expected array uses 1L, 5L and 12L.
            Assert.Equal(new object[] { 12L, "GRC Women's Volleyball 2024", "Lakeside Arena", "Main Court", "Lakeside", "United States", "Lakeside Lakers", "Harbor City Gulls", "LKS", "HBC", "10-5", "3-3", 1L, 5L },
                PluginRun.Query(run.HostDbFile, "SELECT MatchNumber, Championship, Hall, Court, City, Country, Name_Team1, Name_Team2, Code_Team1, Code_Team2, " +
                    "OverallRecordTeam1, ConferenceRecordTeam2, ConferenceGame, MaxSetNumber FROM Matches WHERE _id=" + mid).Single());
            // Matches_More.Reserved1 holds the service's answer as Base64 JSON, kept as the server
            // copy.
            string stored = Encoding.UTF8.GetString(Convert.FromBase64String(One(run, "SELECT Reserved1 FROM Matches_More WHERE ID_Matches=" + mid)));
            Assert.Equal("Lakeside Lakers", (string)JObject.Parse(stored)["response"]["data"]["matchInformation"]["teams"]["teams"][0]["details"]["teamName"]);
            Assert.Equal(RemoteServices.Key + "|501;502", string.Join("|", PluginRun.Query(run.HostDbFile, "SELECT MatchKey, Reserved FROM Matches_StatsEngine WHERE Id_Matches=" + mid).Single()));
            // Each player row becomes "Team:Shirt:LastName:Role:Libero", ordered by team and then
            // pno; only one player is flagged as libero.
            Assert.Equal("1:3:Berg:SETTER:0|1:7:Diaz:OUT:0|1:12:Evans:LIBERO:1|2:2:Jung:OPP:0|2:9:Lund:MH:0", string.Join("|",
                PluginRun.Query(run.HostDbFile, "SELECT Team, ShirtNumber, LastName, Role, Libero FROM Matches_Players WHERE ID_Matches=" + mid + " ORDER BY Team, pno").Select(r => string.Join(":", r))));
            // Each official becomes "LastName:ID_Roles".
            Assert.Equal("Owens:0|Quinn:1", string.Join("|", PluginRun.Query(run.HostDbFile, "SELECT LastName, ID_Roles FROM Matches_Officials WHERE id_matches=" + mid).Select(r => string.Join(":", r))));
            Assert.Equal(3, PluginRun.Query(run.HostDbFile, "SELECT * FROM Matches_Staff WHERE ID_Matches=" + mid).Count);

            // The same command with a key the service does not know must answer "False" with an
            // error text.
            JObject unknown = Ask(run, "LoadMatchFromKeyResult", "RetrieveMatchFromKey", ("keycode", "NO-SUCH-KEY"));
            Assert.Equal("False", PluginRun.Param(unknown, "result"));
            Assert.Equal("ERROR: Invalid Match Key.", PluginRun.Param(unknown, "error"));
        }

        [Fact]
        public void GetMatchInformationFromKey_AnswersTheMatchYear_OrTheFailureWhenTheServiceIsDown()
        {
            using var services = new RemoteServices();
            using var run = StartPlugin();

            JObject found = Ask(run, "SetMatchInformationFromKey", "GetMatchInformationFromKey", ("keycode", RemoteServices.Key));
            // The four parameters are joined with "|", and a null parameter becomes empty, so an
            // ErrorMsg that is empty or absent both show as "||".
            Assert.Equal("True|True||2024", string.Join("|", new[] { "CallResult", "RequestResult", "ErrorMsg", "Year" }.Select(p => PluginRun.Param(found, p))));

            // The same plug-in asks again with the service stopped.
            services.Dispose();
            JObject down = Ask(run, "SetMatchInformationFromKey", "GetMatchInformationFromKey", ("keycode", RemoteServices.Key));
            // The failed call gives "False" for both results, an error text and no year.
            Assert.Equal("False|False|ERROR: Error getting match data.|", string.Join("|", new[] { "CallResult", "RequestResult", "ErrorMsg", "Year" }.Select(p => PluginRun.Param(down, p))));
        }

        [Fact]
        public void GetGameMismatch_ListsHostChanges_AndRestoreMatchFromServer_LeavesNone()
        {
            using var services = new RemoteServices();
            using var run = StartPlugin();
            string mid = Retrieve(run, RemoteServices.Key);
            // A match just written from the server has no differences.
            Assert.Empty(Mismatches(run, mid, out _));

            using (var db = PluginRun.Open(run.HostDbFile))
            {
                PluginRun.Exec(db, "UPDATE Matches SET Name_Team1='Lakeside Sharks' WHERE _id=" + mid);
                // This player is Diaz, so the name compared becomes "Diaz Carol".
                PluginRun.Exec(db, "UPDATE Matches_Players SET FirstName='Carol' WHERE personID=9002");
            }
            // Names appear as "LastName FirstName". The team name difference is listed before the
            // player difference.
            Assert.Equal(new[] { ("Team Name", "Lakeside Lakers", "Lakeside Sharks"), ("Player", "Diaz Carla", "Diaz Carol") }, Mismatches(run, mid, out string inverted));
            Assert.Equal("False", inverted);

            // Restoring rewrites the host rows from the server copy, so the edited team name comes
            // back and no differences are left.
            Assert.Equal(mid, PluginRun.Param(Ask(run, "RestoreMatchResult", "RestoreMatchFromServer", ("mid", mid)), "mid"));
            Assert.Equal("Lakeside Lakers", One(run, "SELECT Name_Team1 FROM Matches WHERE _id=" + mid));
            Assert.Empty(Mismatches(run, mid, out _));
        }

        [Fact]
        public void GetLicenseInformation_IsRefused_AndNothingPassesTheCheck()
        {
            using var services = new RemoteServices();
            using var run = StartPlugin();

            JObject reply = Ask(run, "setLicenseInformation", "GetLicenseInformation", ("licenseKey", "LKS-2024-TRIAL-0001"));

            // The reply carries no infolicense parameter at all.
            Assert.Null(PluginRun.Param(reply, "infolicense"));
            // The service's log shows that the plug-in made the license request with the given key
            // in the path.
            Assert.Contains("GET /api/license/LKS-2024-TRIAL-0001/00000000-0000-0000-0000-000000000000", services.Output);
        }

        [Fact]
        public void SystemDiagnostics_RunsEachTest_AndSendsTheResultsWithTheDeviceInformation()
        {
            using var services = new RemoteServices();
            // The stream engine must be listening before the plug-in's diagnostics try to reach
            // it.
            using var engine = StartStreamEngine(out int port);
            using var run = StartPlugin();
            string mid = Retrieve(run, RemoteServices.Key);
            // The host stores its system check with "_" in place of quotes.
            using (var db = PluginRun.Open(run.HostDbFile))
                PluginRun.Exec(db, "UPDATE Matches SET SystemCheckResult=@s WHERE _id=" + mid,
                    ("@s", "{_OperatingSystem_:_Linux_,_DeviceName_:_scorer-pc_,_Processor_:_x64_,_TotalMemory_:_16 GB_}"));
            // The webcast port is set to the engine's port so that StatsEngineStatus can connect.
            UseWebCastPort(run, port);

            var results = Diagnose(run);

            Assert.Equal(AllDiagnostics, results.Select(r => r.type));
            foreach (string passed in new[] { "InternetPresent", "DownloadSpeed", "UploadSpeed", "SynchTime", "StatsEngineStatus", "PowerStatus" })
                Assert.True(results.Single(r => r.type == passed).result == "True", passed + " failed: " + results.Single(r => r.type == passed).value);
            Assert.Equal(("There is a connection to stats engine", "True"), results.Where(r => r.type == "StatsEngineStatus").Select(r => (r.value, r.result)).Single());
            // Over loopback both transfers take well under a second.
            Assert.DoesNotContain(results, r => (r.type == "DownloadSpeed" || r.type == "UploadSpeed") && r.value == "0 Mbps");
            // No TV feed is run in this test, so that check reports false while the others pass;
            // BatteryStatus is not checked.
            Assert.Equal(("TV FEED is not running", "False"), results.Where(r => r.type == "TVFeedStatus").Select(r => (r.value, r.result)).Single());

            JObject sent = Ask(run, "sentDiagnosticsResult", "SendSystemDiagnostics",
                ("keycode", RemoteServices.Key), ("mid", mid), ("appName", "ScoreDesk"), ("appVersion", "4.2.1"), ("connectionType", "WIRED"));
            // Sending the results must succeed while the service is up.
            Assert.Equal("True", PluginRun.Param(sent, "result"));
            JObject posted = services.LastPostedDiagnostics;
            // The matchId posted is not the host's mid.
            Assert.Equal("41|73012|UAT|ScoreDesk|4.2.1", string.Join("|", new[] { "leagueId", "matchId", "environment", "applicationName", "applicationVersion" }.Select(p => (string)posted[p])));
            Assert.Equal("9203:OPERATOR", string.Join("|", posted["statisticians"].Select(s => s["statisticanId"] + ":" + s["role"])));
            // The posted tests use upper-case names and leave out the start and end markers and
            // InternetPresent, so there are 7 entries.
            Assert.Equal("DOWNLOAD_SPEED UPLOAD_SPEED SYNC_TIME STATS_ENGINE_STATUS TV_FEED_STATUS POWER_STATUS BATTERY_STATUS", string.Join(" ", posted["tests"].Select(t => (string)t["testType"])));
            var device = posted["deviceinformation"].ToDictionary(d => (string)d["item"], d => (string)d["value"]);
            // OS, device name and memory come from the stored system check once its "_" are read
            // back as quotes; INTERNET comes from connectionType.
            Assert.Equal(("Linux", "scorer-pc", "16 GB", "WIRED", "en-US"), (device["OS"], device["DEVICE_NAME"], device["MEMORY"], device["INTERNET"], device["APP_LANGUAGE"]));
        }

        // ---- the prematch fill ----

        [Fact]
        public void PrematchFill_DerivesMissingAndClashingTeamCodes_PrefersUtcTime_AndDropsUnknownOfficials()
        {
            using var services = new RemoteServices();
            // With TZ set, the plug-in's local time zone is that of the named zone.
            using var run = StartPlugin("TZ", "America/Chicago");
            // The second prematch document, the one with missing and clashing fields.
            string mid = Retrieve(run, "GRC-2024-0013");

            // teamCode "" → first three letters of the name; "riv" clashes (ignoring case) → "iv2".
            // No matchTimeUTC: matchTime is read as the plug-in's local time (here UTC-5). No
            // competition statistics: "0-0". An empty gender keeps the default.
            Assert.Equal(new object[] { "RIV", "iv2", 1L, 0L, 1L, 0L, "0-0", "Canada", new DateTimeOffset(2024, 11, 2, 18, 30, 0, TimeSpan.FromHours(-5)).ToUnixTimeMilliseconds() },
                PluginRun.Query(run.HostDbFile, "SELECT Code_Team1, Code_Team2, ExibitionTeam1, ExibitionTeam2, NeutralVenue, ConferenceGame, OverallRecordTeam1, Country, Time FROM Matches WHERE _id=" + mid).Single());
            // Only the officials listed here are kept, each as "LastName:ID_Roles".
            Assert.Equal("Owens:0|Tate:3", string.Join("|", PluginRun.Query(run.HostDbFile, "SELECT LastName, ID_Roles FROM Matches_Officials WHERE id_matches=" + mid).Select(r => string.Join(":", r))));
            // What was written reads back as the server's copy.
            Assert.Empty(Mismatches(run, mid, out _));
        }

        [Fact]
        public void RetrieveMatchFromKey_ALocalMatchFile_IsBothWhatIsWrittenAndTheServerCopy()
        {
            using var services = new RemoteServices();
            using var run = StartPlugin();
            // The plug-in reads this file name from its working folder in place of the service's answer.
            File.WriteAllText(Path.Combine(run.Folder, @"c:\temp\ALTAVAN_fakematch.txt"), "{\"response\":{\"meta\":{\"code\":200},\"data\":" +
                File.ReadAllText(Path.Combine(Built.RepoRoot, "tests", "BackEnd.Tests", "data", "i5", "GRC-2024-0013.json")) + "}}");

            // The usual key is asked for, but the data written comes from the file.
            string mid = Retrieve(run, RemoteServices.Key);

            Assert.Equal("Riverton Otters", One(run, "SELECT Name_Team1 FROM Matches WHERE _id=" + mid));
            // No differences shows that the file was also stored as the server copy.
            Assert.Empty(Mismatches(run, mid, out _));
        }

        // ---- mismatch comparisons ----

        [Fact]
        public void GetGameMismatch_ReportsSetupRecordOfficialRosterAndStaffDifferences_AndSwappedSides()
        {
            using var services = new RemoteServices();
            using var run = StartPlugin();
            string mid = Retrieve(run, RemoteServices.Key);
            using (var db = PluginRun.Open(run.HostDbFile))
            {
                // Each edit below should produce one entry in the expected list.
                PluginRun.Exec(db, "UPDATE Matches SET MaxSetNumber=3, OverallRecordTeam2='9-7', Country='Canada' WHERE _id=" + mid);
                PluginRun.Exec(db, "UPDATE Matches_Officials SET FirstName='Nina' WHERE personID=9201");
                // Setting DOB to 0 shows up as "null" on the local side.
                PluginRun.Exec(db, "UPDATE Matches_Players SET ShirtNumber='8', DOB=0 WHERE personID=9001");
                // Deleting a player leaves "null" on the local side; the staff member inserted
                // next has "null" on the server side.
                PluginRun.Exec(db, "DELETE FROM Matches_Players WHERE personID=9012");
                PluginRun.Exec(db, "INSERT INTO Matches_Staff (ID_Matches, Team, personID, FirstName, LastName, StaffType) VALUES (" + mid + ", 1, 9199, 'Walt', 'Young', 'Trainer')");
                // The server copy's first referee has no nickname and no nationality code.
                var copy = JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(One(run, "SELECT Reserved1 FROM Matches_More WHERE ID_Matches=" + mid))));
                // Editing the stored copy changes the server side of the comparison, so the
                // plug-in compares against this copy rather than asking the service again.
                var referee = (JObject)copy["response"]["data"]["officials"][0];
                referee.Remove("nickName");
                referee.Remove("nationalityCode");
                PluginRun.Exec(db, "UPDATE Matches_More SET Reserved1=@r WHERE ID_Matches=" + mid, ("@r", Convert.ToBase64String(Encoding.UTF8.GetBytes(copy.ToString()))));
            }

            var list = Mismatches(run, mid, out string inverted);

            // The order here is the plug-in's own reporting order, not the order of the edits
            // above, and "null" marks the side where the value is absent.
            Assert.Equal(new[]
            {
                ("Country", "United States", "Canada"),
                ("Official Name", "Owens Nora", "Owens Nina"),
                ("Official Nationality", "null", "US"),
                ("Game setup | Playable Game Set", "5", "3"),
                ("Team Staff", "null", "Young Walt (Lakeside Lakers)"),
                ("Player Date of birth", "2002-03-14", "null"),
                ("Player Playing number", "3", "8"),
                ("Team Overall Statistics", "8-7", "9-7"),
                ("Player", "Lund Kara (Harbor City Gulls)", "null"),
            }, list);
            Assert.Equal("False", inverted);

            using (var db = PluginRun.Open(run.HostDbFile))
                PluginRun.Exec(db, "UPDATE Matches SET Code_Team1='HBC', Code_Team2='LKS' WHERE _id=" + mid);
            // Only the teams_inverted flag is checked here; the list itself is ignored.
            Mismatches(run, mid, out inverted);
            Assert.Equal("True", inverted);
        }

        // ---- diagnostics result rules ----

        [Fact]
        public void SystemDiagnostics_WithTheServicesDown_FailTheNetworkTests_AndSendingFails()
        {
            // The service is left off on purpose, and the webcast port is a free port nobody
            // listens on.
            using var run = StartPlugin();
            UseWebCastPort(run, Built.FreePort());

            var results = Diagnose(run);

            // Even with every network check failing, the run still reports all types in the usual
            // order.
            Assert.Equal(AllDiagnostics, results.Select(r => r.type));
            Assert.Equal(("There is No Internet connection", "False"), results.Where(r => r.type == "InternetPresent").Select(r => (r.value, r.result)).Single());
            Assert.Equal(("0 Mbps", "False"), results.Where(r => r.type == "DownloadSpeed").Select(r => (r.value, r.result)).Single());
            Assert.Equal(("No connection to stats engine", "False"), results.Where(r => r.type == "StatsEngineStatus").Select(r => (r.value, r.result)).Single());

            JObject sent = Ask(run, "sentDiagnosticsResult", "SendSystemDiagnostics",
                ("keycode", RemoteServices.Key), ("mid", "1"), ("appName", "ScoreDesk"), ("appVersion", "4.2.1"), ("connectionType", "WIFI"));
            // With no service, sending fails; the mid here is just "1".
            Assert.Equal("False", PluginRun.Param(sent, "result"));
        }

        [Fact]
        public void SystemDiagnostics_UnderACultureWithAnotherDateSeparator_StillReadTheServerTime()
        {
            using var services = new RemoteServices();
            // In that locale dates are written with a different separator, which the plug-in must
            // still handle when it reads the server time.
            using var run = StartPlugin("LC_ALL", "ar_SA.UTF-8");

            var results = Diagnose(run);

            Assert.Equal("True", results.Single(r => r.type == "SynchTime").result);
        }

        [Fact]
        public void StopSystemDiagnostics_CutsTheRunShort_WhichStillEnds()
        {
            using var services = new RemoteServices();
            using var run = StartPlugin();

            // The stop command is sent once the first result has arrived.
            var results = Diagnose(run, () => run.Send("StopSystemDiagnostics"));

            Assert.Equal("StartDiagnostics", results.First().type);
            Assert.Equal("EndDiagnostics", results.Last().type);
            // The run is cut short before the battery check but still reports EndDiagnostics.
            Assert.DoesNotContain(results, r => r.type == "BatteryStatus");
        }
    }
}
