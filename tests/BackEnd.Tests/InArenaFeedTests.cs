using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using DataObjects;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>
    /// The plug-in's feed to the in-arena server: the host asks the plug-in to start and stop the
    /// server; the plug-in launches it from its own folder, connects as its plug-in client and
    /// passes its messages on to TV clients.
    /// </summary>
    public class InArenaFeedTests
    {
        const string TVTypes = "st,se,ac,mi,te,of,su,box,pbp#LIVESTATS";

        /// <summary>A plug-in run whose server settings (ServerParams.ini in the same working folder) name the plug-in's IA_SERVER_PORT.</summary>
        static PluginRun Run(string seed = null)
        {
            var run = new PluginRun(seed);
            File.WriteAllText(Path.Combine(run.Folder, "ServerParams.ini"), "[SERVER_CONFIG]\nSERVER_PORT=" + run.IAServerPort + "\n");
            run.WaitReply("setInArenaServerStatus");
            return run;
        }

        static bool IsActive(JObject r, string value) => PluginRun.Param(r, "IsActive") == value;

        static int StatusCount(PluginRun run, string value) => run.RepliesOf("setInArenaServerStatus").Count(r => IsActive(r, value));

        static JObject Started(PluginRun run)
        {
            int before = StatusCount(run, "True");
            run.Send("StartIAServer");
            Assert.True(Built.WaitFor(() => StatusCount(run, "True") > before, 15000), "no status True; host saw:\n" + run.Host.Output + "\nplug-in:\n" + run.Plugin.Output);
            return run.RepliesOf("setInArenaServerStatus").Last(r => IsActive(r, "True"));
        }

        /// <summary>The in-arena servers this run's plug-in launched (their command line names the run's folder).</summary>
        static List<Process> Servers(PluginRun run) =>
            Process.GetProcessesByName("InArenaServer").Where(p =>
            {
                try { return File.ReadAllText("/proc/" + p.Id + "/cmdline").Contains(run.Folder); } catch (Exception) { return false; }
            }).ToList();

        static LineClient TV(PluginRun run, int fromMessageId = 0)
        {
            var tv = new LineClient(run.IAServerPort);
            tv.Send(new Parameters { types = TVTypes, fromMessageId = fromMessageId });
            return tv;
        }

        static HashSet<string> Kinds(LineClient tv) => tv.Messages.Select(m => (string)m["type"]).ToHashSet();

        [Fact]
        public void StartIAServer_LaunchesTheServer_ATVClientGetsTheFeed()
        {
            using var run = Run();
            Assert.Equal("", PluginRun.Param(Started(run), "ErrorMSG"));
            Assert.Single(Servers(run));

            using var tv = TV(run);
            string box = LineClient.TypeOf(new Boxscore()), pbp = LineClient.TypeOf(new Playbyplay());
            Assert.True(Built.WaitFor(() => Kinds(tv).IsSupersetOf(new[] { box, pbp }), 10000), string.Join("\n", tv.Lines));
        }
    }
}
