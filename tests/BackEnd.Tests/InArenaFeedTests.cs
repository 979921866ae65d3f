/*
 * Drives a plug-in run through host messages and checks that it launches, stops and relaunches the
 * InArenaServer process, reports its status to the host and feeds TV clients over TCP. Run writes
 * the server settings with the run's port into the run folder and waits for the first status
 * reply. Started counts earlier True replies first, so only a reply to this start passes. Servers
 * finds this run's server processes through /proc command lines, and the libc kill calls freeze
 * and resume one, so these tests need Linux.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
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
        /// <summary>
        /// The LIVESTATS system makes a TV client a statistic client.
        /// </summary>
        const string TVTypes = "st,se,ac,mi,te,of,su,box,pbp#LIVESTATS";

        /// <summary>A plug-in run whose server settings (ServerParams.ini in the same working folder) name the plug-in's IA_SERVER_PORT.</summary>
        static PluginRun Run(string seed = null)
        {
            var run = new PluginRun(seed);
            // The settings name the run's port, so a server launched from this folder listens
            // where TV connects.
            File.WriteAllText(Path.Combine(run.Folder, "ServerParams.ini"), "[SERVER_CONFIG]\nSERVER_PORT=" + run.IAServerPort + "\n");
            // Waiting for the first status reply means the plug-in is up before a test sends
            // commands.
            run.WaitReply("setInArenaServerStatus");
            return run;
        }

        static bool IsActive(JObject r, string value) => PluginRun.Param(r, "IsActive") == value;

        static int StatusCount(PluginRun run, string value) => run.RepliesOf("setInArenaServerStatus").Count(r => IsActive(r, value));

        static JObject Started(PluginRun run)
        {
            // Counting first means an earlier True reply, for example from the first start in the
            // same run, cannot satisfy the wait.
            int before = StatusCount(run, "True");
            run.Send("StartIAServer");
            // A start can fail on either side, so the message carries both the host and the
            // plug-in output.
            Assert.True(Built.WaitFor(() => StatusCount(run, "True") > before, 15000), "no status True; host saw:\n" + run.Host.Output + "\nplug-in:\n" + run.Plugin.Output);
            // Returns the newest True reply, whose ErrorMSG the first test expects to be empty.
            return run.RepliesOf("setInArenaServerStatus").Last(r => IsActive(r, "True"));
        }

        /// <summary>The in-arena servers this run's plug-in launched (their command line names the run's folder).</summary>
        static List<Process> Servers(PluginRun run) =>
            Process.GetProcessesByName("InArenaServer").Where(p =>
            {
                // A process that has exited, or whose command line cannot be read, counts as not
                // belonging to this run; matching the folder keeps out other runs' servers.
                try { return File.ReadAllText("/proc/" + p.Id + "/cmdline").Contains(run.Folder); } catch (Exception) { return false; }
            }).ToList();

        static LineClient TV(PluginRun run)
        {
            var tv = new LineClient(run.IAServerPort);
            // fromMessageId 0 also asks for the kept messages, so a client that connects after the
            // plug-in sent data still gets it.
            tv.Send(new Parameters { types = TVTypes, fromMessageId = 0 });
            return tv;
        }

        static HashSet<string> Kinds(LineClient tv) => tv.Messages.Select(m => (string)m["type"]).ToHashSet();

        [DllImport("libc", SetLastError = true)]
        static extern int kill(int pid, int sig);
        /// <summary>
        /// SIGSTOP freezes a process without ending it; SIGCONT resumes it.
        /// </summary>
        const int SIGSTOP = 19, SIGCONT = 18;

        /// <summary>
        /// Read afresh on each access from the repository's test data; only the first test hands it
        /// to its run.
        /// </summary>
        static string Seed => File.ReadAllText(Path.Combine(Built.RepoRoot, "tests", "BackEnd.Tests", "data", "i4b", "match.sql"));

        [Fact]
        public void StartIAServer_LaunchesTheServer_ATVClientGetsWhatThePluginQueued()
        {
            using var run = Run(Seed);
            // The match change and the two host commands for match 7 come before the start, so the
            // launched server must replay what they produced to a TV client.
            run.Send("matchIdChanged", ("mid", "7"), ("oldMID", "-1"));
            run.WriteHostCommand(1, 7, "SetMatchStatus");
            run.WriteHostCommand(2, 7, "SetCommentsInfo");
            run.Send("NewPluginCommand", ("mid", "7"));

            // An empty ErrorMSG on the True status means the start succeeded.
            Assert.Equal("", PluginRun.Param(Started(run), "ErrorMSG"));
            Assert.Single(Servers(run));

            using var tv = TV(run);
            string mi = LineClient.TypeOf(new MatchInformation()), st = LineClient.TypeOf(new Status());
            string[] kinds = { mi, st, LineClient.TypeOf(new Boxscore()), LineClient.TypeOf(new Playbyplay()) };
            // All four kinds must reach the TV client within 10 s; on failure the message lists
            // its lines and the plug-in output.
            Assert.True(Built.WaitFor(() => Kinds(tv).IsSupersetOf(kinds), 10000), string.Join("\n", tv.Lines) + "\n" + run.Plugin.Output);
            // The newest match information must contain "first note".
            Assert.Contains("first note", tv.Messages.Last(m => (string)m["type"] == mi).ToString());
        }

        [Fact]
        public void ClientsInfo_TheHostHearsWhenATVClientSubscribesAndLeaves()
        {
            using var run = Run();
            Started(run);
            int before = run.RepliesOf("setInArenaServerClientsInfo").Count;
            var tv = TV(run);
            // The TV client's local port identifies it in the client list, which is expected to
            // quote it as a string.
            int tvPort = ((IPEndPoint)tv.Tcp.Client.LocalEndPoint).Port;
            var joined = run.WaitReply("setInArenaServerClientsInfo", r => PluginRun.Param(r, "connectedClients").Contains("\"" + tvPort + "\""));
            // The listed entry must include pbp, one of TVTypes' kinds.
            Assert.Contains("\"pbp\"", PluginRun.Param(joined, "connectedClients"));

            // Counted after the join, so only a report sent after the client leaves satisfies the
            // wait.
            int afterJoin = run.RepliesOf("setInArenaServerClientsInfo").Count;
            tv.Dispose();
            Assert.True(Built.WaitFor(() => run.RepliesOf("setInArenaServerClientsInfo").Count > afterJoin, 10000), run.Host.Output);
            // After the client leaves, the newest report must list no clients.
            Assert.Equal("[]", PluginRun.Param(run.RepliesOf("setInArenaServerClientsInfo").Last(), "connectedClients"));
        }

        [Fact]
        public void StopIAServer_EndsTheServer_AStartWorksAgain_AStartWhileActiveIsSkipped()
        {
            using var run = Run();
            Started(run);
            int falses = StatusCount(run, "False");
            run.Send("StopIAServer");
            run.WaitReply("IAServerStopped", r => PluginRun.Param(r, "result") == "OK");
            // Each StopIAServer must add exactly one False status.
            Assert.Equal(falses + 1, StatusCount(run, "False"));
            // The process may end a little after the OK reply, hence a wait rather than one check.
            Assert.True(Built.WaitFor(() => Servers(run).Count == 0, 5000), "a server process outlived StopIAServer");

            // A second start in the same run must work.
            Started(run);
            int pid = Servers(run).Single().Id;
            int trues = StatusCount(run, "True");
            // A start while the server runs must only log the skip: there is no new True status
            // and the process id stays the same.
            run.Send("StartIAServer");
            Assert.True(Built.WaitFor(() => run.Plugin.Output.Contains("IAServer already running skip start command."), 5000), run.Plugin.Output);
            Assert.Equal(trues, StatusCount(run, "True"));
            Assert.Equal(pid, Servers(run).Single().Id);
        }

        [Fact]
        public void Monitor_ADeadServerIsLaunchedAgainAfterThePingSilence()
        {
            using var run = Run();
            Started(run);
            var first = Servers(run).Single();
            // The killed server falls silent, and the plug-in is expected to notice and launch a
            // new one within 35 s, shown by another True status.
            first.Kill();
            int trues = StatusCount(run, "True");
            Assert.True(Built.WaitFor(() => StatusCount(run, "True") > trues, 35000), run.Plugin.Output);
            // A different process id proves a fresh launch.
            Assert.NotEqual(first.Id, Servers(run).Single().Id);
            using var tv = TV(run);
            // The relaunched server must feed a TV client again.
            Assert.True(Built.WaitFor(() => Kinds(tv).Contains(LineClient.TypeOf(new Boxscore())), 10000), string.Join("\n", tv.Lines));
        }

        [Fact]
        public void Monitor_ASilentServerStillRunningIsReconnectedAsThePluginClient()
        {
            using var run = Run();
            Started(run);
            int pid = Servers(run).Single().Id;
            // A frozen server stays alive but silent, so the plug-in must reconnect rather than
            // launch a new one.
            kill(pid, SIGSTOP);
            try
            {
                // The finally resumes the server even if this wait fails, so disposal does not
                // meet a frozen process.
                Assert.True(Built.WaitFor(() => run.Plugin.Output.Contains("ReConnecting to IA Server"), 30000), run.Plugin.Output);
            }
            finally { kill(pid, SIGCONT); }

            // The server lists a TV client to its plug-in clients only: the host hears of it
            // only if the new connection subscribed as the plug-in.
            using var tv = TV(run);
            int tvPort = ((IPEndPoint)tv.Tcp.Client.LocalEndPoint).Port;
            run.WaitReply("setInArenaServerClientsInfo", r => PluginRun.Param(r, "connectedClients").Contains("\"" + tvPort + "\""), 10000);
            // The same process id and a single True status over the whole run prove that no
            // relaunch happened.
            Assert.True(Servers(run).Single().Id == pid && StatusCount(run, "True") == 1, "the server was launched again:\n" + run.Plugin.Output);
        }

        [Fact]
        public void StartIAServer_PortTakenOrServerMissing_ReportsWhy_ThenAStartWorksWithOneSender()
        {
            using var run = Run();
            // A listener holding the port makes the start fail with the port-occupied error.
            var taken = new TcpListener(IPAddress.Loopback, run.IAServerPort);
            taken.Start();
            try
            {
                run.Send("StartIAServer");
                run.WaitReply("setInArenaServerStatus", r => PluginRun.Param(r, "ErrorMSG") == "TV FEED Port occupied");
            }
            finally { taken.Stop(); }

            // Moving the launcher aside makes the start fail with server-not-found; the finally
            // puts it back for later starts.
            string launcher = Path.Combine(Built.Output("002_DataWarehouse"), "InArenaServer.exe"), aside = launcher + ".aside";
            File.Move(launcher, aside);
            try
            {
                run.Send("StartIAServer");
                run.WaitReply("setInArenaServerStatus", r => PluginRun.Param(r, "ErrorMSG") == "TV FEED Server not found");
            }
            finally { File.Move(aside, launcher); }
            // Neither failed start may leave a server process behind.
            Assert.Empty(Servers(run));

            // Each failed start left a sender behind; the next start stops it, so one sender reports polling.
            Func<List<JObject>> polling = () => run.RepliesOf("updateFeedStatus")
                .Where(r => PluginRun.Param(r, "feed") == "Verification" && PluginRun.Param(r, "status") == "Polling").ToList();
            Started(run);
            Assert.True(Built.WaitFor(() => polling().Count > 0, 5000), run.Host.Output);
            // The pause lets any extra sender report Polling too, so Single proves that only one
            // sender remains.
            Thread.Sleep(500);
            Assert.Single(polling());
        }
    }
}
