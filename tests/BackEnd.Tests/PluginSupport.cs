/*
 * Runs the plug-in the way its host does, in a new folder for each run. The constructor writes
 * PlugInParams.ini and creates and seeds the host SQLite database, and only then starts the host
 * process and the plug-in that are pointed at them. Tests reach the plug-in in one of two ways:
 * they insert Base64 JSON into LS_Commands, or they type a JSON line on the host's input. They
 * read the answers back from the JSON lines the host prints. Dispose ends the plug-in, then the
 * host, then any in-arena server started from this run's folder.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Text;
using DataObjects;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BackEnd.Tests
{
    /// <summary>
    /// The plug-in started as the host starts it: the host stand-in (process "netbeans") holds the
    /// host database and the plug-in's TCP connection; commands are typed on its input.
    /// </summary>
    public sealed class PluginRun : IDisposable
    {
        /// <summary>
        /// The ini, the docs folder and both databases live under this folder, and Dispose uses it
        /// to pick out the servers this run started.
        /// </summary>
        public readonly string Folder = Built.NewFolder();
        public readonly string Docs;
        /// <summary>
        /// Written into the ini as SERVER_PORT and also passed to the host on its command line.
        /// </summary>
        public readonly int Port = Built.FreePort();
        public readonly int IAServerPort = Built.FreePort();
        /// <summary>
        /// Both are set in the constructor, with the host started before the plug-in.
        /// </summary>
        public RunningProgram Host, Plugin;

        public string HostDbFile => Path.Combine(Docs, "LiveStatsDatabase01_test.db3");
        public string PluginDbFile => Path.Combine(Docs, "IA_Plugin_Database01_test.db3");

        /// <param name="extraSettings">more [SERVER_CONFIG] lines for PlugInParams.ini</param>
        /// <param name="seedHostDb">SQL run on the new host database before the plug-in starts</param>
        public PluginRun(string seedHostDb = null, params string[] extraSettings)
        {
            // The trailing slash is part of the PATH_DOCUMENTS value that the start test looks for
            // in the ini, and Path.Combine then simply appends to it.
            Docs = Path.Combine(Folder, "docs") + "/";
            Directory.CreateDirectory(Docs);
            // The lines are joined with "\n", and each extra setting becomes one more line after
            // PATH_DOCUMENTS; for example, "SERVER_TEST_ENVIRONMENT=yes" becomes the fourth
            // setting line.
            File.WriteAllText(Path.Combine(Folder, "PlugInParams.ini"),
                "[SERVER_CONFIG]\nSERVER_PORT=" + Port + "\nIA_SERVER_PORT=" + IAServerPort + "\nPATH_DOCUMENTS=" + Docs + "\n"
                + string.Concat(extraSettings.Select(s => s + "\n")));
            // The database is created and seeded, and its connection closed, before either process
            // starts.
            using (var db = Open(HostDbFile))
            {
                Exec(db, File.ReadAllText(Path.Combine(Built.RepoRoot, "002_DataWarehouse", "HostDatabase.sql")));
                // The seed SQL runs after the schema script, so it can rely on the tables that
                // script creates.
                if (seedHostDb != null) Exec(db, seedHostDb);
            }
            Host = new RunningProgram(Path.Combine(Built.Output("stubs/HostStandIn"), "netbeans"), Folder, HostDbFile, Port.ToString());
            Plugin = new RunningProgram(Path.Combine(Built.Output("002_DataWarehouse"), "InArenaPlugin"), Folder, Folder);
        }

        /// <summary>
        /// With pooling off, disposing the connection closes the file instead of keeping it open in
        /// a pool.
        /// </summary>
        public static SQLiteConnection Open(string file)
        {
            var c = new SQLiteConnection("Data Source=" + file + ";Pooling=False");
            c.Open();
            return c;
        }

        /// <summary>
        /// Parameters are given as (name, value) pairs whose names include the "@". The same call
        /// runs the whole schema script as well as single statements.
        /// </summary>
        public static void Exec(SQLiteConnection db, string sql, params (string, object)[] values)
        {
            using var cmd = new SQLiteCommand(sql, db);
            foreach (var (n, v) in values) cmd.Parameters.AddWithValue(n, v);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Each call opens its own connection and copies every row into an object array sized to
        /// the column count. SQLite integers come back as long, which is why tests compare them
        /// with values like 12L.
        /// </summary>
        public static List<object[]> Query(string file, string sql)
        {
            var rows = new List<object[]>();
            using var db = Open(file);
            using var cmd = new SQLiteCommand(sql, db);
            using var r = cmd.ExecuteReader();
            while (r.Read()) { var row = new object[r.FieldCount]; r.GetValues(row); rows.Add(row); }
            return rows;
        }

        /// <summary>Writes a command as the host does: Base64 JSON into LS_Commands.</summary>
        public void WriteHostCommand(int id, int matchId, string command, params (string, string)[] parameters)
        {
            string json = Command(command, parameters);
            using var db = Open(HostDbFile);
            // The JSON is encoded as UTF-8, then as Base64, and stored with the given row id and
            // match id.
            Exec(db, "INSERT INTO LS_Commands (id, command, id_Match) VALUES (@id, @c, @m)",
                ("@id", id), ("@c", Convert.ToBase64String(Encoding.UTF8.GetBytes(json))), ("@m", matchId));
        }

        /// <summary>
        /// Every command built here goes from "LS" to "PLG" and keeps its parameters in the given
        /// order. Newtonsoft's default formatting puts the whole object on one line, which SendRaw
        /// needs.
        /// </summary>
        public static string Command(string command, params (string, string)[] parameters)
        {
            var pc = new PluginCommand { Source = "LS", Command = command };
            pc.Destination.Add("PLG");
            foreach (var (n, v) in parameters) pc.Parameters.Add(new PluginCommandParameters { ParamName = n, ParamValue = v });
            return JsonConvert.SerializeObject(pc);
        }

        /// <summary>Sends a command from the host to the plug-in.</summary>
        public void Send(string command, params (string, string)[] parameters) => SendRaw(Command(command, parameters));

        public void SendRaw(string line)
        {
            // A single line on the host's input is one command; flushing makes the host see it at
            // once.
            Host.Process.StandardInput.WriteLine(line);
            Host.Process.StandardInput.Flush();
        }

        /// <summary>Every command the plug-in sent to the host so far.</summary>
        public List<JObject> Replies =>
            Host.Output.Split('\n').Where(l => l.TrimStart().StartsWith("{"))
                .Select(l => { try { return JObject.Parse(l); } catch (JsonException) { return null; } })
                .Where(o => o != null).ToList();

        /// <summary>
        /// The whole host output is scanned again on every call, so replies come back in the order
        /// they were printed and a count taken earlier can be used as an index for the next one.
        /// </summary>
        public List<JObject> RepliesOf(string command) => Replies.Where(r => (string)r["Command"] == command).ToList();

        /// <summary>
        /// Returns null when no parameter has that name; the license test relies on that.
        /// </summary>
        public static string Param(JObject reply, string name) =>
            (string)reply["Parameters"].FirstOrDefault(p => (string)p["ParamName"] == name)?["ParamValue"];

        /// <summary>Waits for a reply of this command (matching the condition) and returns it.</summary>
        public JObject WaitReply(string command, Func<JObject, bool> condition = null, int timeoutMs = 15000)
        {
            JObject found = null;
            // The match is stored from inside the polled condition, so the last successful check
            // is what gets returned. Without a condition, the first reply of that command is
            // accepted, even one that arrived before this call.
            Built.WaitFor(() => (found = RepliesOf(command).FirstOrDefault(r => condition == null || condition(r))) != null, timeoutMs);
            // On timeout the failure shows everything both processes printed.
            Xunit.Assert.True(found != null, "no " + command + " reply; host saw:\n" + Host.Output + "\nplug-in:\n" + Plugin.Output);
            return found;
        }

        public void Dispose()
        {
            Plugin.Dispose();
            Host.Dispose();
            // An in-arena server the plug-in launched for this run outlives it: end it too.
            foreach (var p in System.Diagnostics.Process.GetProcessesByName("InArenaServer"))
            {
                // Reads the process command line from /proc and kills only servers whose command
                // line holds this run's folder, so servers from other runs are left running; any
                // error, such as a process that has already ended, is ignored.
                try { if (File.ReadAllText("/proc/" + p.Id + "/cmdline").Contains(Folder)) p.Kill(); } catch (Exception) { }
            }
        }
    }
}
