/*
 * Starts the plug-in under its host, checks the first status reply, the settings and log file the
 * plug-in writes and its ping, and then closes the host and expects the plug-in to exit; a second
 * run with one more setting must fail to boot.
 */
using System.IO;
using Xunit;

namespace BackEnd.Tests
{
    public class PluginStartTests
    {
        [Fact]
        public void Start_WritesItsSettings_AnswersTheHost_AndEndsWithIt()
        {
            using var run = new PluginRun();
            Assert.Equal("False", PluginRun.Param(run.WaitReply("setInArenaServerStatus"), "IsActive"));
            // The file PluginRun wrote has no LOG_FNAME line, so finding one here shows the
            // plug-in wrote its settings back.
            string ini = File.ReadAllText(Path.Combine(run.Folder, "PlugInParams.ini"));
            Assert.Contains("LOG_FNAME=ServerPlugin.log", ini);
            Assert.Contains("PATH_DOCUMENTS=" + run.Docs, ini);
            Assert.True(File.Exists(Path.Combine(run.Folder, "PlugInLogs", "ServerPlugin.log")));
            // This waits up to 12 seconds, which is shorter than WaitReply's 15-second default.
            run.WaitReply("ping", timeoutMs: 12000);

            run.Host.Dispose();
            Assert.True(run.Plugin.Process.WaitForExit(25000), "the plug-in outlived its host");

            // A setting it cannot read stops the start.
            using var unreadable = new PluginRun(null, "SERVER_TEST_ENVIRONMENT=yes");
            Assert.True(Built.WaitFor(() => unreadable.Plugin.Output.Contains("Server boot failed"), 10000), unreadable.Plugin.Output);
            // A failed boot must not send any status reply.
            Assert.Empty(unreadable.RepliesOf("setInArenaServerStatus"));
        }
    }
}
