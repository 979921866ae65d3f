/*
 * Runs the plug-in against a host database seeded from match.sql and checks the messages a TV
 * client receives through the in-arena server. A Feed starts the plug-in and its server, then
 * connects a TV client subscribed to all nine message kinds. It waits until the host's client-info
 * reply shows that subscription before any test sends a command. Tests write host commands with
 * Host or Codes, may change the host database directly with Sql, and then poll the TV's messages
 * by type with Of, Wait and Next. The static helpers pick single actions, scores and box-score
 * totals out of the received JSON.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DataObjects;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>
    /// Match data from the host database to the TV clients: the host writes commands into
    /// LS_Commands and announces them (matchIdChanged, NewPluginCommand); the plug-in's execution
    /// thread builds the messages from the host database and the in-arena server passes them on
    /// to a TV client subscribed to every kind. Seed: data/i4a/match.sql (match 7: set 1 ended
    /// 25-23, set 2 running 1-0, nine scouted rows).
    /// </summary>
    public class MatchFeedTests
    {
        /// <summary>
        /// Match id given to every host command and announcement; the seeded rows belong to this
        /// match.
        /// </summary>
        const int Mid = 7;
        /// <summary>
        /// Epoch milliseconds at which sets 1 and 2 start; set 2 starts 1800000 ms (30 minutes)
        /// after set 1.
        /// </summary>
        const long Set1Start = 1700000000000, Set2Start = 1700001800000;
        /// <summary>
        /// Read once when the type is first used; every Feed runs it before its own extra SQL.
        /// </summary>
        static readonly string Seed = File.ReadAllText(Path.Combine(Built.RepoRoot, "tests", "BackEnd.Tests", "data", "i4a", "match.sql"));
        /// <summary>
        /// Type tags are taken from LineClient.TypeOf on empty sample objects, so assertions
        /// compare against whatever tag the client derives for each kind.
        /// </summary>
        static readonly string AC = T(new DataObjects.Action()), ST = T(new Status()), TE = T(new Teams()), SU = T(new Summary()),
            MI = T(new MatchInformation()), SE = T(new Setup()), OF = T(new Officials()), BOX = T(new Boxscore()), PBP = T(new Playbyplay());

        static string T(object sample) => LineClient.TypeOf(sample);

        /// <summary>A plug-in with the seeded host database, its in-arena server and a TV client.</summary>
        sealed class Feed : IDisposable
        {
            /// <summary>
            /// The plug-in process with its host and plug-in databases; its Folder also holds the
            /// server ini and the plug-in log.
            /// </summary>
            public readonly PluginRun Run;
            public readonly LineClient TV;
            /// <summary>
            /// LS_Commands ids count up from 1 across all Host calls of one feed.
            /// InitMatchInformation is therefore id 1, and the nine AllCodes rows are ids 2 to 10.
            /// </summary>
            int nextCommandId = 1;
            /// <summary>
            /// False until the first batch is announced, which picks matchIdChanged over
            /// NewPluginCommand.
            /// </summary>
            bool announced;

            /// <summary>
            /// Steps run in order: seed, server ini, first status, start the server, wait until it
            /// is active, connect the TV, subscribe, wait for the subscription.
            /// </summary>
            public Feed(string extraSql = "")
            {
                // The extra SQL runs after the seed, so it can overwrite seeded values, as the
                // decider test does with MaxSetNumber and EndTime.
                Run = new PluginRun(Seed + extraSql);
                // Writes the in-arena server's port before StartIAServer is sent, so the TV client
                // can connect to Run.IAServerPort.
                File.WriteAllText(Path.Combine(Run.Folder, "ServerParams.ini"), "[SERVER_CONFIG]\nSERVER_PORT=" + Run.IAServerPort + "\n");
                // The first status report is awaited before StartIAServer is sent.
                Run.WaitReply("setInArenaServerStatus");
                Run.Send("StartIAServer");
                // Connecting the TV only after IsActive is True keeps the client from racing the
                // server's start.
                Run.WaitReply("setInArenaServerStatus", r => PluginRun.Param(r, "IsActive") == "True");
                TV = new LineClient(Run.IAServerPort);
                // Subscribes to all nine kinds from message id 0.
                TV.Send(new Parameters { types = "st,se,ac,mi,te,of,su,box,pbp#LIVESTATS", fromMessageId = 0 });
                // the TV's subscription is in place before the first message goes out
                Run.WaitReply("setInArenaServerClientsInfo", r => PluginRun.Param(r, "connectedClients").Contains("\"st\""));
            }

            /// <summary>Writes host commands into LS_Commands and announces them, as the host does.</summary>
            public void Host(params (string command, (string, string)[] parameters)[] commands)
            {
                // Every command of the batch is written before the single announcement below, so
                // the plug-in sees the whole batch at once.
                foreach (var (command, parameters) in commands)
                    Run.WriteHostCommand(nextCommandId++, Mid, command, parameters);
                // The first batch introduces the match with oldMID 0; later batches only announce
                // new commands for the same match.
                if (announced) Run.Send("NewPluginCommand", ("mid", Mid.ToString()));
                else Run.Send("matchIdChanged", ("mid", Mid.ToString()), ("oldMID", "0"));
                announced = true;
            }

            /// <summary>
            /// Shorthand for a batch of one command.
            /// </summary>
            public void Host(string command, params (string, string)[] parameters) => Host((command, parameters));

            /// <summary>
            /// Each (action, operation) pair becomes one UpdateCodes command, and the whole batch
            /// is announced once. The tests use operation 0 for new rows, 1 after an UPDATE and 2
            /// after a DELETE of the row.
            /// </summary>
            public void Codes(params (int action, int operation)[] codes) =>
                Host(codes.Select(c => ("UpdateCodes", new[] { ("actionNumber", c.action.ToString()), ("operation", c.operation.ToString()) })).ToArray());

            /// <summary>
            /// Changes only the host database; the plug-in sees the change when a later command
            /// makes it read the database again.
            /// </summary>
            public void Sql(string sql)
            {
                using var db = PluginRun.Open(Run.HostDbFile);
                PluginRun.Exec(db, sql);
            }

            /// <summary>
            /// Filters all messages received so far, so each call sees a fresh, growing list.
            /// </summary>
            public List<JObject> Of(string type) => TV.Messages.Where(m => (string)m["type"] == type).ToList();

            /// <summary>Waits until the TV's messages meet the condition.</summary>
            public void Wait(Func<bool> condition, int timeoutMs = 15000) =>
                Assert.True(Built.WaitFor(condition, timeoutMs), "TV got:\n" + string.Join("\n", TV.Lines) + "\nhost got:\n" + Run.Host.Output + "\nplug-in log:\n" + Log);

            /// <summary>Waits for a new message of the type (after `after` of them) and returns the last one.</summary>
            public JObject Next(string type, int after)
            {
                // The caller must take the count before sending the command; otherwise an earlier
                // message of the type could satisfy the wait.
                Wait(() => Of(type).Count > after);
                // Several new messages may have arrived by now; the latest one is returned.
                return Of(type).Last();
            }

            /// <summary>The last box score after every action of the batch has gone out.</summary>
            public JObject BoxAfter(int boxes) => Next(BOX, boxes);

            /// <summary>
            /// Returns an empty string when the log cannot be read, for example before it exists,
            /// so a failing Wait can still build its message.
            /// </summary>
            public string Log { get { try { return File.ReadAllText(Path.Combine(Run.Folder, "PlugInLogs", "ServerPlugin.log")); } catch (IOException) { return ""; } } }

            /// <summary>
            /// The TV client is closed before the plug-in it is connected to.
            /// </summary>
            public void Dispose() { TV.Dispose(); Run.Dispose(); }
        }

        /// <summary>
        /// Action numbers 1 to 8, 10 and 11 of the seed (there is no 9), all sent with operation 0.
        /// </summary>
        static readonly (int, int)[] AllCodes = { (1, 0), (2, 0), (3, 0), (4, 0), (5, 0), (6, 0), (8, 0), (10, 0), (11, 0) };

        /// <summary>
        /// Takes the last message for the number, so a resent, edited or deleted version wins over
        /// the first one.
        /// </summary>
        static JObject Action(Feed f, int actionNumber) => f.Of(AC).Last(a => (int)a["actionNumber"] == actionNumber);

        /// <summary>
        /// Uses the team's last entry in scores, so where the team appears more than once the later
        /// entry counts.
        /// </summary>
        static JToken Score(JObject status, int team) => status["scores"].Last(s => (int)s["teamNumber"] == team);

        static JToken TeamTotal(JObject box, int team) => box["teams"].Single(t => (int)t["teamNumber"] == team)["total"]["team"];

        static JToken PlayerTotal(JObject box, int team, int pno) => box["teams"].Single(t => (int)t["teamNumber"] == team)["total"]["players"].Single(p => (int)p["pno"] == pno);

        /// <summary>
        /// Converting to UTC lets the value be compared with DateTime.UnixEpoch whatever kind the
        /// parsed DateTime has.
        /// </summary>
        static DateTime Time(JToken t) => t.ToObject<DateTime>().ToUniversalTime();

        // ---------------------------------------------------------------- jobs

        [Fact]
        public void InitMatchInformation_SendsTheMatchToTheTV_AndTellsTheHostItIsLoaded()
        {
            using var f = new Feed();
            // The first host call writes command 1 and announces the match with matchIdChanged.
            f.Host("InitMatchInformation");

            f.Run.WaitReply("setMatchLoaded", r => PluginRun.Param(r, "Value") == "true");
            // The Backup feed reports the command id it is processing, here the single command 1.
            f.Run.WaitReply("updateFeedStatus", r => PluginRun.Param(r, "feed") == "Backup" && PluginRun.Param(r, "status") == "Processing" && PluginRun.Param(r, "commandID") == "1");
            // The host command has been copied into the plug-in's own Commands table under the
            // same id and match.
            Assert.Equal(1L, PluginRun.Query(f.Run.PluginDbFile, "SELECT COUNT(*) FROM Commands WHERE Match_ID=7 AND Command_ID=1")[0][0]);
            f.Wait(() => f.Of(ST).Count > 0);
            // comments, setup, game info (information, summary, officials), teams, status
            Assert.Equal(new[] { MI, SE, MI, SU, OF, TE, ST }, f.TV.Messages.Select(m => (string)m["type"]).Where(t => t != BOX && t != PBP));

            // The first information message carries the comments; the second one, checked below,
            // carries the game info.
            Assert.Equal(new[] { "Season opener", "Live on TV" }, f.Of(MI)[0]["match_notes"].ToObject<string[]>());
            Assert.Equal(5, (int)f.Of(SE)[0]["settings"]["numberOfGameSet"]);
            Assert.Equal("Autumn League", (string)f.Of(MI)[1]["competition"]["competitionName"]);
            Assert.Equal(850, (int)f.Of(SU)[0]["attendance"]);
            Assert.Equal(new[] { "First", "Second" }, f.Of(OF)[0]["officials"].Select(o => (string)o["familyName"]));
            var teams = f.Of(TE)[0];
            Assert.Equal(2, (int)teams["gameSet"]);
            Assert.Equal(new[] { "Home Club", "Away Club" }, teams["teams"].Select(t => (string)t["detail"]["teamName"]));
            Assert.Equal(8, teams["teams"][1]["players"].Count());
            var status = f.Of(ST)[0];
            // Set 2 is the current set shown by both the teams and the status message.
            Assert.Equal(2, (int)status["teamOnLeft"]);   // set 2: home team (1) on the right
            Assert.Equal(new[] { 1, 25, 25 }, new[] { (int)status["scores"][0]["setWon"], (int)status["scores"][0]["matchPoints"], (int)status["scores"][0]["setPoints"] });
            // The home team's 26 match points are 25 from set 1 plus 1 in set 2; setPoints 1 is
            // the running set-2 score.
            Assert.Equal(new[] { 1, 26, 1 }, new[] { (int)Score(status, 1)["setWon"], (int)Score(status, 1)["matchPoints"], (int)Score(status, 1)["setPoints"] });
        }

        [Fact]
        public void UpdateCodes_SendEachActionToTheTV_ThenTheBoxScoreAndPlayByPlay()
        {
            using var f = new Feed();
            f.Host("InitMatchInformation");
            // Nine UpdateCodes commands, ids 2 to 10, announced with NewPluginCommand.
            f.Codes(AllCodes);

            // Nine play-by-play actions means that every coded row has been processed.
            f.Wait(() => f.Of(PBP).Any(p => p["actions"].Count() == 9));
            // Besides the coded rows, a set-start action numbered above 20000000 comes just before
            // the first action of each set. The timeout 8 and those set starts reach the TV as
            // actions but do not appear in the play-by-play.
            Assert.Equal(new[] { 20000002, 1, 2, 3, 4, 5, 6, 7, 8, 20000011, 10, 11 }, f.Of(AC).Select(a => (int)a["actionNumber"]));
            Assert.Equal(new[] { 1, 2, 3, 4, 5, 6, 7, 10, 11 }, f.Of(PBP).Last()["actions"].Select(a => (int)a["actionNumber"]));
            Assert.Equal(2, f.Of(BOX).Last()["teams"].Count());
            // Command 10 is the last UpdateCodes row, counting InitMatchInformation as 1.
            f.Run.WaitReply("updateFeedStatus", r => PluginRun.Param(r, "feed") == "Backup" && PluginRun.Param(r, "commandID") == "10");
        }

        [Fact]
        public void UpdateGameStatusAndCountdown_SendTheStatusWithTheHostsValues()
        {
            using var f = new Feed();
            f.Host("InitMatchInformation");
            // Waiting for the first status lets the later status be told apart from it.
            f.Wait(() => f.Of(ST).Count == 1);
            // Two commands in one batch, both answered through a single status message.
            f.Host(("UpdateGameStatus", new[] { ("matchStatus", "INPROGRESS"), ("gameStatus", "PAUSED") }),
                   ("UpdateCountdownStatus", new[] { ("clock", "08:00"), ("countdownRunning", "1") }));

            f.Wait(() => f.Of(ST).Any(s => (string)s["clock"] == "08:00"));
            var status = f.Of(ST).Last();
            Assert.Equal("INPROGRESS", (string)status["status"]);
            Assert.Equal("PAUSED", (string)status["gameSetStatus"]);
            Assert.Equal(1, (int)status["countdownRunning"]);
        }

        /// <summary>Each single Set* command rebuilds its message from the host database as it is now.</summary>
        [Fact]
        public void SetCommands_RebuildTheirMessageFromTheCurrentHostDatabase()
        {
            using var f = new Feed();
            f.Host("InitMatchInformation");
            f.Wait(() => f.Of(ST).Count == 1);
            // Every change here is made behind the plug-in's back, and no message can reflect it
            // until a Set command is run. Two players, one official and a set-2 position and score
            // are changed or added.
            f.Sql("UPDATE Matches_More SET Custom_Remarks='Changed note'; UPDATE Matches SET MaxSetNumber=3, Hall='New Hall', Name_Team2='Renamed', Spectators=900, EndTime=" + (Set1Start + 3600000) + ";" +
                  "INSERT INTO Matches_Officials (id_matches, LastName, ID_Roles) VALUES (7, 'Third', 2);" +
                  "INSERT INTO Matches_Players (ID_Matches, Team, pno, ShirtNumber, LastName) VALUES (7, 2, 9, '19', 'Nineteen');" +
                  "UPDATE Matches_Sets SET HomeTeamPosition=0 WHERE SetNumber=2; UPDATE Matches_Sets SET ScoreHome=2 WHERE SetNumber=2;");
            // Counts are taken before the commands so that Next and Wait look only at the messages
            // these commands produce.
            int mi = f.Of(MI).Count, se = f.Of(SE).Count, su = f.Of(SU).Count, of = f.Of(OF).Count, te = f.Of(TE).Count, st = f.Of(ST).Count;
            // Nine commands, written as ids 2 to 10 and announced together.
            f.Host(("SetCommentsInfo", new (string, string)[0]), ("SetMatchSetup", new (string, string)[0]), ("SetGameInfo", new (string, string)[0]),
                   ("SetTeamsInfo", new (string, string)[0]), ("SetPlayersInfo", new (string, string)[0]), ("SetLineup", new (string, string)[0]),
                   ("SetTeamPosition", new (string, string)[0]), ("SetMatchStatus", new (string, string)[0]), ("SetMatchSummary", new (string, string)[0]));

            // The first new information message comes from SetCommentsInfo.
            Assert.Equal("Changed note", (string)f.Next(MI, mi)["match_notes"][0]);
            Assert.Equal(3, (int)f.Next(SE, se)["settings"]["numberOfGameSet"]);
            // The second new information message comes from SetGameInfo and carries the venue.
            Assert.Equal("New Hall", (string)f.Next(MI, mi + 1)["venue"]["venueName"]);
            // The seed has two officials; the inserted one makes three.
            Assert.Equal(3, f.Next(OF, of)["officials"].Count());
            f.Wait(() => f.Of(TE).Count >= te + 3);   // SetTeamsInfo, SetPlayersInfo, SetLineup
            Assert.Equal("Renamed", (string)f.Of(TE).Last()["teams"][1]["detail"]["teamName"]);
            // The eighth away player of the seed plus the inserted pno 9.
            Assert.Equal(9, f.Of(TE).Last()["teams"][1]["players"].Count());
            f.Wait(() => f.Of(SU).Count > su + 1);    // SetGameInfo, SetMatchSummary
            Assert.Equal(900, (int)f.Of(SU).Last()["attendance"]);
            // SetTeamPosition: set 2 now has the home team (1) on the left; SetMatchStatus: 2-0
            f.Wait(() => f.Of(ST).Skip(st).Any(s => (int)s["teamOnLeft"] == 1 && (int)Score(s, 1)["setPoints"] == 2));
        }

        // ---------------------------------------------------------------- rules

        /// <summary>The translation of Matches_Codes rows (HV, PlyN, Skill, Effect, ExSkType) into actions.</summary>
        [Fact]
        public void CreateAction_TranslatesCodeRows_TypeSubTypeQualifiersSuccessTeamPlayerSetScore()
        {
            // This test follows the first batch of coded rows all the way to the TV.
            using var f = new Feed();
            f.Host("InitMatchInformation");
            f.Codes(AllCodes);
            // Twelve messages: the nine coded rows plus two set starts.
            f.Wait(() => f.Of(AC).Count == 12);

            // Flattens one action into type, subType (shown as "-" when null), qualifiers,
            // success, team, player, set, score and previous action.
            string Describe(int n)
            {
                var a = Action(f, n);
                return string.Join(" ", (string)a["actionType"], (string)a["subType"] ?? "-", string.Join(",", a["qualifiers"].Select(q => (string)q)),
                    (string)a["success"], "team" + a["teamNumber"], "pno" + a["pno"], "set" + a["gameSet"], a["score1"] + "-" + a["score2"], "prev" + a["previousAction"]);
            }
            Assert.Equal("gameSet start  Successful team0 pno0 set1 0-0 prev0", Describe(20000002));
            Assert.Equal("serve - positive Successful team1 pno1 set1 0-0 prev0", Describe(1));
            Assert.Equal("receive positive perfect Successful team2 pno2 set1 0-0 prev1", Describe(2));
            Assert.Equal("attack -  Successful team2 pno3 set1 0-0 prev2", Describe(3));
            // This is the first row that changes the score: the away side scores, giving 0-1.
            Assert.Equal("onfault ark  Successful team2 pno3 set1 0-1 prev3", Describe(4));
            Assert.Equal("block attackValid blockAssist2 Successful team1 pno4 set1 1-1 prev4", Describe(5));
            Assert.Equal("substitution exits  Successful team1 pno2 set1 1-1 prev5", Describe(6));
            Assert.Equal("substitution enters  Successful team1 pno8 set1 1-1 prev6", Describe(7));
            // The timeout points back to 6, not to the entering half 7 of the substitution.
            Assert.Equal("timeout -  Successful team2 pno0 set1 1-1 prev6", Describe(8));
            Assert.Equal("gameSet start  Successful team0 pno0 set2 0-0 prev8", Describe(20000011));
            // In set 2 the serve belongs to team 2 and is unsuccessful, and the following fault
            // gives the home side 1-0.
            Assert.Equal("serve -  UnSuccessful team2 pno1 set2 0-0 prev8", Describe(10));
            Assert.Equal("onfault error  Successful team1 pno0 set2 1-0 prev10", Describe(11));
            // timeActual of the first row, converted to epoch milliseconds, equals Set1Start.
            Assert.Equal(Set1Start, (long)(Time(Action(f, 1)["timeActual"]) - DateTime.UnixEpoch).TotalMilliseconds);
            // With the seeded five-set match, neither set 1 nor set 2 is the decider.
            Assert.All(f.Of(AC), a => Assert.Equal("REGULAR", (string)a["gameSetType"]));
        }

        /// <summary>Inserted actions add to the box score; a deleted or updated action takes back exactly what it added.</summary>
        [Fact]
        public void BoxScore_SumsInsertedActions_AndTakesBackDeletedAndUpdatedOnes()
        {
            // Same setup as the code-translation test, repeated here so the box score starts from
            // a known state.
            using var f = new Feed();
            f.Host("InitMatchInformation");
            f.Codes(AllCodes);
            f.Wait(() => f.Of(PBP).Any(p => p["actions"].Count() == 9));
            var box = f.Of(BOX).Last();
            // A block assist counts as half a block and half a point for pno 4.
            Assert.Equal(0.5m, (decimal)PlayerTotal(box, 1, 4)["sBlocks"]);
            Assert.Equal(1, (int)PlayerTotal(box, 1, 4)["sBlockAssist"]);
            Assert.Equal(0.5m, (decimal)PlayerTotal(box, 1, 4)["sPoints"]);
            Assert.Equal(1, (int)PlayerTotal(box, 2, 3)["sPointsFromAttack"]);
            // Each team has one point in set 1 (0-1, then 1-1); fractional totals are read as
            // decimals.
            Assert.Equal(1m, (decimal)TeamTotal(box, 2)["sPoints"]);
            Assert.Equal(1m, (decimal)TeamTotal(box, 1)["sPoints"]);
            Assert.Equal(1, (int)TeamTotal(box, 2)["sServeError"]);
            Assert.Equal(1, (int)TeamTotal(box, 2)["sReceivePerfect"]);

            // block 5 deleted, attack 3 turned into an attack error
            int boxes = f.Of(BOX).Count;
            // The host rows change first; the codes below then announce the delete of 5 and the
            // update of 3.
            f.Sql("DELETE FROM Matches_Codes WHERE ActionNumber=5; UPDATE Matches_Codes SET Effect='=' WHERE ActionNumber=3;");
            f.Codes((5, 2), (3, 1));
            // The count taken before the change makes this wait for a box score sent after the
            // retraction.
            box = f.BoxAfter(boxes);
            // Removing block 5 takes back exactly the 0.5 block, 1 assist and 0.5 point it had
            // added.
            Assert.Equal(0m, (decimal)PlayerTotal(box, 1, 4)["sBlocks"]);
            Assert.Equal(0, (int)PlayerTotal(box, 1, 4)["sBlockAssist"]);
            Assert.Equal(0m, (decimal)PlayerTotal(box, 1, 4)["sPoints"]);
            Assert.Equal(1, (int)PlayerTotal(box, 2, 3)["sAttacks"]);
            Assert.Equal(1, (int)PlayerTotal(box, 2, 3)["sAttackError"]);
            Assert.DoesNotContain(5, f.Of(PBP).Last()["actions"].Select(a => (int)a["actionNumber"]));
            // A deleted action goes out again with a deleted time set.
            Assert.True(Time(f.Of(AC).Last(a => (int)a["actionNumber"] == 5)["deleted"]).Year > 2000);
            var edited = f.Of(AC).Last(a => (int)a["actionNumber"] == 3);
            Assert.Equal("UnSuccessful", (string)edited["success"]);
            // The edited action points back to the message id of the first message sent for action
            // 3.
            Assert.Equal((int)f.Of(AC).First(a => (int)a["actionNumber"] == 3)["messageId"], (int)edited["origMessageId"]);
        }

        /// <summary>
        /// Remaining substitutions and timeouts count the substitution and timeout rows of the team in
        /// the set; a deleted substitution takes back both its actions; liberos and the line-up come
        /// from Matches_Sets and the players on court.
        /// </summary>
        [Fact]
        public void Substitutions_Timeouts_AndLiberos_FollowTheRowsOfTheSet()
        {
            using var f = new Feed();
            f.Host("InitMatchInformation");
            // Only the serve, the substitution row 6 and the timeout 8 are sent, so each team's
            // counts change at most once.
            f.Codes((1, 0), (6, 0), (8, 0));
            // One timeout of team 2 leaves 1 of 2, and one substitution of team 1 leaves 5 of 6.
            f.Wait(() => f.Of(ST).Any(s => (int)Score(s, 2)["timeoutsRemaining"] == 1 && (int)Score(s, 1)["substitutionsRemaining"] == 5));
            var status = f.Of(ST).Last();
            // The team that made no substitution keeps all 6.
            Assert.Equal(6, (int)Score(status, 2)["substitutionsRemaining"]);
            Assert.Equal(2, (int)Score(status, 1)["timeoutsRemaining"]);

            // line-up of set 1: starters from its first row, active from its last row; liberos per set
            int te = f.Of(TE).Count;
            f.Host("SetLineup");
            var players = f.Next(TE, te)["teams"][0]["players"];
            // setInformation is indexed by set minus one; the result reads starter, active,
            // libero, captain.
            string Flags(int pno, int set)
            {
                var si = players.Single(p => (int)p["pno"] == pno)["setInformation"][set - 1];
                return string.Join(",", (string)si["starter"], (string)si["active"], (string)si["libero"], (string)si["captain"]);
            }
            // Player 2 started set 1 but left through substitution 6.
            Assert.Equal("TRUE,FALSE,FALSE,False", Flags(2, 1));
            // Player 8 came on through the entering half 7 and is active at the end of set 1.
            Assert.Equal("FALSE,TRUE,FALSE,False", Flags(8, 1));
            Assert.Equal("FALSE,FALSE,TRUE,False", Flags(7, 1));
            Assert.Equal("TRUE,TRUE,FALSE,True", Flags(1, 2));

            // the substitution deleted: exits and enters retracted, the allowance back
            f.Sql("DELETE FROM Matches_Codes WHERE ActionNumber=6;");
            // Operation 2 on row 6 takes back both the exits and the enters actions.
            f.Codes((6, 2));
            // The allowance returns to 6 once the substitution is gone.
            f.Wait(() => f.Of(ST).Any(s => (int)Score(s, 1)["substitutionsRemaining"] == 6));
            // Four messages: the two originals plus a retraction for each.
            f.Wait(() => f.Of(AC).Count(a => (int)a["actionNumber"] is 6 or 7) == 4);
            // Skip(2) passes over the originals, so only the retractions must carry a deleted
            // time.
            Assert.All(f.Of(AC).Where(a => (int)a["actionNumber"] is 6 or 7).Skip(2), a => Assert.True(Time(a["deleted"]).Year > 2000));
            // The retraction must not leave any processNewAction line in the plug-in log.
            Assert.DoesNotContain(f.Log.Split('\n'), l => l.Contains("processNewAction"));

            // the first row of set 2: a new set with the full allowances
            f.Codes((10, 0));
            // Row 10 opens set 2, where team 2 again has both timeouts.
            f.Wait(() => f.Of(ST).Any(s => (int)Score(s, 2)["timeoutsRemaining"] == 2));
        }

        /// <summary>
        /// Set clock and scores: set 1 starts at its first row; the summary's actual duration runs to
        /// the latest action; a match end without any set start gives no duration; the last set is
        /// the decider.
        /// </summary>
        [Fact]
        public void SetTimesAndScores_FeedTheSummaryAndTheDecider()
        {
            // Two sets make set 2 the last one; EndTime is 3600000 ms (60 minutes) after set 1
            // starts, and attendance is left empty.
            using var f = new Feed("UPDATE Matches SET MaxSetNumber=2, Spectators=NULL, EndTime=" + (Set1Start + 3600000) + ";");
            f.Host("InitMatchInformation");
            // Waits for the summary sent by InitMatchInformation before asking for a second one.
            f.Wait(() => f.Of(SU).Count == 1);
            f.Host("SetMatchSummary");
            f.Wait(() => f.Of(SU).Count == 2);
            Assert.Equal(0, (int)f.Of(SU)[1]["duration"]);   // no set has started yet
            // With MaxSetNumber 2, the current set 2 is already the decider.
            Assert.Equal("DECIDER", (string)f.Of(ST).Last()["gameSet"]["gameSetType"]);

            f.Codes(AllCodes);
            f.Wait(() => f.Of(AC).Count == 12);
            // Actions in set 2 inherit its decider type, while set 1 stays regular.
            Assert.Equal("DECIDER", (string)Action(f, 10)["gameSetType"]);
            Assert.Equal("REGULAR", (string)Action(f, 1)["gameSetType"]);
            // Count taken so Next returns the summary sent after the codes.
            int su = f.Of(SU).Count;
            f.Host("SetMatchSummary");
            var summary = f.Next(SU, su);
            // Once rows exist, the match's actual start is the time of set 1's first row.
            Assert.Equal(DateTime.UnixEpoch.AddMilliseconds(Set1Start), Time(summary["timeActual"]));
            // 3600000 ms from Set1Start to EndTime makes 60 minutes.
            Assert.Equal(60, (int)summary["duration"]);
            // The actual duration ends at the latest action instead of EndTime, so it is shorter.
            Assert.Equal(30, (int)summary["durationActual"]);
        }
    }
}
