/*
 * Runs the outgoing feed to the WebCast publishing service and holds the static settings and
 * shared state used by the plugin's threads. SE_Thread loops until it is cancelled. When the link
 * is down it reconnects through SE_PublishAPI_library. Otherwise it reconciles its own last-sent
 * ID with the service's last confirmed ID, or sends the first message in Plugin_Messages whose
 * SE_ID is 0 and records the result in the Commands table of the plugin SQLite database. In that
 * list, SE_ID 0 means pending, a positive value is the assigned sequence number and -1 means
 * skipped; the list is locked while this thread renumbers or picks messages. Start_IAServer and
 * Stop_IAServer put database setup, the server connection and its sender thread in order, and
 * PowerState wraps the Windows power-status call.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Diagnostics;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;
using log4net;
using Newtonsoft.Json;
using RestSharp;
using SimpleTCP;
using DataObjects;
using System.Reflection;
using System.Linq;


namespace InArenaPlugin
{
    internal partial class InArenaPlugin
    {
        #region Plugin Manager
        /// <summary>
        /// Logger named after the declaring type, which is found by reflection on the method
        /// running the static initialiser, so these log lines carry this class's name.
        /// </summary>
        private static readonly ILog Server_Logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        public static int COUNTER_DB_CONNECTION = 0;
        private static int Server_Port = 50400;
        private static string Server_Password = "<SERVER_PASSWORD>";
        private static string Server_LogThreshold = "ALL";
        private static string Server_LogFName = "ServerPlugin.log";
        private static bool Server_Test_Environment = true;
        private static bool IAverbose = false;
        private static bool LSverbose = true;
        private static bool ProcessVerbose = true;
        private static int IAServer_Port = 50200;
        private static int IAWebCast_Port = 8000;
        private static DateTime Last_IAServer_Ping = DateTime.MinValue;
        private static bool IAServer_IsActive = false;
        private static bool Last_IAServer_Status = false;
        private static bool IAServer_Connecting = false;
        // The launched server; holding it keeps the server's input open for the server's life.
        private static Process IAServer_Process;
        private static bool systemdiagnostics_stopped = false;

        /// <summary>
        /// The match that getAdditionalQualifiers reads libero data from;
        /// sendModifiedClassesToFeeds reads and clears its update flags to decide what to enqueue.
        /// </summary>
        private static DataObjects.InArenaMatch ServerPluginMatch = new DataObjects.InArenaMatch();
        private static DataObjects.InArenaMatch TempServerPluginMatch = new DataObjects.InArenaMatch();
        private static DataObjects.InArenaMatch OriginalInArenaMatch = null;
        private static DataObjects.Boxscore ServerPluginBoxScore = new DataObjects.Boxscore();
        private static DataObjects.Playbyplay ServerPluginPlayByPlay = new DataObjects.Playbyplay();
        private static List<DataObjects.Action> ServerPlugin_ActionList = new List<DataObjects.Action>();

        private static string WebCast_AppName = "InArena_VB_PLUGIN";

        //DB MANAGER
        private static string DB_Path = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\GeniusSports\\LiveStats.VolleyBall.NCAA\\";
        private static string DB_Name = "LiveStatsDatabase01.db3";
        /// <summary>
        /// Built from DB_Path when the static fields initialise. Within one file, static
        /// initialisers run top to bottom, so DB_Path must stay declared above both connection
        /// strings. Otherwise it would still be null here and the path part of the string would be
        /// empty.
        /// </summary>
        private static string DB_ConnectionString = "data source=" + DB_Path + DB_Name + ";version=3;";

        private static string Plugin_DB_Name = "IA_Plugin_Database00.db3";
        /// <summary>
        /// Connection string for the plugin's own database, whose Commands table SE_Thread updates.
        /// Each write in this file opens and closes its own connection with this string.
        /// </summary>
        private static string Plugin_DB_ConnectionString = "data source=" + DB_Path + Plugin_DB_Name + ";version=3;PRAGMA journal_mode=WAL;";

        private static bool plugin_addedNewCommands;
        private static int lastCommandIDBeforeChangeMatchID = -1;
        private static int previousMatchIdBeforeChangeMatchId = -1;

        private static object ID_Lock = new object();
        private static List<PluginDB_Command> PluginDB_CommandsToProcess = new List<PluginDB_Command>();
        /// <summary>
        /// Messages waiting for or already handled by the feeds, shared with other threads.
        /// SE_Thread takes a lock on the list itself while it renumbers, resets or picks messages,
        /// so other writers must lock the same object.
        /// </summary>
        private static List<Plugin_Message> Plugin_Messages = new List<Plugin_Message>();

        //message from plugin to InArenaServer or LiveStream
        private static int IA_LastSentMessageID = 0;
        //message from plugin to WebCastAPI
        private static int SE_LastSentMessageID = 0;


        private static PlugIn_DB_Library DB_library = null;
        private static PlugIn_SE_Library SE_library = null;
        private static PlugIn_SE_PublishAPI_Library SE_PublishAPI_library = null;
        private static PowerState state = null;

        #region Diagnostics
        private static string MatchKeyDiag = "";
        private static List<Test> DiagnosticTestList = new List<Test>();
        #endregion                                                                 

        /// <summary>
        /// Sequential layout keeps the fields in declaration order, matching the native
        /// power-status record that GetSystemPowerStatus fills in. Because this is a class, the
        /// instance passed to the call is the one that receives the values.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public class PowerState
        {
            public ACLineStatus ACLineStatus;
            public BatteryFlag BatteryFlag;
            public Byte BatteryLifePercent;
            public Byte Reserved1;
            public Int32 BatteryLifeTime;
            public Int32 BatteryFullLifeTime;
            /// <summary>
            /// The private constructor means callers can only get an instance through
            /// GetPowerState, which always fills it first.
            /// </summary>
            private PowerState() { }
            [DllImport("Kernel32", EntryPoint = "GetSystemPowerStatus")]
            private static extern bool GetSystemPowerStatusRef(PowerState sps);
            public static PowerState GetPowerState()

            {
                PowerState sps = new PowerState();
                // The native call returns false on failure; that is turned into an
                // ApplicationException, so callers never see a half-filled instance.
                if (GetSystemPowerStatusRef(sps))
                    return sps;
                throw new ApplicationException("Unable to get power state");
            }
        }

        /// <summary>
        /// Initial states before any thread reports; SE_Thread reads the execution status through
        /// get_set_executionThreadStatus(0) to hold off while it is Processing.
        /// </summary>
        private static FeedStatus executionThreadStatus = FeedStatus.un_available;
        private static FeedStatus webCastThreadStatus = FeedStatus.closing_connection;

        /// <summary>
        /// Each pass of the loop does one of four things: reconnect, resync IDs with the service,
        /// wait for an ack, or send one pending message. Most branches continue straight to the
        /// next pass, so every check above is redone before anything is sent. An exception inside
        /// the connected branch is logged and the loop carries on.
        /// </summary>
        private static void SE_Thread(CancellationToken Token)
        {
            Server_Logger.Info("SE_Thread - ENTER");
            // Tracks the set in play. It follows the gameSet of every Action handled and is used
            // to skip Teams messages that belong to an earlier set.
            int currentSetNumber = 1;
            int queuecount = 0;
            int previous_queuecount = 0;
            Stopwatch StopwatchAssignmentRequest = new Stopwatch();
            // Read once at thread start, so every reconnect during this thread's life opens the
            // same game key.
            string gamekey = SE_PublishAPI_library.currentGameKey;

            FeedStatus SE_Thread_QueueStatus = FeedStatus.questionable;
            updateFeedStatus(FeedType.WEBCAST, SE_Thread_QueueStatus, 0, 0);
            Stopwatch ResendingTimeOut = new Stopwatch();
            // resetConnection sends the next pass to the reconnect branch even while the library
            // reports a connection; each reconnect attempt clears it. stopconnection ends the loop
            // after a give-up close.
            bool resetConnection = false;
            bool stopconnection = false;

            while (true)
            {
                if (Token.IsCancellationRequested | stopconnection)
                {
                    updateFeedStatus(FeedType.WEBCAST, FeedStatus.closing_connection, 0, 0);
                    Server_Logger.Info("#WebCast# SE_Thread - Canceling");
                    break;
                }
                else
                {
                    if (Plugin_Messages != null)
                    {
                        if (SE_PublishAPI_library.isCompletlyConnected() && !resetConnection)
                        {
                            try
                            {
                                // While the execution thread is processing, nothing is sent, so the
                                // message list settles first.
                                if (get_set_executionThreadStatus(0) == FeedStatus.Processing)
                                {
                                    Thread.Sleep(10);
                                    continue;
                                }

                                Plugin_Message messageToProcess = null;
                                bool waitingAck = SE_PublishAPI_library.isWaitingAck();
                                // Measures how far the local send position runs past what the
                                // service confirmed, allowing one outstanding message while an ack
                                // is awaited. Example: confirmed 10, last sent 11, awaiting ack
                                // gives (11-1)-11 = -1, which is normal. Last sent 11 with no ack
                                // pending gives 0, and last sent 12 while awaiting gives 0; both
                                // mean sent messages went unconfirmed, so the resend path runs.
                                int firstUnconfirmedMessageId = SE_PublishAPI_library.LastConfirmedMessageID() + 1;
                                int missedMessagesCount = (SE_LastSentMessageID - ((waitingAck) ? 1 : 0)) - firstUnconfirmedMessageId;
                                if ((missedMessagesCount >= 0) || SE_PublishAPI_library.resendRequested)
                                {    
                                    // Messages at or beyond the first unconfirmed ID go back to
                                    // pending, first in memory and then in the database, and the
                                    // last-sent ID drops to the last confirmed one so they are
                                    // renumbered and sent again in order. Example: confirmed 10
                                    // resets IDs 11 and above to 0 and sets last sent to 10.
                                    // Skipped messages (-1) are below the threshold and stay
                                    // skipped.
                                    lock (Plugin_Messages)
                                    {
                                        foreach (Plugin_Message message in Plugin_Messages)
                                        {
                                            if (message.SE_ID >= firstUnconfirmedMessageId)
                                                message.SE_ID = 0;
                                        }
                                    }
                                    PluginDB_ResetSEMessagesForResending(PluginDB_MatchID, firstUnconfirmedMessageId);
                                    SE_LastSentMessageID = firstUnconfirmedMessageId - 1;
                                    SE_PublishAPI_library.resendRequested = false;

                                    // If the library still holds a queued message after the reset,
                                    // the connection is rebuilt: resetConnection routes the next
                                    // pass to the reconnect branch.
                                    if (SE_PublishAPI_library.isMessageAddedToQueue())
                                    {
                                        Server_Logger.Error("SE_Thread: reset due to a resend request");
                                        resetConnection = true;
                                        continue;
                                    }
                                }

                                // The service has confirmed more than this side counts as sent,
                                // for instance while SE_LastSentMessageID is still at its initial
                                // 0. Local IDs are then rebuilt from the database and the list so
                                // that numbering can line up with the service's position.
                                if (SE_LastSentMessageID < SE_PublishAPI_library.LastConfirmedMessageID())
                                {
                                    // After a failed catch-up, wait 2 seconds before trying again,
                                    // and restart the wait while the execution thread is still
                                    // processing, since the message list may still grow.
                                    if (ResendingTimeOut.IsRunning)
                                    {
                                        //timeout check
                                        if (ResendingTimeOut.ElapsedMilliseconds < 2000)
                                        {
                                            Thread.Sleep(10);
                                            continue;
                                        }
                                        else if (get_set_executionThreadStatus(0) == FeedStatus.Processing)
                                        {
                                            ResendingTimeOut.Restart();
                                            continue;
                                        }
                                    }
                                    else if (get_set_executionThreadStatus(0) == FeedStatus.Processing)
                                    {
                                        ResendingTimeOut.Restart();
                                        continue;
                                    }

                                    lock (Plugin_Messages)
                                    {
                                        // The database's highest sent SE_ID for this match; the
                                        // scan starts at the last in-memory message whose ID is at
                                        // least that high.
                                        int SE_ID_FromDB = PluginDB_ReadLastSentSEMessageID(PluginDB_MatchID);
                                        // With nothing stored as sent yet, it starts from the first message.
                                        int lastMessageToBeUpdated = (SE_ID_FromDB > 0) ? Plugin_Messages.FindLastIndex(x => x.SE_ID >= SE_ID_FromDB) : Math.Min(0, Plugin_Messages.Count - 1);
                                        // Math.Min above gives 0 for a non-empty list and -1 for
                                        // an empty one. Both that -1 and a FindLastIndex miss skip
                                        // the renumbering entirely.
                                        if (lastMessageToBeUpdated >= 0)
                                        {
                                            // IDs count upward from the anchor message's own
                                            // SE_ID. The Math.Max below keeps a -1 or 0 anchor
                                            // from producing IDs under 1. Example: an anchor of 7
                                            // gives the next valid pending message 8, then 9.
                                            int startingId = Plugin_Messages[lastMessageToBeUpdated].SE_ID;
                                            for (int i = lastMessageToBeUpdated; i < Plugin_Messages.Count; i++)
                                            {
                                                Plugin_Message message = Plugin_Messages[i];
                                                if (message.SE_ID == 0)
                                                {
                                                    bool isValidMessage = false;
                                                    // Only these five message types get numbers, and
                                                    // Teams counts only when its gameSet is above 0.
                                                    // Other pending messages keep 0 here and are marked
                                                    // -1 later by the send branch.
                                                    if ((message.IA_Message is DataObjects.Teams) | (message.IA_Message is DataObjects.Action) | (message.IA_Message is DataObjects.Summary)  | (message.IA_Message is DataObjects.Officials) | (message.IA_Message is DataObjects.Setup))
                                                    {
                                                        if ((message.IA_Message is DataObjects.Teams))
                                                        {
                                                            isValidMessage = ((DataObjects.Teams)message.IA_Message).gameSet > 0;
                                                        }
                                                        else
                                                            isValidMessage = true;
                                                    }

                                                    if (isValidMessage)
                                                    {
                                                        startingId = Math.Max(startingId, 0) + 1;
                                                        message.SE_ID = startingId;
                                                        // Each new ID is written at once. The SE_ID=0
                                                        // condition leaves rows that already carry a number
                                                        // untouched.
                                                        using (SQLiteConnection Plugin_DB = new SQLiteConnection(Plugin_DB_ConnectionString))
                                                        {
                                                            Plugin_DB.Open();
                                                            using (SQLiteCommand Plugin_DB_Command = new SQLiteCommand("UPDATE Commands SET SE_ID=@SE_ID WHERE (Command_ID=@Command_ID AND Match_ID=@Match_ID AND SE_ID=0)", Plugin_DB))
                                                            {
                                                                Plugin_DB_Command.Parameters.AddWithValue("@SE_ID", message.SE_ID);
                                                                Plugin_DB_Command.Parameters.AddWithValue("@Command_ID", message.Command_ID);
                                                                Plugin_DB_Command.Parameters.AddWithValue("@Match_ID", PluginDB_MatchID);
                                                                Plugin_DB_Command.ExecuteNonQuery();
                                                            }
                                                            Plugin_DB.Close();
                                                        }

                                                        // Renumbering stops on reaching the service's
                                                        // confirmed ID; later messages stay pending for the
                                                        // normal send path.
                                                        if (message.SE_ID == SE_PublishAPI_library.LastConfirmedMessageID())
                                                            break;
                                                    }
                                                }
                                            }
                                        }
                                    }

                                    Server_Logger.Error("SE_Thread: SE request a message greater than my current list of messages " +
                                        SE_LastSentMessageID.ToString());

                                    Server_Logger.Error("SE_Thread: SE requested ID " +
                                        SE_PublishAPI_library.LastConfirmedMessageID().ToString());

                                    // The highest ID now in memory decides what happens next. It
                                    // is compared with the service's confirmed ID below.
                                    int max = Plugin_Messages.Max(x => x.SE_ID);

                                    Server_Logger.Info("SE_Thread: The maximum ID calulated from my current list is " +
                                        max.ToString());

                                    // More than 10 IDs short means giving up: the library is
                                    // notified, the client is closed (retried every 10 ms until
                                    // cancellation) and the loop ends. Example: max 20 with
                                    // confirmed 31 gives 30 < 31, which stops; confirmed 30 does
                                    // not stop.
                                    if (max + 10 < SE_PublishAPI_library.LastConfirmedMessageID())
                                    {
                                        /*Many messages missing*/

                                        Server_Logger.Error("SE_Thread: Too many missing messages. Quit the connection to WebCast");
                                        SE_PublishAPI_library.onInvalidSE_IDError();
                                        while (!SE_PublishAPI_library.LiveStreamClient_Close(false))
                                        {
                                            Thread.Sleep(10);
                                            if (Token.IsCancellationRequested)
                                                break;
                                        }
                                        stopconnection = true;
                                        // The thread ends, so a later StartWebCast must not be ignored as running.
                                        get_set_WebCastThreadStatus(1, FeedStatus.Terminated);

                                    }

                                    // If memory now reaches the confirmed ID, the next pass's
                                    // resend block resets everything above the confirmed ID and
                                    // resends from there. Example: max 15, confirmed 12 resets IDs
                                    // 13 and up. Otherwise the 2-second ResendingTimeOut wait
                                    // starts before the next attempt.
                                    if (max >= SE_PublishAPI_library.LastConfirmedMessageID())
                                    {
                                        SE_PublishAPI_library.resendRequested = true;
                                        SE_LastSentMessageID = max;
                                        continue;
                                    }
                                    else
                                        ResendingTimeOut.Restart();
                                }
                                else
                                {
                                    //if no need to resync, be sure that the thread resync is stopped
                                    if (ResendingTimeOut.IsRunning)
                                        ResendingTimeOut.Stop();
                                }

                                // Nothing new is sent while an ack is outstanding. The stopwatch
                                // restarts on each successful send, so 30 seconds without an ack
                                // since the last send rebuilds the connection.
                                if (SE_PublishAPI_library.isWaitingAck())
                                {
                                    if (StopwatchAssignmentRequest.ElapsedMilliseconds > 30000)
                                    {
                                        StopwatchAssignmentRequest.Stop();
                                        Server_Logger.Error("SE_Thread: reset due to Ack Timeout");
                                        resetConnection = true;
                                        continue;
                                    }
                                    else
                                    {
                                        Thread.Sleep(10);
                                        continue;
                                    }
                                }
                                else
                                {
                                    lock (Plugin_Messages)
                                    {

                                        // Counts pending messages and takes the oldest one. The
                                        // feed status is reported as syncing only when the count
                                        // changes, not on every pass.
                                        queuecount = Plugin_Messages.Count(x => x.SE_ID == 0);
                                        messageToProcess = Plugin_Messages.FirstOrDefault(x => x.SE_ID == 0);

                                        if (messageToProcess != null)
                                        {
                                            if (queuecount != previous_queuecount)
                                            {
                                                updateFeedStatus(FeedType.WEBCAST, FeedStatus.syncing, queuecount, messageToProcess.Command_ID);
                                                SE_Thread_QueueStatus = FeedStatus.syncing;
                                                previous_queuecount = queuecount;
                                            }

                                            if
                                                (messageToProcess.IA_Message is DataObjects.Teams | messageToProcess.IA_Message is DataObjects.Action | messageToProcess.IA_Message is DataObjects.Summary | messageToProcess.IA_Message is DataObjects.Officials | messageToProcess.IA_Message is DataObjects.Setup
                                                )
                                            {
                                                // A message is sent only when everything already
                                                // sent is confirmed, so at most one message is
                                                // unconfirmed at a time, and it takes the next ID.
                                                // Example: sent and confirmed both 10 gives this
                                                // message 11. If the two differ, nothing happens
                                                // this pass and the message stays at 0.
                                                if (SE_LastSentMessageID == SE_PublishAPI_library.LastConfirmedMessageID())
                                                {
                                                    messageToProcess.SE_ID = SE_LastSentMessageID + 1;
                                                    bool success = false;

                                                    if (messageToProcess.IA_Message is DataObjects.Teams)
                                                    {
                                                        int teamMessageGameSet = ((DataObjects.Teams)messageToProcess.IA_Message).gameSet;
                                                        // The set number is recovered from
                                                        // GameSetInformations only after an Action has set
                                                        // it to 0 or below. If that lookup throws, the old
                                                        // value stays and the error is logged.
                                                        if (currentSetNumber <= 0)
                                                        {
                                                            try
                                                            {
                                                                currentSetNumber = Code.GameSetInformations.getInstance().getSetNumber();
                                                            }
                                                            catch (Exception)
                                                            {
                                                                Server_Logger.Error("SE_Thread: caclulating set number " + currentSetNumber.ToString());
                                                            }
                                                        }

                                                        // Teams for the current set or a later one are sent;
                                                        // those for an earlier set are marked -1. Example:
                                                        // with current set 3, a Teams message for set 2 is
                                                        // skipped, while one for set 3 is sent.
                                                        if ((currentSetNumber <= teamMessageGameSet) && teamMessageGameSet >= 0)
                                                        {
                                                            ((DataObjects.Teams)messageToProcess.IA_Message).messageId = messageToProcess.SE_ID;
                                                            DataObjects.SE_SendingTeamResult result;
                                                            try
                                                            {
                                                                result = SE_PublishAPI_library.sendTeams(((DataObjects.Teams)messageToProcess.IA_Message), currentSetNumber);
                                                            }
                                                            catch (Exception ex)
                                                            {
                                                                Server_Logger.Error("SE_Thread: " + currentSetNumber.ToString());
                                                                Server_Logger.Error("SE_Thread: Error sending Teams: " + ex.Message);
                                                                // A thrown send counts as notValid, so the message
                                                                // is marked -1 and not retried.
                                                                result = SE_SendingTeamResult.notValid;
                                                            }
                                                            
                                                            // Any result other than ok or notValid leaves the ID
                                                            // positive, so the failure branch below returns the
                                                            // message to pending for a retry.
                                                            success = (result == SE_SendingTeamResult.ok);


                                                            if (result == SE_SendingTeamResult.notValid)
                                                                messageToProcess.SE_ID = -1;
                                                        }
                                                        else
                                                        {
                                                            //literally skip team messages before changing set
                                                            //that are the duplication of team messages after finishing sets
                                                            success = false;
                                                            messageToProcess.SE_ID = -1;
                                                        }
                                                    }
                                                    else if (messageToProcess.IA_Message is DataObjects.Officials)
                                                    {
                                                        ((DataObjects.Officials)messageToProcess.IA_Message).messageId = messageToProcess.SE_ID;
                                                        success = SE_PublishAPI_library.sendOfficials(((DataObjects.Officials)messageToProcess.IA_Message));

                                                    }
                                                    else if (messageToProcess.IA_Message is DataObjects.Action)
                                                    {
                                                        // Looks back for the latest earlier message (lower
                                                        // Command_ID) with the same actionNumber. If
                                                        // isTheSameMessageForSE finds the two equal for the
                                                        // service, this one is marked -1 in memory and in
                                                        // the database and is not sent. Database errors in
                                                        // that update are ignored.
                                                        Plugin_Message previousMessage = Plugin_Messages.FindLast(x =>
                                                       x.IA_Message is DataObjects.Action && ((DataObjects.Action)x.IA_Message).actionNumber == ((DataObjects.Action)messageToProcess.IA_Message).actionNumber && x.Command_ID < messageToProcess.Command_ID);

                                                        if (
                                                            (previousMessage != null) &&
                                                            isTheSameMessageForSE((DataObjects.Action)previousMessage.IA_Message, (DataObjects.Action)messageToProcess.IA_Message)
                                                            )
                                                        {
                                                            messageToProcess.SE_ID = -1;
                                                            try
                                                            {
                                                                Server_Logger.Info("SE_Thread: Skip redundant action - [" + ((DataObjects.Action)previousMessage.IA_Message).actionNumber.ToString() + "]");
                                                                using (SQLiteConnection Plugin_DB = new SQLiteConnection(Plugin_DB_ConnectionString))
                                                                {
                                                                    Plugin_DB.Open();
                                                                    using (SQLiteCommand Plugin_DB_Command = new SQLiteCommand("UPDATE Commands SET SE_ID=@SE_ID WHERE (Command_ID=@Command_ID AND Match_ID=@Match_ID AND SE_ID=0) ", Plugin_DB))
                                                                    {
                                                                        Plugin_DB_Command.Parameters.AddWithValue("@SE_ID", -1);
                                                                        Plugin_DB_Command.Parameters.AddWithValue("@Command_ID", messageToProcess.Command_ID);
                                                                        Plugin_DB_Command.Parameters.AddWithValue("@Match_ID", PluginDB_MatchID);
                                                                        Plugin_DB_Command.ExecuteNonQuery();
                                                                    }
                                                                    Plugin_DB.Close();
                                                                }
                                                            }
                                                            catch (Exception)
                                                            {
                                                                //do nothing
                                                            }    
                                                        }

                                                        // The set number follows every Action, including
                                                        // skipped ones, and the Teams check above depends on
                                                        // it.
                                                        currentSetNumber = ((DataObjects.Action)messageToProcess.IA_Message).gameSet;
                                                        if (messageToProcess.SE_ID != -1)
                                                        {

                                                            ((DataObjects.Action)messageToProcess.IA_Message).messageId = messageToProcess.SE_ID;

                                                            // For a gameSet start Action, the libero list from
                                                            // getAdditionalQualifiers goes with it; every other
                                                            // Action passes null.
                                                            success = SE_PublishAPI_library.sendAction((DataObjects.Action)messageToProcess.IA_Message, getAdditionalQualifiers((DataObjects.Action)messageToProcess.IA_Message));
                                                        }
                                                        else
                                                            success = false;
                                                    }
                                                    else if (messageToProcess.IA_Message is DataObjects.Summary)
                                                    {
                                                        ((DataObjects.Summary)messageToProcess.IA_Message).messageId = messageToProcess.SE_ID;
                                                        success = SE_PublishAPI_library.sendSummary(((DataObjects.Summary)messageToProcess.IA_Message));
                                                    }
                                                    else if (messageToProcess.IA_Message is DataObjects.Setup)
                                                    {
                                                        ((DataObjects.Setup)messageToProcess.IA_Message).messageId = messageToProcess.SE_ID;
                                                        success = SE_PublishAPI_library.sendSetup(((DataObjects.Setup)messageToProcess.IA_Message));
                                                    }

                                                    if (success)
                                                    {
                                                        // On success the last-sent ID moves forward and the
                                                        // ack timer restarts. The row then takes its SE_ID
                                                        // with both counters zeroed, and one of them is
                                                        // incremented just after.
                                                        SE_LastSentMessageID = messageToProcess.SE_ID;
                                                        StopwatchAssignmentRequest.Restart();

                                                        //write message status in database

                                                        using (SQLiteConnection Plugin_DB = new SQLiteConnection(Plugin_DB_ConnectionString))
                                                        {
                                                            Plugin_DB.Open();
                                                            using (SQLiteCommand Plugin_DB_Command = new SQLiteCommand("UPDATE Commands SET SE_ID=@SE_ID, SportActions=0, AdminActions=0 WHERE (Command_ID=@Command_ID AND Match_ID=@Match_ID AND SE_ID=0)", Plugin_DB))
                                                            {
                                                                Plugin_DB_Command.Parameters.AddWithValue("@SE_ID", messageToProcess.SE_ID);
                                                                Plugin_DB_Command.Parameters.AddWithValue("@Command_ID", messageToProcess.Command_ID);
                                                                Plugin_DB_Command.Parameters.AddWithValue("@Match_ID", PluginDB_MatchID);
                                                                Plugin_DB_Command.ExecuteNonQuery();
                                                            }

                                                            // An Action whose upper-cased actionType exactly
                                                            // names a SportActionType member counts as a sport
                                                            // action. Enum.IsDefined compares names
                                                            // case-sensitively. All other messages, including
                                                            // non-Action types, count as admin actions.
                                                            if (messageToProcess.IA_Message is DataObjects.Action && Enum.IsDefined(typeof(SportActionType), ((DataObjects.Action)messageToProcess.IA_Message).actionType.ToUpper()))
                                                            {
                                                                using (SQLiteCommand Plugin_DB_Command = new SQLiteCommand("UPDATE Commands SET SportActions=IFNULL(SportActions, 0) + 1 WHERE (Command_ID=@Command_ID AND Match_ID=@Match_ID) ", Plugin_DB))
                                                                {
                                                                    Plugin_DB_Command.Parameters.AddWithValue("@Command_ID", messageToProcess.Command_ID);
                                                                    Plugin_DB_Command.Parameters.AddWithValue("@Match_ID", PluginDB_MatchID);
                                                                    Plugin_DB_Command.ExecuteNonQuery();
                                                                }
                                                            }
                                                            else
                                                            {
                                                                using (SQLiteCommand Plugin_DB_Command = new SQLiteCommand("UPDATE Commands SET AdminActions=IFNULL(AdminActions, 0) + 1 WHERE (Command_ID=@Command_ID AND Match_ID=@Match_ID) ", Plugin_DB))
                                                                {
                                                                    Plugin_DB_Command.Parameters.AddWithValue("@Command_ID", messageToProcess.Command_ID);
                                                                    Plugin_DB_Command.Parameters.AddWithValue("@Match_ID", PluginDB_MatchID);
                                                                    Plugin_DB_Command.ExecuteNonQuery();
                                                                }
                                                            }
                                                            Plugin_DB.Close();
                                                        }

                                                        messageToProcess.sentToSEinTheCurrentSession = true;
                                                    }
                                                    else
                                                    {
                                                        // A failed send with a positive ID goes back to 0,
                                                        // so it is retried on a later pass with the same
                                                        // number because the last-sent ID did not move. A -1
                                                        // is written to the database instead and never
                                                        // retried.
                                                        if (messageToProcess.SE_ID != -1)
                                                        {
                                                            Server_Logger.Info("SE_Thread: not successfull " + JsonConvert.SerializeObject(messageToProcess.IA_Message));
                                                            messageToProcess.SE_ID = 0;
                                                        }

                                                        if (messageToProcess.SE_ID == -1)
                                                        {
                                                            using (SQLiteConnection Plugin_DB = new SQLiteConnection(Plugin_DB_ConnectionString))
                                                            {
                                                                Plugin_DB.Open();
                                                                using (SQLiteCommand Plugin_DB_Command = new SQLiteCommand("UPDATE Commands SET SE_ID=@SE_ID WHERE (Command_ID=@Command_ID AND Match_ID=@Match_ID AND SE_ID=0)", Plugin_DB))
                                                                {
                                                                    Plugin_DB_Command.Parameters.AddWithValue("@SE_ID", messageToProcess.SE_ID);
                                                                    Plugin_DB_Command.Parameters.AddWithValue("@Command_ID", messageToProcess.Command_ID);
                                                                    Plugin_DB_Command.Parameters.AddWithValue("@Match_ID", PluginDB_MatchID);
                                                                    Plugin_DB_Command.ExecuteNonQuery();
                                                                }
                                                                Plugin_DB.Close();
                                                            }

                                                            messageToProcess.sentToSEinTheCurrentSession = true;
                                                        }
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                //messages not to be sent to SE, invalid data
                                                messageToProcess.SE_ID = -1;
                                                // Unsupported types are marked -1 only in memory;
                                                // their database row is not changed here.
                                                messageToProcess.sentToSEinTheCurrentSession = true;
                                            }
                                        }
                                        else
                                        {
                                            // With nothing pending, the status is reported as
                                            // updated once. previous_queuecount is reset so the
                                            // next pending message reports syncing again.
                                            if (SE_Thread_QueueStatus != FeedStatus.updated)
                                            {
                                                updateFeedStatus(FeedType.WEBCAST, FeedStatus.updated, 0, 0);
                                                previous_queuecount = 0;
                                                SE_Thread_QueueStatus = FeedStatus.updated;
                                            }
                                        }
                                    }
                                }
                            }
                            catch(Exception ex)
                            {
                                Server_Logger.Error("SE_Thread: " + ex.ToString());
                            }
    
                        }
                        else
                        {
                            // Reached when the library is not fully connected or a reset was
                            // requested. The old client is closed, with retries every 10 ms until
                            // cancellation. If closing throws, the library is force-cleaned before
                            // reopening with the saved game key.
                            Server_Logger.Info("SE_Thread - Connecting");
                            if (SE_Thread_QueueStatus != FeedStatus.loading)
                            {
                                updateFeedStatus(FeedType.WEBCAST, FeedStatus.loading, 0, 0);
                                SE_Thread_QueueStatus = FeedStatus.loading;
                            }

                            bool exceptionOnClosing = false;
                            try
                            {
                                while (!SE_PublishAPI_library.LiveStreamClient_Close(false))
                                {
                                    Thread.Sleep(10);
                                    if (Token.IsCancellationRequested)
                                        break;
                                }
                            }
                            catch (Exception e)
                            {
                                exceptionOnClosing = true;
                                Server_Logger.Error("SE_Thread - Error while closing previous connections: " + e.Message);
                            }

                            if (exceptionOnClosing)
                            {
                                SE_PublishAPI_library.forceCleanup();
                            }

                            SE_PublishAPI_library.LiveStreamClient_Open(gamekey);

                            Stopwatch Timeout = new Stopwatch();
                            Timeout.Start();
                            while (!SE_PublishAPI_library.isCompletlyConnected())
                            {
                                Thread.Sleep(10);
                                // Waits up to 70 seconds for the new connection; cancellation ends
                                // the wait early.
                                if (Token.IsCancellationRequested || Timeout.ElapsedMilliseconds > 70000)
                                {
                                    break;
                                }
                            }
                            Timeout.Stop();
                            // Cleared whatever the outcome; if the link is still down, the next
                            // pass lands in this branch again.
                            resetConnection = false;

                            if (!SE_PublishAPI_library.isCompletlyConnected())
                                Server_Logger.Info("SE_Thread - Not Connected");
                            else
                                Server_Logger.Info("SE_Thread - Connected");
                        }
                    }
                }

                // The 10 ms pause on every pass limits how fast the loop polls.
                Thread.Sleep(10);
            }
            Server_Logger.Info("SE_Thread - Canceled");
        }

        /// <summary>
        /// Returns null unless the Action is a gameSet start, with exact case-sensitive
        /// comparisons. For a set start it returns the libero information stored for that set of
        /// ServerPluginMatch.
        /// </summary>
        private static List<string> getAdditionalQualifiers(DataObjects.Action action)
        {
            if ((action.actionType != "gameSet") ||
                (action.subType != "start")
                )
                return null;

            return PlugIn_DB_Library.getLiberoInformationFromDB(ServerPluginMatch
                                    , action.gameSet);
        }

        /// <summary>
        /// Returns every row of the match at or above the given ID to pending with zeroed counters,
        /// then reloads the match through DBManager. Any exception is logged as fatal and the
        /// process exits with code -1.
        /// </summary>
        private static void PluginDB_ResetSEMessagesForResending(int matchID, int requested_SE_id)
        {
            try
            {
                using (SQLiteConnection Plugin_DB = new SQLiteConnection(Plugin_DB_ConnectionString))
                {
                    Plugin_DB.Open();
                    using (SQLiteCommand Plugin_DB_Command = new SQLiteCommand("UPDATE Commands SET SE_ID=0, SportActions=0, AdminActions=0 WHERE Match_ID=@Match_ID AND SE_ID >=@SE_ID", Plugin_DB))
                    {
                        Plugin_DB_Command.Parameters.AddWithValue("@Match_ID", matchID);
                        Plugin_DB_Command.Parameters.AddWithValue("@SE_ID", requested_SE_id);
                        Plugin_DB_Command.ExecuteNonQuery();
                    }
                    Plugin_DB.Close();
                }

                Code.DBManager.getInstance().updateFrom_Database(matchID);
            }
            catch (Exception e)
            {
                Server_Logger.Fatal("PluginDB_ResetSEMessagesForResending - RMC: " + e.ToString());
                Environment.Exit(-1);
            }
        }

        /// <summary>
        /// Clears each update flag on ServerPluginMatch, but only status and team changes enqueue a
        /// message. The status goes with _IAV_ID and -1; the teams built by setIaTeams go with 0
        /// and _SE_ID. The other flags are cleared without sending anything, and a null match does
        /// nothing.
        /// </summary>
        private static void sendModifiedClassesToFeeds(int _commandID, int _IAV_ID,
            int _SE_ID)
        {
            if (ServerPluginMatch != null)
            {
                if (ServerPluginMatch.MatchInfoToUpdate)
                {
                    ServerPluginMatch.MatchInfoToUpdate = false;
                }

                if (ServerPluginMatch.SummaryToUpdate)
                {
                    ServerPluginMatch.SummaryToUpdate = false;
                }

                if (ServerPluginMatch.StatusToUpdate)
                {
                    PLG_MessageEnqueMemory(_commandID, ServerPluginMatch.matchstatus,
                        _IAV_ID, -1);
                    ServerPluginMatch.StatusToUpdate = false;
                }

                if (ServerPluginMatch.OfficialsToUpdate)
                {
                    ServerPluginMatch.OfficialsToUpdate = false;
                }

                if (ServerPluginMatch.SetupToUpdate)
                {
                    ServerPluginMatch.SetupToUpdate = false;
                }

                if (ServerPluginMatch.TeamsToUpdate)
                {
                    PLG_MessageEnqueMemory(_commandID,
                        setIaTeams(ServerPluginMatch), 0, _SE_ID);
                    ServerPluginMatch.TeamsToUpdate = false;
                }
            }
        }
        private static string GetLocalIpAddress()
        {
            // Always returns the IPv4 loopback address, 127.0.0.1.
            return IPAddress.Loopback.ToString();
        }

        /// <summary>
        /// Announces the server as off, stops the sender thread before the server itself, and only
        /// then tells LiveStats the server stopped.
        /// </summary>
        private static void Stop_IAServer()
        {
            Send_IA_Server_Status(false, "");
            Stop_IAV_Thread();
            StopIAServer();
            Send_StopIAServer_ToLS();
        }

        private static void Start_IAServer()
        {
            // The order matters: the database is initialised and the in-memory messages are reset
            // before the server connection and its thread start. A sender left running by an
            // earlier start is stopped first, so only one sender feeds the server.
            Stop_IAV_Thread();
            PluginDB_INIT();
            Server_Logger.Info("DB Connection SET");
            PluginDB_ResetIAVMessagesInMemory();
            Server_Logger.Info("InArenaServer Messages RESET");
            Server_Logger.Info("InArenaServer Thread STARTED");
            ConnectPluginTo_IAServer();
            Server_Logger.Info("Requested connection to InArenaServer");
            Start_IAV_Thread();
        }
        #endregion Plugin Manager
    }
}
