/*
 * Runs a fixed sequence of machine checks and manages a SQLite store of plugin commands keyed by
 * command id and match id. RunSystemDiagnostics reports each check through
 * Send_DiagnosticResultToLS and records most of them with addTestToList, polling a stop flag
 * between steps. The shared DBManager instance prepares and migrates the plugin database in
 * InitDB, reloads a match's command ids into the static PluginCommands list and uses that list as
 * the lock for its database work. Exporting reads a match's rows and hands the open reader to a
 * GameManager, which writes them into a new file. Importing goes GetPLG_Commands, then
 * UpdateCommandsId, then SaveCommandsToLS_DB, with GameManager reading the other file through its
 * static SourceConnection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using log4net;
using log4net.Appender;
using log4net.Layout;
using System.Diagnostics;
using RestSharp;
using GeniusSports.LiveStats.Utils;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using System.Data.SQLite;
using System.Runtime.ConstrainedExecution;

using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.CodeDom;
using System.CodeDom.Compiler;
using System.Data;
using SimpleTCP;
using Code;
using InArenaPlugin;
using GeniusSports.LiveStats;
using System.Data.Common;
using System.Xml.Serialization;
using System.Xml.Schema;
using Newtonsoft.Json.Linq;
using System.Net.NetworkInformation;
using System.Security.Policy;
using GeniusSports.Logging.Log4Net;

namespace InArenaPlugin
{
    partial class InArenaPlugin
    {        
        /// <summary>
        /// Byte codes compared against the ACLineStatus of the power state. Only Offline changes
        /// the diagnostics, so Online and Unknown (0xFF) are both reported as AC.
        /// </summary>
        public enum ACLineStatus : byte
        {
            Offline = 0x00,
            Online = 0x01,
            Unknown = 0xFF
        }
        /// <summary>
        /// Every value apart from Unknown is a single bit, so several can be combined. Unknown
        /// (255) has all eight bits set.
        /// </summary>
        public enum BatteryFlag : byte
        {
            High = 1,
            Low = 2,
            Critical = 4,
            Charging = 8,
            NoSystemBattery = 128,
            Unknown = 255
        }
        public class ThreadSystemDiagnostics
        {
            /// <summary>
            /// Each check runs in a fixed order between a StartDiagnostics and an EndDiagnostics
            /// message. systemdiagnostics_stopped is checked before a check runs and again before
            /// its result is sent, so a stop that arrives mid-check drops that result. Everything
            /// after the start message then sends nothing further except the closing
            /// EndDiagnostics.
            /// </summary>
            public static void RunSystemDiagnostics()
            {
                // The pause comes before each reported result except the Internet one, and once
                // more before the end marker. A full run therefore adds 8 × 300 = 2400 ms of
                // sleeping on top of the checks themselves.
                int delay_between_tests = 300;
                bool test_result = false;
                string resulttext = "";

                // addTestToList appends, so clearing first keeps results from an earlier run out
                // of this one.
                DiagnosticTestList.Clear();

                Send_DiagnosticResultToLS(true, "StartDiagnostics", "");

                // Cleared only after the start message is sent. A stop requested before this point
                // has no effect on the new run.
                systemdiagnostics_stopped = false;

                // Test connection
                test_result = PlugIn_SE_Library.CheckInternetConnection(MatchKeyDiag);

                // The Internet result is sent to the stats engine but is not passed to
                // addTestToList, unlike the checks after it.
                resulttext = "There is Internet connection";
                if (systemdiagnostics_stopped == false)
                {
                    if (test_result == false)
                        resulttext = "There is No Internet connection";
                    if (systemdiagnostics_stopped == false)
                    {
                        Send_DiagnosticResultToLS(test_result, "InternetPresent", resulttext);
                    }
                }

                // Download speed
                if (systemdiagnostics_stopped == false)
                {
                    // resulttext is passed by ref so the library can replace the text. Whatever
                    // text it holds afterwards is both sent and recorded.
                    test_result = PlugIn_SE_Library.getDownloadSpeed(MatchKeyDiag, ref resulttext);
                    if (systemdiagnostics_stopped == false)
                    {
                        Thread.Sleep(delay_between_tests);
                        Send_DiagnosticResultToLS(test_result, "DownloadSpeed", resulttext);
                        addTestToList(DataObjects.TestType.DOWNLOAD_SPEED, resulttext, test_result);
                    }
                }

                // Upload speed
                if (systemdiagnostics_stopped == false)
                {
                    test_result = PlugIn_SE_Library.getUploadSpeed(MatchKeyDiag, ref resulttext);
                    if (systemdiagnostics_stopped == false)
                    {
                        Thread.Sleep(delay_between_tests);
                        Send_DiagnosticResultToLS(test_result, "UploadSpeed", resulttext);
                        addTestToList(DataObjects.TestType.UPLOAD_SPEED, resulttext, test_result);
                    }
                }
               

                // Date and Time Synchronized
                if (systemdiagnostics_stopped == false)
                {
                    // CheckUTC gives only a boolean. The text shown is picked here from that
                    // result.
                    test_result = PlugIn_SE_Library.CheckUTC();
                    resulttext = "Date and Time synchronized";
                    if (test_result == false)
                        resulttext = "Date and Time not synchronized";
                    if (systemdiagnostics_stopped == false)
                    {
                        Thread.Sleep(delay_between_tests);
                        Send_DiagnosticResultToLS(test_result, "SynchTime", resulttext);
                        addTestToList(DataObjects.TestType.SYNC_TIME, resulttext, test_result);
                    }
                }
                // Webcast
                if (systemdiagnostics_stopped == false)
                {
                    // The webcast check is reported under the StatsEngineStatus key and the
                    // STATS_ENGINE_STATUS test type.
                    test_result = PlugIn_SE_Library.CheckWebCast(MatchKeyDiag, Server_Test_Environment, IAWebCast_Port, ref resulttext);
                    if (systemdiagnostics_stopped == false)
                    {
                        Thread.Sleep(delay_between_tests);
                        Send_DiagnosticResultToLS(test_result, "StatsEngineStatus", resulttext);
                        addTestToList(DataObjects.TestType.STATS_ENGINE_STATUS, resulttext, test_result);
                    }
                }
                //TV Feed Status
                if (systemdiagnostics_stopped == false)
                {
                    // Nothing is probed here. The result mirrors the last known
                    // Last_IAServer_Status value.
                    resulttext = "TV FEED is running";
                    test_result = true;
                    if (Last_IAServer_Status == false)
                    {
                        test_result = false;
                        resulttext = "TV FEED is not running";
                    }
                    if (systemdiagnostics_stopped == false)
                    {
                        Thread.Sleep(delay_between_tests);
                        Send_DiagnosticResultToLS(test_result, "TVFeedStatus", resulttext);
                        addTestToList(DataObjects.TestType.TV_FEED_STATUS, resulttext, test_result);
                    }
                }
                //Power Source
                if (systemdiagnostics_stopped == false)
                {
                    // state is kept in a field because the battery block below reads the same
                    // snapshot instead of querying again.
                    state = PowerState.GetPowerState();
                    // The power check always passes. Only the text changes: Offline gives
                    // "BATTERY", while Online or Unknown give "AC".
                    resulttext = "AC";
                    test_result = true;
                    if (state.ACLineStatus == ACLineStatus.Offline)
                    {
                        resulttext = "BATTERY";
                    }
                    if (systemdiagnostics_stopped == false)
                    {
                        Thread.Sleep(delay_between_tests);
                        Send_DiagnosticResultToLS(test_result, "PowerStatus", resulttext);
                        addTestToList(DataObjects.TestType.POWER_STATUS, resulttext, test_result);
                    }
                }
                //Battery Status
                if (systemdiagnostics_stopped == false)
                {
                    // This default text is always replaced at the battery percentage step below.
                    resulttext = "100%";
                    test_result = true;
                    // The check fails only when running on battery below 50%. For example, Offline
                    // at 45 gives false and "45%", while Online at 10 gives true and "10%".
                    if (state.ACLineStatus == ACLineStatus.Offline && state.BatteryLifePercent < 50)
                    {
                        test_result = false;
                    }

                    resulttext = state.BatteryLifePercent.ToString() + "%";
                    // Any reading above 100 is shown as "--". For example, 255 on battery gives
                    // "--" and still passes, because 255 is not below 50.
                    if (state.BatteryLifePercent > 100)
                    {
                        resulttext = "--";
                    }

                    if (systemdiagnostics_stopped == false)
                    {
                        Thread.Sleep(delay_between_tests);
                        Send_DiagnosticResultToLS(test_result, "BatteryStatus", resulttext);
                        addTestToList(DataObjects.TestType.BATTERY_STATUS, resulttext, test_result);
                    }
                }
                // Runs even when the sequence was stopped, so listeners always get the
                // EndDiagnostics message.
                Thread.Sleep(delay_between_tests);
                Send_DiagnosticResultToLS(true, "EndDiagnostics", "");
            }
        }
    }

    /// <summary>
    /// Plugin command to save on stats engine DB.
    /// </summary>
    public class PluginDB_Command
    {
        /// <summary>
        /// updateFrom_Database fills only Command_ID and SE_ID. The other fields keep their
        /// defaults.
        /// </summary>
        public int Command_ID;
        public string Command;
        public int IAV_ID;
        public int SE_ID;
        /// <summary>
        /// Starts false for every new command object.
        /// </summary>
        public bool Processed = false;

        public int SportActions;
        public int AdminActions;
    }

    /// <summary>
    /// Plugin message to send over the WCS.
    /// </summary>
    public class Plugin_Message
    {
        public int Command_ID;
        public Objects.Messages.BaseMessage IA_Message;

        public int IAV_ID;
        public int SE_ID;
        /// <summary>
        /// Starts false for each new message.
        /// </summary>
        public bool sentToSEinTheCurrentSession = false;

        public int SportActions;
        public int AdminActions;
    }
}




namespace Code
{
    /// <summary>
    /// Holds one row of the Commands table, field for field. The import, remap and save steps pass
    /// these rows between one another.
    /// </summary>
    public class PlugIn_Command_Row
    {
        public int command_id;
        public int match_id;
        public string command;
        public int IAV_id;
        public int SE_id;
        public bool Force_Recreate;

        public int SportActions;
        public int AdminActions;
    }
   

    /// <summary>
    /// A single shared instance is handed out by getInstance, created on first request. The flags
    /// below make repeated InitDB calls skip steps this instance has already completed.
    /// </summary>
    public class DBManager
    {
        private bool dbExistsCheck = false;
        private bool tableCreated = false;
        private bool walModeSet = false;
        private bool timeoutSet = false;
        private bool versionChecked = false;

        /// <summary>
        /// The file name is appended with no separator added. A path passed to setDB_Path must
        /// therefore end with a backslash.
        /// </summary>
        private string DB_Path = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + @"\GeniusSports\LiveStats.VolleyBall.ALTAVAN\";
        private string DB_ConnectionString ="";

        /// <summary>
        /// The composite primary key lets the same Command_ID appear under different matches, but
        /// inserting a repeated (Command_ID, Match_ID) pair fails. IF NOT EXISTS makes re-running
        /// the statement harmless.
        /// </summary>
        private string SQL_CreateTable_Command = "CREATE TABLE IF NOT EXISTS \"Commands\" ( 'Command_ID' int NOT NULL, 'Match_ID' int NOT NULL, 'Command' varchar(250) NOT NULL, 'IAV_ID' int DEFAULT 0, 'SE_ID' int DEFAULT 0, 'SportActions' int DEFAULT 0, 'AdminActions' int DEFAULT 0, 'Force_Recreate' bool DEFAULT 0, PRIMARY KEY('Command_ID','Match_ID'))";

        /// <summary>
        /// DB_Path plus this name is used only for the file-existence checks. Connections use
        /// Plugin_DB_ConnectionString, so both must point to the same file.
        /// </summary>
        private string Plugin_DB_Name = @"IA_Plugin_Database00.db3";
        private string Plugin_DB_ConnectionString = "";

        /// <summary>
        /// Null until the first getInstance call creates the shared instance.
        /// </summary>
        private static DBManager dbManager = null;


        // PluginCommands List of commands sent to the Stats Engine.
        public static List<PluginDB_Command> PluginCommands = new List<PluginDB_Command>();



        /// <summary>
        /// GameManager.CreateDB uses this same statement, so exported files get the identical
        /// Commands schema.
        /// </summary>
        public string getCreateTableCommandString()
        {
            return SQL_CreateTable_Command;
        }

        /// <summary>
        /// There is no locking around the null check. Instance creation relies on the first call
        /// finishing before others arrive.
        /// </summary>
        public static DBManager getInstance()
        {
            if (dbManager == null)
            {
                dbManager = new DBManager();
            }
            return dbManager;
        }
        public void setDB_Path(string value)
        {
            DB_Path = value;
        }
        public void setDB_Name(string value)
        {
        }
        public void setDB_ConnectionString(string value)
        {
            DB_ConnectionString = value;
        }
        public void setPlugin_DB_Name(string value)
        {
            Plugin_DB_Name = value;
        }
        public void setPlugin_DB_ConnectionString(string value)
        {
            Plugin_DB_ConnectionString = value;
        }

        
        /// <summary>
        /// One connection object is kept and reused. Each operation opens it and closes it again in
        /// a finally block.
        /// </summary>
        SQLiteConnection dbConnection;


        /// <summary>
        /// The connection string is read only when the object is first created.
        /// setPlugin_DB_ConnectionString must therefore be called before the first use.
        /// </summary>
        public SQLiteConnection getDBConnection()
        {
            if (dbConnection == null)
            {
                dbConnection = new SQLiteConnection(Plugin_DB_ConnectionString);
            }
            return dbConnection;
        }



        /// <summary>
        /// Returns false only when the file cannot be created. Exceptions from the WAL, timeout or
        /// table steps propagate to the caller. A failed column migration is logged, returns true,
        /// and is retried on the next call.
        /// </summary>
        public bool InitDB()
        {
            if (!System.IO.File.Exists(DB_Path + Plugin_DB_Name))
            {
                SQLiteConnection.CreateFile(DB_Path + Plugin_DB_Name);
                if (!System.IO.File.Exists(DB_Path +Plugin_DB_Name))
                {
                    return false;
                }
                // On a new file the WAL, timeout and table steps are marked undone so they run
                // against it. The freshly created table already has both action columns.
                dbExistsCheck = true;
                tableCreated = false;
                walModeSet = false;
                timeoutSet = false;
            }

            // SQLite stores WAL journal mode in the database file itself, so setting it once per
            // file is enough.
            if (!walModeSet)
            {
                using (SQLiteConnection con = new SQLiteConnection(Plugin_DB_ConnectionString))
                {
                    con.Open();
                    using (SQLiteCommand cmd = new SQLiteCommand("pragma journal_mode=wal", con))
                    {
                        cmd.ExecuteNonQuery();
                    }
                }
                walModeSet = true;
            }

            if (!timeoutSet)
            {
                using (SQLiteConnection con = new SQLiteConnection(Plugin_DB_ConnectionString))
                {
                    con.Open();
                    // Sets a 100 ms SQLite busy wait on this connection.
                    using (SQLiteCommand cmd = new SQLiteCommand("pragma busy_timeout=100", con))
                    {
                        cmd.ExecuteNonQuery();
                    }
                    con.Close();
                }
                timeoutSet = true;
            }

            if (!tableCreated)
            {
                using (SQLiteConnection con = new SQLiteConnection(Plugin_DB_ConnectionString))
                {
                    con.Open();
                    using (SQLiteCommand cmd = new SQLiteCommand(getCreateTableCommandString(), con))
                    {
                        cmd.ExecuteNonQuery();
                    }
                    con.Close();
                }
                tableCreated = true;
            }

            if (!versionChecked)
            {
                try
                {

                    using (SQLiteConnection conn = new SQLiteConnection(Plugin_DB_ConnectionString))
                    {
                        conn.Open();
                        bool sportMissing = true;
                        bool adminMissing = true;
                        using (SQLiteCommand cmd = new SQLiteCommand("PRAGMA table_info(\"Commands\")", conn))
                        {
                            using SQLiteDataReader reader = cmd.ExecuteReader();
                            int sqldrName = reader.GetOrdinal("Name");
                            while (reader.Read())
                            {
                                if (reader.GetString(sqldrName).Equals("SportActions"))
                                {
                                    sportMissing = false;
                                }
                                if (reader.GetString(sqldrName).Equals("AdminActions"))
                                {
                                    adminMissing = false;
                                }

                            }
                        }
                        // Added columns default to 0, so existing rows read as zero actions.
                        if (sportMissing)
                        {
                            using (SQLiteCommand cmd = new SQLiteCommand("ALTER TABLE Commands ADD COLUMN 'SportActions' int DEFAULT 0", conn))
                            {
                                cmd.ExecuteNonQuery();
                            }
                        }
                        if (adminMissing)
                        {
                            using (SQLiteCommand cmd = new SQLiteCommand("ALTER TABLE Commands ADD COLUMN 'AdminActions' int DEFAULT 0", conn))
                            {
                                cmd.ExecuteNonQuery();
                            }
                        }
                        conn.Close();
                    }
                    // Set only after the whole migration succeeds. After an exception it stays
                    // false, so the next InitDB call tries again.
                    versionChecked = true;
                }
                catch (Exception ex)
                {
                    System.Console.WriteLine("DB Exception while applying pragma settings:" + ex.Message);
                }
            }
            return true;
        }


        /// <summary>
        /// Updates the local Stats Engine Commands with the Database records
        /// </summary>
        /// <param name="MatchID">Match ID for commands</param>
        public void updateFrom_Database(int MatchID)
        {
            // Rebuilds PluginCommands from the rows of one match, ordered by SE_ID. The lock is
            // held across the database read, so other users of the list wait until it is refilled.
            dbConnection = getDBConnection();

            lock (PluginCommands)
            {
                PluginCommands.Clear();

                // If Open throws here, the list has already been cleared and stays empty.
                dbConnection.Open();

                try
                {
                    using (SQLiteCommand cmd = new SQLiteCommand("select * from Commands where Match_ID=" + MatchID + " ORDER BY SE_ID", dbConnection))
                    {
                        using (var reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                PluginDB_Command command = new PluginDB_Command();
                                command.Command_ID = Convert.ToInt32(reader["Command_ID"]);
                                command.SE_ID = Convert.ToInt32(reader["SE_ID"]);

                                PluginCommands.Add(command);
                            }
                        }
                    }
                }
                finally
                {
                    dbConnection.Close();
                }
            }
        }

        //-----------------------------------------------------------------------------
        /// <summary>
        // Get the Commands for the MatchID and writes them to the new DB
        /// </summary>
        /// <param name="MatchID">MatchID in the edited match.</param>
        /// <param name="destDBName">Full name of the destination database</param>
        /// <param name="resultText">Operation result description</param>
        /// <returns></returns>
        public bool ExportMatchToExternalDB(int matchID, String destDBName, ref string resultText)
        {
            // Returns true on success, with resultText taken from the GameManager. If the
            // destination file or table cannot be created, no rows are copied. Exceptions from
            // opening or querying the plugin database propagate after the connection is closed.
            bool error = false;
            dbConnection = getDBConnection();
            lock (PluginCommands)
            {
                try
                {
                    string sqlCommand = string.Format("SELECT Command_ID,Match_ID,Command,IAV_ID,SE_ID,Force_Recreate,SportActions,AdminActions FROM Commands WHERE Match_ID={0}", matchID);
                    dbConnection.Open();
                    using (SQLiteCommand cmd = new SQLiteCommand(sqlCommand, dbConnection))
                    {
                        using SQLiteDataReader reader = cmd.ExecuteReader();
                        GameManager gm = new GameManager();
                        gm.CreateDB(destDBName);
                        // This first read decides whether copying is attempted at all. The second
                        // read below also captures any error raised during the copy.
                        error = gm.getIsError();
                        if (!error)
                        {
                            gm.ExportCommands(reader);
                        }
                        error = gm.getIsError();
                        resultText = gm.getResultMessage();
                    }
                }
                finally
                {
                    dbConnection.Close();
                }
            }
            return !error;
        }
        //-----------------------------------------------------------------------------
        /// <summary>
        // Get the Commands from the source database to be used in the Stats Engine
        /// </summary>
        /// <param name="sourceDBName">Name of the database to get the commands from.</param>
        /// <returns></returns>
        public List<PlugIn_Command_Row> GetPLG_Commands(string sourceDBName)
        {
            // Any exception, including the one thrown for a missing file, comes out as
            // InvalidOperationException carrying the GameManager's last message. If reading the
            // rows fails, ImportCommands records the error and returns null without throwing, so
            // callers receive null.
            GameManager gm = new GameManager();
            List<PlugIn_Command_Row> result = new List<PlugIn_Command_Row>();
            
            try
            {
                gm.openDB(sourceDBName);
                // A missing file sets the error without throwing; it ends the import here with
                // openDB's text.
                if (gm.getIsError())
                {
                    throw new InvalidOperationException(gm.getResultMessage());
                }
                return gm.ImportCommands();
            }
            catch 
            {
                throw new InvalidOperationException(gm.getResultMessage());
            }
            finally
            {
                // CloseConnection runs even when openDB failed.
                gm.CloseConnection();
            }
        }

        //-----------------------------------------------------------------------------
        /// <summary>
        /// Joins to list to create a PlugIn_Command_Row list with Command_ID corrected
        /// </summary>
        /// <param name="LS_commands">Local Stats Engine commands list</param>
        /// <param name="PLG_Commands">List of commands from other Database</param>
        /// <param name="MatchID"></param>
        /// <returns></returns>
        public List<PlugIn_Command_Row> UpdateCommandsId(List<LS_Command_Row> LS_commands, List<PlugIn_Command_Row> PLG_Commands, int MatchID)
        {
            // This is an inner join on LS id = command_id. Imported rows with no matching local id
            // are dropped, and repeated ids yield one row per pair. For example, LS {id 5, new_id
            // 12} with PLG {command_id 5} gives a row with command_id 12, the imported command
            // fields, and match_id set to MatchID.
            var pluginCommandJoined = LS_commands.Join(PLG_Commands,
               x1 => x1.id,
               x2 => x2.command_id
               , (x1, x2) => new PlugIn_Command_Row
               {
                   command_id = x1.new_id,
                   command = x2.command,
                   IAV_id = x2.IAV_id,
                   SE_id = x2.SE_id,
                   AdminActions = x2.AdminActions,
                   SportActions = x2.SportActions,
                   Force_Recreate = x2.Force_Recreate,
                   match_id = MatchID

               });
            return pluginCommandJoined.ToList();
        }
        //-----------------------------------------------------------------------------
        /// <summary>
        /// Saves joined commands list to Plugin database to be used by edit feature
        /// </summary>
        /// <param name="PLG_commands_joined">Processed command list to be saved</param>
        public bool SaveCommandsToLS_DB(List<PlugIn_Command_Row> PLG_commands_joined, ref string resultText )
        { 
            // All rows are inserted in one transaction. Any failure, such as a repeated
            // (Command_ID, Match_ID) key, means Commit is never reached, so disposing the
            // transaction discards every insert. The error is then rethrown as
            // InvalidOperationException. A normal return gives the error flag, which is false.
            Stopwatch timer = new Stopwatch();
            timer.Start();
            //Execute Query
            bool error = false;
            try
            {
                dbConnection = getDBConnection();
                dbConnection.Open();
                lock (PluginCommands)
                {
                    using (SQLiteCommand cmd = new SQLiteCommand(dbConnection))
                    {

                        using (SQLiteTransaction tran = dbConnection.BeginTransaction())
                        {

                            int TotalRecords = 0;
                           
                            //Insert Commands
                            string SQL_INSERT_COMMAND = @"INSERT INTO Commands (Command_ID,Match_ID,Command,IAV_ID,SE_ID,Force_Recreate,SportActions,AdminActions) VALUES (@Command_ID,@Match_ID,@Command,@IAV_ID,@SE_ID,@Force_Recreate,@SportActions,@AdminActions);";
                            foreach (PlugIn_Command_Row row in PLG_commands_joined)
                            {
                                cmd.CommandText = SQL_INSERT_COMMAND;
                                cmd.Parameters.Clear();
                                cmd.Parameters.AddWithValue("@Command_ID", row.command_id);
                                cmd.Parameters.AddWithValue("@Match_ID", row.match_id);
                                // The Command column is NOT NULL, so a null command is stored as
                                // an empty string.
                                cmd.Parameters.AddWithValue("@Command", row.command ?? "");
                                cmd.Parameters.AddWithValue("@IAV_ID", row.IAV_id);
                                cmd.Parameters.AddWithValue("@SE_ID", row.SE_id);
                                // Convert.ToString on a bool stores the text "True" or "False".
                                // ImportCommands reads it back with Convert.ToBoolean.
                                cmd.Parameters.AddWithValue("@Force_Recreate", Convert.ToString(row.Force_Recreate));
                                cmd.Parameters.AddWithValue("@SportActions", row.SportActions);
                                cmd.Parameters.AddWithValue("@AdminActions", row.AdminActions);
                                cmd.ExecuteNonQuery();
                                TotalRecords += 1;
                            }

                            tran.Commit();
                            timer.Stop();
                            // Example: 40 rows saved in 15 ms give "Game Imported successfully in
                            // 15ms. | Records 40".
                            resultText = String.Format("Game Imported successfully in {0}ms. | Records {1}", timer.ElapsedMilliseconds, TotalRecords);
                        }
                    }
                }
                error = false;
            }
            catch (Exception ex)
            {
                resultText = "Error Saving Commands on DataBase " + dbConnection.DataSource + " | " + ex.Message;
                error = true;
                throw new InvalidOperationException(resultText);
            }
            finally
            {
                    // Closes the connection on both the success path and the rethrow path.
                    dbConnection.Close();
            }
            return error;
        }

         
    }

    /// <summary>
    /// Works with a database file other than the plugin one: it creates a new export file, or opens
    /// a source file to import from. Error stays set once raised, and ResultMessage keeps the most
    /// recent status text.
    /// </summary>
    class GameManager
    {
        bool Error = false;

        /// <summary>
        /// {0} is replaced with the file path. WAL journal mode is requested through the connection
        /// string.
        /// </summary>
        private String Base_DB_ConnectionString = @"data source={0};version=3;Journal Mode=WAL;";
        private String DB_ConnectionString = "";

        private String DestDB_FullFileName = "";
        private String SourceDB_FullFileName = "";
        /// <summary>
        /// The field is static, so every GameManager shares it. openDB opens it, ImportCommands
        /// reads through it and CloseConnection closes it, so openDB must come first.
        /// </summary>
        static SQLiteConnection SourceConnection; 

        private String ResultMessage = "";

        public string getResultMessage()
        {
            return ResultMessage;
        }

        public bool getIsError()
        {
            return Error;
        }

        public GameManager()
        {  }
        /// <summary>
        /// Opens a database to be used as a source to extract information 
        /// </summary>
        /// <param name="DBFullName">Name of the database to be opened.</param>
        public void openDB(String DBFullName)
        {
            // A missing file sets the error and returns without throwing. A file that exists but
            // fails to open sets the error and throws.
            SourceDB_FullFileName = DBFullName;
            DB_ConnectionString = String.Format(Base_DB_ConnectionString, SourceDB_FullFileName);
            if (!System.IO.File.Exists(SourceDB_FullFileName))
            {
                ResultMessage = "Error Opening DataBase " + SourceDB_FullFileName;
                Error = true;
                return;
            }
            try
            {
                SourceConnection = new SQLiteConnection(DB_ConnectionString);
                SourceConnection.Open();
            }
            catch (Exception e)
            {
                ResultMessage = "Error Creating Connection to DataBase " + SourceDB_FullFileName + " " + e.Message;
                Error = true;
                throw new InvalidOperationException(ResultMessage);
            }
               
        }
        /// <summary>
        /// Creates a new database to be the recepient of the exported Commands records.
        /// </summary>
        /// <param name="DBFullName">Full name of the database to be created.</param>
        public void CreateDB(String DBFullName)
        {
            // Any existing file at this path is deleted, so every export starts from an empty
            // database. If the deletion fails, the error is set but the method carries on. The old
            // file still exists, so the table step runs against it while Error stays true.
            DestDB_FullFileName = DBFullName;
            DB_ConnectionString = String.Format(Base_DB_ConnectionString, DestDB_FullFileName);
            try
            {
                if (System.IO.File.Exists(DestDB_FullFileName))
                {
                    System.IO.File.Delete(DestDB_FullFileName);
                }
                SQLiteConnection.CreateFile(DestDB_FullFileName);
            }
            catch (Exception e)
            {
                ResultMessage = "Error Deleting DataBase " + DestDB_FullFileName + "  " + e.Message;
                System.Console.WriteLine(ResultMessage);
                Error = true;
            }
            if (!System.IO.File.Exists(DestDB_FullFileName))
            {
                ResultMessage = "Error Creating DataBase " + DestDB_FullFileName;
                Error = true;
                return;
            }
            //Add Table 
            try
            {
                // Uses the plugin database's CREATE TABLE statement so exported files share its
                // schema.
                DBManager dbMng = DBManager.getInstance();
                using (SQLiteConnection con = new SQLiteConnection(DB_ConnectionString))
                {
                    con.Open();
                    using (SQLiteCommand cmd = new SQLiteCommand(dbMng.getCreateTableCommandString(), con))
                    {
                        using (SQLiteTransaction tran = con.BeginTransaction())
                        {
                            cmd.ExecuteNonQuery();
                            tran.Commit();
                        }
                    }
                    con.Close();
                }
            }
            catch (Exception e)
            {
                ResultMessage = "Error Creating Table Commands  " + e.Message;
                System.Console.WriteLine(ResultMessage);
                Error = true;
            }
        }
       
        /// <summary>
        /// Retrieves the commands from the source database to be used in the edited game
        /// </summary>
        /// <returns></returns>
        public List<PlugIn_Command_Row> ImportCommands()
        {
            // Reads every row in the source file, whatever its Match_ID. UpdateCommandsId later
            // replaces match_id with the target match.
            List<PlugIn_Command_Row> list = new List<PlugIn_Command_Row>();
            String SQL_Select_Command = "SELECT Command_ID,Match_ID,Command,IAV_ID,SE_ID,Force_Recreate,SportActions,AdminActions FROM Commands";
            try
            {
                using (SQLiteCommand cmd = new SQLiteCommand(SQL_Select_Command, SourceConnection))
                {
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            PlugIn_Command_Row row = new PlugIn_Command_Row();
                            row.command_id = Convert.ToInt32(reader["Command_ID"]);
                            row.match_id = Convert.ToInt32(reader["Match_ID"]);
                            row.command = (String)reader["Command"];
                            row.IAV_id = Convert.ToInt32(reader["IAV_ID"]);
                            row.SE_id = Convert.ToInt32(reader["SE_ID"]);
                            row.SportActions = Convert.ToInt32(reader["SportActions"]);
                            row.AdminActions = Convert.ToInt32(reader["AdminActions"]);
                            // Convert.ToBoolean accepts a boolean, a number (nonzero is true) or
                            // the text "True" or "False", which is what the insert paths store.
                            row.Force_Recreate = Convert.ToBoolean(reader["Force_Recreate"]);
                            list.Add(row);
                        }
                    }
                }
                return list;
            }
            catch (Exception e)
            {
                ResultMessage = "Error Getting Commands from DataBase " + SourceDB_FullFileName + " " + e.Message;
                Error = true;
                return null;
            }
        }
        /// <summary>
        /// Closes the source DB connection
        /// </summary>
        public void CloseConnection()
        {
            // The null-conditional skips the call when openDB never created a connection, for
            // example when the file was missing.
            SourceConnection?.Close();
        }
         /// <summary>
         /// Copy commands records from reader to our DB created by the user for export.
         /// </summary>
         /// <param name="reader">Reader to get the commands from.</param>
        public void ExportCommands (SQLiteDataReader reader)
        {
            // Must follow CreateDB, because it writes through the DB_ConnectionString that
            // CreateDB set. Every row from the reader is inserted under one transaction. On an
            // exception the transaction is not committed, the destination keeps an empty table,
            // and Error is set.
            try
            {
                Stopwatch timer = new Stopwatch();
                timer.Start();
                using (SQLiteConnection con = new SQLiteConnection(DB_ConnectionString))
                {
                    con.Open();
                    int TotalSelectedRecords = 0;
                    int TotalRealRecords = 0;
                    using (SQLiteCommand cmd = new SQLiteCommand(con))
                    {
                        using (SQLiteTransaction tran = con.BeginTransaction())
                        {
                            while (reader.Read())
                            {
                                String SQL_INSERT_COMMAND = @"INSERT INTO Commands (Command_ID,Match_ID,Command,IAV_ID,SE_ID,Force_Recreate,SportActions,AdminActions) VALUES (@Command_ID,@Match_ID,@Command,@IAV_ID,@SE_ID,@Force_Recreate,@SportActions,@AdminActions);";
                                cmd.CommandText = SQL_INSERT_COMMAND;
                                cmd.Parameters.Clear();
                                // Direct casts are used here, so each column must come back from
                                // the reader already as int, string or bool.
                                cmd.Parameters.AddWithValue("@Command_ID", (int)reader["Command_ID"]);
                                cmd.Parameters.AddWithValue("@Match_ID", (int)reader["Match_ID"]);
                                cmd.Parameters.AddWithValue("@Command", (String)reader["Command"]);
                                cmd.Parameters.AddWithValue("@IAV_ID", (int)reader["IAV_ID"]);
                                cmd.Parameters.AddWithValue("@SE_ID", (int)reader["SE_ID"]);
                                cmd.Parameters.AddWithValue("@Force_Recreate", Convert.ToString((bool)reader["Force_Recreate"]));
                                cmd.Parameters.AddWithValue("@SportActions", (int)reader["SportActions"]);
                                cmd.Parameters.AddWithValue("@AdminActions", (int)reader["AdminActions"]);
                                // ExecuteNonQuery returns the rows each insert affected, normally
                                // 1. The two totals therefore match on success, for example
                                // "Records Calulated 40 Real 40".
                                TotalRealRecords +=cmd.ExecuteNonQuery();
                                TotalSelectedRecords += 1;
                            }
                            tran.Commit();
                        }
                    }
                    con.Close();
                    timer.Stop();
                    ResultMessage = String.Format("Game exported successfully in {0} ms. | Records Calulated {1}  Real {2}", timer.ElapsedMilliseconds, TotalSelectedRecords, TotalRealRecords);

                    System.Console.WriteLine(ResultMessage);
                }

            }
            catch (Exception e)
            {
                ResultMessage = "Error  ExportCommands: " + e.Message;
                System.Console.WriteLine(ResultMessage);
                Error = true;
            }
        } 




    }
}
