/*
 * Runs the plugin's background loop, which takes the queued commands for the current match from
 * the plugin SQLite database, applies each one to the in-memory match model (ServerPluginMatch,
 * box score, play-by-play), and puts the resulting messages into Plugin_Messages. Execution_Thread
 * polls every 5 ms but runs a batch only when plugin_addedNewCommands is set, and it reports
 * progress through updateFeedStatus. The PLG_Set* helpers read the encrypted match database or the
 * rows cached in LS_DBManager, rewrite one section of ServerPluginMatch, and pass that object to
 * PLG_MessageEnqueMemory, which assigns SE_ID ordering. After a batch with UpdateCodes, the box
 * score and play-by-play go out once the loop has had a second with no new batch. A failed batch
 * ends the process.
 */
namespace InArenaPlugin
{
    using System;
    using System.CodeDom.Compiler;
    using System.Security.Authentication;
    using System.Threading;
    using Code; // To protec from public class conflics between LiveStats and InArenaPlugin
    using DataObjects;
    using GeniusSports.LiveStats.Core;
    using log4net;
    using Microsoft.CSharp;
    using Newtonsoft.Json;
    using Objects.Messages;
    using RestSharp;
    using SimpleTCP;
    using System.Diagnostics;
    using System.Data.SQLite;
    using System.Collections.Generic;
    using System.Linq;

    internal partial class InArenaPlugin
    {
        /// <summary>
        /// Loops until Token is cancelled. Each pass either processes the commands not yet run or,
        /// when idle, sends the delayed box score and play-by-play. On cancellation it reports
        /// Finished and returns.
        /// </summary>
        private static void Execution_Thread(CancellationToken Token)
        {
            updateFeedStatus(FeedType.Backup, FeedStatus.Connecting, 0, 0);
            // Starts with the flag raised, so the first pass reads whatever commands the database
            // already holds for the match.
            plugin_addedNewCommands = true;
            GameSetInformations.getInstance().clear();
            FeedStatus feedStatus = FeedStatus.Connecting;
            bool sendToInArena = false;
            // Measures the quiet time after a batch that contained UpdateCodes. The box score and
            // play-by-play are sent only once this passes 1000 ms.
            System.Diagnostics.Stopwatch timeToMessages = new System.Diagnostics.Stopwatch();
            while (true)
            {
                // Cancellation is checked here once per pass and also before every command inside
                // a batch, so a long batch can still stop midway.
                if (Token.IsCancellationRequested)
                {
                    Server_Logger.Warn("Execution_Thread - Cancelled");
                    updateFeedStatus(FeedType.Backup, FeedStatus.Finished, 0, 0);
                    return;
                }
                // updateFeedStatus is called only when the local state changes, so the same status
                // is not re-sent every 5 ms.
                if (feedStatus != FeedStatus.Connected)
                {
                    updateFeedStatus(FeedType.Backup, FeedStatus.Connected, 0, 0);
                    feedStatus = FeedStatus.Connected;
                }
                if (plugin_addedNewCommands)
                {
                    // The flag is lowered before the database is read. If it is raised again
                    // during the batch, that survives this reset and triggers another pass.
                    plugin_addedNewCommands = false;
                    // The senders hold back while the batch changes the match; the next pass
                    // reports Connected again.
                    get_set_executionThreadStatus(1, FeedStatus.Processing);
                    feedStatus = FeedStatus.Processing;
                    try
                    {
                        // MatchID is read once, so every command in the batch works against the
                        // same match.
                        int MatchID = PluginDB_MatchID;
                        int actionNumber = -1;
                        int operation = -1;
                        int commandProcessed = 0;
                        bool anycommandProcessed = false;
                        try
                        {
                            // Every batch rereads all commands for the match from the start.
                            // PluginDB_CommandsToProcess keeps its Processed flags between passes.
                            using (SQLiteConnection sQLiteConnection = new SQLiteConnection(Plugin_DB_ConnectionString))
                            {
                                sQLiteConnection.Open();
                                using (SQLiteCommand sQLiteCommand = new SQLiteCommand("SELECT Command_ID, Command, IAV_ID, SE_ID FROM Commands WHERE Match_ID=@matchID ORDER BY Command_ID", sQLiteConnection))
                                {
                                    sQLiteCommand.Parameters.AddWithValue("@matchID", PluginDB_MatchID);
                                    using (SQLiteDataReader sQLiteDataReader = sQLiteCommand.ExecuteReader())
                                    {
                                        while (sQLiteDataReader.Read())
                                        {
                                            int Command_ID = Convert.ToInt32(sQLiteDataReader["Command_ID"]);
                                            // Skips commands already in the list, so a command
                                            // read again on a later pass is neither duplicated nor
                                            // re-run. IAV_ID is stored as 0 for each entry added
                                            // here.
                                            if (!PluginDB_CommandsToProcess.Exists((PluginDB_Command x) => x.Command_ID == Command_ID))
                                            {
                                                PluginDB_CommandsToProcess.Add(new PluginDB_Command
                                                {
                                                    Command_ID = Command_ID,
                                                    Command = (string)sQLiteDataReader["Command"],
                                                    IAV_ID = 0,
                                                    SE_ID = Convert.ToInt32(sQLiteDataReader["SE_ID"])
                                                });
                                            }
                                        }
                                    }
                                }
                                sQLiteConnection.Close();
                            }
                        }
                        catch (Exception ex)
                        {
                            Server_Logger.Error("DB Execution_Thread - Process LocalDB: " + ex.ToString());
                            // A failure to read the plugin database ends the whole process with
                            // exit code -1.
                            Environment.Exit(-1);
                        }
                        if (PluginDB_CommandsToProcess.Count() > 0)
                        {
                            // Refreshes the cached LS rows, such as Matches_Sets, before the
                            // handlers read them. The list keeps processed entries, so this runs
                            // once any command has ever been loaded.
                            Code.LS_DBManager.getInstance().updateFromLS_Database(MatchID);
                        }
                        // Counts the unprocessed commands plus one, because the counter is
                        // decremented before each report. With 3 pending it starts at 4, so when
                        // the first command runs it reports 3, which includes the current command.
                        int commandsPending = PluginDB_CommandsToProcess.Where((PluginDB_Command x) => !x.Processed).OrderBy((PluginDB_Command y) => y.Command_ID).Count()+1;
                        System.Diagnostics.Stopwatch progressTimer = new System.Diagnostics.Stopwatch();
                        progressTimer.Start();
                        // Runs the unprocessed commands in Command_ID order. The loop only flips
                        // Processed and never adds or removes entries, so the enumeration stays
                        // valid.
                        foreach (PluginDB_Command pluginDB_Command in PluginDB_CommandsToProcess.Where((PluginDB_Command x) => !x.Processed).OrderBy((PluginDB_Command y) => y.Command_ID))
                        {
                            if (Token.IsCancellationRequested)
                            {
                                Server_Logger.Info("Execution_Thread - Cancelled");
                                updateFeedStatus(FeedType.Backup, FeedStatus.Finished, 0, 0);
                                return;
                            }
                            // The Command string picks the handler. A name that matches no case
                            // falls through the switch, and that entry is still marked Processed.
                            PluginCommand pluginCommand = JsonConvert.DeserializeObject<PluginCommand>(pluginDB_Command.Command);
                            anycommandProcessed = true;
                            commandsPending--;
                            // Limits progress reports to one every 2.5 seconds, however many
                            // commands the batch holds.
                            if (progressTimer.ElapsedMilliseconds > 2500)
                            {
                                updateFeedStatus(FeedType.Backup, FeedStatus.Processing, commandsPending, pluginDB_Command.Command_ID);
                                feedStatus = FeedStatus.Processing;
                                progressTimer.Restart();
                            }
                            switch (pluginCommand.Command)
                            {
                                case "SetMatchStatus":
                                    // The lock is held while PLG_SetMatchStatus enumerates
                                    // Matches_Sets, which the LS refresh can also change.
                                    lock (Code.LS_DBManager.Matches_Sets)
                                    {
                                        PLG_SetMatchStatus(MatchID, pluginDB_Command.Command_ID, pluginDB_Command.IAV_ID, pluginDB_Command.SE_ID);
                                    }
                                    break;
                                case "SetCommentsInfo":
                                    PLG_SetMatchComments(MatchID, pluginDB_Command.Command_ID, pluginDB_Command.IAV_ID, pluginDB_Command.SE_ID);
                                    break;
                                case "SetMatchSetup":
                                    PLG_SetMatchSetup(MatchID, pluginDB_Command.Command_ID, pluginDB_Command.IAV_ID, pluginDB_Command.SE_ID);
                                    break;
                                case "SetGameInfo":
                                    PLG_SetGameInfo(MatchID, pluginDB_Command.Command_ID, pluginDB_Command.IAV_ID, pluginDB_Command.SE_ID);
                                    break;
                                case "SetTeamsInfo":
                                    // A team change also refreshes players and then the line-up,
                                    // in that order, so the line-up is built from the player data
                                    // just set.
                                    PLG_SetTeamsInfo(MatchID, pluginDB_Command.Command_ID, pluginDB_Command.IAV_ID, pluginDB_Command.SE_ID);
                                    PLG_SetPlayersInfo(MatchID, pluginDB_Command.Command_ID, pluginDB_Command.IAV_ID, pluginDB_Command.SE_ID);
                                    PLG_SetTeamsLineUp(MatchID, pluginDB_Command.Command_ID, pluginDB_Command.IAV_ID, pluginDB_Command.SE_ID);
                                    break;
                                case "SetPlayersInfo":
                                    PLG_SetPlayersInfo(MatchID, pluginDB_Command.Command_ID, pluginDB_Command.IAV_ID, pluginDB_Command.SE_ID);
                                    PLG_SetTeamsLineUp(MatchID, pluginDB_Command.Command_ID, pluginDB_Command.IAV_ID, pluginDB_Command.SE_ID);
                                    // updateSubs runs under the Matches_Codes lock and works on
                                    // ServerPluginMatch after the players and line-up are rebuilt.
                                    lock (Code.LS_DBManager.Matches_Codes)
                                    {
                                        PlugIn_DB_Library.updateSubs(MatchID,ServerPluginMatch);
                                    }
                                    break;
                                case "SetTeamPosition":
                                    PLG_SetTeamPosition(MatchID, pluginDB_Command.Command_ID, pluginDB_Command.IAV_ID, pluginDB_Command.SE_ID);
                                    break;
                                case "SetMatchSummary":
                                    PLG_SetMatchSummary(MatchID, pluginDB_Command.Command_ID, pluginDB_Command.IAV_ID, pluginDB_Command.SE_ID);
                                    break;
                                case "UpdateGameStatus":
                                    {
                                        // Find returns null when a parameter is missing, and
                                        // reading ParamValue then throws. The outer catch turns
                                        // that into a process exit.
                                        string matchStatus = pluginCommand.Parameters.Find((PluginCommandParameters x) => x.ParamName == "matchStatus").ParamValue;
                                        string gameStatus = pluginCommand.Parameters.Find((PluginCommandParameters x) => x.ParamName == "gameStatus").ParamValue;
                                        PLG_UpdateGameStatus(pluginDB_Command.Command_ID, pluginDB_Command.IAV_ID, matchStatus, gameStatus);
                                        break;
                                    }
                                case "UpdateCountdownStatus":
                                    {
                                        string clock = pluginCommand.Parameters.Find((PluginCommandParameters x) => x.ParamName == "clock").ParamValue;
                                        string countdownRunning = pluginCommand.Parameters.Find((PluginCommandParameters x) => x.ParamName == "countdownRunning").ParamValue;
                                        PLG_UpdateCountdownStatus(pluginDB_Command.Command_ID, pluginDB_Command.IAV_ID, clock, countdownRunning);
                                        break;
                                    }
                                case "InitMatchInformation":
                                    // Resets the in-memory match and queues a ClearMemory message
                                    // first, so every message that follows rebuilds the match from
                                    // an empty state.
                                    PLG_ClearMatch(pluginDB_Command.Command_ID);
                                    using (SQLiteConnection sQLiteConnection = new SQLiteConnection(DB_ConnectionString))
                                    {
                                        sQLiteConnection.OpenEncrypted();
                                        // Replaces the ServerPluginMatch that PLG_ClearMatch just
                                        // emptied with one filled from the encrypted match
                                        // database.
                                        ServerPluginMatch = FillInArenaMatchfromJSONLS(sQLiteConnection, MatchID);
                                        sQLiteConnection.Close();
                                    }
                                    // Reissues every section of the match, with setup before
                                    // status, because PLG_SetMatchStatus reads the settings loaded
                                    // by PLG_SetMatchSetup.
                                    PLG_SetMatchComments(MatchID, pluginDB_Command.Command_ID, pluginDB_Command.IAV_ID, pluginDB_Command.SE_ID);
                                    PLG_SetMatchSetup(MatchID, pluginDB_Command.Command_ID, pluginDB_Command.IAV_ID, pluginDB_Command.SE_ID);
                                    PLG_SetGameInfo(MatchID, pluginDB_Command.Command_ID, pluginDB_Command.IAV_ID, pluginDB_Command.SE_ID);
                                    PLG_SetTeamsInfo(MatchID, pluginDB_Command.Command_ID, pluginDB_Command.IAV_ID, pluginDB_Command.SE_ID);
                                    PLG_SetPlayersInfo(MatchID, pluginDB_Command.Command_ID, pluginDB_Command.IAV_ID, pluginDB_Command.SE_ID);
                                    PLG_SetTeamsLineUp(MatchID, pluginDB_Command.Command_ID, pluginDB_Command.IAV_ID, pluginDB_Command.SE_ID);
                                    PLG_SetTeamPosition(MatchID, pluginDB_Command.Command_ID, pluginDB_Command.IAV_ID, pluginDB_Command.SE_ID);
                                    lock (Code.LS_DBManager.Matches_Sets)
                                    {
                                        PLG_SetMatchStatus(MatchID, pluginDB_Command.Command_ID, pluginDB_Command.IAV_ID, pluginDB_Command.SE_ID);
                                    }
                                    // Sent last, after every section of the freshly loaded match
                                    // has been queued.
                                    Send_to_IA_MatchLoaded();
                                    break;
                                case "SetLineup":
                                    PLG_SetTeamsLineUp(MatchID, pluginDB_Command.Command_ID, pluginDB_Command.IAV_ID, pluginDB_Command.SE_ID);
                                    break;
                                case "UpdateCodes":
                                    // int.Parse throws on a missing or non-numeric value, which
                                    // ends the process through the outer catch.
                                    actionNumber = int.Parse(pluginCommand.Parameters.Find((PluginCommandParameters x) => x.ParamName == "actionNumber").ParamValue);
                                    operation = int.Parse(pluginCommand.Parameters.Find((PluginCommandParameters x) => x.ParamName == "operation").ParamValue);
                                    PLG_ProcessNewAction(MatchID, actionNumber,operation, pluginDB_Command.Command_ID, pluginDB_Command.IAV_ID, pluginDB_Command.SE_ID, false);
                                    // Marks that the box score and play-by-play must be sent once
                                    // the loop goes quiet.
                                    sendToInArena = true;
                                    break;
                            }
                            // Marked only after the handler returns. A handler that throws reaches
                            // the outer catch, which exits before this point.
                            pluginDB_Command.Processed = true;
                            commandProcessed = pluginDB_Command.Command_ID;
                        }
                        progressTimer.Stop();
                        if (anycommandProcessed)
                        {
                            // The final report gives 0 pending and the last Command_ID handled.
                            updateFeedStatus(FeedType.Backup, FeedStatus.Processing, 0, commandProcessed);
                            feedStatus = FeedStatus.Processing;
                        }
                        if (sendToInArena)
                        {
                            // Restarts the quiet timer after every batch while a send is pending.
                            // Back-to-back batches keep pushing the send back until a full second
                            // passes with no batch.
                            timeToMessages.Restart();
                        }
                    }
                    catch (Exception ex)
                    {
                        Server_Logger.Error("DB Execution_Thread: " + ex.ToString());
                        updateFeedStatus(FeedType.Backup, FeedStatus.Finished, 0, 0);
                        Environment.Exit(-1);
                    }
                }
                else if (sendToInArena && timeToMessages.ElapsedMilliseconds > 1000)
                {
                    Server_Logger.Info("Send BoxScore And PbP");
                    // Both are queued with Command_ID -1 and SE_ID -1, so PLG_MessageEnqueMemory
                    // does no SE_ID reassignment for them.
                    PLG_MessageEnqueMemory(-1, ServerPluginBoxScore, 0, -1);
                    PLG_MessageEnqueMemory(-1, ServerPluginPlayByPlay, 0, -1);
                    timeToMessages.Stop();
                    sendToInArena = false; 
                }
                // Sets the polling rate. A new command waits at most about 5 ms before the next
                // pass sees the flag.
                Thread.Sleep(5);
            }
        }

        /// <summary>
        /// Empties the outgoing message queue under its lock and resets IA_LastSentMessageID to 0.
        /// Errors are logged and not rethrown.
        /// </summary>
        private static void PLG_ClearMemory()
        {
            try
            {
                IA_LastSentMessageID = 0;
                lock (Plugin_Messages)
                {
                    Plugin_Messages.Clear();
                }
            }
            catch (Exception ex)
            {
                Server_Logger.Error("PLG_ClearMemory: " + ex.ToString());
            }
        }

        /// <summary>
        /// Returns the SE_ID of the first entry in DBManager.PluginCommands, in list order, whose
        /// SE_ID is above the given one, or int.MaxValue when there is none. For commands with
        /// SE_IDs 3, 8, 12 and an input of 5, it returns 8.
        /// </summary>
        private static int maxIDForNextMessage(int SE_ID)
        {
            int result = int.MaxValue;
            lock (Code.DBManager.PluginCommands)
            {
                PluginDB_Command pluginDB_Command = Code.DBManager.PluginCommands.FirstOrDefault((PluginDB_Command x) => x.SE_ID > SE_ID);
                if (pluginDB_Command != null)
                {
                    result = pluginDB_Command.SE_ID;
                }
            }
            return result;
        }

        /// <summary>
        /// Wraps a message with its command and ID fields and appends it to Plugin_Messages, all
        /// under the queue lock. Each message starts as not yet sent in the current session. Errors
        /// are logged and swallowed, so a failed enqueue drops the message.
        /// </summary>
        private static void PLG_MessageEnqueMemory(int _commandID, Objects.Messages.BaseMessage _IA_Message, int _IAV_ID, int _SE_ID)
        {
            try
            {
                lock (Plugin_Messages)
                {
                    Plugin_Message plugin_Message = new Plugin_Message();
                    plugin_Message.Command_ID = _commandID;
                    plugin_Message.IA_Message = _IA_Message;
                    plugin_Message.IAV_ID = _IAV_ID;
                    plugin_Message.SE_ID = _SE_ID;
                    plugin_Message.sentToSEinTheCurrentSession = false;
                    // When a new Status arrives, every Status already queued gets IAV_ID -1, which
                    // marks them apart from the latest one.
                    if (plugin_Message.IA_Message is Status)
                    {
                        foreach (Plugin_Message item in Plugin_Messages.FindAll((Plugin_Message filter) => filter.IA_Message is Status))
                        {
                            item.IAV_ID = -1;
                        }
                    }
                    // Only a positive SE_ID that is already taken is moved. With queued SE_IDs 4,
                    // 5, 7 and an incoming 5, the candidate is 8. It is kept if the next command's
                    // SE_ID is 10, and set to -1 if that SE_ID is 8, because 8 >= 8.
                    if (_SE_ID > 0 && Plugin_Messages.FirstOrDefault((Plugin_Message x) => x.SE_ID == _SE_ID) != null)
                    {
                        int highestSE_ID = Plugin_Messages.Max((Plugin_Message x) => x.SE_ID);
                        highestSE_ID = Math.Max(highestSE_ID, 0);
                        if (highestSE_ID + 1 >= maxIDForNextMessage(_SE_ID))
                        {
                            plugin_Message.SE_ID = -1;
                        }
                        else
                        {
                            plugin_Message.SE_ID = highestSE_ID + 1;
                        }
                    }
                    Plugin_Messages.Add(plugin_Message);
                }
            }
            catch (Exception ex)
            {
                Server_Logger.Error("PLG_EnqueMemoryMessage: " + ex.ToString());
            }
        }

        /// <summary>
        /// Compares two actions field by field and returns false at the first difference. A deleted
        /// action, old or new, never counts as the same. The result is true only when every checked
        /// field and qualifier matches.
        /// </summary>
        private static bool isTheSameMessageForSE(DataObjects.Action oldAction, DataObjects.Action newAction)
        {
            if (newAction.deleted > DateTime.MinValue)
            {
                Server_Logger.Info("## The action has been deleted " + newAction.actionNumber);
                return false;
            }

            if (oldAction.deleted > DateTime.MinValue)
            {
                Server_Logger.Info("## The action has been deleted " + oldAction.actionNumber);
                return false;
            }

            if (!string.Equals(oldAction.actionType, newAction.actionType))
            {
                return false;
            }

            if (!string.Equals(oldAction.subType, newAction.subType))
            {
                return false;
            }

            if (!object.Equals(oldAction.side, newAction.side))
            {
                return false;
            }

            if (!object.Equals(oldAction.gameSet, newAction.gameSet))
            {
                return false;
            }

            if (!object.Equals(oldAction.gameSetType, newAction.gameSetType))
            {
                return false;
            }

            if (!object.Equals(oldAction.pno, newAction.pno))
            {
                //Due to a crash in InArena, we were adding the pno = -1 on Player SI for The Players informations, that was causing the problem because couldn't recognize the player
                bool isIn = false;
                try
                {
                    // Two different pno values still count as equal when both are zero or below.
                    if (newAction.pno <= 0 && oldAction.pno <= 0)
                    {
                        isIn = true;
                    }
                }
                catch (Exception)
                {
                }
                if (!isIn)
                {
                    return false;
                }
            }

            if (!object.Equals(oldAction.success, newAction.success))
            {
                return false;
            }

            if (!object.Equals(oldAction.teamNumber, newAction.teamNumber))
            {
                return false;
            }

            if (!string.Equals(oldAction.value, newAction.value))
            {
                return false;
            }

            // timeActual is compared with !=, so whatever equality that type defines decides the
            // result.
            if (oldAction.timeActual != newAction.timeActual)
            {
                return false;
            }

            try
            {
                // Qualifiers must match in count and pairwise by index, so the same qualifiers in
                // a different order count as different. Any exception here, such as a null list,
                // gives false.
                if (oldAction.qualifiers.Count != newAction.qualifiers.Count)
                {
                    return false;
                }

                if (oldAction.qualifiers.Count > 0)
                {
                    for (int i = 0; i < oldAction.qualifiers.Count; i++)
                    {
                        if (!oldAction.qualifiers[i].Equals(newAction.qualifiers[i]))
                        {
                            return false;
                        }
                    }
                }
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Replaces the match, box score, play-by-play and action list with new empty objects, then
        /// empties the message queue.
        /// </summary>
        private static void ClearMatchInMemory()
        {
            ServerPluginMatch = new InArenaMatch();
            ServerPluginBoxScore = new Boxscore();
            ServerPluginPlayByPlay = new Playbyplay();
            ServerPlugin_ActionList = new List<DataObjects.Action>();
            PLG_ClearMemory();
        }

        /// <summary>
        /// The ClearMemory message is queued after the wipe, so it is the first entry in the new
        /// queue.
        /// </summary>
        private static void PLG_ClearMatch(int _commandID)
        {
            ClearMatchInMemory();
            PLG_MessageEnqueMemory(_commandID, new ClearMemory(), 0, -1);
        }

        private static void PLG_UpdateCountdownStatus(int _commandID, int _IAV_ID, string clock, string countdownRunning)
        {
            ServerPluginMatch.matchstatus.clock = clock;
            int result;
            // A value that does not parse as an integer becomes 0. For example, "1" gives 1 and
            // "true" gives 0.
            ServerPluginMatch.matchstatus.countdownRunning = ((!int.TryParse(countdownRunning, out result)) ? 0 : result);
            PLG_MessageEnqueMemory(_commandID, ServerPluginMatch.matchstatus, _IAV_ID, -1);
        }

        private static void PLG_UpdateGameStatus(int _commandID, int _IAV_ID, string matchStatus, string gameStatus)
        {
            // The two strings are mapped to enum values by EnumUtils before the whole match status
            // is queued.
            ServerPluginMatch.matchstatus.status = EnumUtils.getMatchStatus(matchStatus);
            ServerPluginMatch.matchstatus.gameSetStatus = EnumUtils.getGameStatus(gameStatus);
            PLG_MessageEnqueMemory(_commandID, ServerPluginMatch.matchstatus, _IAV_ID, -1);
        }

        /// <summary>
        /// Rebuilds the score list from LS_DBManager.Matches_Sets and queues the match status with
        /// SE_ID -1, whatever _SE_ID is passed. The caller must hold the Matches_Sets lock.
        /// </summary>
        private static void PLG_SetMatchStatus(int MatchID, int _commandID, int _IAV_ID, int _SE_ID)
        {
            int substitutionsRemainingTeam_1;
            int timeoutsRemainingTeam_1 = 0;
            int substitutionsRemainingTeam_2;
            int timeoutsRemainingTeam_2 = 0;
            // Keeps the remaining substitutions and timeouts from the previous scores. When none
            // exist yet, each team starts with the full allowance from the match settings.
            if (ServerPluginMatch.matchstatus.scores.Count > 0)
            {
                substitutionsRemainingTeam_1 = ServerPluginMatch.matchstatus.scores.Find((Score x) => x.teamNumber == 1).substitutionsRemaining;
                timeoutsRemainingTeam_1 = ServerPluginMatch.matchstatus.scores.Find((Score x) => x.teamNumber == 1).timeoutsRemaining;
                substitutionsRemainingTeam_2 = ServerPluginMatch.matchstatus.scores.Find((Score x) => x.teamNumber == 2).substitutionsRemaining;
                timeoutsRemainingTeam_2 = ServerPluginMatch.matchstatus.scores.Find((Score x) => x.teamNumber == 2).timeoutsRemaining;
            }
            else
            {
                substitutionsRemainingTeam_1 = ServerPluginMatch.matchsetup.settings.substitutions;
                timeoutsRemainingTeam_1 = ServerPluginMatch.matchsetup.settings.timeouts;
                substitutionsRemainingTeam_2 = ServerPluginMatch.matchsetup.settings.substitutions;
                timeoutsRemainingTeam_2 = ServerPluginMatch.matchsetup.settings.timeouts;
            }
            ServerPluginMatch.matchstatus.scores.Clear();
            int HomeMatch = 0;
            int AwayMatch = 0;
            int HomePoints = 0;
            int AwayPoints = 0;
            int WinHome = 0;
            int WinAway = 0;
            // HomeMatch and AwayMatch add up points over all sets, HomePoints and AwayPoints hold
            // the current row's points, and a set counts as won only once it has ended. A tied
            // ended set counts for team 2. For sets 25-20 (ended), 18-25 (ended) and 10-8, the
            // running totals end at 53-53, sets won 1-1, set points 10-8.
            foreach (Code.Matches_Sets_Row matches_Sets in Code.LS_DBManager.Matches_Sets)
            {
                HomeMatch += matches_Sets.ScoreHome;
                AwayMatch += matches_Sets.ScoreAway;
                HomePoints = matches_Sets.ScoreHome;
                AwayPoints = matches_Sets.ScoreAway;
                if (Convert.ToBoolean(matches_Sets.Ended))
                {
                    if (HomePoints > AwayPoints)
                    {
                        WinHome++;
                    }
                    else
                    {
                        WinAway++;
                    }
                }
                // Two Score entries are appended for every set row, so three rows leave six
                // entries, with the last pair holding the running totals.
                Score score = new Score();
                score.teamNumber = 1;
                score.setWon = WinHome;
                score.matchPoints = HomeMatch;
                score.setPoints = HomePoints;
                score.substitutionsRemaining = substitutionsRemainingTeam_1;
                score.timeoutsRemaining = timeoutsRemainingTeam_1;
                ServerPluginMatch.matchstatus.scores.Add(score);
                score = new Score();
                score.teamNumber = 2;
                score.setWon = WinAway;
                score.matchPoints = AwayMatch;
                score.setPoints = AwayPoints;
                score.substitutionsRemaining = substitutionsRemainingTeam_2;
                score.timeoutsRemaining = timeoutsRemainingTeam_2;
                ServerPluginMatch.matchstatus.scores.Add(score);
                // Reset to REGULAR on every row, so the last row decides. It becomes DECIDER only
                // when that row's SetNumber is above 1 and equals numberOfGameSet.
                ServerPluginMatch.matchstatus.gameSet.gameSetType = GameSetType.REGULAR;
                if (matches_Sets.SetNumber > 1 && matches_Sets.SetNumber == ServerPluginMatch.matchsetup.settings.numberOfGameSet)
                {
                    ServerPluginMatch.matchstatus.gameSet.gameSetType = GameSetType.DECIDER;
                }
            }
            // With no set rows the list was cleared and nothing was added, so a 0-0 pair is put in
            // its place.
            if (Code.LS_DBManager.Matches_Sets.Count <= 0)
            {
                addDummyScores();
            }
            PLG_MessageEnqueMemory(_commandID, ServerPluginMatch.matchstatus, _IAV_ID, -1);
        }

        /// <summary>
        /// Adds a score for each of teams 1 and 2 with no points or sets won and the full
        /// substitution and timeout allowance from the settings. It is called only after the score
        /// list was cleared and no set rows exist.
        /// </summary>
        private static void addDummyScores()
        {
            //For safety just send a 0-0 score
            Score scoreTeam = new Score();
            scoreTeam.teamNumber = 1;
            scoreTeam.setWon = 0;
            scoreTeam.matchPoints = 0;
            scoreTeam.setPoints = 0;
            scoreTeam.substitutionsRemaining = ServerPluginMatch.matchsetup.settings.substitutions;
            scoreTeam.timeoutsRemaining = ServerPluginMatch.matchsetup.settings.timeouts;
            ServerPluginMatch.matchstatus.scores.Add(scoreTeam);
            scoreTeam = new Score();
            scoreTeam.teamNumber = 2;
            scoreTeam.setWon = 0;
            scoreTeam.matchPoints = 0;
            scoreTeam.setPoints = 0;
            scoreTeam.substitutionsRemaining = ServerPluginMatch.matchsetup.settings.substitutions;
            scoreTeam.timeoutsRemaining = ServerPluginMatch.matchsetup.settings.timeouts;
            ServerPluginMatch.matchstatus.scores.Add(scoreTeam);
        }

        private static void PLG_SetMatchComments(int matchID, int _commandID, int _IAV_ID, int _SE_ID)
        {
            using (SQLiteConnection sQLiteConnection = new SQLiteConnection(DB_ConnectionString))
            {
                sQLiteConnection.OpenEncrypted();
                // The notes are cleared first, so a match without remarks ends with an empty list
                // rather than keeping the previous match's notes.
                ServerPluginMatch.matchInfo.match_notes.Clear();
                using (SQLiteCommand sQLiteCommand = new SQLiteCommand("select Custom_Remarks from Matches_More where ID_Matches=@matchID", sQLiteConnection))
                {
                    sQLiteCommand.Parameters.AddWithValue("@matchID", matchID);
                    using (SQLiteDataReader sQLiteDataReader = sQLiteCommand.ExecuteReader())
                    {
                        while (sQLiteDataReader.Read())
                        {
                            string remarks = (string)sQLiteDataReader["Custom_Remarks"];
                            if (!remarks.Equals(""))
                            {
                                // Remarks are split on '#'. For example, "a#b" adds two notes, and
                                // "a#" adds "a" plus an empty note.
                                string[] notes = remarks.Split('#');
                                for (int i = 0; i < notes.Length; i++)
                                {
                                    ServerPluginMatch.matchInfo.match_notes.Add(notes[i]);
                                }
                            }
                        }
                    }
                }
                sQLiteConnection.Close();
            }
            // Queued with SE_ID -1, whatever _SE_ID is passed.
            PLG_MessageEnqueMemory(_commandID, ServerPluginMatch.matchInfo, _IAV_ID, -1);
        }

        private static void PLG_SetMatchSetup(int MatchID, int _commandID, int _IAV_ID, int _SE_ID)
        {
            using (SQLiteConnection sQLiteConnection = new SQLiteConnection(DB_ConnectionString))
            {
                sQLiteConnection.OpenEncrypted();
                using (SQLiteCommand sQLiteCommand = new SQLiteCommand("select * from Matches where _id=@matchID", sQLiteConnection))
                {
                    sQLiteCommand.Parameters.AddWithValue("@matchID", MatchID);
                    using (SQLiteDataReader sQLiteDataReader = sQLiteCommand.ExecuteReader())
                    {
                        // Timeouts, substitutions and challenges are fixed at 2, 6 and 2. Set
                        // count and point targets come from the Matches row. If no row matches,
                        // the previous settings stay unchanged.
                        while (sQLiteDataReader.Read())
                        {
                            ServerPluginMatch.matchsetup.settings.timeouts = 2;
                            ServerPluginMatch.matchsetup.settings.substitutions = 6;
                            ServerPluginMatch.matchsetup.settings.challenges = 2;
                            ServerPluginMatch.matchsetup.settings.numberOfGameSet = Convert.ToInt32(sQLiteDataReader["MaxSetNumber"]);
                            ServerPluginMatch.matchsetup.settings.pointsForWin = Convert.ToInt32(sQLiteDataReader["MaxScoreSets"]);
                            ServerPluginMatch.matchsetup.settings.pointsForWinTieBreak = Convert.ToInt32(sQLiteDataReader["MaxScoreLastSet"]);
                        }
                    }
                }
                sQLiteConnection.Close();
            }
            // Unlike the other section updates, the setup is queued with the caller's _SE_ID, so
            // PLG_MessageEnqueMemory may reassign it.
            PLG_MessageEnqueMemory(_commandID, ServerPluginMatch.matchsetup, _IAV_ID, _SE_ID);
        }
    }
}
