/*
 * Keeps running per-player and per-team statistics in the shared box score, turns incoming actions
 * into play-by-play records, and manages the plugin's TCP link to the in-arena server along with
 * the status messages sent back through the plugin server. UpdateBoxScore adds one value to a
 * named counter in up to four places at once: whole-game totals and per-set entries, for both the
 * player and the team. ConnectPluginTo_IAServer loads settings, launches the in-arena server and
 * opens a SimpleTCP client that splits incoming data on CRLF. It then subscribes
 * PluginToIAClient_DelimiterDataReceived, starts the monitor, and pushes the match, box score and
 * play-by-play as JSON. Each Send_* method builds a PluginCommand with source PLG and destination
 * LS, attaches named string parameters and broadcasts it as one JSON line on ServerPlugin,
 * catching and logging its own exceptions. Server_Loop holds the calling thread until Escape is
 * read from a console, and only then stops ServerPlugin.
 */
using DataObjects;
using GeniusSports.LiveStats.DataWarehouse;
using GeniusSports.Logging.Log4Net;
using log4net;
using Newtonsoft.Json;
using Objects.Messages;
using SimpleTCP;
using System;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;

namespace InArenaPlugin
{
    partial class InArenaPlugin
    {

        /// <summary>
        /// Reports whether an action is left out of the play-by-play feed. Exactly two actionType
        /// values return true, and all other values return false, including a null actionType,
        /// since string equality with null is simply false.
        /// </summary>
        static bool actionToBeIgnoredForPbP(DataObjects.Action pBp_Action)
        {
            // String == compares ordinally and case-sensitively, so "Court" or
            // "SUBSTITUTIONFORSEONLY" would not be filtered out and would return false.
            if (pBp_Action.actionType == "substitutionforseonly")
                return true;


            if (pBp_Action.actionType == "court")
                return true;


            return false;
        }

        /// <summary>
        /// Adds value to the counter named by propertyName. The team is looked up by teamNumber,
        /// the player by pno inside the team totals and inside the set's entry, and the set by
        /// gameSet. Most counters are ints, so the double is truncated toward zero: 2.9 adds 2 and
        /// -0.5 adds 0. sBlocks, sPointsFromBlock and sPoints use decimal and keep fractions. A
        /// propertyName that matches no case changes nothing, although the lookups still run.
        /// </summary>
        private static void UpdateBoxScore(Int32 gameSet, Int32 teamNumber, Int32 playerNumber, string propertyName, double value, Boolean UpdateTeamTotals = true, Boolean UpdatePlayerTotals = true, Int32 actionType = 0)
        {
            // List.Find returns the first entry whose teamNumber matches, so if two entries share
            // a number, every update lands on the earlier one.
            BoxScore_Team currentteam = ServerPluginBoxScore.teams.Find(x => x.teamNumber == teamNumber); //It's always there
            BoxScore_Totals MyTotals = currentteam.total; //It's always there
            BoxScore_TeamTotal TTotal = null;
            // With UpdateTeamTotals false, both team references stay null. Apart from sPoints and
            // the player-only branch of sPointsFromBlock, every case writes to those references,
            // so those cases need the flag left true.
            if (UpdateTeamTotals)
            {
                TTotal = MyTotals.team;
            }
            BoxScore_Player Ptotal = null;
            if (UpdatePlayerTotals)
            {
                // A pno with no entry makes Find return null. Each case then skips the player
                // counters but still updates the team counters, so a team-only credit can be
                // recorded by passing a number the roster does not contain.
                Ptotal = MyTotals.players.Find(y => y.pno == playerNumber);
            }
            // Per-set counters go to the entry for the action's gameSet, while MyTotals gathers
            // every set. A single call therefore updates a set-level value and a game-level value
            // together, and the two stay in step only as long as every change goes through here.
            BoxScore_Set MySet = currentteam.sets.Find(y => y.gameSet == gameSet); //it's always there
            BoxScore_TeamTotal TSTotal = null;
            if (UpdateTeamTotals)
            {
                TSTotal = MySet.team;
            }
            BoxScore_Player Pstotal = null;
            if (UpdatePlayerTotals)
            {
                // Pstotal is looked up separately from Ptotal, so a player can have a game total
                // but no row in this set; the set-level player counter is then skipped on its own.
                Pstotal = MySet.players.Find(y => y.pno == playerNumber);
            }

            // Switching on a string is ordinal and case-sensitive, so callers must pass the exact
            // counter names below. Most cases update all four targets, player total, team total,
            // player set and team set, in that order.
            switch (propertyName)
            {
                case "sAssists":
                    if (Ptotal != null)
                    {
                        // The (int) cast truncates rather than rounds: a value of 1.99 adds 1 here
                        // and to each of the other three counters in this case.
                        Ptotal.sAssists += (int)value;
                    }
                    TTotal.sAssists += (int)value;
                    if (Pstotal != null)                     
                        Pstotal.sAssists += (int)value;
                    TSTotal.sAssists += (int)value;
                    break;
                case "sSetAssist":
                    if (Ptotal != null)
                    {
                        Ptotal.sSetAssist += (int)value;
                    }
                    TTotal.sSetAssist += (int)value;
                    if (Pstotal != null)
                        Pstotal.sSetAssist += (int)value;
                    TSTotal.sSetAssist += (int)value;
                    break;
                case "sAttackError":
                    if (Ptotal != null)
                    {
                        Ptotal.sAttackError += (int)value;
                    }
                    TTotal.sAttackError += (int)value;
                    if (Pstotal != null)
                        Pstotal.sAttackError += (int)value;
                    TSTotal.sAttackError += (int)value;
                    break;
                case "sAttacks":
                    if (Ptotal != null)
                    {
                        Ptotal.sAttacks += (int)value;
                    }
                    TTotal.sAttacks += (int)value;
                    if (Pstotal != null)
                        Pstotal.sAttacks += (int)value;
                    TSTotal.sAttacks += (int)value;
                    break;
                case "sAttackNegative":
                    if (Ptotal != null)
                    {
                        Ptotal.sAttackNegative += (int)value;
                    }
                    TTotal.sAttackNegative += (int)value;
                    if (Pstotal != null)
                        Pstotal.sAttackNegative += (int)value;
                    TSTotal.sAttackNegative += (int)value;
                    break;
                case "sAttackPositive":
                    if (Ptotal != null)
                    {
                        Ptotal.sAttackPositive += (int)value;
                    }
                    TTotal.sAttackPositive += (int)value;
                    if (Pstotal != null)
                        Pstotal.sAttackPositive += (int)value;
                    TSTotal.sAttackPositive += (int)value;
                    break;
                case "sBallHandlingError":
                    if (Ptotal != null)
                    {
                        Ptotal.sBallHandlingError += (int)value;
                    }
                    TTotal.sBallHandlingError += (int)value;
                    if (Pstotal != null)
                        Pstotal.sBallHandlingError += (int)value;
                    TSTotal.sBallHandlingError += (int)value;
                    break;
                case "sBlockError":
                    if (Ptotal != null)
                    {
                        Ptotal.sBlockError += (int)value;
                    }
                    TTotal.sBlockError += (int)value;
                    if (Pstotal != null)
                        Pstotal.sBlockError += (int)value;
                    TSTotal.sBlockError += (int)value;
                    break;
                case "sBlocks":
                    if (Ptotal != null)
                    {
                        // sBlocks is decimal, so shared credit survives: two calls with 0.5 leave
                        // it at 1.0, where the int cast used by the neighbouring cases would have
                        // added 0 each time.
                        Ptotal.sBlocks += (decimal)value;
                    }
                    TTotal.sBlocks += (decimal)value;
                    if (Pstotal != null)
                        Pstotal.sBlocks += (decimal)value;
                    TSTotal.sBlocks += (decimal)value;
                    break;
                case "sBlockInvasion":
                    if (Ptotal != null)
                    {
                        Ptotal.sBlockInvasion += (int)value;
                    }
                    TTotal.sBlockInvasion += (int)value;
                    if (Pstotal != null)
                        Pstotal.sBlockInvasion += (int)value;
                    TSTotal.sBlockInvasion += (int)value;
                    break;
                case "sBlockNegative":
                    if (Ptotal != null)
                    {
                        Ptotal.sBlockNegative += (int)value;
                    }
                    TTotal.sBlockNegative += (int)value;
                    if (Pstotal != null)
                        Pstotal.sBlockNegative += (int)value;
                    TSTotal.sBlockNegative += (int)value;
                    break;
                case "sBlockPositive":
                    if (Ptotal != null)
                    {
                        Ptotal.sBlockPositive += (int)value;
                    }
                    TTotal.sBlockPositive += (int)value;
                    if (Pstotal != null)
                        Pstotal.sBlockPositive += (int)value;
                    TSTotal.sBlockPositive += (int)value;
                    break;
                case "sBlockPoor":
                    if (Ptotal != null)
                    {
                        Ptotal.sBlockPoor += (int)value;
                    }
                    TTotal.sBlockPoor += (int)value;
                    if (Pstotal != null)
                        Pstotal.sBlockPoor += (int)value;
                    TSTotal.sBlockPoor += (int)value;
                    break;
                case "sAttackBlockedCovered":
                    if (Ptotal != null)
                    {
                        Ptotal.sAttackBlockedCovered += (int)value;
                    }
                    TTotal.sAttackBlockedCovered += (int)value;
                    if (Pstotal != null)
                        Pstotal.sAttackBlockedCovered += (int)value;
                    TSTotal.sAttackBlockedCovered += (int)value;
                    break;
                case "sAttackBlocked":
                    if (Ptotal != null)
                    {
                        Ptotal.sAttackBlocked += (int)value;
                    }
                    TTotal.sAttackBlocked += (int)value;
                    if (Pstotal != null)
                        Pstotal.sAttackBlocked += (int)value;
                    TSTotal.sAttackBlocked += (int)value;
                    break;
                case "sBlockAssist":
                    if (Ptotal != null)
                    {
                        Ptotal.sBlockAssist += (int)value;
                    }
                    TTotal.sBlockAssist += (int)value;
                    if (Pstotal != null)
                        Pstotal.sBlockAssist += (int)value;
                    TSTotal.sBlockAssist += (int)value;
                    break;
                case "sPointsFromBlock":
                    //If team, Block by Team
                    if (actionType == (int)SportActionType.ONFAULT)
                    {
                        // In this branch the player counters stay untouched, so a fault block
                        // point shows in team totals without being credited to any player.
                        TTotal.sPointsFromBlock += (decimal)value;
                        TSTotal.sPointsFromBlock += (decimal)value;
                    }
                    else
                    {
                        // Here the team counters are not touched, so team-level sPointsFromBlock
                        // holds only the ONFAULT points and is not the sum of the player values.
                        // If the pno has no entry, the point is recorded nowhere.
                        if (Ptotal != null)
                        {
                            Ptotal.sPointsFromBlock += (decimal)value; 
                        }
                        if (Pstotal != null)
                            Pstotal.sPointsFromBlock += (decimal)value; 
                    }
                    break;
                case "sBlockSolo":
                    if (Ptotal != null)
                    {
                        Ptotal.sBlockSolo += (int)value;
                    }
                    TTotal.sBlockSolo += (int)value;
                    if (Pstotal != null)
                        Pstotal.sBlockSolo += (int)value;
                    TSTotal.sBlockSolo += (int)value;
                    break;
                case "sDigError":
                    if (Ptotal != null)
                    {
                        Ptotal.sDigError += (int)value;
                    }
                    TTotal.sDigError += (int)value;
                    if (Pstotal != null)
                        Pstotal.sDigError += (int)value;
                    TSTotal.sDigError += (int)value;
                    break;
                case "sDigGood":
                    if (Ptotal != null)
                    {
                        Ptotal.sDigGood += (int)value;
                    }
                    TTotal.sDigGood += (int)value;
                    if (Pstotal != null)
                        Pstotal.sDigGood += (int)value;
                    TSTotal.sDigGood += (int)value;
                    break;
                case "sDigNegative":
                    if (Ptotal != null)
                    {
                        Ptotal.sDigNegative += (int)value;
                    }
                    TTotal.sDigNegative += (int)value;
                    if (Pstotal != null)
                        Pstotal.sDigNegative += (int)value;
                    TSTotal.sDigNegative += (int)value;
                    break;
                case "sDigPerfect":
                    if (Ptotal != null)
                    {
                        Ptotal.sDigPerfect += (int)value;
                    }
                    TTotal.sDigPerfect += (int)value;
                    if (Pstotal != null)
                        Pstotal.sDigPerfect += (int)value;
                    TSTotal.sDigPerfect += (int)value;
                    break;
                case "sDigPositive":
                    if (Ptotal != null)
                    {
                        Ptotal.sDigPositive += (int)value;
                    }
                    TTotal.sDigPositive += (int)value;
                    if (Pstotal != null)
                        Pstotal.sDigPositive += (int)value;
                    TSTotal.sDigPositive += (int)value;
                    break;
                case "sDigVeryPoor":
                    if (Ptotal != null)
                    {
                        Ptotal.sDigVeryPoor += (int)value;
                    }
                    TTotal.sDigVeryPoor += (int)value;
                    if (Pstotal != null)
                        Pstotal.sDigVeryPoor += (int)value;
                    TSTotal.sDigVeryPoor += (int)value;
                    break;
                case "sDigs":
                    if (Ptotal != null)
                    {
                        Ptotal.sDigs += (int)value;
                    }
                    TTotal.sDigs += (int)value;
                    if (Pstotal != null)
                        Pstotal.sDigs += (int)value;
                    TSTotal.sDigs += (int)value;
                    break;
                case "sFreeBallError":
                    if (Ptotal != null)
                    {
                        Ptotal.sFreeBallError += (int)value;
                    }
                    TTotal.sFreeBallError += (int)value;
                    if (Pstotal != null)
                        Pstotal.sFreeBallError += (int)value;
                    TSTotal.sFreeBallError += (int)value;
                    break;
                case "sFreeBallGood":
                    if (Ptotal != null)
                    {
                        Ptotal.sFreeBallGood += (int)value;
                    }
                    TTotal.sFreeBallGood += (int)value;
                    if (Pstotal != null)
                        Pstotal.sFreeBallGood += (int)value;
                    TSTotal.sFreeBallGood += (int)value;
                    break;
                case "sFreeBallNegative":
                    if (Ptotal != null)
                    {
                        Ptotal.sFreeBallNegative += (int)value;
                    }
                    TTotal.sFreeBallNegative += (int)value;
                    if (Pstotal != null)
                        Pstotal.sFreeBallNegative += (int)value;
                    TSTotal.sFreeBallNegative += (int)value;
                    break;
                case "sFreeBallPerfect":
                    if (Ptotal != null)
                    {
                        Ptotal.sFreeBallPerfect += (int)value;
                    }
                    TTotal.sFreeBallPerfect += (int)value;
                    if (Pstotal != null)
                        Pstotal.sFreeBallPerfect += (int)value;
                    TSTotal.sFreeBallPerfect += (int)value;
                    break;
                case "sFreeBallPositive":
                    if (Ptotal != null)
                    {
                        Ptotal.sFreeBallPositive += (int)value;
                    }
                    TTotal.sFreeBallPositive += (int)value;
                    if (Pstotal != null)
                        Pstotal.sFreeBallPositive += (int)value;
                    TSTotal.sFreeBallPositive += (int)value;
                    break;
                case "sFreeBallVeryPoor":
                    if (Ptotal != null)
                    {
                        Ptotal.sFreeBallVeryPoor += (int)value;
                    }
                    TTotal.sFreeBallVeryPoor += (int)value;
                    if (Pstotal != null)
                        Pstotal.sFreeBallVeryPoor += (int)value;
                    TSTotal.sFreeBallVeryPoor += (int)value;
                    break;
                case "sFreeBalls":
                    if (Ptotal != null)
                    {
                        Ptotal.sFreeBalls += (int)value;
                    }
                    TTotal.sFreeBalls += (int)value;
                    if (Pstotal != null)
                        Pstotal.sFreeBalls += (int)value;
                    TSTotal.sFreeBalls += (int)value;
                    break;
                case "sPointsFromServe":
                    if (Ptotal != null)
                    {
                        Ptotal.sPointsFromServe += (int)value;
                    }
                    TTotal.sPointsFromServe += (int)value;
                    if (Pstotal != null)
                        Pstotal.sPointsFromServe += (int)value;
                    TSTotal.sPointsFromServe += (int)value;
                    break;
                case "sPointsFromAttack":
                    if (Ptotal != null)
                    {
                        Ptotal.sPointsFromAttack += (int)value;
                    }
                    TTotal.sPointsFromAttack += (int)value;
                    if (Pstotal != null)
                        Pstotal.sPointsFromAttack += (int)value;
                    TSTotal.sPointsFromAttack += (int)value;
                    break;
                case "sReceiveError":
                    if (Ptotal != null)
                    {
                        Ptotal.sReceiveError += (int)value;
                    }
                    TTotal.sReceiveError += (int)value;
                    if (Pstotal != null)
                        Pstotal.sReceiveError += (int)value;
                    TSTotal.sReceiveError += (int)value;
                    break;
                // This case name differs from the field it updates, sReceptionErrorforTeam, and it
                // touches only the team and team-set counters, so no player is charged with the
                // error.
                case "ReceptionTeamError":
                    TTotal.sReceptionErrorforTeam += (int)value;
                    TSTotal.sReceptionErrorforTeam += (int)value;
                    break;
                case "sReceiveGood":
                    if (Ptotal != null)
                    {
                        Ptotal.sReceiveGood += (int)value;
                    }
                    TTotal.sReceiveGood += (int)value;
                    if (Pstotal != null)
                        Pstotal.sReceiveGood += (int)value;
                    TSTotal.sReceiveGood += (int)value;
                    break;
                case "sReceiveNegative":
                    if (Ptotal != null)
                    {
                        Ptotal.sReceiveNegative += (int)value;
                    }
                    TTotal.sReceiveNegative += (int)value;
                    if (Pstotal != null)
                        Pstotal.sReceiveNegative += (int)value;
                    TSTotal.sReceiveNegative += (int)value;
                    break;
                case "sReceivePerfect":
                    if (Ptotal != null)
                    {
                        Ptotal.sReceivePerfect += (int)value;
                    }
                    TTotal.sReceivePerfect += (int)value;
                    if (Pstotal != null)
                        Pstotal.sReceivePerfect += (int)value;
                    TSTotal.sReceivePerfect += (int)value;
                    break;
                case "sReceivePositive":
                    if (Ptotal != null)
                    {
                        Ptotal.sReceivePositive += (int)value;
                    }
                    TTotal.sReceivePositive += (int)value;
                    if (Pstotal != null)
                        Pstotal.sReceivePositive += (int)value;
                    TSTotal.sReceivePositive += (int)value;
                    break;
                case "sReceiveVeryPoor":
                    if (Ptotal != null)
                    {
                        Ptotal.sReceiveVeryPoor += (int)value;
                    }
                    TTotal.sReceiveVeryPoor += (int)value;
                    if (Pstotal != null)
                        Pstotal.sReceiveVeryPoor += (int)value;
                    TSTotal.sReceiveVeryPoor += (int)value;
                    break;
                case "sServeVeryPositive":
                    if (Ptotal != null)
                    {
                        Ptotal.sServeVeryPositive += (int)value;
                    }
                    TTotal.sServeVeryPositive += (int)value;
                    if (Pstotal != null)
                        Pstotal.sServeVeryPositive += (int)value;
                    TSTotal.sServeVeryPositive += (int)value;
                    break;
                case "sServeError":
                    if (Ptotal != null)
                    {
                        Ptotal.sServeError += (int)value;
                    }
                    TTotal.sServeError += (int)value;
                    if (Pstotal != null)
                        Pstotal.sServeError += (int)value;
                    TSTotal.sServeError += (int)value;
                    break;
                case "sServes":
                    if (Ptotal != null)
                    {
                        Ptotal.sServes += (int)value;
                    }
                    TTotal.sServes += (int)value;
                    if (Pstotal != null)
                        Pstotal.sServes += (int)value;
                    TSTotal.sServes += (int)value;
                    break;
                case "sServeNegative":
                    if (Ptotal != null)
                    {
                        Ptotal.sServeNegative += (int)value;
                    }
                    TTotal.sServeNegative += (int)value;
                    if (Pstotal != null)
                        Pstotal.sServeNegative += (int)value;
                    TSTotal.sServeNegative += (int)value;
                    break;
                case "sServePoor":
                    if (Ptotal != null)
                    {
                        Ptotal.sServePoor += (int)value;
                    }
                    TTotal.sServePoor += (int)value;
                    if (Pstotal != null)
                        Pstotal.sServePoor += (int)value;
                    TSTotal.sServePoor += (int)value;
                    break;
                case "sServePositive":
                    if (Ptotal != null)
                    {
                        Ptotal.sServePositive += (int)value;
                    }
                    TTotal.sServePositive += (int)value;
                    if (Pstotal != null)
                        Pstotal.sServePositive += (int)value;
                    TSTotal.sServePositive += (int)value;
                    break;
                case "sSetError":
                    if (Ptotal != null)
                    {
                        Ptotal.sSetError += (int)value;
                    }
                    TTotal.sSetError += (int)value;
                    if (Pstotal != null)
                        Pstotal.sSetError += (int)value;
                    TSTotal.sSetError += (int)value;
                    break;
                case "sSetGood":
                    if (Ptotal != null)
                    {
                        Ptotal.sSetGood += (int)value;
                    }
                    TTotal.sSetGood += (int)value;
                    if (Pstotal != null)
                        Pstotal.sSetGood += (int)value;
                    TSTotal.sSetGood += (int)value;
                    break;
                case "sSetNegative":
                    if (Ptotal != null)
                    {
                        Ptotal.sSetNegative += (int)value;
                    }
                    TTotal.sSetNegative += (int)value;
                    if (Pstotal != null)
                        Pstotal.sSetNegative += (int)value;
                    TSTotal.sSetNegative += (int)value;
                    break;
                case "sSetPerfect":
                    if (Ptotal != null)
                    {
                        Ptotal.sSetPerfect += (int)value;
                    }
                    TTotal.sSetPerfect += (int)value;
                    if (Pstotal != null)
                        Pstotal.sSetPerfect += (int)value;
                    TSTotal.sSetPerfect += (int)value;
                    break;
                case "sSetPositive":
                    if (Ptotal != null)
                    {
                        Ptotal.sSetPositive += (int)value;
                    }
                    TTotal.sSetPositive += (int)value;
                    if (Pstotal != null)
                        Pstotal.sSetPositive += (int)value;
                    TSTotal.sSetPositive += (int)value;
                    break;
                case "sSetVeryPoor":
                    if (Ptotal != null)
                    {
                        Ptotal.sSetVeryPoor += (int)value;
                    }
                    TTotal.sSetVeryPoor += (int)value;
                    if (Pstotal != null)
                        Pstotal.sSetVeryPoor += (int)value;
                    TSTotal.sSetVeryPoor += (int)value;
                    break;
                case "sSets":
                    if (Ptotal != null)
                    {
                        Ptotal.sSets += (int)value;
                    }
                    TTotal.sSets += (int)value;
                    if (Pstotal != null)
                        Pstotal.sSets += (int)value;
                    TSTotal.sSets += (int)value;
                    break;
                case "sReceives":
                    if (Ptotal != null)
                    {
                        Ptotal.sReceives += (int)value;
                    }
                    TTotal.sReceives += (int)value;
                    if (Pstotal != null)
                        Pstotal.sReceives += (int)value;
                    TSTotal.sReceives += (int)value;
                    break;
                // sPoints is the only case that checks every one of its four references for null,
                // so it works with either UpdateTeamTotals or UpdatePlayerTotals set to false. Its
                // values are decimal, so fractional points are kept.
                case "sPoints":
                    if (Ptotal != null)
                    {
                        Ptotal.sPoints += (decimal)value;
                    }
                    if (TTotal != null)
                    {
                        TTotal.sPoints += (decimal)value;
                    }
                    if (Pstotal != null)
                        Pstotal.sPoints += (decimal)value;
                    if (TSTotal != null)
                        TSTotal.sPoints += (decimal)value;
                    break;
            } // switch

        } // UpdateBoxScore

        private static Playbyplay_Action ActionToPBP_Action(DataObjects.Action PBP_Action)
        {
            // Builds a new Playbyplay_Action by copying each listed field across by name; the only
            // rename is gameSet to gameset. Any field not listed here keeps its default in the
            // result.
            return new Playbyplay_Action
            {
                actionNumber = PBP_Action.actionNumber,
                teamNumber = PBP_Action.teamNumber,
                pno = PBP_Action.pno,
                timeActual = PBP_Action.timeActual,
                gameset = PBP_Action.gameSet,
                gameSetType = PBP_Action.gameSetType,
                actionType = PBP_Action.actionType,
                success = PBP_Action.success,
                subType = PBP_Action.subType,
                qualifiers = PBP_Action.qualifiers,
                value = PBP_Action.value,
                previousAction = PBP_Action.previousAction,
                officialId = PBP_Action.officialId,
                startingZone = PBP_Action.startingZone,
                endingZone = PBP_Action.endingZone,
                side = PBP_Action.side,
                score1 = PBP_Action.score1,
                score2 = PBP_Action.score2
            };
        }

        /// <summary>
        /// Holds the calling thread for the life of the plugin server and calls ServerPlugin.Stop
        /// once the wait ends.
        /// </summary>
        private static void Server_Loop()
        {

            // HasConsole is set only when the Console.KeyAvailable probe below returns without
            // throwing; it throws when standard input is redirected, as happens when no
            // interactive console is attached.
            Boolean HasConsole = false;
            ConsoleKeyInfo cki = new ConsoleKeyInfo();
            
            // The "Console Mode ON" log line appears only if a key happens to be waiting, but
            // HasConsole becomes true whenever the probe succeeds, whether or not a key is
            // waiting.
            try
            {
                if (Console.KeyAvailable)  
                {
                    Server_Logger.Info("Console Mode ON");
                }
                HasConsole = true;

            }
            catch (Exception)
            {
                Server_Logger.Info("Console mode OFF");
            }
            
            Server_Logger.Info("*** Starting Plugin Server");
            if (HasConsole)
            {

                // A default ConsoleKeyInfo has a Key that is not Escape, so the loop runs at least
                // once, and Console.ReadKey blocks until a key arrives.
                do
                {
                    try
                    {
                        // If ReadKey throws, cki keeps its previous key, which cannot be Escape
                        // because the loop would already have ended, so the loop continues.
                        cki = Console.ReadKey();
                    }
                    catch (Exception EX_SL)
                    {
                        // This goes to Console rather than Server_Logger, so the exception text
                        // does not reach the log; the existing note explains why it is swallowed.
                        Console.WriteLine("EXCEPTION - Server_Loop: " + EX_SL.ToString()); //Ignore Exception by WINDOWS CONSOLE BUG

                    }
                    Server_Logger.Info("Console Check Done");
                    // The 300 ms pause after each key limits how often the loop cycles when keys
                    // arrive quickly; it does not delay detection of Escape by more than that.
                    Thread.Sleep(300);
                } while (cki.Key != ConsoleKey.Escape);

            }
            else
            {
                // Without a console no key can end the wait, so this branch sleeps in 300 ms steps
                // while nothing in its body changes LastStatus.
                bool LastStatus = true;

                while (LastStatus)
                {
                    // No Console, skip console.key, only wait for termination by "stop"
                    Thread.Sleep(300);
                }

            }

            //stop server
            ServerPlugin.Stop();

        }

        /// <summary>
        /// Waits for Escape, then stops the in-arena server and ends the process with exit code 0.
        /// Unlike TerminateImmediately, it does not call the three thread-stop methods first.
        /// </summary>
        private static void TerminateWaitESC()
        {
            Console.WriteLine("Press ESC to terminate");
            ConsoleKeyInfo cki = new ConsoleKeyInfo();
            do
            {
                // Checking KeyAvailable first means ReadKey is called only when a key is already
                // buffered, so ReadKey never blocks here.
                if (Console.KeyAvailable)
                {
                    cki = Console.ReadKey();
                    
                }
            } while (cki.Key != ConsoleKey.Escape);

            StopIAServer();
            // Environment.Exit ends the whole process, so nothing after this call in the caller
            // runs.
            Environment.Exit(0);

        }

        /// <summary>
        /// Stops the EXEC, SE and IAV threads, then the in-arena server, and exits with code 0. The
        /// server is stopped after the threads, and the process ends only once every stop call has
        /// returned.
        /// </summary>
        private static void TerminateImmediately()
        {
            Stop_EXEC_Thread();
            Stop_SE_Thread();
            Stop_IAV_Thread();
            StopIAServer();
            Environment.Exit(0);

        }


        /// <summary>
        /// Connects the plugin to the in-arena server and performs the initial handshake. Failures
        /// inside the try are logged instead of thrown, but the three snapshot sends at the end sit
        /// outside it and still run afterwards. The early return after a failed launch skips them.
        /// </summary>
        private static void ConnectPluginTo_IAServer()
        {
            try
            {

                Server_Logger.Info("Connecting to IAServer");
                // Settings must be loaded first, because IAServer_Port, logged and used just
                // below, comes from them.
                Server_LoadSettings();

                Server_Logger.Info("IAServer Port Specified " + IAServer_Port.ToString());              
                // Launch IAServer if not already running ----------------------------------------

                //Need to force to relaunch IAServer
                if (!LaunchIAServer())
                {
                    // Clearing this flag marks the connect attempt as finished even though it
                    // failed, so another attempt can begin.
                    IAServer_Connecting = false;
                    Server_Logger.Info("ConnectPluginTo_IAServer Set Connecting false");
                    return;
                }

                // SimpleTcpClient.Connect returns the connected client instance, which is stored
                // for all later sends and receives.
                PluginToIAClient = new SimpleTcpClient().Connect(GetLocalIpAddress(), IAServer_Port);

                // Data arriving on the client is split on CRLF, and each complete line raises
                // DelimiterDataReceived, so the server must end every message with \r\n.
                PluginToIAClient.Delimiter = "\r\n";
                // Check. Multiple IAServers began to be generated
                if ((PluginToIAClient == null) || (PluginToIAClient.TcpClient.Connected == false))
                {
                    // A second connect attempt is made once when the first client is not
                    // connected; there is no further retry after it.
                    PluginToIAClient = new SimpleTcpClient().Connect(GetLocalIpAddress(), IAServer_Port);
                    PluginToIAClient.Delimiter = "\r\n";
                }

                // The handler is attached only after the final client is chosen, so a client
                // replaced by the retry never has it attached.
                PluginToIAClient.DelimiterDataReceived += PluginToIAClient_DelimiterDataReceived;

                IAServer_IsActive = true;
                Server_Logger.Info("Connected to IAServer");

                // The ping time is reset before the status message goes out and set to
                // DateTime.Now only after StartIAServerMonitor, so it is given a fresh timestamp
                // once the monitor is running.
                Last_IAServer_Ping = DateTime.MinValue;
                Last_IAServer_Status = IAServer_IsActive;

                // IAServer_Connecting is cleared only after IAServer_IsActive is set, so the
                // attempt is marked finished with the link already flagged active.
                IAServer_Connecting = false;

                // Send Message to LS LaunchIAServer Activo
                Send_IA_Server_Status(IAServer_IsActive, "");

                StartIAServerMonitor();
                Last_IAServer_Ping = DateTime.Now;

                // This subscription line is sent last in the try, after the monitor has started;
                // if any earlier step throws, it is never sent.
                SendPlugInCommandToCLient("{\"type\": \"parameters\",\"types\": \"se,ac,mi,te,sc,box#PLUGIN\"}"); //Includes subscription to MatchInfo, TeamInfo and Score
            }
            catch (SocketException EXSE)
            {
                // Only ConnectionRefused is logged and reported to LS; other socket error codes
                // are caught here without a log entry or a message.
                if (EXSE.SocketErrorCode == SocketError.ConnectionRefused)
                {
                    Server_Logger.Error("ConnectPluginTo_IAServer #1: " + EXSE.ToString());
                    SendIAServerErrorToLS("Unable to activate TV FEED");
                }
                
            }
            catch (Exception EX)
            {
                // Any other exception, such as one from LaunchIAServer or the settings load, is
                // logged with its full stack text and not rethrown.
                Server_Logger.Error("ConnectPluginTo_IAServer #2: " + EX.ToString());
            }


            //Pass through match, boxscore and pbp data to the inarenaplugin (handshake)
            if (IAverbose)
                Server_Logger.Info("MSG-IAV: Send Match");
            // These snapshots are sent in a fixed order, match then box score then play-by-play,
            // whether or not the try above succeeded. The serialization runs outside any catch, so
            // an exception here reaches the caller.
            SendPlugInCommandToCLient(JsonConvert.SerializeObject(ServerPluginMatch));
            if (IAverbose)
                Server_Logger.Info("MSG-IAV: Send BoxScore");
            SendPlugInCommandToCLient(JsonConvert.SerializeObject(ServerPluginBoxScore));
            if (IAverbose)
                Server_Logger.Info("MSG-IAV: Send PbP");
            SendPlugInCommandToCLient(JsonConvert.SerializeObject(ServerPluginPlayByPlay));

        }


        /// <summary>
        /// Handles each CRLF-delimited line from the in-arena server. The line is parsed twice:
        /// first as BaseMessage, only to read its type, and then again as the concrete class chosen
        /// by that type.
        /// </summary>
        private static void PluginToIAClient_DelimiterDataReceived(object sender, Message e)
        {
            try
            {
                // If the line is not valid JSON, or has no type this enum accepts, the exception
                // is caught below and logged with the raw message text.
                DataObjects.MessageType mType = JsonConvert.DeserializeObject<BaseMessage>(e.MessageString).type;

                switch (mType)
                {
                    // Message types other than PING and CLIENTSINFO match no case and are silently
                    // ignored.
                    case MessageType.PING:
                        DataObjects.Ping PingData = JsonConvert.DeserializeObject<DataObjects.Ping>(e.MessageString);
                        // The stored time is the timestamp carried inside the ping, not the local
                        // receive time, so clock differences between the two machines show up in
                        // Last_IAServer_Ping.
                        Last_IAServer_Ping = PingData.timestampdate;
                        break;
                    case MessageType.CLIENTSINFO:
                        ClientsInfo clientsInfo = JsonConvert.DeserializeObject<ClientsInfo>(e.MessageString);
                        // Client information is passed straight on to LS through
                        // Send_IAClientsInfoToLS without any filtering.
                        Send_IAClientsInfoToLS(clientsInfo);
                        break;
                }
            }
            catch(Exception EX)
            {
                // The raw message is included in the log, so malformed input can be seen exactly
                // as it arrived.
                Server_Logger.Error("PluginToIAClient_DelimiterDataReceived - Unable to process message: " + e.MessageString + " - Ex: " + EX.ToString());
            }
          

        }

        /// <summary>
        /// Tells LS the current IAWebCast_Port, sending the number as a decimal string parameter
        /// named WebCastPort.
        /// </summary>
        private static void Send_to_IA_WC_PortChanged()
        {
            try
            {
                PluginCommand Cmd = new PluginCommand();
                Cmd.Source = "PLG";
                Cmd.Destination.Add("LS");
                Cmd.Command = "setWebCastChangedPort";
                PluginCommandParameters Param = new PluginCommandParameters
                {
                    ParamName = "WebCastPort",
                    ParamValue =  IAWebCast_Port.ToString() ?? ""
                };
                Cmd.Parameters.Add(Param);
                // BroadcastLine sends the JSON to every client of the plugin server; any filtering
                // by the LS destination is up to the receiver.
                ServerPlugin.BroadcastLine((JsonConvert.SerializeObject(Cmd)));
            }
            catch (Exception EX)
            {
                Server_Logger.Fatal("Send_IALPortChanged: " + EX.ToString());
            }
        }
        /// <summary>
        /// Tells LS that a match is loaded. The info log is written before the try, so it appears
        /// even if building or sending the command fails.
        /// </summary>
        private static void Send_to_IA_MatchLoaded()
        {
            Server_Logger.Info("** Match Initialized **");
            try
            {
                PluginCommand Cmd = new PluginCommand();
                Cmd.Source = "PLG";
                Cmd.Destination.Add("LS");
                Cmd.Command = "setMatchLoaded";
                PluginCommandParameters Param = new PluginCommandParameters
                {
                    ParamName = "Value",
                    ParamValue =  "true"
                };
                Cmd.Parameters.Add(Param);
                ServerPlugin.BroadcastLine((JsonConvert.SerializeObject(Cmd)));
            }
            catch (Exception EX)
            {
                Server_Logger.Fatal("Send_to_IA_MatchLoaded: " + EX.ToString());
            }
        }

        /// <summary>
        /// Relays the in-arena server's client list to LS under the command
        /// setInArenaServerClientsInfo.
        /// </summary>
        private static void Send_IAClientsInfoToLS(ClientsInfo clientsInfo)
        {
            try
            {
                PluginCommand Cmd = new PluginCommand();
                Cmd.Source = "PLG";
                Cmd.Destination.Add("LS");
                Cmd.Command = "setInArenaServerClientsInfo";
                PluginCommandParameters Param = new PluginCommandParameters
                {
                    ParamName = "connectedClients",
                    ParamValue = JsonConvert.SerializeObject(clientsInfo.inArenaClientsinfo)
                };
                Cmd.Parameters.Add(Param);
                ServerPlugin.BroadcastLine((JsonConvert.SerializeObject(Cmd)));
            }
            catch (Exception EX)
            {
                Server_Logger.Fatal("Send_IA_Server_Status: " + EX.ToString());
            }
        }

        /// <summary>
        /// Reports the outcome of a game export to LS as two parameters: result and a free-text
        /// resultString.
        /// </summary>
        private static void Send_IAExportGameResult(bool result, string Resultstring)
        {
            try
            {
                PluginCommand Cmd = new PluginCommand();
                Cmd.Source = "PLG";
                Cmd.Destination.Add("LS");
                Cmd.Command = "setExportGameResult";
                PluginCommandParameters Param = new PluginCommandParameters
                {
                    ParamName = "result",
                    ParamValue = Convert.ToString(result)
                };
                Cmd.Parameters.Add(Param);
                PluginCommandParameters Param2 = new PluginCommandParameters
                {
                    ParamName = "resultString",
                    ParamValue = Resultstring
                };
                Cmd.Parameters.Add(Param2);
                ServerPlugin.BroadcastLine((JsonConvert.SerializeObject(Cmd)));
            }
            catch (Exception EX)
            {
                Server_Logger.Fatal("Send_IA_Server_Status: " + EX.ToString());
            }
        }


        /// <summary>
        /// Sends LS the answer to a match-information lookup by key. CallResult and RequestResult
        /// are two separate flags, alongside an error message and a year, all passed as strings.
        /// </summary>
        private static void Send_IAGameInfoResult(bool result, bool requestresult, string resultstring, string year)
        {
            try
            {
                PluginCommand Cmd = new PluginCommand();
                Cmd.Source = "PLG";
                Cmd.Destination.Add("LS");
                // This command name starts with a capital S, unlike the other commands here, so a
                // receiver matching names case-sensitively must use this exact spelling.
                Cmd.Command = "SetMatchInformationFromKey";
                PluginCommandParameters Param = new PluginCommandParameters
                {
                    ParamName = "CallResult",
                    ParamValue = Convert.ToString(result)
                };
                Cmd.Parameters.Add(Param);
                PluginCommandParameters Param2 = new PluginCommandParameters
                {
                    ParamName = "RequestResult",
                    ParamValue = Convert.ToString(requestresult)
                };
                Cmd.Parameters.Add(Param2);
                PluginCommandParameters Param3 = new PluginCommandParameters
                {
                    ParamName = "ErrorMsg",
                    ParamValue = resultstring
                };
                Cmd.Parameters.Add(Param3);
                PluginCommandParameters Param4 = new PluginCommandParameters
                {
                    ParamName = "Year",
                    ParamValue = year
                };
                Cmd.Parameters.Add(Param4);
                ServerPlugin.BroadcastLine((JsonConvert.SerializeObject(Cmd)));
            }
            catch (Exception EX)
            {
                Server_Logger.Fatal("Send_IA_Server_Status: " + EX.ToString());
            }
        }

        /// <summary>
        /// Reports the outcome of a game import to LS using the same two-parameter layout as the
        /// export result: result as "True" or "False" and resultString.
        /// </summary>
        private static void Send_IAImportGameResult(bool result, string Resultstring)
        {
            try
            {
                PluginCommand Cmd = new PluginCommand();
                Cmd.Source = "PLG";
                Cmd.Destination.Add("LS");
                Cmd.Command = "setImportGameResult";
                PluginCommandParameters Param = new PluginCommandParameters
                {
                    ParamName = "result",
                    ParamValue = Convert.ToString(result)
                };
                Cmd.Parameters.Add(Param);
                PluginCommandParameters Param2 = new PluginCommandParameters
                {
                    ParamName = "resultString",
                    ParamValue = Resultstring
                };
                Cmd.Parameters.Add(Param2);
                ServerPlugin.BroadcastLine((JsonConvert.SerializeObject(Cmd)));
            }
            catch (Exception EX)
            {
                Server_Logger.Fatal("Send_IA_Server_Status: " + EX.ToString());
            }
        }

        /// <summary>
        /// Forwards the licence data string to LS unchanged, as a single parameter named
        /// infolicense.
        /// </summary>
        private static void Send_IALicenseInfoToLS(string Licensedata)
        {
            try
            {
                PluginCommand Cmd = new PluginCommand();
                Cmd.Source = "PLG";
                Cmd.Destination.Add("LS");
                Cmd.Command = "setLicenseInformation";

                PluginCommandParameters Param3 = new PluginCommandParameters
                {
                    ParamName = "infolicense",
                    ParamValue = Licensedata
                };
                Cmd.Parameters.Add(Param3);
                ServerPlugin.BroadcastLine((JsonConvert.SerializeObject(Cmd)));
            }
            catch (Exception EX)
            {
                Server_Logger.Fatal("Send_IA_Server_Status: " + EX.ToString());
            }
        }

        /// <summary>
        /// Sends a diagnostic outcome to LS with three parameters, in this order: the diagnostic
        /// type, its output text and the success flag.
        /// </summary>
        private static void Send_DiagnosticResultToLS(bool success, string DiagnosysType, string Output) // 1.1.1.0
        {
            try
            {
                PluginCommand Cmd = new PluginCommand();
                Cmd.Source = "PLG";
                Cmd.Destination.Add("LS");
                Cmd.Command = "setDiagnosticResult";

                PluginCommandParameters Param = new PluginCommandParameters
                {
                    ParamName = "DiagnosticType",
                    ParamValue = DiagnosysType
                };
                Cmd.Parameters.Add(Param);

                PluginCommandParameters Param2 = new PluginCommandParameters
                {
                    ParamName = "DiagnosticValue",
                    ParamValue = Output
                };

                Cmd.Parameters.Add(Param2);

                PluginCommandParameters Param3 = new PluginCommandParameters
                {
                    ParamName = "DiagnosticResult",
                    ParamValue = success.ToString() ?? ""
                };
                Cmd.Parameters.Add(Param3);
                // The command is serialized once for the log and again for the broadcast; both
                // calls work on the same object, so the logged text matches what is sent.
                String Result = JsonConvert.SerializeObject(Cmd);
                Server_Logger.Info("Sending Diagnostic Result " + Result);
                ServerPlugin.BroadcastLine((JsonConvert.SerializeObject(Cmd)));
            }
            catch (Exception EX)
            {
                Server_Logger.Fatal("Send_IA_Server_Status: " + EX.ToString());
            }
        }
    }
}
