/*
 * Turns each JSON command line received by the plugin server into a PluginCommand, selects a
 * handler by its Command string, and reads the named values it needs from the Parameters list by
 * ParamName. The handlers cover match database changes, match data fetched by key, mismatch
 * reports, diagnostics, webcast control, and game export and import; most of them answer LS with a
 * PluginCommand broadcast through ServerPlugin. Several handlers share static state:
 * ServerPluginMatch, OriginalInArenaMatch, DiagnosticTestList, the execution and webcast status
 * fields, and the plugin thread. On a match id change that thread is stopped before memory is
 * cleared and is relaunched only after both databases are reloaded. A mismatch check rebuilds the
 * server copy of a match from the Base64 JSON in Matches_More.Reserved1, refills the local match
 * from the plugin database, and compares the two field by field.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using Code;
using RestSharp;
using SimpleTCP;
using DataObjects;
using System.Linq;
using Newtonsoft.Json;
using InArenaPlugin;
using Microsoft.SqlServer.Server;
using Objects;
using Newtonsoft.Json.Linq;
using Data = Code.PrematchInfo.Data;

namespace InArenaPlugin
{
    partial class InArenaPlugin
    {
        #region Received Plugin Commands
        /// <summary>
        /// ReceivedPluginMessage
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        /// 
        private static void PluginServer_DelimiterDataReceived(object sender, Message e)
        {
            // Any exception thrown while a command is handled, for instance by Int32.Parse on a
            // value that is not a number, skips the remaining steps of that case. It is only
            // logged together with the raw message, and this method sends no reply for it.
            try
            {
                // These are declared before the switch because several cases assign key and
                // resultID.
                string key = "";
                int resultID = 0;
                PluginCommand receivedMessage = JsonConvert.DeserializeObject<PluginCommand>(e.MessageString);
                if (LSverbose) Server_Logger.Info("ReceivedMessage : " + e.MessageString);

                // Command names are matched exactly and case-sensitively; an unknown command falls
                // through the switch with no action and no reply.
                switch (receivedMessage.Command)
                {
                    #region databaseCommand
                    case "matchIdChanged":

                        PluginDB_INIT();
                        // The whole switch block is one scope, so later cases assign MatchID,
                        // dbName, result and resultBool without declaring them again.
                        Int32 MatchID = Int32.Parse(receivedMessage.Parameters.Find(x => x.ParamName == "mid").ParamValue);
                        // The new "mid" is parsed before this call, so a bad new id throws before
                        // the plugin database is touched; the old id is parsed inline here.
                        PluginDB_UpdateMatchID(Int32.Parse(receivedMessage.Parameters.Find(x => x.ParamName == "oldMID").ParamValue), MatchID);
                        // The thread stays stopped from here until both databases have been
                        // reloaded for the new id, and the in-memory match is cleared in that
                        // window.
                        PluginThreadStop();
                        ClearMatchInMemory();
                        // PluginDB_MatchID changes only after the thread is stopped and memory is
                        // cleared.
                        PluginDB_MatchID = MatchID;

                        LS_DBManager lsdb = LS_DBManager.getInstance();
                        Server_Logger.Info("updateFromLS_Database");
                        // LS data is loaded first and plugin data second.
                        lsdb.updateFromLS_Database(MatchID);
                        Server_Logger.Info("updateFromLS_Database DONE");

                        DBManager db = DBManager.getInstance();
                        Server_Logger.Info(" updateFromPLG_Database");
                        db.updateFrom_Database(MatchID);
                        Server_Logger.Info("updateFromPLG_Database DONE");

                        PluginThreadLaunch();
                        // Commands pending for the new id are processed after the thread is
                        // running again.
                        processNewCommands(MatchID);

                        break;

                    // Unlike matchIdChanged, this neither clears memory nor reloads the databases;
                    // it only rolls the match back and restarts the thread.
                    case "rollbackMatch":
                        PluginDB_INIT();
                        PluginDB_RollBackMatch(Int32.Parse(receivedMessage.Parameters.Find(x => x.ParamName == "mid").ParamValue));
                        PluginThreadStop();
                        PluginThreadLaunch();
                        break;

                    case "SetMatchClosed":
                        // Stops the thread without relaunching it.
                        PluginThreadStop();
                        break;
                    case "DeleteMatch":
                        // Only the plugin database entry for this id is removed; the thread is
                        // left as it is.
                        PluginDB_DeleteMatchID(Int32.Parse(receivedMessage.Parameters.Find(x => x.ParamName == "mid").ParamValue));
                        break;
                    #endregion

                    case "RestoreMatchFromServer":
                        MatchID = Int32.Parse(receivedMessage.Parameters.Find(x => x.ParamName == "mid").ParamValue);
                        // Passes the static OriginalInArenaMatch as it stands at this moment; in
                        // this file SendMatchMismatch is the method that reloads it.
                        DB_library.restore_PRE_MatchInfo(OriginalInArenaMatch, MatchID);
                        Send_RestoreMatchResult_ToLS(MatchID);
                        break;

                    case "RetrieveMatchFromKey":
                        key = receivedMessage.Parameters.Find(x => x.ParamName == "keycode").ParamValue;
                        String apiKey = string.Empty;
                        string token = "";

                        // getMatchByKey fills apiKey and token through ref.
                        Data retrievedData = PlugIn_SE_Library.getMatchByKey(key, ref apiKey, ref token);
                        if (!isMatchDataEmpty(retrievedData))
                        {
                            Server_Logger.Info("Fill Internal Data");
                            // The match is built into TempServerPluginMatch, then the same object
                            // is published as ServerPluginMatch, and that object is what gets
                            // written to the database.
                            TempServerPluginMatch = FillInarenaMatchInfo(retrievedData);
                            Server_Logger.Info(Newtonsoft.Json.JsonConvert.SerializeObject((retrievedData)));
                            ServerPluginMatch = TempServerPluginMatch;

                            //Serialize into Reserved1 and write Db
                            Server_Logger.Info("Fill DB Data");
                            // The out value from write_PRE_MatchInfo replaces the apiKey set by
                            // getMatchByKey, so the reply carries the database step's text.
                            resultID = DB_library.write_PRE_MatchInfo(TempServerPluginMatch, out apiKey, key, token);
                        }
                        else
                        {
                            // In this case apiKey keeps whatever getMatchByKey wrote into it, and
                            // that text is sent along with resultID 0.
                            resultID = 0;// means matchData is empty and connection is not established
                        }

                        Server_Logger.Info("resultMSG: " + apiKey);
                        Send_LoadMatchFromKeyResult_ToLS(resultID, apiKey);
                        break;

                    case "GetGameMismatch":
                        MatchID = Int32.Parse(receivedMessage.Parameters.Find(x => x.ParamName == "mid").ParamValue);
                        // Rebuilds both match copies and reports their differences; nothing is
                        // sent when either matchId is 0.
                        SendMatchMismatch(MatchID);
                        break;

                    case "NewPluginCommand":
                        MatchID = Int32.Parse(receivedMessage.Parameters.Find(x => x.ParamName == "mid").ParamValue);
                        processNewCommands(MatchID);
                        break;

                    #region FixPlugInStatus
                    case "StopPlugIn":
                        Server_Logger.Info("RECEIVED STOP - Close PlugIN");
                        TerminateImmediately();
                        break;

                    case "StartIAServer":
                        Server_Logger.Info("RECEIVED IA_SERVER START ");
                        // Checking the flag keeps a second start command from starting the server
                        // twice.
                        if (IAServer_IsActive)
                        {
                            Server_Logger.Info("IAServer already running skip start command.");
                            break;
                        }
                        Server_Logger.Info("Starting TVFeed...");
                        Start_IAServer();
                        break;
                    case "StopIAServer":
                        Server_Logger.Info("RECEIVED IA_SERVER STOP - Close IAServer");
                        Stop_IAServer();
                        break;

                    case "GetLicenseInformation":
                        //license info 
                        String license_key = receivedMessage.Parameters.Find(x => x.ParamName == "licenseKey").ParamValue;
                        string retrievedLicenseInfo = PlugIn_SE_Library.getMatchesByLicenseKey(license_key);
                        Send_IALicenseInfoToLS(retrievedLicenseInfo);
                        break;
                    #endregion

                    #region systemdiagnostics

                    case "RunSystemDiagnostics":
                        Server_Logger.Info("RECEIVED Start SystemDiagnostics");
                        key = receivedMessage.Parameters.Find(x => x.ParamName == "keycode").ParamValue;
                        // Starts a background thread and returns at once, so diagnostic results
                        // come later through addTestToList.
                        RunSystemDiagnostics(key);
                        break;

                    case "StopSystemDiagnostics":
                        Server_Logger.Info("RECEIVED Stop SystemDiagnostics");
                        // Only sets the shared flag; no thread is joined or waited on here.
                        systemdiagnostics_stopped = true;
                        break;

                    case "SendSystemDiagnostics":
                        Server_Logger.Info("RECEIVED Send SystemDiagnostics");
                        key = receivedMessage.Parameters.Find(x => x.ParamName == "keycode").ParamValue;
                        MatchID = Int32.Parse(receivedMessage.Parameters.Find(x => x.ParamName == "mid").ParamValue);
                        String appName = receivedMessage.Parameters.Find(x => x.ParamName == "appName").ParamValue;
                        String appVersion = receivedMessage.Parameters.Find(x => x.ParamName == "appVersion").ParamValue;
                        String ConnectionType = receivedMessage.Parameters.Find(x => x.ParamName == "connectionType").ParamValue;

                        // The report includes whatever tests DiagnosticTestList holds at this
                        // moment.
                        SendDiagnosticResult(MatchID, appName, appVersion, ConnectionType, key);
                        break;
                    #endregion
                    #region WebCast
                    case "StartWebCast":
                        Server_Logger.Info("RECEIVED WEBCAST START");
                        key = receivedMessage.Parameters.Find(x => x.ParamName == "keycode").ParamValue;
                        StartWebCast(key);
                        break;

                    case "StopWebCast":
                        Server_Logger.Info("RECEIVED WEBCAST STOP");
                        StopWebCast();
                        break;

                    case "ChangePortWebCast":
                        // The new port is stored first, then applied to the publish library, then
                        // acknowledged to LS.
                        IAWebCast_Port = Int32.Parse(receivedMessage.Parameters.Find(x => x.ParamName == "webcast_port").ParamValue);
                        SE_PublishAPI_library.ChangeWebCastPort(IAWebCast_Port);
                        Send_to_IA_WC_PortChanged();
                        break;
                    #endregion
                    #region ExportImportGame

                    case "ExportGame":
                        MatchID = Int32.Parse(receivedMessage.Parameters.Find(x => x.ParamName == "mid").ParamValue);
                        String dbName = receivedMessage.Parameters.Find(x => x.ParamName == "dbName").ParamValue;
                        String result = "";
                        // resultBool and result come from DBManager.ExportMatchToExternalDB
                        // through ExportGame.
                        bool resultBool = ExportGame(MatchID, dbName, out result);
                        Server_Logger.Info("ExportGame Result: " + result);
                        Send_IAExportGameResult(resultBool, result);
                        break;
                    case "InitializeConnection":
                        string bootstrap = receivedMessage.Parameters.Find(x => x.ParamName == "bootstrap").ParamValue;
                        // The bootstrap value is passed through unchanged.
                        Send_IA_Initialization_ToLS(bootstrap);
                        break;
                    case "ImportGame":
                        MatchID = Int32.Parse(receivedMessage.Parameters.Find(x => x.ParamName == "mid").ParamValue);
                        dbName = receivedMessage.Parameters.Find(x => x.ParamName == "dbName").ParamValue;
                        result = "";
                        // ImportGame reports false with a reason when either command list is
                        // empty.
                        resultBool = ImportGame(MatchID, dbName, out result);
                        Server_Logger.Info("ImportGame Result: " + result);
                        Send_IAImportGameResult(resultBool, result);
                        break;
                    case "GetMatchInformationFromKey":
                        key = receivedMessage.Parameters.Find(x => x.ParamName == "keycode").ParamValue;
                        result = string.Empty;
                        string matchYear = "";
                        string encodedKey = "";
                        bool getInformationResult = false;
                        bool isServerAvailable = false;
                        // Here result takes the apiKey slot and encodedKey the token slot of
                        // getMatchByKey.
                        Data data = PlugIn_SE_Library.getMatchByKey(key, ref result, ref encodedKey);

                        if (data != null)
                        {
                            if (data.matchInformation != null)
                            {
                                if (data.matchInformation.match != null)
                                {
                                    // ParseExact needs matchTimeUTC in exactly the format
                                    // "yyyy-MM-dd HH:mm:ss". Any other shape throws, and the outer
                                    // catch then only logs it, so no reply is sent.
                                    matchYear = Convert.ToString((DateTime.ParseExact(data.matchInformation.match.matchTimeUTC, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)).Year);
                                }
                            }
                            // Any non-null data counts as success with the server available, even
                            // when matchInformation or match is null and matchYear stays empty.
                            isServerAvailable = true;
                            getInformationResult = true;
                            // On success the text from getMatchByKey is dropped and an empty
                            // result is sent.
                            result = "";
                        }
                        else
                        {
                            //server is down or There was an error in the reception (token and api KEY incorrect)
                            getInformationResult = false;
                            // In this case result keeps whatever getMatchByKey wrote into it and
                            // is sent as the reason.
                            isServerAvailable = false;
                        }

                        Server_Logger.Info("GetMatchInformationFromKey Result: " + result + ", Year " + matchYear);
                        Send_IAGameInfoResult(getInformationResult, isServerAvailable, result, matchYear);

                        break;
                        #endregion

                }
            }
            catch (Exception ex)
            {
                // If the logger itself throws, the same details go to the console instead.
                try
                {
                    Server_Logger.Error("EXCEPTION - Server_Loop: " + ex.ToString());
                    Server_Logger.Error(e.MessageString);
                }
                catch (Exception) { Console.WriteLine("EXCEPTION - Server_Loop: " + ex.ToString()); Console.WriteLine(e.MessageString); }
            }
        }

        /// <summary>
        /// Opens the plugin database and delegates the copy; resultText starts empty because it is
        /// passed on by ref.
        /// </summary>
        private static Boolean ExportGame(int MatchID, String DestDBName, out string resultText)
        {
            PluginDB_INIT();
            DBManager db = DBManager.getInstance();
            resultText = "";
            return db.ExportMatchToExternalDB(MatchID, DestDBName, ref resultText);
        }

        /// <summary>
        /// Imports a game only when the LS database already has commands for MatchID and the source
        /// database has plugin commands. UpdateCommandsId remaps the source command and period ids
        /// onto the LS commands for MatchID, and the remapped rows are saved to the LS database. It
        /// returns true once saving returns without throwing; any text that step puts in resultText
        /// is passed back as it is.
        /// </summary>
        private static Boolean ImportGame(int MatchID, String SourceDBName, out string resultText)
        {
            try
            {
                PluginDB_INIT();
                DBManager db = DBManager.getInstance();

                List<LS_Command_Row> ls_commands = LS_DBManager.getInstance().GetLS_Commands(MatchID);
                // The LS command list is checked first, so with both lists empty the reason names
                // the LS database.
                if (ls_commands.Count <= 0)
                {
                    resultText = "No Commands Found in LS Database";
                    return false;
                }
                List<PlugIn_Command_Row> commands_plg = db.GetPLG_Commands(SourceDBName);
                if (commands_plg.Count <= 0)
                {
                    resultText = "No Commands Found in Database " + SourceDBName;
                    return false;
                }
                //Update CommandIDs and PeriodIDs
                List<PlugIn_Command_Row> updatedCommands = db.UpdateCommandsId(ls_commands, commands_plg, MatchID);
                resultText = "";
                db.SaveCommandsToLS_DB(updatedCommands, ref resultText);

                return true;
            }
            catch (Exception ex)
            {
                // Any exception becomes a false result carrying its message.
                resultText = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Stores the key in the static MatchKeyDiag before the thread starts, so the thread can
        /// read it through shared state.
        /// </summary>
        private static void RunSystemDiagnostics(String matchkey)
        {
            MatchKeyDiag = matchkey;
            System.Threading.Thread child = new System.Threading.Thread(ThreadSystemDiagnostics.RunSystemDiagnostics);
            child.Start();
        }
        /// <summary>
        /// Converts the test type and pass or fail outcome to their enum names, e.g. true gives
        /// TestResult.successful as a string, and appends the test to the shared
        /// DiagnosticTestList.
        /// </summary>
        private static void addTestToList(TestType testType, String value, Boolean result)
        {

            Test newTest = new Test();
            newTest.testType = testType.ToString();
            newTest.testValue = value;
            if (result)
                newTest.testResult = TestResult.successful.ToString();
            else
                newTest.testResult = TestResult.failed.ToString();

            DiagnosticTestList.Add(newTest);
        }
        /// <summary>
        /// Ignores the request while the webcast status is Running; otherwise it marks the status
        /// Running, sets the game key, and then starts the thread.
        /// </summary>
        private static void StartWebCast(String key)
        {
            Server_Logger.Info("#WebCast# StartWebcast Received");

            // Operation 0 only reads the status, so the NotRunning argument has no effect.
            FeedStatus feedStatus = get_set_WebCastThreadStatus(0, FeedStatus.NotRunning);
            if (feedStatus == FeedStatus.Running)
            {
                Server_Logger.Error("#WebCast# Command ignored - The Thread is already running!");
                return;
            }
            get_set_WebCastThreadStatus(1, FeedStatus.Running);
            SE_PublishAPI_library.currentGameKey = key;
            Start_SE_Thread();
        }
        /// <summary>
        /// Stops the thread, closes the live stream client, notifies LS, and sets the status to
        /// Terminated, which is not Running, so a later StartWebCast goes ahead.
        /// </summary>
        private static void StopWebCast()
        {
            Stop_SE_Thread();
            SE_PublishAPI_library.LiveStreamClient_Close(true);
            Send_IAWebCastStatusComplete();
            get_set_WebCastThreadStatus(1, FeedStatus.Terminated);
            Server_Logger.Info("#WebCast# Send_IAWebCastStatusComplete");
        }

        /// <summary>
        /// Does nothing while ServerPlugin is null; a send failure is logged as fatal and not
        /// rethrown.
        /// </summary>
        private static void Send_IAWebCastStatusComplete()
        {
            if (ServerPlugin == null)
                return;
            try
            {
                PluginCommand sendMessage = new PluginCommand();
                sendMessage.Source = "PLG";
                sendMessage.Destination.Add("LS");

                sendMessage.Command = "stopWebCastComplete";
                ServerPlugin.BroadcastLine(JsonConvert.SerializeObject(sendMessage));
            }
            catch (Exception ex) { Server_Logger.Fatal("Send_IAWebCastStatus: " + ex.ToString()); }
        }

        /// <summary>
        /// Synchronized on a static method locks on the type, so feed updates from different
        /// threads run one at a time and share that lock with the status accessors below, which can
        /// be re-entered from here.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private static void updateFeedStatus(FeedType feed, FeedStatus status, int messageLeft, int commandID = 0)
        {
            if (ServerPlugin == null)
                return;

            // Only the execution thread's feed (Backup) stores its status here. Other feeds are
            // reported but not kept.
            if (feed == FeedType.Backup)
                get_set_executionThreadStatus(1, status);

            try
            {
                PluginCommand sendMessage = new PluginCommand();
                sendMessage.Source = "PLG";
                sendMessage.Destination.Add("LS");

                // LS receives four string parameters: feed name, status name, messages left, and
                // command id, which is 0 by default.
                sendMessage.Command = "updateFeedStatus";
                PluginCommandParameters ucp1 = new PluginCommandParameters();
                ucp1.ParamName = "feed";
                ucp1.ParamValue = feed.ToString();
                sendMessage.Parameters.Add(ucp1);
                PluginCommandParameters ucp2 = new PluginCommandParameters();
                ucp2.ParamName = "status";
                ucp2.ParamValue = status.ToString();
                sendMessage.Parameters.Add(ucp2);
                PluginCommandParameters ucp3 = new PluginCommandParameters();
                ucp3.ParamName = "messageLeft";
                ucp3.ParamValue = messageLeft.ToString();
                sendMessage.Parameters.Add(ucp3);
                PluginCommandParameters ucp4 = new PluginCommandParameters();
                ucp4.ParamName = "commandID";
                ucp4.ParamValue = commandID.ToString();
                sendMessage.Parameters.Add(ucp4);
                ServerPlugin.BroadcastLine(JsonConvert.SerializeObject(sendMessage));
            }
            catch (Exception ex)
            {
                Server_Logger.Error("updateFeedStatus Error: " + ex.ToString());
            }
        }

        /// <summary>
        /// Operation 1 stores status and returns it, while any other operation only returns the
        /// stored value; the Initializing default matters only on a write.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private static FeedStatus get_set_executionThreadStatus(int operation, FeedStatus status = FeedStatus.Initializing)
        {
            if (operation == 1)
                executionThreadStatus = status;
            return executionThreadStatus;
        }

        /// <summary>
        /// Same read or write rule as the execution status, and under the same type-wide lock.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private static FeedStatus get_set_WebCastThreadStatus(int operation, FeedStatus status)
        {
            if (operation == 1)
                webCastThreadStatus = status;
            return webCastThreadStatus;
        }

        #endregion
        #region Helper Methods
        /// <summary>
        /// The collection initializer adds team1 and team2 to the teams list that Teams creates;
        /// gameSet is set to -1.
        /// </summary>
        private static Teams setIaTeams(InArenaMatch ServerPluginMatch)
        {
            return new Teams
            {
                teams = { ServerPluginMatch.team1, ServerPluginMatch.team2 },
                gameSet = -1
            };
        }


        /// <summary>
        /// Rebuilds a match from the Base64 JSON in Matches_More.Reserved1 for matchID. When
        /// several rows match, the last one read wins. When no row matches, resultMSG stays empty
        /// and an empty InArenaMatch is returned. The JSON is read as SE_PrematchInfo, and only
        /// response.data goes into FillInarenaMatchInfo.
        /// </summary>
        private static InArenaMatch FillInArenaMatchfromJSONLS(SQLiteConnection dBConnection, int matchID)
        {
            string resultMSG = "";

            //Recover information from DB
            using (SQLiteCommand cmd = new SQLiteCommand("select * from Matches_More where ID_Matches=@matchID", dBConnection))
            {
                cmd.Parameters.AddWithValue("@matchID", matchID);
                using (SQLiteDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        resultMSG = (string)reader["Reserved1"];

                        //Decode Base64
                        resultMSG = PlugIn_DB_Library.Base64Decode(resultMSG);
                    }
                }
            }

            //Deserialize and fill object
            if (!resultMSG.Equals(""))
            {
                //Deserialize
                JsonSerializerSettings localSerializeSettings = new JsonSerializerSettings();
                // Null values and JSON members the classes do not declare are ignored rather than
                // causing errors.
                localSerializeSettings.NullValueHandling = NullValueHandling.Ignore;
                localSerializeSettings.MissingMemberHandling = MissingMemberHandling.Ignore;

                return InArenaPlugin.FillInarenaMatchInfo(JsonConvert.DeserializeObject<Code.PrematchInfo.SE_PrematchInfo>(resultMSG, localSerializeSettings).response.data);
            }

            return new InArenaMatch();
        }

        /// <summary>
        /// Fills the static OriginalInArenaMatch from the LS copy and resets ServerPluginMatch. The
        /// operators come from the server copy, and the match setup, game, team and player data are
        /// then reloaded from the plugin database for matchID. The two are compared only when both
        /// matchIds are non-zero.
        /// </summary>
        private static void SendMatchMismatch(int matchID)
        {
            // Cleared before the reload, so a failure while reading leaves it null and not holding
            // a previous match.
            OriginalInArenaMatch = null;

            //Get PreMatchInformatioFrom SE stored in LS Database Match Field
            using (SQLiteConnection dBConnection = new SQLiteConnection(DB_ConnectionString))
            {
                dBConnection.OpenEncrypted();
                OriginalInArenaMatch = FillInArenaMatchfromJSONLS(dBConnection, matchID);
                dBConnection.Close();
            }

            //Empty ServerPluginMatch
            clearMatch();

            //Restore data kept
            ServerPluginMatch.officials.operators = OriginalInArenaMatch.officials.operators;

            //Get PreInformation from Plugin internal Database an fill ServerPluginObject
            setMatchSetup(matchID);
            // Order of the refill: setup, game info, teams, then players.
            setGameInfo(matchID);
            setTeamsInfo(matchID);
            setPlayersInfo(matchID);

            //Compare InArenaObjects and 
            if ((OriginalInArenaMatch.matchInfo.match.matchId != 0) && (ServerPluginMatch.matchInfo.match.matchId != 0))
            {
                Compare_match_mismatch(matchID, ServerPluginMatch, OriginalInArenaMatch);
            }
        }
        /// <summary>
        /// The local OriginalInArenaMatch hides the static field, so a diagnostic run never changes
        /// the copy used by mismatch checks.
        /// </summary>
        private static void SendDiagnosticResult(int matchID, String appName, String appVersion, String ConnectionType, String seKey)
        {
            InArenaMatch OriginalInArenaMatch = null;
            Code.DiagnosticInfo.SE_DiagnosticInfo results_info = new Code.DiagnosticInfo.SE_DiagnosticInfo();

            //Restore PreMatch in Original Object
            using (SQLiteConnection dBConnection = new SQLiteConnection(DB_ConnectionString))
            {
                dBConnection.OpenEncrypted();
                OriginalInArenaMatch = FillInArenaMatchfromJSONLS(dBConnection, matchID);
                dBConnection.Close();
            }

            //Prepare results
            results_info.leagueId = OriginalInArenaMatch.matchInfo.league.leagueId;
            results_info.matchId = OriginalInArenaMatch.matchInfo.match.matchId;
            results_info.applicationName = appName;
            results_info.applicationVersion = appVersion;
            // Server_Test_Environment selects UAT; otherwise PROD is reported.
            if (Server_Test_Environment)
                results_info.environment = SE_Environment.UAT.ToString();
            else
                results_info.environment = SE_Environment.PROD.ToString();

            results_info.statisticians = new List<Code.DiagnosticInfo.Statistician>();
            // One statistician is added for each operator of the server copy of the match.
            for (int k = 0; k < OriginalInArenaMatch.officials.operators.Count; k++)
            {
                Code.DiagnosticInfo.Statistician stat_member = new Code.DiagnosticInfo.Statistician();

                try
                {
                    // Enum.Parse needs the operator type's name to match a Role member; when it
                    // does not, the exception is caught and role keeps its default value.
                    stat_member.role = (Role)Enum.Parse(typeof(Role), OriginalInArenaMatch.officials.operators[k].type.ToString());
                }
                catch (Exception)
                { Console.WriteLine("stat_member.role Not correct"); }

                stat_member.statisticanId = OriginalInArenaMatch.officials.operators[k].personId.ToString();
                results_info.statisticians.Add(stat_member);
            }

            // Assigns the shared DiagnosticTestList itself to tests.
            results_info.tests = DiagnosticTestList;

            //Recover information from DB
            FillDeviceInformation(matchID, ConnectionType, ref results_info);

            //Send diagnostic result to SE
            Server_Logger.Info("SENDING DIAGNOSTICS TO Stats Engine... ");
            // The stats engine's response is forwarded to LS as it is.
            Send_DiagResultToLS(PlugIn_SE_Library.SE_sendDiagnosticResult(JsonConvert.SerializeObject(results_info), seKey));
        }

        /// <summary>
        /// Reads Matches.SystemCheckResult for matchID and, when it is not empty, replaces
        /// deviceinformation with a new list of 19 name and value entries. When no row matches,
        /// deviceinformation is left untouched.
        /// </summary>
        private static void FillDeviceInformation(int matchID, String ConnectionType, ref Code.DiagnosticInfo.SE_DiagnosticInfo results_info)
        {
            //Recover information from DB
            string resultMSG = "";
            using (SQLiteConnection dBConnection = new SQLiteConnection(DB_ConnectionString))
            {
                dBConnection.OpenEncrypted();
                using (SQLiteCommand cmd = new SQLiteCommand("select SystemCheckResult from Matches where _id=@matchID", dBConnection))
                {
                    cmd.Parameters.AddWithValue("@matchID", matchID);
                    using (SQLiteDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            resultMSG = (string)reader["SystemCheckResult"];
                            // The stored text uses underscores where JSON has double quotes, so
                            // _OS_ becomes "OS" before it is deserialized.
                            resultMSG = resultMSG.Replace("_", "\"");
                        }
                    }
                }
                dBConnection.Close();
            }

            //Deserialize and fill object
            if (!resultMSG.Equals(""))
            {
                // A new list replaces any earlier device entries.
                results_info.deviceinformation = new List<DeviceInformation>();
                Code.DiagnosticInfo.LS_SystemInfo localdiagnosticInfo = JsonConvert.DeserializeObject<Code.DiagnosticInfo.LS_SystemInfo>(resultMSG);

                DeviceInformation infoitem = new DeviceInformation();

                infoitem.item = "OS";
                infoitem.value = localdiagnosticInfo.OperatingSystem;
                results_info.deviceinformation.Add(infoitem);

                infoitem = new DeviceInformation();
                infoitem.item = "DEVICE_NAME";
                infoitem.value = localdiagnosticInfo.DeviceName;
                results_info.deviceinformation.Add(infoitem);

                infoitem = new DeviceInformation();
                infoitem.item = "PROCESSOR";
                infoitem.value = localdiagnosticInfo.Processor;
                results_info.deviceinformation.Add(infoitem);

                infoitem = new DeviceInformation();
                infoitem.item = "LANGUAGE";
                infoitem.value = localdiagnosticInfo.OperatingSystemLanguage;
                results_info.deviceinformation.Add(infoitem);

                infoitem = new DeviceInformation();
                infoitem.item = "SCREEN_SIZE";
                infoitem.value = localdiagnosticInfo.ScreenSize;
                results_info.deviceinformation.Add(infoitem);

                infoitem = new DeviceInformation();
                infoitem.item = "MEMORY";
                infoitem.value = localdiagnosticInfo.TotalMemory;
                results_info.deviceinformation.Add(infoitem);

                infoitem = new DeviceInformation();
                infoitem.item = "FREE_MEMORY";
                infoitem.value = localdiagnosticInfo.FreeMemory;
                results_info.deviceinformation.Add(infoitem);

                infoitem = new DeviceInformation();
                infoitem.item = "DISK_SIZE";
                infoitem.value = localdiagnosticInfo.TotalDiskSize;
                results_info.deviceinformation.Add(infoitem);

                infoitem = new DeviceInformation();
                infoitem.item = "FREE_DISK_SPACE";
                infoitem.value = localdiagnosticInfo.FreeDiskSize;
                results_info.deviceinformation.Add(infoitem);

                infoitem = new DeviceInformation();
                infoitem.item = "IP_ADDRESS";
                infoitem.value = localdiagnosticInfo.LocalIPAddress;
                results_info.deviceinformation.Add(infoitem);

                infoitem = new DeviceInformation();
                infoitem.item = "APP_LANGUAGE";
                // The application language is always sent as en-US, not read from the database.
                infoitem.value = "en-US";
                results_info.deviceinformation.Add(infoitem);

                infoitem = new DeviceInformation();
                infoitem.item = "INTERNET";
                // INTERNET comes from the command's connectionType parameter, not from the stored
                // system check.
                infoitem.value = ConnectionType;
                results_info.deviceinformation.Add(infoitem);

                infoitem = new DeviceInformation();
                infoitem.item = "REGION_NAME";
                infoitem.value = localdiagnosticInfo.Region;
                results_info.deviceinformation.Add(infoitem);

                infoitem = new DeviceInformation();
                infoitem.item = "SHORT_DATE";
                infoitem.value = localdiagnosticInfo.ShortDateFormat;
                results_info.deviceinformation.Add(infoitem);

                infoitem = new DeviceInformation();
                infoitem.item = "SHORT_TIME";
                infoitem.value = localdiagnosticInfo.ShortTimeFormat;
                results_info.deviceinformation.Add(infoitem);

                infoitem = new DeviceInformation();
                infoitem.item = "LONG_TIME";
                infoitem.value = localdiagnosticInfo.LongTimeFormat;
                results_info.deviceinformation.Add(infoitem);

                infoitem = new DeviceInformation();
                infoitem.item = "SE_UTC_TIME";
                // The stats engine time and the PC's UTC time below use the same format, so the
                // two can be compared directly.
                infoitem.value = PlugIn_SE_Library.get_SE_DateTime().ToString("yyyy-MM-dd HH:mm:ss");
                results_info.deviceinformation.Add(infoitem);

                infoitem = new DeviceInformation();
                infoitem.item = "USER_PC_UTC_TIME";
                infoitem.value = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss");
                results_info.deviceinformation.Add(infoitem);

                infoitem = new DeviceInformation();
                infoitem.item = "USER_PC_TIMEZONE";
                // The name of the local zone's time now in effect: daylight-saving or standard.
                infoitem.value = TimeZoneInfo.Local.IsDaylightSavingTime(DateTime.Now) ? TimeZoneInfo.Local.DaylightName : TimeZoneInfo.Local.StandardName;
                results_info.deviceinformation.Add(infoitem);
            }
        }
        /// <summary>
        /// Collects the differences in a fixed order (match info, officials, operators, setup,
        /// team1, team2) into one list, which is sent in a single message together with the
        /// inverted flag.
        /// </summary>
        private static void Compare_match_mismatch(int matchID, InArenaMatch currentPluginMatch, InArenaMatch originalInArenaMatch)
        {
            List<MatchMismatch> match_Mismatch_List = new List<MatchMismatch>();

            compareMatchInfo(currentPluginMatch, originalInArenaMatch, match_Mismatch_List);
            compareMatchOfficials(currentPluginMatch.officials.officials, originalInArenaMatch.officials.officials, match_Mismatch_List);
            compareMatchOperators(currentPluginMatch.officials.operators, originalInArenaMatch.officials.operators, match_Mismatch_List);
            compareMatchSetup(currentPluginMatch.matchsetup, originalInArenaMatch.matchsetup, match_Mismatch_List);
            // Teams are compared by position, team1 with team1 and team2 with team2.
            compareMatchTeam(currentPluginMatch.team1, originalInArenaMatch.team1, match_Mismatch_List);
            compareMatchTeam(currentPluginMatch.team2, originalInArenaMatch.team2, match_Mismatch_List);

            // teams_inverted is true when the teams appear swapped compared with the server copy. It
            // reads the static OriginalInArenaMatch, not the parameter.
            bool teams_inverted = (currentPluginMatch.team1.detail.teamCode == OriginalInArenaMatch.team2.detail.teamCode &&
                                   currentPluginMatch.team2.detail.teamCode == OriginalInArenaMatch.team1.detail.teamCode);

            Send_MatchMismatchResult_ToLS(matchID, match_Mismatch_List, teams_inverted);

        }
        /// <summary>
        /// Adds one entry for each field that differs between the server (original) and local
        /// (current) team. Each entry is labelled with the original team name and holds the server
        /// and local values as passed through GetValueOrNull.
        /// </summary>
        private static void compareMatchTeam(Team currentTeam, Team originalTeam, List<MatchMismatch> match_Mismatch_List)
        {

            if (!originalTeam.detail.teamName.Equals(currentTeam.detail.teamName))
            {
                MatchMismatch mm_item = new MatchMismatch();
                mm_item.identification = originalTeam.detail.teamName;
                mm_item.server_value = PlugIn_DB_Library.GetValueOrNull(originalTeam.detail.teamName);
                mm_item.local_value = PlugIn_DB_Library.GetValueOrNull(currentTeam.detail.teamName);
                mm_item.property_name = "Team Name";
                match_Mismatch_List.Add(mm_item);
            }
            if (!originalTeam.detail.teamNickname.Equals(currentTeam.detail.teamNickname))
            {
                MatchMismatch mm_item = new MatchMismatch();
                mm_item.identification = originalTeam.detail.teamName;
                mm_item.server_value = PlugIn_DB_Library.GetValueOrNull(originalTeam.detail.teamNickname);
                mm_item.local_value = PlugIn_DB_Library.GetValueOrNull(currentTeam.detail.teamNickname);
                mm_item.property_name = "Team Nick name";
                match_Mismatch_List.Add(mm_item);
            }

            if (!originalTeam.detail.teamCodeLong.Equals(currentTeam.detail.teamCodeLong))
            {
                MatchMismatch mm_item = new MatchMismatch();
                mm_item.identification = originalTeam.detail.teamName;
                mm_item.server_value = PlugIn_DB_Library.GetValueOrNull(originalTeam.detail.teamCodeLong);
                mm_item.local_value = PlugIn_DB_Library.GetValueOrNull(currentTeam.detail.teamCodeLong);
                mm_item.property_name = "Team Long Code";
                match_Mismatch_List.Add(mm_item);
            }

            // Records are compared as "wins-losses" strings, e.g. sWins 10 and sLosses 4 give
            // "10-4".
            String Overall_original = originalTeam.competitionStatistics.sWins + "-" + originalTeam.competitionStatistics.sLosses;
            String Overall_plugin = currentTeam.competitionStatistics.sWins + "-" + currentTeam.competitionStatistics.sLosses;

            if (!Overall_original.Equals(Overall_plugin))
            {
                MatchMismatch mm_item = new MatchMismatch();
                mm_item.identification = originalTeam.detail.teamName;
                mm_item.server_value = PlugIn_DB_Library.GetValueOrNull(Overall_original);
                mm_item.local_value = PlugIn_DB_Library.GetValueOrNull(Overall_plugin);
                mm_item.property_name = "Team Overall Statistics";
                match_Mismatch_List.Add(mm_item);
            }

            String Conference_original = originalTeam.conferenceStatistics.sWins + "-" + originalTeam.conferenceStatistics.sLosses;
            String Conference_plugin = currentTeam.conferenceStatistics.sWins + "-" + currentTeam.conferenceStatistics.sLosses;

            if (!Conference_original.Equals(Conference_plugin))
            {
                MatchMismatch mm_item = new MatchMismatch();
                mm_item.identification = originalTeam.detail.teamName;
                mm_item.server_value = PlugIn_DB_Library.GetValueOrNull(Conference_original);
                mm_item.local_value = PlugIn_DB_Library.GetValueOrNull(Conference_plugin);
                mm_item.property_name = "Team Conference Statistics";
                match_Mismatch_List.Add(mm_item);
            }

            // Staff and player differences are labelled with the current team name, whereas the
            // entries above use the original name.
            String team_name = currentTeam.detail.teamName;

            compareTeamStaff(team_name, currentTeam.staff, originalTeam.staff, match_Mismatch_List);
            compareTeamPlayers(team_name, currentTeam.players, originalTeam.players, match_Mismatch_List);
        }
        #endregion
    }
}
