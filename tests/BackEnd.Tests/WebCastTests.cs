using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>A stream-engine stand-in on a free port, recording into its own folder.</summary>
    public sealed class StreamEngineRun : IDisposable
    {
        public readonly int Port;
        public readonly string Folder;
        public RunningProgram Engine;

        public StreamEngineRun(int port = 0, string folder = null)
        {
            Port = port == 0 ? Built.FreePort() : port;
            Folder = folder ?? Built.NewFolder();
            Start();
        }

        public void Start()
        {
            Engine = new RunningProgram(Path.Combine(Built.Output("stubs/StreamEngine"), "StreamEngine"), Folder, Port.ToString(), Folder);
            Assert.True(Built.WaitFor(() => Engine.Output.Contains("listening"), 10000), Engine.Output);
        }

        public List<JObject> Records(string fixture)
        {
            string file = Path.Combine(Folder, fixture + ".jsonl");
            if (!File.Exists(file)) return new List<JObject>();
            return File.ReadAllLines(file).Where(l => l.Length > 0)
                .Select(l => JsonConvert.DeserializeObject<JObject>(l, new JsonSerializerSettings { DateParseHandling = DateParseHandling.None })).ToList();
        }

        public void Dispose() => Engine.Dispose();
    }

    public class WebCastTests
    {
        const int Match = 7;
        const string Key = "FIX-7";
        static readonly long SetStart = 1700000000000;

        static string Seed => File.ReadAllText(Path.Combine(Built.RepoRoot, "tests", "BackEnd.Tests", "data", "i6", "match.sql"));

        /// <summary>A Matches_Codes row of set 1 with both line-ups on court (home 1-6, away 11-16).</summary>
        static void AddCode(PluginRun run, int actionNumber, int second, string hv, string shirt, string skill, string effect, int scoreHome, int scoreAway, string exSkType = "")
        {
            using var db = PluginRun.Open(run.HostDbFile);
            PluginRun.Exec(db, "INSERT INTO Matches_Codes (ID_Matches, SetNumber, ActionNumber, time, HV, PlyN, Skill, Effect, ExSkType, ScoreHome, ScoreAway, " +
                "P1H, P2H, P3H, P4H, P5H, P6H, P1A, P2A, P3A, P4A, P5A, P6A) VALUES (@m, 1, @n, @t, @hv, @p, @s, @e, @x, @sh, @sa, " +
                "'1','2','3','4','5','6','11','12','13','14','15','16')",
                ("@m", Match), ("@n", actionNumber), ("@t", SetStart + second * 1000L), ("@hv", hv), ("@p", shirt), ("@s", skill), ("@e", effect),
                ("@x", exSkType), ("@sh", scoreHome), ("@sa", scoreAway));
        }

        /// <summary>The plug-in with match 7 loaded and its first actions processed.</summary>
        static PluginRun LoadedMatch()
        {
            var run = new PluginRun(Seed);
            run.WaitReply("setInArenaServerStatus");
            AddCode(run, 1, 10, "H", "1", "S", "+", 0, 0);
            AddCode(run, 2, 11, "V", "17", "R", "#", 0, 0);
            AddCode(run, 3, 13, "V", "12", "A", "#", 0, 1);
            AddCode(run, 4, 20, "V", "11", "S", "=", 1, 1);
            run.WriteHostCommand(1, Match, "InitMatchInformation");
            for (int n = 1; n <= 4; n++)
                run.WriteHostCommand(1 + n, Match, "UpdateCodes", ("actionNumber", n.ToString()), ("operation", "0"));
            run.Send("matchIdChanged", ("mid", Match.ToString()), ("oldMID", "0"));
            return run;
        }

        [Fact]
        public void StartWebCast_PublishesTheMatchInOrder_AndNewActionsAsTheyCome()
        {
            using var engine = new StreamEngineRun();
            using var run = LoadedMatch();
            run.Send("ChangePortWebCast", ("webcast_port", engine.Port.ToString()));
            run.WaitReply("setWebCastChangedPort");
            run.Send("StartWebCast", ("keycode", Key));
            run.WaitReply("setWebCastStatusChanged", r => PluginRun.Param(r, "WebCastStatus") == "True", 30000);
            Built.WaitFor(() => false, 8000);
            var records = engine.Records(Key);
            Console.WriteLine(string.Join("\n", records.Select(r => r.ToString(Formatting.None))));
            Assert.Fail(run.Host.Output + "\n----\n" + engine.Engine.Output + "\n----\n" + string.Join("\n", records.Select(r => r.ToString(Formatting.None))));
        }
    }
}
