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
    /// LS_Commands and announces them; the plug-in's execution thread builds the messages from the
    /// host database and the in-arena server passes them on to a TV client.
    /// Seed: data/i4a/match.sql (match 7).
    /// </summary>
    public class MatchFeedTests
    {
        const int Mid = 7;
        const string TVTypes = "st,se,ac,mi,te,of,su,box,pbp#LIVESTATS";
        static readonly string Seed = File.ReadAllText(Path.Combine(Built.RepoRoot, "tests", "BackEnd.Tests", "data", "i4a", "match.sql"));

        static PluginRun Run()
        {
            var run = new PluginRun(Seed);
            File.WriteAllText(Path.Combine(run.Folder, "ServerParams.ini"), "[SERVER_CONFIG]\nSERVER_PORT=" + run.IAServerPort + "\n");
            run.WaitReply("setInArenaServerStatus");
            return run;
        }

        /// <summary>Starts the in-arena server and connects a TV client subscribed to every kind.</summary>
        static LineClient TV(PluginRun run)
        {
            run.Send("StartIAServer");
            run.WaitReply("setInArenaServerStatus", r => PluginRun.Param(r, "IsActive") == "True");
            var tv = new LineClient(run.IAServerPort);
            tv.Send(new Parameters { types = TVTypes, fromMessageId = 0 });
            return tv;
        }

        static string T(object sample) => LineClient.TypeOf(sample);

        static List<JObject> Wait(LineClient tv, Func<List<JObject>, bool> condition, PluginRun run, int timeoutMs = 15000)
        {
            Assert.True(Built.WaitFor(() => condition(tv.Messages), timeoutMs),
                "TV got:\n" + string.Join("\n", tv.Lines) + "\nplug-in log:\n" + Log(run));
            return tv.Messages;
        }

        static string Log(PluginRun run)
        {
            try { return File.ReadAllText(Path.Combine(run.Folder, "PlugInLogs", "ServerPlugin.log")); } catch (IOException) { return ""; }
        }

        static void Codes(PluginRun run, int firstCommandId, params (int action, int operation)[] codes)
        {
            int id = firstCommandId;
            foreach (var (action, operation) in codes)
                run.WriteHostCommand(id++, Mid, "UpdateCodes", ("actionNumber", action.ToString()), ("operation", operation.ToString()));
        }

        [Fact]
        public void InitMatchInformation_SendsTheMatchToTheTV_AndTellsTheHostItIsLoaded()
        {
            using var run = Run();
            using var tv = TV(run);
            run.WriteHostCommand(1, Mid, "InitMatchInformation");
            run.Send("matchIdChanged", ("mid", Mid.ToString()), ("oldMID", "0"));

            run.WaitReply("setMatchLoaded");
            var msgs = Wait(tv, m => m.Any(x => (string)x["type"] == T(new Status())), run);
            Codes(run, 2, (1, 0), (2, 0), (3, 0), (4, 0), (5, 0), (6, 0), (8, 0), (10, 0), (11, 0));
            run.Send("NewPluginCommand", ("mid", Mid.ToString()));
            System.Threading.Thread.Sleep(2500);
            File.WriteAllText("/tmp/i4a_enum.txt", SportActionType.substitution + " " + SportActionType.period_end + " " + SportActionType.period_start + " " + SportActionSubType.first_half);
            using (var db = PluginRun.Open(run.HostDbFile)) { PluginRun.Exec(db, "DELETE FROM Matches_Codes WHERE ActionNumber=6"); PluginRun.Exec(db, "UPDATE Matches_Codes SET Effect='=' WHERE ActionNumber=3"); }
            Codes(run, 20, (6, 2), (3, 1));
            run.Send("NewPluginCommand", ("mid", Mid.ToString()));
            System.Threading.Thread.Sleep(2500);
            File.WriteAllText("/tmp/i4a_tv.txt", string.Join("\n", tv.Lines) + "\n----\n" + run.Host.Output + "\n----\n" + Log(run));
        }
    }
}
