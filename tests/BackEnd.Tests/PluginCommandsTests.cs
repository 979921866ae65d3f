using System.IO;
using System.Linq;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>The plug-in's local commands, typed on the host stand-in as the host sends them.</summary>
    public class PluginCommandsTests
    {
        /// <summary>
        /// The key is the (command id, match) pair, so id 1 can be stored for match 5 and match 6
        /// at once.
        /// </summary>
        const string CreateCommands = "CREATE TABLE IF NOT EXISTS \"Commands\" ( 'Command_ID' int NOT NULL, 'Match_ID' int NOT NULL, 'Command' varchar(250) NOT NULL, 'IAV_ID' int DEFAULT 0, 'SE_ID' int DEFAULT 0, 'SportActions' int DEFAULT 0, 'AdminActions' int DEFAULT 0, 'Force_Recreate' bool DEFAULT 0, PRIMARY KEY('Command_ID','Match_ID'))";

        /// <summary>
        /// Builds the command text as stored; the tests compare it with the Command column.
        /// </summary>
        static string Countdown(string clock) => PluginRun.Command("UpdateCountdownStatus", ("clock", clock), ("countdownRunning", "true"));

        /// <summary>
        /// Writes a countdown command into the host's LS_Commands under the given id and match.
        /// </summary>
        static void Countdown(PluginRun run, int id, int match, string clock) =>
            run.WriteHostCommand(id, match, "UpdateCountdownStatus", ("clock", clock), ("countdownRunning", "true"));

        /// <summary>A plug-in database with commands already stored (id, match), before the plug-in starts.</summary>
        static void SeedPluginDb(PluginRun run, params (int id, int match)[] rows)
        {
            // Runs before the plug-in touches the file, so the table must be created here.
            using var db = PluginRun.Open(run.PluginDbFile);
            PluginRun.Exec(db, CreateCommands);
            // Each seeded row stores countdown text "c" plus its id, which the import test checks
            // later.
            foreach (var (id, match) in rows)
                PluginRun.Exec(db, "INSERT INTO Commands (Command_ID, Match_ID, Command) VALUES (@i, @m, @c)",
                    ("@i", id), ("@m", match), ("@c", Countdown("c" + id)));
        }

        /// <summary>"id:match" of every stored command, ordered.</summary>
        static string Rows(string file)
        {
            // Ordering by match, then id, gives for example "7:3 2:5". A SQLite error comes back
            // as text, so polling goes on and a failed assertion shows the error.
            try { return string.Join(" ", PluginRun.Query(file, "SELECT Command_ID, Match_ID FROM Commands ORDER BY Match_ID, Command_ID").Select(r => r[0] + ":" + r[1])); }
            catch (System.Data.SQLite.SQLiteException e) { return e.Message; }
        }

        static void WaitRows(PluginRun run, string expected)
        {
            // The wait's own result is ignored; the assertion below reports the final state.
            Built.WaitFor(() => File.Exists(run.PluginDbFile) && Rows(run.PluginDbFile) == expected, 10000);
            Assert.Equal(expected, File.Exists(run.PluginDbFile) ? Rows(run.PluginDbFile) : "(no plug-in database)");
        }

        /// <summary>Waits until the execution thread reports it ran up to this command.</summary>
        static void WaitProcessed(PluginRun run, int commandId) =>
            run.WaitReply("updateFeedStatus", r => PluginRun.Param(r, "status") == "Processing" && PluginRun.Param(r, "commandID") == commandId.ToString());

        /// <summary>
        /// Counts every Finished status reported so far.
        /// </summary>
        static int Finished(PluginRun run) => run.RepliesOf("updateFeedStatus").Count(r => PluginRun.Param(r, "status") == "Finished");

        static string Log(PluginRun run)
        {
            string file = Path.Combine(run.Folder, "PlugInLogs", "ServerPlugin.log");
            // Shared read-write access lets the log be read while the plug-in still has it open.
            using var s = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            return new StreamReader(s).ReadToEnd();
        }

        /// <summary>
        /// Counts non-overlapping occurrences from the length removed: "abab" with "ab" gives (4 -
        /// 0) / 2 = 2.
        /// </summary>
        static int Count(string text, string part) => (text.Length - text.Replace(part, "").Length) / part.Length;

        // ---- the jobs ----

        [Fact]
        public void Start_WithoutArgument_Refuses_AndWithoutSettings_WritesTheDefaults()
        {
            string exe = Path.Combine(Built.Output("002_DataWarehouse"), "InArenaPlugin");
            string folder = Built.NewFolder();
            // The first run passes no argument; the plug-in must refuse and exit non-zero within
            // 15 seconds.
            using (var bare = new RunningProgram(exe, folder))
            {
                Assert.True(bare.Process.WaitForExit(15000));
                Assert.Contains("PARAMS NOT RECEIVED!", bare.Output);
                Assert.NotEqual(0, bare.Process.ExitCode);
            }

            string ini = Path.Combine(folder, "PlugInParams.ini");
            // The second run passes the folder, and the plug-in writes its ini with default values
            // there.
            using (new RunningProgram(exe, folder, folder))
            {
                // PATH_DOCUMENTS is awaited as a sign that the ini is written far enough to be
                // checked.
                Built.WaitFor(() => File.Exists(ini) && File.ReadAllText(ini).Contains("PATH_DOCUMENTS="), 15000);
                string text = File.ReadAllText(ini);
                foreach (var line in new[] { "SERVER_PORT=50400", "IA_SERVER_PORT=50200", "LOG_FNAME=ServerPlugin.log", "LOG_THRESOLD=ALL", "SERVER_TEST_ENVIRONMENT=True", "PATH_DOCUMENTS=" })
                    Assert.Contains(line, text);
                Assert.DoesNotContain("APP_NAME", text);
            }
        }

        [Fact]
        public void MatchIdChanged_AndNewPluginCommand_CopyTheHostsCommands_AndRunThem()
        {
            using var run = new PluginRun();
            // Two host commands for match 4 exist before the plug-in hears of the match.
            Countdown(run, 1, 4, "10:00");
            Countdown(run, 2, 4, "09:59");
            // An oldMID of -1 introduces the match without an earlier one.
            run.Send("matchIdChanged", ("mid", "4"), ("oldMID", "-1"));
            WaitProcessed(run, 2);
            Assert.Equal("1:4 2:4", Rows(run.PluginDbFile));
            Assert.Equal(Countdown("10:00"), PluginRun.Query(run.PluginDbFile, "SELECT Command FROM Commands WHERE Command_ID=1")[0][0]);

            // The match gets a new id: the stored rows move to it, then its new host commands follow.
            Countdown(run, 3, 5, "09:58");
            // A command of another match, which must not be copied.
            Countdown(run, 4, 9, "01:00");
            run.Send("matchIdChanged", ("mid", "5"), ("oldMID", "4"));
            WaitProcessed(run, 3);
            // The stored rows 1 and 2 moved from match 4 to 5, and only 5's own command 3
            // followed.
            Assert.Equal("1:5 2:5 3:5", Rows(run.PluginDbFile));

            Countdown(run, 5, 5, "09:57");
            run.Send("NewPluginCommand", ("mid", "5"));
            WaitProcessed(run, 5);
            // Only the newer command 5 is added.
            Assert.Equal("1:5 2:5 3:5 5:5", Rows(run.PluginDbFile));
        }

        [Fact]
        public void RollbackMatch_SetMatchClosed_DeleteMatch_ChangeThePluginDatabase()
        {
            using var run = new PluginRun();
            Countdown(run, 1, 4, "10:00");
            Countdown(run, 2, 4, "09:59");
            run.Send("matchIdChanged", ("mid", "4"), ("oldMID", "-1"));
            // The id changes right away, before any later command.
            run.Send("matchIdChanged", ("mid", "5"), ("oldMID", "4"));
            WaitRows(run, "1:5 2:5");
            Countdown(run, 3, 5, "09:58");
            Countdown(run, 4, 5, "09:57");
            run.Send("NewPluginCommand", ("mid", "5"));
            // Commands 3 and 4 exist for match 5, so the rollback has something to drop.
            WaitProcessed(run, 4);

            // Back to the match as it was when its id changed: the later commands go.
            run.Send("rollbackMatch", ("mid", "5"));
            // The rows return to match 4 and keep only the ids that existed when its id changed.
            WaitRows(run, "1:4 2:4");

            // The execution thread was stopped by the second matchIdChanged and by the rollback; now by the close.
            run.Send("SetMatchClosed");
            Built.WaitFor(() => Finished(run) == 3, 10000);
            // Three Finished reports: the second matchIdChanged, the rollback and the close.
            Assert.Equal(3, Finished(run));

            // Deleting match 4 removes its remaining rows, leaving the table empty.
            run.Send("DeleteMatch", ("mid", "4"));
            WaitRows(run, "");
        }

        [Fact]
        public void ExportGame_ThenImportGame_CarryTheMatchsCommandsOntoTheHostsIds()
        {
            using var run = new PluginRun();
            // Rows of match 5 plus one row of match 6 that the export must leave out.
            SeedPluginDb(run, (1, 5), (2, 5), (3, 5), (1, 6));
            string file = Path.Combine(run.Docs, "exported game.db3");

            run.Send("ExportGame", ("mid", "5"), ("dbName", file));
            var exported = run.WaitReply("setExportGameResult");
            Assert.Equal("True", PluginRun.Param(exported, "result"));
            // The exported file holds only match 5's rows.
            Assert.Equal("1:5 2:5 3:5", Rows(file));

            // The host holds the imported match under its own ids; reserved2 names the exported id.
            using (var db = PluginRun.Open(run.HostDbFile))
                PluginRun.Exec(db, "INSERT INTO LS_Commands (id, command, id_Match, reserved2) VALUES (11, '', 7, 1), (13, '', 7, 3), (14, '', 7, NULL)");
            // Import matches exported ids with the host's reserved2. Rows 11 and 13 name exported
            // 1 and 3, while 14 names none.
            run.Send("ImportGame", ("mid", "7"), ("dbName", file));
            var imported = run.WaitReply("setImportGameResult");
            Assert.Equal("True", PluginRun.Param(imported, "result"));
            // Two records: 11 and 13 found exported commands, 14 did not.
            Assert.Contains("Records 2", PluginRun.Param(imported, "resultString"));
            var rows = PluginRun.Query(run.PluginDbFile, "SELECT Command_ID, Command FROM Commands WHERE Match_ID=7 ORDER BY Command_ID");
            Assert.Equal(new[] { 11, 13 }, rows.Select(r => System.Convert.ToInt32(r[0])).ToArray());
            // Each imported row keeps the command text of the exported row it names.
            Assert.Equal(Countdown("c1"), rows[0][1]);
            Assert.Equal(Countdown("c3"), rows[1][1]);
        }

        [Fact]
        public void StopPlugIn_EndsThePlugIn_AfterInitializeConnectionFailsOnTheHiddenKeys()
        {
            using var run = new PluginRun();
            run.WaitReply("setInArenaServerStatus");
            // The log must show the initialization attempt while no InitializeConnection reply is
            // sent.
            run.Send("InitializeConnection", ("bootstrap", "AAAAAAAAAAAAAAAAAAAAAA=="));
            Built.WaitFor(() => Log(run).Contains("Send_IA_Initialization_ToLS"), 10000);
            Assert.Contains("Send_IA_Initialization_ToLS", Log(run));
            Assert.Empty(run.RepliesOf("InitializeConnection"));

            // StopPlugIn must still end the process with exit code 0.
            run.Send("StopPlugIn");
            Assert.True(run.Plugin.Process.WaitForExit(15000), "the plug-in did not stop");
            Assert.Equal(0, run.Plugin.Process.ExitCode);
        }

        [Fact]
        public void BadCommands_AreLoggedWithoutReply_AndThePlugInKeepsServing()
        {
            using var run = new PluginRun();
            run.WaitReply("setInArenaServerStatus");
            // Malformed JSON, a missing dbName and a non-numeric mid each fail in the server loop.
            run.SendRaw("{\"Command\":\"ExportGame\",\"Parameters\":[");
            run.Send("ExportGame", ("mid", "5"));
            run.Send("NewPluginCommand", ("mid", "five"));
            // A valid export after them shows that the plug-in still serves.
            run.Send("ExportGame", ("mid", "5"), ("dbName", Path.Combine(run.Docs, "e.db3")));
            run.WaitReply("setExportGameResult");
            Assert.Single(run.RepliesOf("setExportGameResult"));
            // One logged exception for each of the three bad commands.
            Assert.Equal(3, Count(Log(run), "EXCEPTION - Server_Loop"));
        }

        // ---- the rules they rest on ----

        [Fact]
        public void NewPluginCommand_CopiesOnlyTheHostsIdsAfterThePluginsLast_OfThatMatch()
        {
            using var run = new PluginRun();
            // The plug-in already holds id 2 for match 5.
            SeedPluginDb(run, (2, 5));
            Countdown(run, 1, 5, "a");
            Countdown(run, 2, 5, "b");
            Countdown(run, 3, 6, "c");
            Countdown(run, 4, 5, "d");
            run.Send("NewPluginCommand", ("mid", "5"));
            // Only 4 is copied: 1 and 2 are not above the stored 2, and 3 belongs to match 6.
            WaitRows(run, "2:5 4:5");
            // Nothing newer: nothing copied, no duplicate, still serving.
            run.Send("NewPluginCommand", ("mid", "5"));
            // The export reply serves as a sign that the repeated announcement has been handled.
            run.Send("ExportGame", ("mid", "5"), ("dbName", Path.Combine(run.Docs, "e.db3")));
            run.WaitReply("setExportGameResult");
            Assert.Equal("2:5 4:5", Rows(run.PluginDbFile));
            Assert.False(run.Plugin.Process.HasExited);
        }

        [Fact]
        public void RollbackMatch_WithoutAnEarlierMatch_DeletesAboveTheLargestIdStoredAtTheChange()
        {
            using var run = new PluginRun();
            // Id 7 of match 3 is higher than the match-5 row but belongs to another match.
            SeedPluginDb(run, (2, 5), (7, 3));
            Countdown(run, 8, 5, "a");
            Countdown(run, 9, 5, "b");
            run.Send("matchIdChanged", ("mid", "5"), ("oldMID", "-1"));
            WaitProcessed(run, 9);
            // With no earlier match to return to, ids above 2, the largest match-5 id at the
            // change, go; that removes 8 and 9.
            run.Send("rollbackMatch", ("mid", "5"));
            WaitRows(run, "7:3 2:5");
        }

        [Fact]
        public void ExportAndImport_Failures_ReplyFalseWithTheirReason()
        {
            using var run = new PluginRun();
            SeedPluginDb(run, (1, 5));
            string missing = Path.Combine(run.Docs, "missing.db3");

            // With no host commands for match 7, import fails before it opens the file.
            run.Send("ImportGame", ("mid", "7"), ("dbName", missing));
            var noHostCommands = run.WaitReply("setImportGameResult");
            Assert.Equal("False", PluginRun.Param(noHostCommands, "result"));
            Assert.Equal("No Commands Found in LS Database", PluginRun.Param(noHostCommands, "resultString"));

            using (var db = PluginRun.Open(run.HostDbFile))
                PluginRun.Exec(db, "INSERT INTO LS_Commands (id, command, id_Match, reserved2) VALUES (11, '', 7, 1)");
            run.Send("ImportGame", ("mid", "7"), ("dbName", missing));
            // The second reply is awaited by count, since WaitReply could return the first one.
            Built.WaitFor(() => run.RepliesOf("setImportGameResult").Count == 2, 10000);
            var noFile = run.RepliesOf("setImportGameResult").Last();
            Assert.Equal("False", PluginRun.Param(noFile, "result"));
            // Once host commands exist, the failure moves on to opening the missing file.
            Assert.Equal("Error Opening DataBase " + missing, PluginRun.Param(noFile, "resultString"));

            // A folder that does not exist makes the export fail, and the reason names the path.
            string noFolder = Path.Combine(run.Docs, "no such folder", "e.db3");
            run.Send("ExportGame", ("mid", "5"), ("dbName", noFolder));
            var export = run.WaitReply("setExportGameResult");
            Assert.Equal("False", PluginRun.Param(export, "result"));
            Assert.Contains(noFolder, PluginRun.Param(export, "resultString"));
        }
    }
}
