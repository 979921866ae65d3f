/*
 * Turns one command about a match action (create, post-create, update or delete) into changes to
 * the in-memory list ServerPlugin_ActionList, box-score and play-by-play recalculations, and
 * messages enqueued through PLG_MessageEnqueMemory, then calls sendModifiedClassesToFeeds. Updates
 * and deletes find their target with FindLast on the action number and also touch linked entries:
 * the next number after a substitution, a run of following numbers after period markers, and, for
 * deletes, three entries offset by PlugIn_DB_Library.RELATED_ACTION_BASE. When nothing matches,
 * NOP placeholder actions are enqueued instead: one for a create, or for a delete as many as
 * getSentSportActionCount reads from the Commands table in SQLite. IAV_Thread runs separately,
 * taking unsent messages from Plugin_Messages in list order, stamping each with a rising ID and
 * sending it as JSON. getSentSportActionCount and IAV_Thread both lock Plugin_Messages, so the
 * database query holds up sending while it runs.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Data;
using System.Linq;
using RestSharp;
using System.Threading;
using Code;

using Objects;
using System.Runtime.Serialization.Json;

using SimpleTCP;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using System.Data.SQLite;

namespace InArenaPlugin
{
    partial class InArenaPlugin
    {
        // Processes new, deleted, or updated actions in ElvitraInArena plugin
        private static void PLG_ProcessNewAction(int matchID, int actionNumber, int operation, int _commandID, int _IAV_ID, int _SE_ID, bool IsLoadingArchive = false)
        {
            // ActionFound becomes true once createAction yields at least one action, and it
            // decides whether the create path sends a NOP placeholder. actionDesc keeps the text
            // of the last action described, so the catch handlers can name the action that was
            // being processed when an exception occurred.
            bool ActionFound = false;
            String actionDesc = "";

            // An exception that escapes the cases is logged as fatal by the outer handler, and
            // sendModifiedClassesToFeeds is then skipped for this call.
            try
            {
                // OPERATION_CREATE and OPERATION_CREATE_POST share one path; the only difference
                // is that the post form stamps inserted with the action's timeActual.
                switch (operation)
                {
                    case OPERATION_CREATE:
                    case OPERATION_CREATE_POST:
                        // Starts as an empty list, so if createAction throws, the loop below runs
                        // zero times and the NOP branch still handles the command.
                        List<DataObjects.Action> actions = new List<DataObjects.Action>();

                        // Record the new or updated action in our local list
                        try
                        {
                            // createAction may return several actions for one action number, and
                            // each one is listed, enqueued and scored on its own below.
                            actions = DB_library.createAction(matchID, actionNumber, operation, ServerPluginMatch, ProcessVerbose);
                        }
                        catch (Exception ex)
                        {
                            // The failure is only logged, and processing carries on with the empty
                            // list.
                            Server_Logger.Fatal("processNewAction #1: " + ex.ToString());
                        }

                        try
                        {
                            foreach (var action in actions)
                            {
                                ActionFound = true;


                                // While an archive is being loaded, actions are still listed and
                                // enqueued, but they are flagged so they are not forwarded to
                                // clients.
                                action.forwardToClients = !IsLoadingArchive;
                                if (operation == OPERATION_CREATE_POST)
                                {
                                    action.inserted = action.timeActual;
                                }

                                // Added before enqueuing, so later UPDATE or DELETE commands for
                                // this number can find it with FindLast.
                                ServerPlugin_ActionList.Add(action);

                                // Builds the log text as "(number) type:subType [qualifiers ] set
                                // : score1 - score2", with a space after each qualifier, for
                                // example "(12) shot:jump [a b ] 2 : 10 - 8".
                                actionDesc = "(" + action.actionNumber.ToString() + ") " + action.actionType + ":" + action.subType + " [";
                                foreach (string qu in action.qualifiers)
                                {
                                    actionDesc = actionDesc + qu + " ";
                                }
                                actionDesc = actionDesc + "] " + action.gameSet.ToString() + " : " + action.score1 + " - " + action.score2;
                                if (ProcessVerbose == true) Server_Logger.Info("CREATE - " + actionDesc);

                                // Enque packet
                                PLG_MessageEnqueMemory(_commandID, action, _IAV_ID, _SE_ID);

                                // actionType is upper-cased before Enum.IsDefined, which compares
                                // against the enum names case-sensitively; matching sport types
                                // are passed to the box-score and play-by-play calculation as an
                                // INSERT.
                                if (Enum.IsDefined(typeof(DataObjects.SportActionType), action.actionType.ToUpper()) == true)
                                {
#                                   pragma warning disable CS0612 
                                    calculateMatchBoxScoreAndPBP(action, DataObjects.PBP_Action_ProcessingType.INSERT);
#                                   pragma warning restore CS0612 
                                }

                                // Administrative actions also enqueue the current match status,
                                // passing -1 in place of the _SE_ID.
                                if (Enum.IsDefined(typeof(DataObjects.AdministrativeActionType), action.actionType.ToUpper()) == true)
                                {
                                    // Caution attention
                                    PLG_MessageEnqueMemory(_commandID, ServerPluginMatch.matchstatus, _IAV_ID, -1);
                                }
                            }

                            // When createAction returned nothing or failed, and the command
                            // carries an _SE_ID above zero, a single NOP action is enqueued so the
                            // command still produces one message.
                            if (ActionFound == false && _SE_ID > 0)
                            {
                                if (ProcessVerbose == true) Server_Logger.Info("## FAKE_ACTION INSERTION " + actionNumber.ToString());

                                DataObjects.Action FakeAction = new DataObjects.Action();

                                FakeAction.type = DataObjects.MessageType.action;
                                FakeAction.success = DataObjects.Success.Y;
                                FakeAction.score1 = "0";
                                FakeAction.score2 = "0";

                                // With a non-positive action number, actionNumber keeps the Action
                                // object's default value.
                                if (actionNumber > 0)
                                {
                                    FakeAction.actionNumber = actionNumber;
                                }

                                // IAV_Thread recognises this NOP marker and swaps it for an empty
                                // actionType just before sending.
                                FakeAction.actionType = "NOP";

                                PLG_MessageEnqueMemory(_commandID, FakeAction, _IAV_ID, _SE_ID);
                            }

                        }
                        catch (Exception ex)
                        {
                            // actionDesc here names the last action described before the failure,
                            // or is empty if none was described.
                            Server_Logger.Fatal("processNewAction #2: on: " + actionDesc + ", " + ex.ToString());
                        }
                        break;

                    // An update removes the stored action's current contribution (and that of
                    // actions linked to it) from the box score, then rebuilds the action from the
                    // database and inserts the new version.
                    case OPERATION_UPDATE:

                        // The existence check runs under the Matches_Codes lock, which is the same
                        // lock taken around the subs-remaining updates below.
                        lock (LS_DBManager.Matches_Codes)
                        {
                            if (DB_library.doActionStillExists(matchID, actionNumber) == false)
                            {
                                if (ProcessVerbose == true) Server_Logger.Info("Requested: OPERATION_UPDATE " + actionNumber.ToString() + " but the action doesn't exists anymore");
                                // This break leaves the switch, so sendModifiedClassesToFeeds at
                                // the end still runs for this command.
                                break;
                            }
                        }

                        // Mark the existing PBP as deleted with subset updates
                        DataObjects.Action updatedAction = ServerPlugin_ActionList.FindLast(x => x.actionNumber == actionNumber);
                        // Holds the message ID of the version being replaced. It stays 0 when no
                        // live stored version was found, and it is copied into origMessageId of
                        // each rebuilt action.
                        int delete_MessageIdOrigin = 0;
                        // Only an entry not yet deleted (deleted still DateTime.MinValue) is
                        // backed out. On this path the stored entry is not stamped as deleted;
                        // only its box-score contribution is removed.
                        if (updatedAction != null && updatedAction.deleted == DateTime.MinValue)
                        {
                            actionDesc = "(" + updatedAction.actionNumber.ToString() + ") " + updatedAction.actionType + ":" + updatedAction.subType + " [";
                            foreach (string qu in updatedAction.qualifiers)
                            {
                                actionDesc = actionDesc + qu + " ";
                            }
                            actionDesc = actionDesc + "] " + updatedAction.gameSet.ToString() + ":" + updatedAction.score1 + " - " + updatedAction.score2;

                            if (ProcessVerbose == true) Server_Logger.Info("UPDATE (DELETE Op#1) - " + actionDesc);

                            // Saved so the rebuilt versions can point back at the message they
                            // replace.
                            delete_MessageIdOrigin = updatedAction.messageId;

#                           pragma warning disable CS0612
                            calculateMatchBoxScoreAndPBP(updatedAction, DataObjects.PBP_Action_ProcessingType.DELETE);
#                           pragma warning restore CS0612

                            // Post process if we deleted a substitution
                            if (updatedAction.actionType.ToUpper().Equals(DataObjects.SportActionType.substitution.ToString()) == true)
                            {
                                // The entry at actionNumber + 1 is treated as the substitution's
                                // partner and is backed out as well. If that entry is missing,
                                // only the subs-remaining update runs.
                                updatedAction = ServerPlugin_ActionList.FindLast(x => x.actionNumber == actionNumber + 1);
                                if (updatedAction != null)
                                {
                                    actionDesc = "(" + updatedAction.actionNumber.ToString() + ") " + updatedAction.actionType + ":" + updatedAction.subType + " [";
                                    foreach (string qu in updatedAction.qualifiers)
                                    {
                                        actionDesc = actionDesc + qu + " ";
                                    }
                                    actionDesc = actionDesc + "] " + updatedAction.gameSet.ToString() + ":" + updatedAction.score1 + " - " + updatedAction.score2;

                                    if (ProcessVerbose == true) Server_Logger.Info("UPDATE (DELETE Op#1) - " + actionDesc);

                                    calculateMatchBoxScoreAndPBP(updatedAction, DataObjects.PBP_Action_ProcessingType.DELETE);

                                    // Update subs remaining that Genius sent us
                                }

                                lock (LS_DBManager.Matches_Codes)
                                {
                                    // Subs remaining are recomputed from the last Matches_Codes
                                    // row whose ActionNumber string equals this action number;
                                    // nothing happens if no row matches.
                                    Matches_Codes_Row row = LS_DBManager.Matches_Codes.LastOrDefault(x => x.ActionNumber == actionNumber.ToString());
                                    if (row != null)
                                        DB_library.updateSubsRemaining(row, ServerPluginMatch);
                                }

                            }

                            // To fill the pbp_deleted with the relateds messages
                            else if (updatedAction.actionType.ToUpper().Equals(DataObjects.SportActionType.period_end.ToString()) == true)
                            {
                                // For period_end, the entries after it, up to numTypeActions - 1
                                // of them, are backed out too. For example, a count of 3 for
                                // action 40 covers 41 and 42, and a count of 1 covers none.
                                int numTypeActions = getSentSportActionCount(matchID, actionNumber);
                                for (int relatedSportActions = actionNumber + 1; relatedSportActions <= (actionNumber + numTypeActions - 1); relatedSportActions++)
                                {
                                    // Each related number is fetched with FindLast, and numbers
                                    // with no stored entry are skipped.
                                    updatedAction = ServerPlugin_ActionList.FindLast(x => x.actionNumber == relatedSportActions);
                                    if (updatedAction != null)
                                    {
                                        actionDesc = "(" + updatedAction.actionNumber.ToString() + ") " + updatedAction.actionType + ":" + updatedAction.subType + " [";
                                        foreach (string qu in updatedAction.qualifiers)
                                        {
                                            actionDesc = actionDesc + qu + " ";
                                        }
                                        actionDesc = actionDesc + "] " + updatedAction.gameSet.ToString() + ":" + updatedAction.score1 + " - " + updatedAction.score2;

                                        if (ProcessVerbose == true) Server_Logger.Info("UPDATE (DELETE Op#1) - " + actionDesc);
                                        calculateMatchBoxScoreAndPBP(updatedAction, DataObjects.PBP_Action_ProcessingType.DELETE);
                                    }
                                }
                            }


                        }

                        // Recreate (part) of the updated action object
                        List<DataObjects.Action> actionsNewUpdated = DB_library.createAction(matchID, actionNumber, operation, ServerPluginMatch, ProcessVerbose);

                        // This createAction call has no try of its own, so a failure jumps to the
                        // outer handler and skips sendModifiedClassesToFeeds. Each rebuilt action
                        // is stamped as an edit: edited takes timeActual, inserted is cleared,
                        // origMessageId points at the replaced message, and it is forwarded to
                        // clients regardless of IsLoadingArchive.
                        if (actionsNewUpdated != null)
                        {
                            foreach (var action in actionsNewUpdated)
                            {

                                actionDesc = "(" + action.actionNumber.ToString() + ") " + action.actionType + ":" + action.subType + " [";
                                foreach (string qu in action.qualifiers)
                                {
                                    actionDesc = actionDesc + qu + " ";
                                }
                                actionDesc = actionDesc + "] " + action.gameSet.ToString() + ":" + action.score1 + " - " + action.score2;
                                if (ProcessVerbose == true) Server_Logger.Info("UPDATE (CREATE Op#2) - " + actionDesc);

                                action.edited = action.timeActual;
                                action.inserted = DateTime.MinValue;
                                action.origMessageId = delete_MessageIdOrigin; 
                                action.forwardToClients = true;

                                // The new version is appended after the old one, so later FindLast
                                // lookups for this number return the new version.
                                ServerPlugin_ActionList.Add(action);

                                // Enqueued with the caller's IDs before the box score is
                                // recalculated for the new version.
                                PLG_MessageEnqueMemory(_commandID, action, _IAV_ID, _SE_ID);

                                if (Enum.IsDefined(typeof(DataObjects.SportActionType), action.actionType.ToUpper()) == true)
                                {
#                                   pragma warning disable CS0612
                                    calculateMatchBoxScoreAndPBP(action, DataObjects.PBP_Action_ProcessingType.INSERT);
#                                   pragma warning restore CS0612
                                }

                                if (Enum.IsDefined(typeof(DataObjects.AdministrativeActionType), action.actionType.ToUpper()) == true)
                                {
                                    // Caution attention
                                    PLG_MessageEnqueMemory(_commandID, ServerPluginMatch.matchstatus, _IAV_ID, -1);
                                }
                            }

                        }

                        break;


                    // A delete stamps the stored entry and its linked entries as deleted, removes
                    // them from the box score, and enqueues each one as a deletion message. If no
                    // live entry is stored, NOP placeholders are sent instead.
                    case OPERATION_DELETE:

                        if (ProcessVerbose == true) Server_Logger.Info("OPERATION_DELETE " + actionNumber.ToString());

                        // FindLast returns the newest version, which after an update is the
                        // rebuilt entry.
                        DataObjects.Action existingAction = ServerPlugin_ActionList.FindLast(x => x.actionNumber == actionNumber);
                        if (existingAction != null && existingAction.deleted == DateTime.MinValue)
                        {
                            // The count is read before any message for this delete is enqueued. It
                            // is used only by the period branches below.
                            int numTypeActions = getSentSportActionCount(matchID, actionNumber);

                            actionDesc = "(" + existingAction.actionNumber.ToString() + ") " + existingAction.actionType + ":" + existingAction.subType + " [";
                            foreach (string qu in existingAction.qualifiers)
                            {
                                actionDesc = actionDesc + qu + " ";
                            }
                            actionDesc = actionDesc + "] " + existingAction.gameSet.ToString() + ":" + existingAction.score1 + " - " + existingAction.score2;

                            if (ProcessVerbose == true) Server_Logger.Info("DELETE - " + actionDesc);

                            // A deleted entry keeps its own message ID in origMessageId and has
                            // inserted cleared. Setting deleted to the current UTC time also stops
                            // a later delete or update from matching it again.
                            existingAction.origMessageId = existingAction.messageId;
                            existingAction.deleted = DateTime.UtcNow;
                            existingAction.inserted = DateTime.MinValue;

                            calculateMatchBoxScoreAndPBP(existingAction, DataObjects.PBP_Action_ProcessingType.DELETE);

                            PLG_MessageEnqueMemory(_commandID, existingAction, _IAV_ID, _SE_ID);

                            // Post process if we deleted a substitution
                            if (existingAction.actionType.ToUpper().Equals(DataObjects.SportActionType.substitution.ToString()) == true)
                            {

                                // The deleted substitution is kept in exits because existingAction
                                // is reused for the partner and may become null.
                                DataObjects.Action exits = existingAction;
                                existingAction = ServerPlugin_ActionList.FindLast(x => x.actionNumber == actionNumber + 1);
                                if (existingAction != null)
                                {

                                    // The partner gets the same deletion stamps, box-score removal
                                    // and deletion message as the substitution itself.
                                    existingAction.origMessageId = existingAction.messageId;
                                    existingAction.deleted = DateTime.UtcNow;
                                    existingAction.inserted = DateTime.MinValue;

                                    actionDesc = "(" + existingAction.actionNumber.ToString() + ") " + existingAction.actionType + ":" + existingAction.subType + " [";
                                    foreach (string qu in existingAction.qualifiers)
                                    {
                                        actionDesc = actionDesc + qu + " ";
                                    }
                                    actionDesc = actionDesc + "] " + existingAction.gameSet.ToString() + ":" + existingAction.score1 + " - " + existingAction.score2;

                                    if (ProcessVerbose == true) Server_Logger.Info("DELETE - " + actionDesc);
                                    calculateMatchBoxScoreAndPBP(existingAction, DataObjects.PBP_Action_ProcessingType.DELETE);

                                    PLG_MessageEnqueMemory(_commandID, existingAction, _IAV_ID, _SE_ID);
                                }


                                lock (LS_DBManager.Matches_Codes)
                                {
                                    // gameSet and teamNumber come from the deleted action itself, as
                                    // its partner at actionNumber + 1 may be missing (null).
                                    DB_library.updateSubsRemainingFromDelete(matchID, actionNumber, ServerPluginMatch, exits.gameSet, exits.teamNumber);
                                }

                            }

                            // To fill the pbp_deleted with more typeactions
                            else if (existingAction.actionType.ToUpper().Equals(DataObjects.SportActionType.period_start.ToString()) == true)
                            {

                                // For period_start, only the first_half subtype removes the
                                // following actions; any other subtype deletes just the entry
                                // itself.
                                if (existingAction.subType.ToUpper().Equals(DataObjects.SportActionSubType.first_half.ToString()) == true)
                                {
                                    // Covers actionNumber + 1 through actionNumber +
                                    // numTypeActions - 1. For example, 3 sport actions sent for
                                    // action 10 delete entries 11 and 12.
                                    for (int relatedSportActions = actionNumber + 1; relatedSportActions <= (actionNumber + numTypeActions - 1); relatedSportActions++)
                                    {
                                        existingAction = ServerPlugin_ActionList.FindLast(x => x.actionNumber == relatedSportActions);
                                        if (existingAction != null)
                                        {

                                            existingAction.origMessageId = existingAction.messageId;
                                            existingAction.deleted = DateTime.UtcNow;
                                            existingAction.inserted = DateTime.MinValue;

                                            actionDesc = "(" + existingAction.actionNumber.ToString() + ") " + existingAction.actionType + ":" + existingAction.subType + " [";
                                            foreach (string qu in existingAction.qualifiers)
                                            {
                                                actionDesc = actionDesc + qu + " ";
                                            }
                                            actionDesc = actionDesc + "] " + existingAction.gameSet.ToString() + ":" + existingAction.score1 + " - " + existingAction.score2;

                                            if (ProcessVerbose == true) Server_Logger.Info("DELETE - " + actionDesc);
                                            calculateMatchBoxScoreAndPBP(existingAction, DataObjects.PBP_Action_ProcessingType.DELETE);

                                            PLG_MessageEnqueMemory(_commandID, existingAction, _IAV_ID, _SE_ID);


                                        }
                                    }
                                }
                            }
                            else if (existingAction.actionType.ToUpper().Equals(DataObjects.SportActionType.period_end.ToString()) == true)
                            {
                                // The same range rule as for first_half applies to period_end,
                                // whatever its subtype.
                                for (int relatedSportActions = actionNumber + 1; relatedSportActions <= (actionNumber + numTypeActions - 1); relatedSportActions++)
                                {
                                    existingAction = ServerPlugin_ActionList.FindLast(x => x.actionNumber == relatedSportActions);
                                    if (existingAction != null)
                                    {

                                        existingAction.origMessageId = existingAction.messageId;
                                        existingAction.deleted = DateTime.UtcNow;
                                        existingAction.inserted = DateTime.MinValue;

                                        actionDesc = "(" + existingAction.actionNumber.ToString() + ") " + existingAction.actionType + ":" + existingAction.subType + " [";
                                        foreach (string qu in existingAction.qualifiers)
                                        {
                                            actionDesc = actionDesc + qu + " ";
                                        }
                                        actionDesc = actionDesc + "] " + existingAction.gameSet.ToString() + ":" + existingAction.score1 + " - " + existingAction.score2;

                                        if (ProcessVerbose == true) Server_Logger.Info("DELETE - " + actionDesc);
                                        calculateMatchBoxScoreAndPBP(existingAction, DataObjects.PBP_Action_ProcessingType.DELETE);

                                        PLG_MessageEnqueMemory(_commandID, existingAction, _IAV_ID, _SE_ID);


                                    }
                                }
                            }

                            // Remove MatchStatus+Ball_position if they are the lasts sent
                            DataObjects.Action ball_position = ServerPlugin_ActionList.FindLast(x => x.actionNumber == PlugIn_DB_Library.RELATED_ACTION_BASE + actionNumber);
                            // The entries at RELATED_ACTION_BASE + actionNumber, + 1 and + 2 are
                            // stamped as deleted and enqueued, but unlike the entries above they
                            // are not passed to calculateMatchBoxScoreAndPBP. These lookups use
                            // actionNumber, so reassigning existingAction earlier does not affect
                            // them.
                            if (ball_position != null)
                            {
                                ball_position.origMessageId = ball_position.messageId;
                                ball_position.deleted = DateTime.UtcNow;
                                ball_position.inserted = DateTime.MinValue;


                                actionDesc = "(" + ball_position.actionNumber.ToString() + ") " + ball_position.actionType + ":" + ball_position.subType + " [";
                                foreach (string qu in ball_position.qualifiers)
                                {
                                    actionDesc = actionDesc + qu + " ";
                                }
                                actionDesc = actionDesc + "] " + ball_position.gameSet.ToString() + ":" + ball_position.score1 + " - " + ball_position.score2;

                                if (ProcessVerbose == true) Server_Logger.Info("DELETE - " + actionDesc);
                                PLG_MessageEnqueMemory(_commandID, ball_position, _IAV_ID, _SE_ID);
                            }

                            DataObjects.Action match_action = ServerPlugin_ActionList.FindLast(x => x.actionNumber == PlugIn_DB_Library.RELATED_ACTION_BASE + actionNumber + 1);
                            if (match_action != null)
                            {
                                match_action.origMessageId = match_action.messageId;
                                match_action.deleted = DateTime.UtcNow;
                                match_action.inserted = DateTime.MinValue;

                                actionDesc = "(" + match_action.actionNumber.ToString() + ") " + match_action.actionType + ":" + match_action.subType + " [";
                                foreach (string qu in match_action.qualifiers)
                                {
                                    actionDesc = actionDesc + qu + " ";
                                }
                                actionDesc = actionDesc + "] " + match_action.gameSet.ToString() + ":" + match_action.score1 + " - " + match_action.score2;

                                if (ProcessVerbose == true) Server_Logger.Info("DELETE - " + actionDesc);
                                PLG_MessageEnqueMemory(_commandID, match_action, _IAV_ID, _SE_ID);
                            }


                            DataObjects.Action match_action_ball_position = ServerPlugin_ActionList.FindLast(x => x.actionNumber == PlugIn_DB_Library.RELATED_ACTION_BASE + actionNumber + 2);
                            if (match_action_ball_position != null)
                            {
                                match_action_ball_position.origMessageId = match_action_ball_position.messageId;
                                match_action_ball_position.deleted = DateTime.UtcNow;
                                match_action_ball_position.inserted = DateTime.MinValue;

                                actionDesc = "(" + match_action_ball_position.actionNumber.ToString() + ") " + match_action_ball_position.actionType + ":" + match_action_ball_position.subType + " [";
                                foreach (string qu in match_action_ball_position.qualifiers)
                                {
                                    actionDesc = actionDesc + qu + " ";
                                }
                                actionDesc = actionDesc + "] " + match_action_ball_position.gameSet.ToString() + ":" + match_action_ball_position.score1 + " - " + match_action_ball_position.score2;

                                if (ProcessVerbose == true) Server_Logger.Info("DELETE - " + actionDesc);
                                PLG_MessageEnqueMemory(_commandID, match_action_ball_position, _IAV_ID, _SE_ID);
                            }
                        }
                        else
                        {

                            // We have not this action (insertion) and we must send the same number of FAKE packets

                            int numTypeActions = getSentSportActionCount(matchID, actionNumber);

                            // With no live stored action, numTypeActions NOP deletions are
                            // enqueued, numbered upward from actionNumber; a count of 3 for action
                            // 70 gives 70, 71 and 72. Because getSentSportActionCount never
                            // returns less than 1, at least one is sent.
                            if (ProcessVerbose == true) Server_Logger.Info("## FAKE_ACTION DELETETION (# " + numTypeActions.ToString() + ") AN: " + actionNumber.ToString());

                            for (int count = 0, step = 0; count < numTypeActions; count++)
                            {

                                DataObjects.Action FakeAction = new DataObjects.Action();

                                FakeAction.type = DataObjects.MessageType.action;
                                FakeAction.success = DataObjects.Success.Y;
                                FakeAction.score1 = "0";
                                FakeAction.score2 = "0";

                                FakeAction.deleted = DateTime.UtcNow;

                                if (actionNumber > 0)
                                {
                                    // step advances together with count, so the placeholder
                                    // numbers run consecutively from actionNumber.
                                    FakeAction.actionNumber = actionNumber + step;
                                }

                                FakeAction.actionType = "NOP";

                                if (ProcessVerbose == true) Server_Logger.Info("## FAKE_ACTION : " + FakeAction.actionNumber.ToString());

                                PLG_MessageEnqueMemory(_commandID, FakeAction, _IAV_ID, _SE_ID);

                                step++;
                            }
                        }

                        break;

                }

                // Runs after every operation, including an UPDATE that stopped early because the
                // action no longer exists.
                sendModifiedClassesToFeeds(_commandID, _IAV_ID, _SE_ID);

            }
            catch (Exception ex)
            {
                Server_Logger.Fatal("processNewAction: " + ex.ToString());
            }
        }

        /// <summary>
        /// Finds the last queued Action message with this action number, then reads the
        /// SportActions column of the Commands row for that message's Command_ID in this match. The
        /// result is at least 1: it is 1 when no such message or row exists, and a stored 0 or
        /// negative value is raised to 1. The Plugin_Messages lock is held across the SQLite query,
        /// so IAV_Thread, which takes the same lock, waits meanwhile.
        /// </summary>
        private static int getSentSportActionCount(int matchID, int actionNumber)
        {
            int SportActions_Size = 1;

            lock (Plugin_Messages)
            {
                Plugin_Message myMessage = Plugin_Messages.LastOrDefault(x => x.IA_Message is DataObjects.Action && ((DataObjects.Action)x.IA_Message).actionNumber == actionNumber);

                if (myMessage != null)
                {
                    using (SQLiteConnection sLiconnection = new SQLiteConnection(Plugin_DB_ConnectionString))
                    {
                        sLiconnection.Open();

                        using (SQLiteCommand cmd = new SQLiteCommand("SELECT SportActions, AdminActions FROM Commands WHERE (Match_ID=@Match_ID AND Command_ID = @Command_ID) ORDER BY Command_ID DESC LIMIT 1", sLiconnection))
                        {
                            // Match and command IDs are bound as parameters rather than placed in
                            // the SQL text.
                            cmd.Parameters.AddWithValue("@Match_ID", matchID);
                            cmd.Parameters.AddWithValue("@Command_ID", myMessage.Command_ID);

                            using (SQLiteDataReader sldr = cmd.ExecuteReader())
                            {
                                if (sldr.Read()) // We already have it
                                {
                                    SportActions_Size = Convert.ToInt32(sldr["SportActions"]);
                                }
                            }
                        }

                        sLiconnection.Close();
                    }
                }
            }

            return Math.Max(SportActions_Size, 1);
        }

        // IA Verifica
        private static void IAV_Thread(CancellationToken Token)
        {
            // Runs until it is cancelled, or until the server turns inactive while a message is
            // waiting, and sends at most one queued message per pass. Snapshot_Last_Status records
            // the last status reported, so updateFeedStatus is called only when the state switches
            // between Feeding and Polling.
            Server_Logger.Info("IAV_Thread - ENTER");

            DataObjects.FeedStatus Snapshot_Last_Status = DataObjects.FeedStatus.Starting;
            // Number of unsent messages, reported together with the Feeding status.
            int preQueuedForSend = 0;
            updateFeedStatus(DataObjects.FeedType.Verification, DataObjects.FeedStatus.Starting, 0, 0);

            while (true)
            {
                // On cancellation, the verification feed is reported as Error before the thread
                // returns.
                if (Token.IsCancellationRequested == true)  // Allow app to be cancelled
                {
                    Server_Logger.Info("IAV_Thread - Cancelled");
                    updateFeedStatus(DataObjects.FeedType.Verification, DataObjects.FeedStatus.Error, 0, 0);
                    return;
                }

                // While the server is inactive, the loop only idles through the sleep at the
                // bottom.
                if (IAServer_IsActive == true)
                {
                    try
                    {
                        // While the execution thread reports Processing, verification sending pauses
                        // in 10 ms steps, so the two feeds never push at the same time.
                        if (get_set_executionThreadStatus(0, DataObjects.FeedStatus.Initializing) == DataObjects.FeedStatus.Processing)
                        {
                            Thread.Sleep(10);
                            continue;
                        }

                        lock (Plugin_Messages)
                        {

                            Plugin_Message myMessage = null;

                            // If the queue is null, myMessage stays null and the Polling path is
                            // taken.
                            if (Plugin_Messages != null)
                            {
                                // Messages with IAV_ID 0 have not been sent yet; the first one in
                                // list order is taken, so messages leave in the order they stand
                                // in the list.
                                preQueuedForSend = Plugin_Messages.Where(x => x.IAV_ID == 0).Count();
                                myMessage = Plugin_Messages.Where(x => x.IAV_ID == 0).FirstOrDefault();
                            }

                            if (myMessage != null)
                            {
                                // Double check before sending
                                if (IAServer_IsActive == false)
                                {
                                    // This break leaves the while loop, not just the lock, so the
                                    // thread ends and reports Error at the bottom.
                                    break;
                                }

                                // Feeding is reported once, on the change, together with the
                                // pending count and the Command_ID of the message about to go out.
                                if (Snapshot_Last_Status != DataObjects.FeedStatus.Feeding)
                                {
                                    updateFeedStatus(DataObjects.FeedType.Verification, DataObjects.FeedStatus.Feeding, preQueuedForSend, myMessage.Command_ID);
                                    Snapshot_Last_Status = DataObjects.FeedStatus.Feeding;
                                }

                                // The shared counter is pre-incremented, so IDs rise by one for
                                // each message sent. Giving the message a nonzero IAV_ID removes
                                // it from the selection on the next pass.
                                myMessage.IAV_ID = ++IA_LastSentMessageID;

                                // The same ID is written into the payload's messageId for the five
                                // payload types handled here; any other payload is sent with its
                                // messageId unchanged.
                                if (myMessage.IA_Message is DataObjects.Teams)
                                {
                                    ((DataObjects.Teams)myMessage.IA_Message).messageId = IA_LastSentMessageID;
                                }
                                else if (myMessage.IA_Message is DataObjects.Officials)
                                {
                                    ((DataObjects.Officials)myMessage.IA_Message).messageId = IA_LastSentMessageID;
                                }
                                else if (myMessage.IA_Message is DataObjects.Action)
                                {
                                    // NOP placeholders go out with an empty actionType.
                                    if (((DataObjects.Action)myMessage.IA_Message).actionType == "NOP")
                                    {
                                        ((DataObjects.Action)myMessage.IA_Message).actionType = string.Empty;
                                    }

                                    ((DataObjects.Action)myMessage.IA_Message).messageId = IA_LastSentMessageID;
                                }
                                else if (myMessage.IA_Message is DataObjects.Summary)
                                {
                                    ((DataObjects.Summary)myMessage.IA_Message).messageId = IA_LastSentMessageID;
                                }
                                else if (myMessage.IA_Message is DataObjects.Setup)
                                {
                                    ((DataObjects.Setup)myMessage.IA_Message).messageId = IA_LastSentMessageID;
                                }


                                if (IAverbose == true) Server_Logger.Info("MSG-IAV: Send [" + myMessage.IAV_ID.ToString() + "] " + Enum.GetName(typeof(DataObjects.MessageType), myMessage.IA_Message.type));

                                // Only the payload is serialized with Json.NET and sent, and the
                                // Plugin_Message wrapper stays in the list with its new IAV_ID.
                                SendPlugInCommandToCLient(JsonConvert.SerializeObject(myMessage.IA_Message));

                            }
                            else
                            {
                                // With nothing to send, Polling is reported once, on the change.
                                if (Snapshot_Last_Status != DataObjects.FeedStatus.Polling)
                                {
                                    updateFeedStatus(DataObjects.FeedType.Verification, DataObjects.FeedStatus.Polling, 0, 0);
                                    Snapshot_Last_Status = DataObjects.FeedStatus.Polling;
                                }
                            }
                        }
                    }

                    catch (Exception ex)
                    {
                        // Errors are logged, and the loop carries on with the next pass.
                        Server_Logger.Error("IAV_Thread: " + ex.ToString());
                    }
                }


                // The loop pauses 5 ms only when not Feeding. While Feeding it moves straight to
                // the next message; once the queue is empty the status switches to Polling and the
                // pause returns.
                if (Snapshot_Last_Status != DataObjects.FeedStatus.Feeding)
                {
                    Thread.Sleep(5);

                }

            }

            // Reached only through the break taken when the server is inactive.
            updateFeedStatus(DataObjects.FeedType.Verification, DataObjects.FeedStatus.Error, 0, 0);
        }
    }

}
