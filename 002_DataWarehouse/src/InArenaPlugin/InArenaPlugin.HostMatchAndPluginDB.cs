/*
 * Fills the plug-in's in-memory match model from the encrypted match database, starts and stops
 * the external InArenaServer process, and keeps the plug-in's own Commands table in step with the
 * LS_Commands table. setGameInfo, setTeamsInfo and setPlayersInfo each read rows for one match
 * into ServerPluginMatch and then raise its update flags, while clearMatch swaps in empty objects
 * and pushes them to the client. LaunchIAServer checks the port, starts the process and then polls
 * until something listens on that port. processNewCommands copies the missing LS commands across
 * under ID_Lock. PluginDB_UpdateMatchID saves a command-ID mark and the old match ID in shared
 * fields, which PluginDB_RollBackMatch later reads, so a rollback relies on that earlier call.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Threading;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using log4net;
using log4net.Appender;
using log4net.Core;
using SimpleTCP;
using System.Data.SQLite;
using Code;
using RestSharp;
using System.Net;
using DataObjects;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;

namespace InArenaPlugin
{
    partial class InArenaPlugin
    {

        /// <summary>
        /// Decrypts the passed key before the decrypt calls that take no argument, then stores the
        /// API key. It broadcasts an InitializeConnection command from PLG to LS carrying the
        /// current UTC time and a bootstrap value. Any exception is logged as fatal and is not
        /// rethrown.
        /// </summary>
        private static void Send_IA_Initialization_ToLS(string encryptedKEY_PLG)
        {
            try
            {

                //conversione da stringa E64
                Plugin_Crypto_Library.DecryptEncrypted_KeyPLG(encryptedKEY_PLG);
                PlugIn_SE_Library.API_Key = Plugin_Crypto_Library.DecryptEncrypted_APIKey();

                PluginCommand response = new PluginCommand();
                response.Source = "PLG";
                response.Destination.Add("LS");
                response.Command = "InitializeConnection";

                PluginCommandParameters parameterDATE = new PluginCommandParameters();
                parameterDATE.ParamName = "datetime";
                // DateTime.ToString() with no format uses the current culture, so the text sent
                // depends on the machine's locale settings.
                parameterDATE.ParamValue = DateTime.UtcNow.ToString();

                response.Parameters.Add(parameterDATE);

                PluginCommandParameters parameterB = new PluginCommandParameters();
                parameterB.ParamName = "bootstrap";
                parameterB.ParamValue = Plugin_Crypto_Library.DecryptEncrypted_Encrypted_KeyLS();

                response.Parameters.Add(parameterB);

                // SimpleTCP's BroadcastLine writes the JSON as one line to every client connected
                // to ServerPlugin.
                ServerPlugin.BroadcastLine(JsonConvert.SerializeObject(response));
            }
            catch (Exception ex)
            {
                Server_Logger.Fatal("Send_IA_Initialization_ToLS: " + ex.ToString());
            }
        }

        /// <summary>
        /// Replaces the match, box score and play-by-play with new instances, then sends each one
        /// serialized in that order. The client therefore gets empty state for all three. The log
        /// lines appear only when IAverbose is set.
        /// </summary>
        private static void clearMatch()
        {
            ServerPluginMatch = new InArenaMatch();
            ServerPluginBoxScore = new Boxscore();
            ServerPluginPlayByPlay = new Playbyplay();

            if (IAverbose)
                Server_Logger.Info("MSG-IAV: Send Match");
            SendPlugInCommandToCLient(JsonConvert.SerializeObject(ServerPluginMatch));
            if (IAverbose)
                Server_Logger.Info("MSG-IAV: Send BoxScore");
            SendPlugInCommandToCLient(JsonConvert.SerializeObject(ServerPluginBoxScore));
            if (IAverbose)
                Server_Logger.Info("MSG-IAV: Send PbP");
            SendPlugInCommandToCLient(JsonConvert.SerializeObject(ServerPluginPlayByPlay));

        }

        /// <summary>
        /// Reads the Matches row and the officials for MatchID into ServerPluginMatch. Columns
        /// checked with IsDBNull are optional. The others are cast directly, so a NULL in one of
        /// them throws, the outer catch logs it, and the officials step is skipped. The three
        /// update flags at the end are set whether or not the reads succeeded.
        /// </summary>
        private static void setGameInfo(int MatchID)
        {
            Server_Logger.Info("Set Game Info");
            try
            {

                // If the database file is missing, nothing is read and only the error is logged.
                // The update flags below are still set.
                if (System.IO.File.Exists(DB_Path + DB_Name))
                {
                    using (SQLiteConnection conn = new SQLiteConnection(DB_ConnectionString))
                    {
                        conn.OpenEncrypted();
                        using (SQLiteCommand cmd = new SQLiteCommand("select * from Matches where _id=" + MatchID, conn))
                        using (SQLiteDataReader rdr = cmd.ExecuteReader())
                        {
                            // If several rows match, the last one wins. With no rows the match
                            // model is left unchanged.
                            while (rdr.Read())
                            {
                                // A matchId that was already assigned (non-zero) is kept, and only
                                // an unset one takes MatchID.
                                if (ServerPluginMatch.matchInfo.match.matchId == 0)
                                    ServerPluginMatch.matchInfo.match.matchId = MatchID;

                                ServerPluginMatch.matchInfo.match.matchNumber = Convert.ToInt32(rdr["MatchNumber"]);
                                ServerPluginMatch.matchInfo.competition.competitionName = (string)rdr["Championship"];
                                // Time is stored as a 64-bit integer, so the (long) cast needs the
                                // column to hold an integer value. ConvertLongToDateTime turns it
                                // into a DateTime.
                                ServerPluginMatch.matchInfo.match.matchTime = PlugIn_DB_Library.ConvertLongToDateTime((long)(rdr["Time"]));

                                if (!rdr.IsDBNull(rdr.GetOrdinal("Spectators")))
                                    ServerPluginMatch.matchsummary.attendance = Convert.ToInt32(rdr["Spectators"]);

                                ServerPluginMatch.matchInfo.venue.venueName = (string)rdr["Hall"];
                                ServerPluginMatch.matchInfo.venue.surfaceName = (string)rdr["Court"];
                                ServerPluginMatch.matchInfo.venue.suburb = (string)rdr["City"];
                                ServerPluginMatch.matchInfo.venue.country = (string)rdr["Country"];

                                ServerPluginMatch.matchInfo.competition.gender = (Gender)Convert.ToInt32(rdr["GenderType"]);

                                if (!rdr.IsDBNull(rdr.GetOrdinal("ConferenceGame")))
                                    ServerPluginMatch.matchInfo.match.inConference = (InConference)Enum.ToObject(typeof(InConference), Convert.ToBoolean(rdr["ConferenceGame"]));
                                if (!rdr.IsDBNull(rdr.GetOrdinal("NeutralVenue")))
                                    ServerPluginMatch.matchInfo.venue.isNeutralVenue = (IsNeutralVenue)Enum.ToObject(typeof(IsNeutralVenue), Convert.ToBoolean(rdr["NeutralVenue"]));


                                if (!rdr.IsDBNull(rdr.GetOrdinal("OverallRecordTeam1")))
                                   ServerPluginMatch.team1.competitionStatistics = PlugIn_DB_Library.GetSeparatedValues((string)rdr["OverallRecordTeam1"]);

                                if (!rdr.IsDBNull(rdr.GetOrdinal("ConferenceRecordTeam1")))
                                    ServerPluginMatch.team1.conferenceStatistics = PlugIn_DB_Library.GetSeparatedValues((string)rdr["ConferenceRecordTeam1"]);

                                if (!rdr.IsDBNull(rdr.GetOrdinal("OverallRecordTeam2")))
                                    ServerPluginMatch.team2.competitionStatistics = PlugIn_DB_Library.GetSeparatedValues((string)rdr["OverallRecordTeam2"]);

                                if (!rdr.IsDBNull(rdr.GetOrdinal("ConferenceRecordTeam2")))
                                    ServerPluginMatch.team2.conferenceStatistics = PlugIn_DB_Library.GetSeparatedValues((string)rdr["ConferenceRecordTeam2"]);

                            }
                        }
                        conn.Close();
                    }

                    //SetRefereeInfo
                    using (SQLiteConnection conn = new SQLiteConnection(DB_ConnectionString))
                    {
                        conn.OpenEncrypted();
                        using (SQLiteCommand cmd = new SQLiteCommand("select * from Matches_Officials where id_matches=" + MatchID, conn))
                        {
                            // The list is cleared before the query runs, so a repeated call
                            // replaces the officials instead of appending. If the query then
                            // fails, the list stays empty.
                            ServerPluginMatch.officials.officials.Clear();
                            using (SQLiteDataReader rdr = cmd.ExecuteReader())
                            {
                                while (rdr.Read())
                                {
                                    Referee r = new Referee();
                                    r.firstName = (string)rdr["FirstName"];
                                    r.familyName = (string)rdr["LastName"];
                                    // The raw role number is also stored as text in externalId.
                                    // For example, role 3 gives type UmpireJury and externalId
                                    // "3".
                                    r.type = getRefereeTypeFromLS(Convert.ToInt32(rdr["ID_Roles"]));
                                    r.nationalityCode = (string)rdr["CountryISO"];
                                    // The single CountryISO column fills both nationality codes.
                                    r.nationalityCodeIOC = (string)rdr["CountryISO"];
                                    r.personId = Convert.ToInt32(rdr["personID"]);
                                    r.externalId = Convert.ToString(Convert.ToInt32(rdr["ID_Roles"]));
                                    r.nickName = "";
                                    r.TVName = "";

                                    ServerPluginMatch.officials.officials.Add(r);
                                }

                            }
                        }
                        conn.Close();
                    }


                }
                else
                    Server_Logger.Error("SetGameInfo: DataBase not found!");
            }
            catch (Exception ex)
            {
                Server_Logger.Error("SetGameInfo: " + ex.ToString());
            }

            // These flags are set even after a failed or skipped read, so consumers are told to
            // refresh with whatever data is present.
            ServerPluginMatch.MatchInfoToUpdate = true;
            ServerPluginMatch.SummaryToUpdate = true;
            ServerPluginMatch.OfficialsToUpdate = true;

        }


        /// <summary>
        /// Maps role numbers 0–3 to referee types. Any other value, such as 7 or -1, falls back to
        /// Referee1.
        /// </summary>
        private static RefereeType getRefereeTypeFromLS(int role)
        {
            switch (role)
            {
                case 0:
                    return RefereeType.Referee1;
                case 1:
                    return RefereeType.Referee2;
                case 2:
                    return RefereeType.Referee3;
                case 3:
                    return RefereeType.UmpireJury;
                default:
                    return RefereeType.Referee1;
            }

        }



        /// <summary>
        /// Copies the names, codes and exhibition flags of both teams from the Matches row, with
        /// fixed team numbers 1 and 2. It then loads extra data through DB_library, passing true
        /// for team1 and false for team2. Errors are logged, and TeamsToUpdate is set in every
        /// case.
        /// </summary>
        private static void setTeamsInfo(int MatchID)
        {
            try
            {
                if (System.IO.File.Exists(DB_Path + DB_Name))
                {
                    Server_Logger.Info("setTeamsInfo Game Mismatch");
                    using (SQLiteConnection conn = new SQLiteConnection(DB_ConnectionString))
                    {
                        conn.OpenEncrypted();
                        using (SQLiteCommand cmd = new SQLiteCommand("select * from Matches where _id=" + MatchID, conn))
                        using (SQLiteDataReader rdr = cmd.ExecuteReader())
                        {
                            while (rdr.Read())
                            {
                                ServerPluginMatch.team1.teamNumber = 1;
                                ServerPluginMatch.team1.detail.teamName = (string)rdr["Name_Team1"];
                                ServerPluginMatch.team1.detail.teamCode = (string)rdr["Code_Team1"];
                                ServerPluginMatch.team1.detail.teamCodeLong = (string)rdr["LongCode_Team1"];
                                ServerPluginMatch.team1.detail.teamNickname = (string)rdr["ShortName_Team1"];
                                // Convert.ToBoolean maps any non-zero stored value to True. A NULL
                                // column throws an InvalidCastException, which the outer catch
                                // logs.
                                ServerPluginMatch.team1.detail.isExhibitiongame = Convert.ToBoolean(rdr["ExibitionTeam1"]) ? EnumTrueFalse.True : EnumTrueFalse.False;

                                ServerPluginMatch.team2.teamNumber = 2;
                                ServerPluginMatch.team2.detail.teamName = (string)rdr["Name_Team2"];
                                ServerPluginMatch.team2.detail.teamCode = (string)rdr["Code_Team2"];
                                ServerPluginMatch.team2.detail.teamCodeLong = (string)rdr["LongCode_Team2"];
                                ServerPluginMatch.team2.detail.teamNickname = (string)rdr["ShortName_Team2"];
                                ServerPluginMatch.team2.detail.isExhibitiongame = Convert.ToBoolean(rdr["ExibitionTeam2"]) ? EnumTrueFalse.True : EnumTrueFalse.False;
                            }
                        }
                        conn.Close();
                    }

                    // These run only after the Matches read has finished and its connection is
                    // closed. If that read throws, both calls are skipped.
                    DB_library.getTeamsAdditionalInfo(MatchID, ServerPluginMatch.team1, true);
                    DB_library.getTeamsAdditionalInfo(MatchID, ServerPluginMatch.team2, false);
                }
                else
                    Server_Logger.Error("SetTeamsInfo: DataBase not found!");
            }
            catch (Exception ex)
            {
                Server_Logger.Error("SetTeamsInfo: " + ex.ToString());
            }

            ServerPluginMatch.TeamsToUpdate = true;
        }



        /// <summary>
        /// Loads the rosters of both teams. TeamsToUpdate and the captain lookup come after the try
        /// block, so setTeamsCaptains runs even when the database is missing or a roster load
        /// failed. An exception it throws is not caught here.
        /// </summary>
        private static void setPlayersInfo(int MatchID)
        {
            try
            {
                if (System.IO.File.Exists(DB_Path + DB_Name))
                {
                    Server_Logger.Info("setPlayersInfo game Mismatch");
                    DB_library.getRosterTeam(MatchID, ServerPluginMatch.team1);
                    DB_library.getRosterTeam(MatchID, ServerPluginMatch.team2);
                }
                else
                    Server_Logger.Error("SetPlayersInfo: DataBase not found!");
            }
            catch (Exception ex)
            {
                Server_Logger.Error("SetPlayersInfo: " + ex.ToString());
            }

            ServerPluginMatch.TeamsToUpdate = true;
            PlugIn_DB_Library.setTeamsCaptains(MatchID, ServerPluginMatch);
        }
        /// <summary>
        /// Reports whether a process named InArenaServer is running, and logs either outcome.
        /// </summary>
        private static bool IsIAServerRunnig()
        {
            if (!isProcessRunning("InArenaServer"))
            {
                Server_Logger.Info("IAServer not running..");
                return false;
            }
            else
            {
                Server_Logger.Info("IAServer already running..");
                return true;
            }
        }

        private static void StopIAServer_Processes()
        {
            Server_Logger.Info("Killing existing IAServer..");
            // GetProcessesByName matches the name without the .exe extension and returns every
            // instance, so all InArenaServer processes are killed, not only IAServer_Process.
            Process[] processes = Process.GetProcessesByName("InArenaServer");
            foreach (Process process in processes)
            {
                process.Kill();
            }
        }

        /// <summary>
        /// Kills the server and resets the ping time and both status flags. Unlike
        /// SendIAServerErrorToLS, it leaves PluginToIAClient alone and sends no status to LS.
        /// </summary>
        private static void StopIAServer()
        {
            StopIAServer_Processes();

            Last_IAServer_Ping = DateTime.MinValue;
            IAServer_IsActive = false;
            Last_IAServer_Status = false;
        }

        /// <summary>
        /// Kills the server, resets the same state as StopIAServer, also drops PluginToIAClient,
        /// and reports a false status with the message through Send_IA_Server_Status.
        /// </summary>
        private static void SendIAServerErrorToLS(string errorMessage)
        {
            StopIAServer_Processes();

            Last_IAServer_Ping = DateTime.MinValue;
            IAServer_IsActive = false;
            Last_IAServer_Status = false;
            PluginToIAClient = null;

            Send_IA_Server_Status(false, errorMessage);
        }

        /// <summary>
        /// There are three failure paths, and each reports through SendIAServerErrorToLS and
        /// returns false: the port already has a listener, the executable is missing, or no
        /// listener appears within 5 seconds. True only means some process now listens on
        /// IAServer_Port.
        /// </summary>
        private static bool LaunchIAServer()
        {
            // The loop body always returns, so this works as a single check that uses verbose
            // logging.
            while (!CheckAvailableServerPort(IAServer_Port, true))
            {
                Server_Logger.Info("Port is occupied..");
                //CASO KO PORTA OCCUPATA
                SendIAServerErrorToLS("TV FEED Port occupied");
                return false;
            }
            Server_Logger.Info("Launching IAServer..");
            //START IA SERVER
            var absoluteFilePath = Path.GetFullPath(GetExecutingDirectory());
            // BaseDirectory normally ends with a directory separator, so plain concatenation gives
            // the full path of the executable.
            var fn = absoluteFilePath + "InArenaServer.exe";
            if (!System.IO.File.Exists(fn))
            {
                Server_Logger.Info("IA Server not found..");
                Console.WriteLine(fn);
                //CASO KO IA  IA NON INSTALLATO
                SendIAServerErrorToLS("TV FEED Server not found");
                return false;
            }
         

            ProcessStartInfo newprocessWindow = new ProcessStartInfo(fn)
            {
                CreateNoWindow = false,
                // The server runs until its input ends: it gets an input of its own (a pipe kept
                // open by IAServer_Process) instead of sharing the plug-in's.
                UseShellExecute = false,
                RedirectStandardInput = true,
               Arguments = "W_HIDE"
            };
            // WDirectory is wrapped in quotes so that a path with spaces reaches the server as one
            // argument after W_HIDE.
            newprocessWindow.Arguments += " \"" + WDirectory + "\"";
            IAServer_Process = Process.Start(newprocessWindow);
            Stopwatch sw = new Stopwatch();
            sw.Start();
            // Polls quietly every 50 ms while the port is still free. That is about 100 checks
            // before the 5000 ms limit.
            while (CheckAvailableServerPort(IAServer_Port, false))
            {
                if (sw.ElapsedMilliseconds > 5000)
                {
                    sw.Stop();
                    Server_Logger.Info("IAServer may be unable to allocate socket");
                    //CASO KO TIMEOUT
                    SendIAServerErrorToLS("TV FEED Unable to start");
                    // IAServer_Connecting is cleared here only on the timeout path. The other
                    // failure paths and the success path leave it unchanged.
                    IAServer_Connecting = false;
                    return false;
                }

                Thread.Sleep(50);
            }
            sw.Stop();
            return true;
        }

        /// <summary>
        /// Returns false as soon as any active TCP listener, on any local address, uses the port.
        /// Outgoing connections are not considered, and the result is a snapshot that can change
        /// right after.
        /// </summary>
        private static bool CheckAvailableServerPort(int port, bool verbose)
        {
            if(verbose) Server_Logger.Info("Checking Port "+port.ToString());
            bool isAvailable = true;
            IPGlobalProperties ipGlobalProperties = IPGlobalProperties.GetIPGlobalProperties();
            System.Net.IPEndPoint[] tcpConnInfoArray = ipGlobalProperties.GetActiveTcpListeners();
            foreach (IPEndPoint endPoint in tcpConnInfoArray)
            {
                if (endPoint.Port == port)
                {
                    isAvailable = false;
                    break;
                }
            }
            if (verbose) Server_Logger.Info("Port " + port.ToString() + " available = "+ isAvailable.ToString());
            return isAvailable;
        }


        public static string GetExecutingDirectory()
        {
            return AppDomain.CurrentDomain.BaseDirectory;
        }

        /// <summary>
        /// Configures both database managers, remembers the match ID, and then, under ID_Lock,
        /// refreshes the last-ID counters and copies the missing LS commands into the plug-in
        /// database.
        /// </summary>
        private static void processNewCommands(int matchID)
        {

            PluginDB_INIT();

            PluginDB_MatchID = matchID;

            lock (ID_Lock)
            {
                // This is 0 when the plug-in database has no commands for the match yet.
                Plugin_LastReceivedCommandID = PluginDB_ReadLastReceivedCommandID(matchID);

                // Math.Max keeps the in-memory counter from moving back. For example, a stored 40
                // against an in-memory 45 leaves 45.
                SE_LastSentMessageID = Math.Max(PluginDB_ReadLastSentSEMessageID(matchID), SE_LastSentMessageID);

                //READ ALL MISSING COMMAND FROM LS DB
                LiveStats_LastWrittenCommandID = LivestatsDB_ReadLastReceivedCommandID(matchID);
                // Copies the IDs after the first value up to and including the second. With 12 and
                // 20, IDs 13 through 20 are copied.
                PluginDB_WriteMissingCommands(matchID, Plugin_LastReceivedCommandID, LiveStats_LastWrittenCommandID);
            }

        }

        /// <summary>
        /// Sets the paths and connection strings of both singleton managers. Only the plug-in
        /// DBManager gets InitDB. processNewCommands and PluginDB_DeleteMatchID call this before
        /// they touch the plug-in database.
        /// </summary>
        private static void PluginDB_INIT()
        {
            DBManager DB_mngr = DBManager.getInstance();
            DB_mngr.setDB_Path(DB_Path);
            DB_mngr.setPlugin_DB_Name(Plugin_DB_Name);
            DB_mngr.setPlugin_DB_ConnectionString(Plugin_DB_ConnectionString);
            DB_mngr.InitDB();

            LS_DBManager DBmanager = LS_DBManager.getInstance();
            DBmanager.setDB_Path(DB_Path);
            DBmanager.setDB_Name(DB_Name);
            DBmanager.setDB_ConnectionString(DB_ConnectionString);
        }

        /// <summary>
        /// Returns the highest Command_ID stored for the match, or 0 if there is none. The plug-in
        /// database is opened with plain Open, unlike the encrypted match database.
        /// </summary>
        private static int PluginDB_ReadLastReceivedCommandID(int matchID)
        {
            int lastID = 0;
            using (SQLiteConnection conn = new SQLiteConnection(Plugin_DB_ConnectionString))
            {
                conn.Open();
                using (SQLiteCommand cmd = new SQLiteCommand($"SELECT Command_ID FROM Commands WHERE Match_ID={matchID} ORDER BY Command_ID DESC LIMIT 1", conn))
                using (SQLiteDataReader rdr = cmd.ExecuteReader())
                {
                    if (rdr.Read())
                        lastID = Convert.ToInt32(rdr["Command_ID"]);
                }
                conn.Close();
            }
            return lastID;
        }


        /// <summary>
        /// Takes the newest command that has an SE_ID and assumes its actions used consecutive IDs.
        /// For example, SE_ID 30 with 2 sport and 1 admin action gives 30 + 3 - 1 = 32. If the
        /// action counts cannot be converted, the inner catch keeps the bare SE_ID.
        /// </summary>
        private static int PluginDB_ReadLastSentSEMessageID(int matchID)
        {
            int lastID = 0;
            using (SQLiteConnection conn = new SQLiteConnection(Plugin_DB_ConnectionString))
            {
                conn.Open();
                using (SQLiteCommand cmd = new SQLiteCommand($"SELECT SE_ID, SportActions, AdminActions FROM Commands WHERE (Match_ID={matchID} AND SE_ID > 0) ORDER BY Command_ID DESC LIMIT 1", conn))
                using (SQLiteDataReader rdr = cmd.ExecuteReader())
                {
                    if (rdr.Read())
                    {
                        lastID = Convert.ToInt32(rdr["SE_ID"]);

                        try
                        {
                            int numberActions = Convert.ToInt32(rdr["SportActions"]) + Convert.ToInt32(rdr["AdminActions"]);
                            if(numberActions > 1)
                                lastID = lastID + numberActions - 1;
                        }
                        catch(Exception)
                        { }
                    }
                }
                conn.Close();
            }
            return lastID;
        }

        /// <summary>
        /// Returns the newest id in LS_Commands for the match, read from the encrypted database, or
        /// 0 if there is none.
        /// </summary>
        private static int LivestatsDB_ReadLastReceivedCommandID(int matchID)
        {
            int lastID = 0;
            using (SQLiteConnection conn = new SQLiteConnection(DB_ConnectionString))
            {
                conn.OpenEncrypted();
                using (SQLiteCommand cmd = new SQLiteCommand($"SELECT id FROM LS_Commands WHERE id_Match={matchID} ORDER BY id DESC LIMIT 1", conn))
                using (SQLiteDataReader rdr = cmd.ExecuteReader())
                {
                    if (rdr.Read())
                        lastID = Convert.ToInt32(rdr["id"]);
                }
                conn.Close();
            }
            return lastID;
        }

        /// <summary>
        /// Works in two phases. First it reads and Base64-decodes the LS commands in the range into
        /// a dictionary and closes that connection. Then it inserts each command into the plug-in
        /// Commands table. A failure in either phase is logged as fatal and ends the process with
        /// exit code -1. A duplicate id in the read phase triggers that path, because
        /// Dictionary.Add throws.
        /// </summary>
        private static void PluginDB_WriteMissingCommands(int matchID, int plugin_LastReceivedCommandID, int liveStats_LastWrittenCommandID)
        {

            Dictionary<int, string> listOfCommand = new Dictionary<int, string>();

            try
            {
                using (SQLiteConnection conn = new SQLiteConnection(DB_ConnectionString))
                {
                    conn.OpenEncrypted();
                    // ORDER BY id makes the inserts below run in ascending command order.
                    using (SQLiteCommand cmd = new SQLiteCommand($"SELECT id, command FROM LS_Commands WHERE id_Match={matchID} AND ((id > {plugin_LastReceivedCommandID}) AND (id <= {liveStats_LastWrittenCommandID})) ORDER BY id", conn))
                    using (SQLiteDataReader rdr = cmd.ExecuteReader())
                    {
                        while (rdr.Read())
                        {
                            int commandID = Convert.ToInt32(rdr["id"]);
                            string command = PlugIn_DB_Library.Base64Decode((string)rdr["command"]);

                            listOfCommand.Add(commandID, command);

                        }
                    }
                    conn.Close();
                }
            }
            catch (Exception ex)
            {
                Server_Logger.Fatal("PluginDB_WriteMissingCommands - RMC: " + ex.ToString());
                Environment.Exit(-1);
            }

            try
            {
                using (SQLiteConnection conn = new SQLiteConnection(Plugin_DB_ConnectionString))
                {
                    conn.Open();
                    foreach (KeyValuePair<int, string> item in listOfCommand)
                    {
                        // Each insert is its own statement with bound parameters and no
                        // surrounding transaction, so rows inserted before a failure stay in the
                        // table.
                        using (SQLiteCommand cmd = new SQLiteCommand("INSERT INTO Commands (Command_ID, Match_ID, Command) VALUES (@commandID,@matchID,@command)", conn))
                        {
                            cmd.Parameters.AddWithValue("@commandID", item.Key);
                            cmd.Parameters.AddWithValue("@matchID", matchID);
                            cmd.Parameters.AddWithValue("@command", item.Value);
                            cmd.ExecuteNonQuery();
                        }
                    }

                    conn.Close();
                }
            }
            catch (Exception ex)
            {
                Server_Logger.Fatal("PluginDB_WriteMissingCommands - WMC: " + ex.ToString());
                Environment.Exit(-1);
            }
            plugin_LastReceivedCommandID = liveStats_LastWrittenCommandID;

            // Set even when the range was empty and nothing was inserted.
            plugin_addedNewCommands = true;

        }

        /// <summary>
        /// Sets IA_LastSentMessageID and every message's IAV_ID back to 0. The loop holds the lock
        /// on Plugin_Messages while it changes the shared list. Any exception ends the process.
        /// </summary>
        private static void PluginDB_ResetIAVMessagesInMemory()
        {
            try
            {
                IA_LastSentMessageID = 0;
                lock (Plugin_Messages)
                {
                    foreach (Plugin_Message item in Plugin_Messages)
                        item.IAV_ID = 0;
                }
            }
            catch (Exception ex)
            {
                Server_Logger.Error("PluginDB_ResetIAVMessagesInMemory - RMC: " + ex.ToString());
                Environment.Exit(-1);
            }
        }

        /// <summary>
        /// Moves the commands of oldMatchID to newMatchID, unless oldMatchID is -1. It then records
        /// MAX(Command_ID) over all matches, plus the old ID, as the marks that
        /// PluginDB_RollBackMatch uses.
        /// </summary>
        private static void PluginDB_UpdateMatchID(int oldMatchID, int newMatchID)
        {
            try
            {
                using (SQLiteConnection conn = new SQLiteConnection(Plugin_DB_ConnectionString))
                {
                    conn.Open();
                    string sql;
                    
                    if(oldMatchID != -1)
                    {
                        sql = $"UPDATE Commands SET Match_ID={newMatchID} WHERE Match_ID={oldMatchID}";
                        using (SQLiteCommand cmd = new SQLiteCommand(sql, conn))
                        { cmd.ExecuteNonQuery(); }
                    }

                    sql = $"SELECT MAX(Command_ID) AS lastID FROM Commands";

                    // Reset before the query, so a failed read leaves -1. On an empty table MAX
                    // returns NULL, the conversion throws, and the empty catch keeps the -1.
                    lastCommandIDBeforeChangeMatchID = -1;
                    previousMatchIdBeforeChangeMatchId = oldMatchID;

                    try
                    {
                        using (SQLiteCommand cmd = new SQLiteCommand(sql, conn))
                        using (SQLiteDataReader rdr = cmd.ExecuteReader())
                        {
                            if (rdr.Read())
                            {
                                lastCommandIDBeforeChangeMatchID = Convert.ToInt32(rdr["lastID"]);
                            }
                        }
                    } catch(Exception) { }

                    conn.Close();
                }
            }
            catch (Exception ex)
            {
                Server_Logger.Fatal("PluginDB_UpdateMatchID - RMC: " + ex.ToString());
                Environment.Exit(-1);
            }
        }

        /// <summary>
        /// If a different earlier match ID was recorded, the rows of matchID are moved back to it.
        /// Otherwise matchID is treated as the earlier ID. Then the rows of that match above the
        /// saved mark are deleted. For example, with previous 7, current 9 and mark 120, rows of
        /// match 9 become 7, and rows of match 7 with Command_ID above 120 are deleted.
        /// </summary>
        private static void PluginDB_RollBackMatch(int matchID)
        {
            try
            {
                using (SQLiteConnection conn = new SQLiteConnection(Plugin_DB_ConnectionString))
                {
                    conn.Open();
                    string sql;

                    if (previousMatchIdBeforeChangeMatchId != -1 && previousMatchIdBeforeChangeMatchId != matchID )
                    {
                        sql = $"UPDATE Commands SET Match_ID={previousMatchIdBeforeChangeMatchId} WHERE Match_ID={matchID}";
                        using (SQLiteCommand cmd = new SQLiteCommand(sql, conn))
                        { cmd.ExecuteNonQuery(); }
                    }
                    else
                        previousMatchIdBeforeChangeMatchId = matchID;

                    // With the mark still at -1, this deletes every row of the match that has a
                    // Command_ID above -1.
                    sql = $"Delete FROM Commands WHERE Match_ID={previousMatchIdBeforeChangeMatchId} AND Command_ID>{lastCommandIDBeforeChangeMatchID}";
                    // Logged at Fatal level so the exact rollback statement is always recorded.
                    Server_Logger.Fatal("PluginDB - Rollback: " + sql);

                    using (SQLiteCommand cmd = new SQLiteCommand(sql, conn))
                    { cmd.ExecuteNonQuery(); }

                    conn.Close();
                }
            }
            catch (Exception ex)
            {
                Server_Logger.Fatal("PluginDB_UpdateMatchID - RMC: " + ex.ToString());
                Environment.Exit(-1);
            }
        }

        /// <summary>
        /// Configures the managers and then deletes every command stored for oldMatchID. Any
        /// failure is logged as fatal and ends the process.
        /// </summary>
        private static void PluginDB_DeleteMatchID(int oldMatchID)
        {
            try
            {
                PluginDB_INIT();

                using (SQLiteConnection conn = new SQLiteConnection(Plugin_DB_ConnectionString))
                {
                    conn.Open();
                    using (SQLiteCommand cmd = new SQLiteCommand($"DELETE FROM Commands WHERE Match_ID={oldMatchID}", conn))
                    { cmd.ExecuteNonQuery(); }
                    conn.Close();
                }
            }
            catch (Exception ex)
            {
                Server_Logger.Fatal("PluginDB_DeleteMatchID - RMC: " + ex.ToString());
                Environment.Exit(-1);
            }
        }
    }
}
