/*
 * Keeps a running box score and play-by-play list in step with a stream of actions, one action per
 * call. Each call first makes sure the shared box score has an entry for the acting team and for
 * the action's set, seeding player rows from the match rosters. It then turns the action's type,
 * subtype, success flag and qualifiers into named counter changes through UpdateBoxScore. An
 * insert applies positive deltas and appends the action to the play-by-play list, while a delete
 * applies the same changes negated and removes the matching play-by-play entry. All state lives in
 * the static ServerPluginBoxScore, ServerPluginMatch and ServerPluginPlayByPlay objects, so every
 * call changes them in place and the order of calls is the order in which totals are built.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Data.SQLite;
using DataObjects;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Web;
using RestSharp;
using SimpleTCP;
using Newtonsoft.Json.Serialization;
using GeniusSports.LiveStats.Core;
using GeniusSports.Logging;

namespace InArenaPlugin
{
    partial class InArenaPlugin
    {
        /// <summary>
        /// Applies one action to the shared box score and play-by-play list, with
        /// PBP_ProcessingType picking the direction: INSERT adds, DELETE subtracts, and MODIFY and
        /// MODIFYQUALIFIER change nothing beyond the team and set rows created first. Deltas are
        /// recomputed from the action's fields, not read back from what an insert stored. For a
        /// DELETE to cancel an earlier INSERT, the action passed in must therefore carry the same
        /// gameSet, teamNumber, pno, actionType, subType, success and qualifiers it had when
        /// inserted.
        /// </summary>
        private static void calculateMatchBoxScoreAndPBP(DataObjects.Action PBP_Action, DataObjects.PBP_Action_ProcessingType PBP_ProcessingType)
        {
            // Team number 0 is folded into -1, so both mean an action with no team. -1 is kept out
            // of the team list below, but the counter updates further down still receive -1 as the
            // team number.
            if (PBP_Action.teamNumber == 0) PBP_Action.teamNumber = -1;

            // A team entry is created the first time an action for that team number arrives. Later
            // calls find it and skip this block, so the roster is copied into the totals only once
            // per team.
            if (ServerPluginBoxScore.teams.Find(x => x.teamNumber == PBP_Action.teamNumber) == null)
            {
                // The new team's totals row gets player rows only in the switch below; everything
                // else on BoxScore_Team keeps the defaults its constructor gives it.
                DataObjects.BoxScore_Team new_team = new BoxScore_Team();
                new_team.teamNumber = PBP_Action.teamNumber;

                // Team 1 copies from ServerPluginMatch.team1 and team 2 from team2. The switch has
                // no default, so any other number, including -1, gets no player rows. Players
                // added to a roster after this entry exists are not seeded here.
                switch (PBP_Action.teamNumber)
                {
                    case 1:
                        foreach (DataObjects.Player pl in ServerPluginMatch.team1.players)
                        {
                            // Only pno is copied into each BoxScore_Player, which gives one row
                            // per roster player for the counters to land on.
                            new_team.total.players.Add(new DataObjects.BoxScore_Player() { pno = pl.pno });
                        }
                        break;
                    case 2:
                        foreach (DataObjects.Player pl in ServerPluginMatch.team2.players)
                        {
                            new_team.total.players.Add(new DataObjects.BoxScore_Player() { pno = pl.pno });
                        }
                        break;
                }

                // Only teams other than -1 are stored. For -1 the object built above is dropped,
                // so actions without a team never get a team entry, and the set block below is
                // skipped for them too.
                if (PBP_Action.teamNumber != -1)
                    ServerPluginBoxScore.teams.Add(new_team);
            }

            // The team lookup inside this condition cannot return null for a team other than -1,
            // because the block above has just ensured the entry exists. The && short-circuit
            // keeps -1 from reaching that lookup. A set row is created the first time an action
            // for that gameSet arrives for this team.
            if (PBP_Action.teamNumber != -1 && ServerPluginBoxScore.teams.Find(x => x.teamNumber == PBP_Action.teamNumber).sets.Find(y => y.gameSet == PBP_Action.gameSet) == null)
            {
                DataObjects.BoxScore_Set new_set = new BoxScore_Set();
                // gameSet and gameSetType come from the first action seen for this set. A later
                // action with a different gameSetType for the same gameSet does not change the
                // stored value.
                new_set.gameSet = PBP_Action.gameSet;
                new_set.gameSetType = PBP_Action.gameSetType;
                // Each set gets its own per-player rows, copied from the same roster as the team
                // totals. This means per-set rows exist for every rostered player before any
                // counter is touched.
                switch (PBP_Action.teamNumber)
                {
                    case 1:
                        foreach (DataObjects.Player pl in ServerPluginMatch.team1.players)
                        {
                            new_set.players.Add(new DataObjects.BoxScore_Player() { pno = pl.pno });
                        }
                        break;
                    case 2:
                        foreach (DataObjects.Player pl in ServerPluginMatch.team2.players)
                        {
                            new_set.players.Add(new DataObjects.BoxScore_Player() { pno = pl.pno });
                        }
                        break;
                }

                // Adds the set to the team found by number, so a team's set list holds one entry
                // per gameSet value seen for it.
                if (PBP_Action.teamNumber != -1)
                    ServerPluginBoxScore.teams.Find(x => x.teamNumber == PBP_Action.teamNumber).sets.Add(new_set);
            }

            // These early returns come after the team and set setup. A no-op, empty,
            // substitution-only or court action therefore still creates its team and set rows, but
            // it changes no counter and adds nothing to the play-by-play list. The ToUpper
            // comparison means "nop", "Nop" and "NOP" are all skipped.
            if (PBP_Action.actionType.ToUpper() == "NOP" || PBP_Action.actionType == String.Empty)
                return;

            // Uppercasing both sides makes this a case-insensitive match on the whole string, so a
            // mixed-case spelling of the same word is skipped too.
            if (PBP_Action.actionType.ToUpper() == "substitutionforseonly".ToUpper())
                return;

            // The same case-insensitive whole-string test applies to court actions, which also
            // skip counters and the play-by-play list.
            if (PBP_Action.actionType.ToUpper() == "court".ToUpper())
                return;

            // Only INSERT and DELETE change counters. MODIFY and MODIFYQUALIFIER share an empty
            // case at the end.
            switch (PBP_ProcessingType)
            {
                case DataObjects.PBP_Action_ProcessingType.INSERT:
                    // The action type must name a SportActionType member once uppercased, or
                    // Enum.Parse throws ArgumentException and nothing below runs for this call.
                    // Enum.Parse returns a boxed value, and each case is a constant pattern tested
                    // against it. A parsed type with no case here changes no counter but still
                    // reaches the play-by-play step.
                    switch (Enum.Parse(typeof(SportActionType), PBP_Action.actionType.ToUpper()))
                    {
                        // An ASSIST counts only when successful. An unsuccessful one changes no
                        // counter but is still appended to the play-by-play list below.
                        case SportActionType.ASSIST:
                            if (PBP_Action.success == Success.Successful)
                                UpdateBoxScore(PBP_Action.gameSet, PBP_Action.teamNumber, PBP_Action.pno, "sAssists", 1);
                            break;
                        // An unsuccessful attack adds sAttackError as well as sAttacks. Example:
                        // an unsuccessful attack with the qualifiers "blocked" and "negative"
                        // raises sAttackError, sAttacks, sAttackBlocked and sAttackNegative by 1
                        // each.
                        case SportActionType.ATTACK:
                            if (PBP_Action.success == Success.UnSuccessful)
                                UpdateBoxScore(PBP_Action.gameSet, PBP_Action.teamNumber, PBP_Action.pno, "sAttackError", 1);

                            // sAttacks is raised for every attack, whatever the success flag, so
                            // sAttacks minus sAttackError gives the attacks that were not marked
                            // unsuccessful.
                            UpdateBoxScore(PBP_Action.gameSet, PBP_Action.teamNumber, PBP_Action.pno, "sAttacks", 1);

                            // Each qualifier is tested on its own, so one action can raise several
                            // qualifier counters at once.
                            if (PBP_Action.qualifiers.Contains("blocked"))
                                UpdateBoxScore(PBP_Action.gameSet, PBP_Action.teamNumber, PBP_Action.pno, "sAttackBlocked", 1);

                            if (PBP_Action.qualifiers.Contains("covered"))
                                UpdateBoxScore(PBP_Action.gameSet, PBP_Action.teamNumber, PBP_Action.pno, "sAttackBlockedCovered", 1);

                            if (PBP_Action.qualifiers.Contains("negative"))
                                UpdateBoxScore(PBP_Action.gameSet, PBP_Action.teamNumber, PBP_Action.pno, "sAttackNegative", 1);

                            if (PBP_Action.qualifiers.Contains("positive"))
                                UpdateBoxScore(PBP_Action.gameSet, PBP_Action.teamNumber, PBP_Action.pno, "sAttackPositive", 1);
                            
                            break;
                        // Ball-handling errors are counted whatever the success flag, subtype or
                        // qualifiers.
                        case SportActionType.BALLHANDLINGERROR:
                            UpdateBoxScore(PBP_Action.gameSet, PBP_Action.teamNumber, PBP_Action.pno, "sBallHandlingError", 1);
                            break;
                        // BLOCK splits on subtype. subType must parse as a SportActionSubType name
                        // after uppercasing, and a parsed subtype with no case here leaves every
                        // block counter unchanged.
                        case SportActionType.BLOCK:
                            switch (Enum.Parse(typeof(SportActionSubType), PBP_Action.subType.ToUpper()))
                            {
                                // ATTACKINVALID and ATTACKUNREAD both count a block whatever the
                                // outcome and add sBlockError when unsuccessful. They differ only
                                // in the qualifiers they read: "invasion" here, "negative" and
                                // "positive" below.
                                case SportActionSubType.ATTACKINVALID:
                                    if (PBP_Action.success == Success.UnSuccessful)
                                        UpdateBoxScore(PBP_Action.gameSet, PBP_Action.teamNumber, PBP_Action.pno, "sBlockError", 1);

                                    UpdateBoxScore(PBP_Action.gameSet, PBP_Action.teamNumber, PBP_Action.pno, "sBlocks", 1);

                                    if (PBP_Action.qualifiers.Contains("invasion"))
                                        UpdateBoxScore(PBP_Action.gameSet, PBP_Action.teamNumber, PBP_Action.pno, "sBlockInvasion", 1);
                                    break;
                                case SportActionSubType.ATTACKUNREAD:
                                    if (PBP_Action.success == Success.UnSuccessful)
                                        UpdateBoxScore(PBP_Action.gameSet, PBP_Action.teamNumber, PBP_Action.pno, "sBlockError", 1);

                                    UpdateBoxScore(PBP_Action.gameSet, PBP_Action.teamNumber, PBP_Action.pno, "sBlocks", 1);

                                    if (PBP_Action.qualifiers.Contains("negative"))
                                        UpdateBoxScore(PBP_Action.gameSet, PBP_Action.teamNumber, PBP_Action.pno, "sBlockNegative", 1);

                                    if (PBP_Action.qualifiers.Contains("positive"))
                                        UpdateBoxScore(PBP_Action.gameSet, PBP_Action.teamNumber, PBP_Action.pno, "sBlockPositive", 1);
                                    break;
                                // ATTACKVALID has no unconditional sBlocks. An unsuccessful one
                                // adds only sBlockPoor. Blocks, points and assists are credited
                                // only when it is successful and carries blockAssist2,
                                // blockAssist3 or blockSolo.
                                case SportActionSubType.ATTACKVALID:
                                    if (PBP_Action.success == Success.UnSuccessful)
                                        UpdateBoxScore(PBP_Action.gameSet, PBP_Action.teamNumber, PBP_Action.pno, "sBlockPoor", 1);

                                    // An assisted block credits half a block and half a point.
                                    // Example: a player with two successful blockAssist2 actions
                                    // ends at sBlockAssist 2, sBlocks 1.0, sPoints 1.0 and
                                    // sPointsFromBlock 1.0. The sPoints call passes false as a
                                    // sixth argument, which the other counters here leave at its
                                    // default.
                                    if (PBP_Action.qualifiers.Contains("blockAssist2") && PBP_Action.success == Success.Successful)
                                    {
                                        UpdateBoxScore(PBP_Action.gameSet, PBP_Action.teamNumber, PBP_Action.pno, "sBlockAssist", 1);
                                        UpdateBoxScore(PBP_Action.gameSet, PBP_Action.teamNumber, PBP_Action.pno, "sBlocks", 0.5);
                                        UpdateBoxScore(PBP_Action.gameSet, PBP_Action.teamNumber, PBP_Action.pno, "sPoints", 0.5, false);
                                        UpdateBoxScore(PBP_Action.gameSet, PBP_Action.teamNumber, PBP_Action.pno, "sPointsFromBlock", 0.5);
                                    }

                                    // blockAssist3 is credited exactly like blockAssist2. The
                                    // three qualifier tests are independent, so an action carrying
                                    // two of them is credited twice: with blockAssist2 and
                                    // blockSolo, for example, sBlocks rises by 1.5.
                                    if (PBP_Action.qualifiers.Contains("blockAssist3") && PBP_Action.success == Success.Successful)
                                    {
                                        UpdateBoxScore(PBP_Action.gameSet, PBP_Action.teamNumber, PBP_Action.pno, "sBlockAssist", 1);
                                        UpdateBoxScore(PBP_Action.gameSet, PBP_Action.teamNumber, PBP_Action.pno, "sBlocks", 0.5);
                                        UpdateBoxScore(PBP_Action.gameSet, PBP_Action.teamNumber, PBP_Action.pno, "sPoints", 0.5, false);
                                        UpdateBoxScore(PBP_Action.gameSet, PBP_Action.teamNumber, PBP_Action.pno, "sPointsFromBlock", 0.5);
                                    }

                                    // A solo block credits a whole block and a whole point,
                                    // against the half credit of an assist, and adds sBlockSolo
                                    // instead of sBlockAssist.
                                    if (PBP_Action.qualifiers.Contains("blockSolo") && PBP_Action.success == Success.Successful)
                                    {
                                        UpdateBoxScore(PBP_Action.gameSet, PBP_Action.teamNumber, PBP_Action.pno, "sBlocks", 1);
                                        UpdateBoxScore(PBP_Action.gameSet, PBP_Action.teamNumber, PBP_Action.pno, "sBlockSolo", 1);
                                        UpdateBoxScore(PBP_Action.gameSet, PBP_Action.teamNumber, PBP_Action.pno, "sPoints", 1, false);
                                        UpdateBoxScore(PBP_Action.gameSet, PBP_Action.teamNumber, PBP_Action.pno, "sPointsFromBlock", 1);
                                    }
                                    break;
                            }
                            break;
                        // Every DEFENSE action adds one dig before its subtype is read. A dig
                        // error, or a subtype with no case here, still counts in sDigs, and if
                        // subType fails to parse, the dig has already been applied when Enum.Parse
                        // throws.
                        case SportActionType.DEFENSE:
                            UpdateBoxScore(PBP_Action.gameSet, PBP_Action.teamNumber, PBP_Action.pno, "sDigs", 1);

                            switch (Enum.Parse(typeof(SportActionSubType), PBP_Action.subType.ToUpper()))
                            {
                                // An ERROR subtype adds sDigError only when the action is
                                // unsuccessful. A successful ERROR adds nothing beyond sDigs.
                                case SportActionSubType.ERROR:
                                    if (PBP_Action.success == Success.UnSuccessful)
                                        UpdateBoxScore(PBP_Action.gameSet, PBP_Action.teamNumber, PBP_Action.pno, "sDigError", 1);
                                    break;
                                // The POSITIVE subtype reads four independent qualifiers, so a
                                // positive dig tagged both "good" and "perfect" raises both
                                // counters by 1.
                                case SportActionSubType.POSITIVE:
                                    if (PBP_Action.qualifiers.Contains("good"))
                                        UpdateBoxScore(PBP_Action.gameSet, PBP_Action.teamNumber, PBP_Action.pno, "sDigGood", 1);

                                    if (PBP_Action.qualifiers.Contains("negative"))
                                        UpdateBoxScore(PBP_Action.gameSet, PBP_Action.teamNumber, PBP_Action.pno, "sDigNegative", 1);

                                    if (PBP_Action.qualifiers.Contains("perfect"))
                                        UpdateBoxScore(PBP_Action.gameSet, PBP_Action.teamNumber, PBP_Action.pno, "sDigPerfect", 1);

                                    if (PBP_Action.qualifiers.Contains("positive"))
                                        UpdateBoxScore(PBP_Action.gameSet, PBP_Action.teamNumber, PBP_Action.pno, "sDigPositive", 1);
                                    break;
                                // VERYPOOR counts whatever the success flag or qualifiers.
                                case SportActionSubType.VERYPOOR:
                                    UpdateBoxScore(PBP_Action.gameSet, PBP_Action.teamNumber, PBP_Action.pno, "sDigVeryPoor", 1);
                                    break;
                            }
                            break;
                        // FREEBALL has the same shape as DEFENSE: one sFreeBalls per action, then
                        // counters chosen by the subtype.
                        case SportActionType.FREEBALL:
                            UpdateBoxScore(PBP_Action.gameSet, PBP_Action.teamNumber, PBP_Action.pno, "sFreeBalls", 1);

                            switch (Enum.Parse(typeof(SportActionSubType), PBP_Action.subType.ToUpper()))
                            {
                                // sFreeBallError needs both the ERROR subtype and an unsuccessful
                                // flag.
                                case SportActionSubType.ERROR:
                                    if (PBP_Action.success == Success.UnSuccessful)
                                        UpdateBoxScore(PBP_Action.gameSet, PBP_Action.teamNumber, PBP_Action.pno, "sFreeBallError", 1);
                                    break;
                                // As with digs, one free ball can raise several of the four
                                // qualifier counters.
                                case SportActionSubType.POSITIVE:
                                    if (PBP_Action.qualifiers.Contains("good"))
                                        UpdateBoxScore(PBP_Action.gameSet, PBP_Action.teamNumber, PBP_Action.pno, "sFreeBallGood", 1);

                                    if (PBP_Action.qualifiers.Contains("negative"))
                                        UpdateBoxScore(PBP_Action.gameSet, PBP_Action.teamNumber, PBP_Action.pno, "sFreeBallNegative", 1);

                                    if (PBP_Action.qualifiers.Contains("perfect"))
                                        UpdateBoxScore(PBP_Action.gameSet, PBP_Action.teamNumber, PBP_Action.pno, "sFreeBallPerfect", 1);

                                    if (PBP_Action.qualifiers.Contains("positive"))
                                        UpdateBoxScore(PBP_Action.gameSet, PBP_Action.teamNumber, PBP_Action.pno, "sFreeBallPositive", 1);
                                    break;
                                case SportActionSubType.VERYPOOR:
                                    UpdateBoxScore(PBP_Action.gameSet, PBP_Action.teamNumber, PBP_Action.pno, "sFreeBallVeryPoor", 1);
                                    break;
                            }
                            break;
                        // Every ONFAULT first calls UpdateBoxScore for sPoints with delta 1 and
                        // the flags true and false, before its subtype is read. ACK and ARK then
                        // make a second sPoints call with the flag false, along with a counter for
                        // the point's source. Example: an ONFAULT with subtype ACK makes two
                        // sPoints calls and raises sPointsFromServe by 1.
                        case SportActionType.ONFAULT:
                            UpdateBoxScore(PBP_Action.gameSet, PBP_Action.teamNumber, PBP_Action.pno, "sPoints", 1, true, false);

                            switch (Enum.Parse(typeof(SportActionSubType), PBP_Action.subType.ToUpper()))
                            {
                                // ACK pairs its extra sPoints update with sPointsFromServe.
                                case SportActionSubType.ACK:
                                    UpdateBoxScore(PBP_Action.gameSet, PBP_Action.teamNumber, PBP_Action.pno, "sPoints", 1, false);
                                    UpdateBoxScore(PBP_Action.gameSet, PBP_Action.teamNumber, PBP_Action.pno, "sPointsFromServe", 1);
                                    break;
                                // ARK pairs its extra sPoints update with sPointsFromAttack.
                                case SportActionSubType.ARK:
                                    UpdateBoxScore(PBP_Action.gameSet, PBP_Action.teamNumber, PBP_Action.pno, "sPoints", 1, false);
                                    UpdateBoxScore(PBP_Action.gameSet, PBP_Action.teamNumber, PBP_Action.pno, "sPointsFromAttack", 1);
                                    break;
                                // BLOCK makes no second sPoints call of its own, unlike ACK and
                                // ARK. It passes both flags as true and adds the numeric value of
                                // SportActionType.ONFAULT as an eighth argument.
                                case SportActionSubType.BLOCK:
                                    UpdateBoxScore(PBP_Action.gameSet, PBP_Action.teamNumber, PBP_Action.pno, "sPointsFromBlock", 1, true, true, (int)SportActionType.ONFAULT);
                                    break;
                            }
                            break;
                        // Every RECEIVE adds one to sReceives before its subtype is read.
                        case SportActionType.RECEIVE:
                            UpdateBoxScore(PBP_Action.gameSet, PBP_Action.teamNumber, PBP_Action.pno, "sReceives", 1);

                            switch (Enum.Parse(typeof(SportActionSubType), PBP_Action.subType.ToUpper()))
                            {
                                // sReceiveError needs the ERROR subtype and an unsuccessful flag,
                                // while the team-error counter below looks only at the qualifiers.
                                case SportActionSubType.ERROR:
                                    if (PBP_Action.success == Success.UnSuccessful)
                                        UpdateBoxScore(PBP_Action.gameSet, PBP_Action.teamNumber, PBP_Action.pno, "sReceiveError", 1);

                                    // Both spellings of the qualifier are tested in one condition,
                                    // so the counter rises by one even when both are present. The
                                    // counter name is passed without the leading "s" the other
                                    // names here use.
                                    if (PBP_Action.qualifiers.Contains("ReceptionTeamError") || PBP_Action.qualifiers.Contains("receptionTeamError"))
                                        UpdateBoxScore(PBP_Action.gameSet, PBP_Action.teamNumber, PBP_Action.pno, "ReceptionTeamError", 1);
                                    break;
                                case SportActionSubType.POSITIVE:
                                    // Positive receptions can raise several of the four qualifier
                                    // counters from one action.
                                    if (PBP_Action.qualifiers.Contains("good"))
                                        UpdateBoxScore(PBP_Action.gameSet, PBP_Action.teamNumber, PBP_Action.pno, "sReceiveGood", 1);

                                    if (PBP_Action.qualifiers.Contains("negative"))
                                        UpdateBoxScore(PBP_Action.gameSet, PBP_Action.teamNumber, PBP_Action.pno, "sReceiveNegative", 1);

                                    if (PBP_Action.qualifiers.Contains("perfect"))
                                        UpdateBoxScore(PBP_Action.gameSet, PBP_Action.teamNumber, PBP_Action.pno, "sReceivePerfect", 1);

                                    if (PBP_Action.qualifiers.Contains("positive"))
                                        UpdateBoxScore(PBP_Action.gameSet, PBP_Action.teamNumber, PBP_Action.pno, "sReceivePositive", 1);
                                    break;
                                case SportActionSubType.VERYPOOR:
                                    UpdateBoxScore(PBP_Action.gameSet, PBP_Action.teamNumber, PBP_Action.pno, "sReceiveVeryPoor", 1);
                                    break;
                            }
                            break;
                        // Serve counting has the same shape as attack counting: sServes every
                        // time, sServeError when unsuccessful, and four independent qualifier
                        // counters.
                        case SportActionType.SERVE:
                            if (PBP_Action.success == Success.UnSuccessful)
                                UpdateBoxScore(PBP_Action.gameSet, PBP_Action.teamNumber, PBP_Action.pno, "sServeError", 1);

                            UpdateBoxScore(PBP_Action.gameSet, PBP_Action.teamNumber, PBP_Action.pno, "sServes", 1);

                            if (PBP_Action.qualifiers.Contains("negative"))
                                UpdateBoxScore(PBP_Action.gameSet, PBP_Action.teamNumber, PBP_Action.pno, "sServeNegative", 1);

                            if (PBP_Action.qualifiers.Contains("poor"))
                                UpdateBoxScore(PBP_Action.gameSet, PBP_Action.teamNumber, PBP_Action.pno, "sServePoor", 1);

                            if (PBP_Action.qualifiers.Contains("positive"))
                                UpdateBoxScore(PBP_Action.gameSet, PBP_Action.teamNumber, PBP_Action.pno, "sServePositive", 1);

                            // "veryPositive" and "positive" are separate tests, so a serve
                            // carrying both raises sServePositive and sServeVeryPositive.
                            if (PBP_Action.qualifiers.Contains("veryPositive"))
                                UpdateBoxScore(PBP_Action.gameSet, PBP_Action.teamNumber, PBP_Action.pno, "sServeVeryPositive", 1);
                            break;
                        // SET adds one to sSets before its subtype is read.
                        case SportActionType.SET:
                            UpdateBoxScore(PBP_Action.gameSet, PBP_Action.teamNumber, PBP_Action.pno, "sSets", 1);

                            switch (Enum.Parse(typeof(SportActionSubType), PBP_Action.subType.ToUpper()))
                            {
                                case SportActionSubType.ERROR:
                                    if (PBP_Action.success == Success.UnSuccessful)
                                        UpdateBoxScore(PBP_Action.gameSet, PBP_Action.teamNumber, PBP_Action.pno, "sSetError", 1);
                                    break;
                                case SportActionSubType.POSITIVE:
                                    // A positive set with the "assist" qualifier raises sAssists,
                                    // the same counter an ASSIST action raises, as well as
                                    // sSetAssist. An assist recorded both ways therefore counts
                                    // twice in sAssists.
                                    if (PBP_Action.qualifiers.Contains("assist"))
                                    {
                                        UpdateBoxScore(PBP_Action.gameSet, PBP_Action.teamNumber, PBP_Action.pno, "sAssists", 1);
                                        UpdateBoxScore(PBP_Action.gameSet, PBP_Action.teamNumber, PBP_Action.pno, "sSetAssist", 1);
                                    }

                                    if (PBP_Action.qualifiers.Contains("good"))
                                        UpdateBoxScore(PBP_Action.gameSet, PBP_Action.teamNumber, PBP_Action.pno, "sSetGood", 1);

                                    if (PBP_Action.qualifiers.Contains("negative"))
                                        UpdateBoxScore(PBP_Action.gameSet, PBP_Action.teamNumber, PBP_Action.pno, "sSetNegative", 1);

                                    if (PBP_Action.qualifiers.Contains("perfect"))
                                        UpdateBoxScore(PBP_Action.gameSet, PBP_Action.teamNumber, PBP_Action.pno, "sSetPerfect", 1);

                                    if (PBP_Action.qualifiers.Contains("positive"))
                                        UpdateBoxScore(PBP_Action.gameSet, PBP_Action.teamNumber, PBP_Action.pno, "sSetPositive", 1);
                                    break;
                                // VERYPOOR sets count whatever the success flag or qualifiers.
                                case SportActionSubType.VERYPOOR:
                                    UpdateBoxScore(PBP_Action.gameSet, PBP_Action.teamNumber, PBP_Action.pno, "sSetVeryPoor", 1);
                                    break;
                            }
                            break;
                    }

                    // Counters are updated before the play-by-play list is touched. Actions that
                    // actionToBeIgnoredForPbP flags still count in the box score but are not
                    // appended. ActionToPBP_Action converts the action into the list's entry type,
                    // and Add puts it at the end, so the list keeps the order in which inserts
                    // arrive.
                    if (!actionToBeIgnoredForPbP(PBP_Action))
                    {
                        ServerPluginPlayByPlay.actions.Add(ActionToPBP_Action(PBP_Action));
                    }
                    break;
                // DELETE repeats the INSERT switch with every delta negated. When a counter is
                // added or changed in the insert branch, the matching line here must change too,
                // or deleting an action leaves its credit behind.
                case DataObjects.PBP_Action_ProcessingType.DELETE:
                    switch (Enum.Parse(typeof(SportActionType), PBP_Action.actionType.ToUpper()))
                    {
                        // Example: inserting and then deleting a successful ASSIST moves sAssists
                        // from 0 to 1 and back to 0. An unsuccessful one touched nothing on insert
                        // and touches nothing here.
                        case SportActionType.ASSIST:
                            if (PBP_Action.success == Success.Successful)
                                UpdateBoxScore(PBP_Action.gameSet, PBP_Action.teamNumber, PBP_Action.pno, "sAssists", -1);
                            break;
                        case SportActionType.ATTACK:
                            if (PBP_Action.success == Success.UnSuccessful)
                                UpdateBoxScore(PBP_Action.gameSet, PBP_Action.teamNumber, PBP_Action.pno, "sAttackError", -1);

                            // sAttacks drops for every deleted attack, as it rose for every
                            // insert. Example: deleting an unsuccessful attack tagged "blocked"
                            // lowers sAttackError, sAttacks and sAttackBlocked by 1 each.
                            UpdateBoxScore(PBP_Action.gameSet, PBP_Action.teamNumber, PBP_Action.pno, "sAttacks", -1);

                            if (PBP_Action.qualifiers.Contains("blocked"))
                                UpdateBoxScore(PBP_Action.gameSet, PBP_Action.teamNumber, PBP_Action.pno, "sAttackBlocked", -1);

                            if (PBP_Action.qualifiers.Contains("covered"))
                                UpdateBoxScore(PBP_Action.gameSet, PBP_Action.teamNumber, PBP_Action.pno, "sAttackBlockedCovered", -1);

                            if (PBP_Action.qualifiers.Contains("negative"))
                                UpdateBoxScore(PBP_Action.gameSet, PBP_Action.teamNumber, PBP_Action.pno, "sAttackNegative", -1);

                            if (PBP_Action.qualifiers.Contains("positive"))
                                UpdateBoxScore(PBP_Action.gameSet, PBP_Action.teamNumber, PBP_Action.pno, "sAttackPositive", -1);

                            break;
                        case SportActionType.BALLHANDLINGERROR:
                            UpdateBoxScore(PBP_Action.gameSet, PBP_Action.teamNumber, PBP_Action.pno, "sBallHandlingError", -1);
                            break;
                        case SportActionType.BLOCK:
                            // The deleted block's subtype must parse exactly as it did on insert,
                            // so the same branch is undone.
                            switch (Enum.Parse(typeof(SportActionSubType), PBP_Action.subType.ToUpper()))
                            {
                                case SportActionSubType.ATTACKINVALID:
                                    if (PBP_Action.success == Success.UnSuccessful)
                                        UpdateBoxScore(PBP_Action.gameSet, PBP_Action.teamNumber, PBP_Action.pno, "sBlockError", -1);

                                    UpdateBoxScore(PBP_Action.gameSet, PBP_Action.teamNumber, PBP_Action.pno, "sBlocks", -1);

                                    if (PBP_Action.qualifiers.Contains("invasion"))
                                        UpdateBoxScore(PBP_Action.gameSet, PBP_Action.teamNumber, PBP_Action.pno, "sBlockInvasion", -1);
                                    break;
                                case SportActionSubType.ATTACKUNREAD:
                                    if (PBP_Action.success == Success.UnSuccessful)
                                        UpdateBoxScore(PBP_Action.gameSet, PBP_Action.teamNumber, PBP_Action.pno, "sBlockError", -1);

                                    UpdateBoxScore(PBP_Action.gameSet, PBP_Action.teamNumber, PBP_Action.pno, "sBlocks", -1);

                                    if (PBP_Action.qualifiers.Contains("negative"))
                                        UpdateBoxScore(PBP_Action.gameSet, PBP_Action.teamNumber, PBP_Action.pno, "sBlockNegative", -1);

                                    if (PBP_Action.qualifiers.Contains("positive"))
                                        UpdateBoxScore(PBP_Action.gameSet, PBP_Action.teamNumber, PBP_Action.pno, "sBlockPositive", -1);
                                    break;
                                case SportActionSubType.ATTACKVALID:
                                    // Only sBlockPoor is taken back for an unsuccessful
                                    // ATTACKVALID, because nothing else was credited on insert.
                                    if (PBP_Action.success == Success.UnSuccessful)
                                        UpdateBoxScore(PBP_Action.gameSet, PBP_Action.teamNumber, PBP_Action.pno, "sBlockPoor", -1);

                                    if (PBP_Action.qualifiers.Contains("blockAssist2") && PBP_Action.success == Success.Successful)
                                    {
                                        UpdateBoxScore(PBP_Action.gameSet, PBP_Action.teamNumber, PBP_Action.pno, "sBlockAssist", -1);
                                        // Half-credit removal matches the insert. Example: a
                                        // player at sBlocks 1.0 from two assisted blocks drops to
                                        // 0.5 when one of them is deleted.
                                        UpdateBoxScore(PBP_Action.gameSet, PBP_Action.teamNumber, PBP_Action.pno, "sBlocks", -0.5);
                                        UpdateBoxScore(PBP_Action.gameSet, PBP_Action.teamNumber, PBP_Action.pno, "sPoints", -0.5, false);
                                        UpdateBoxScore(PBP_Action.gameSet, PBP_Action.teamNumber, PBP_Action.pno, "sPointsFromBlock", -0.5);
                                    }

                                    if (PBP_Action.qualifiers.Contains("blockAssist3") && PBP_Action.success == Success.Successful)
                                    {
                                        UpdateBoxScore(PBP_Action.gameSet, PBP_Action.teamNumber, PBP_Action.pno, "sBlockAssist", -1);
                                        UpdateBoxScore(PBP_Action.gameSet, PBP_Action.teamNumber, PBP_Action.pno, "sBlocks", -0.5);
                                        UpdateBoxScore(PBP_Action.gameSet, PBP_Action.teamNumber, PBP_Action.pno, "sPoints", -0.5, false);
                                        UpdateBoxScore(PBP_Action.gameSet, PBP_Action.teamNumber, PBP_Action.pno, "sPointsFromBlock", -0.5);
                                    }

                                    if (PBP_Action.qualifiers.Contains("blockSolo") && PBP_Action.success == Success.Successful)
                                    {
                                        // Takes back the whole block and the whole point that a
                                        // solo block added.
                                        UpdateBoxScore(PBP_Action.gameSet, PBP_Action.teamNumber, PBP_Action.pno, "sBlocks", -1);
                                        UpdateBoxScore(PBP_Action.gameSet, PBP_Action.teamNumber, PBP_Action.pno, "sBlockSolo", -1);
                                        UpdateBoxScore(PBP_Action.gameSet, PBP_Action.teamNumber, PBP_Action.pno, "sPoints", -1, false);
                                        UpdateBoxScore(PBP_Action.gameSet, PBP_Action.teamNumber, PBP_Action.pno, "sPointsFromBlock", -1);
                                    }
                                    break;
                            }
                            break;
                        case SportActionType.DEFENSE:
                            // A deleted defense removes its dig before the subtype is read,
                            // matching the insert.
                            UpdateBoxScore(PBP_Action.gameSet, PBP_Action.teamNumber, PBP_Action.pno, "sDigs", -1);

                            switch (Enum.Parse(typeof(SportActionSubType), PBP_Action.subType.ToUpper()))
                            {
                                case SportActionSubType.ERROR:
                                    if (PBP_Action.success == Success.UnSuccessful)
                                        UpdateBoxScore(PBP_Action.gameSet, PBP_Action.teamNumber, PBP_Action.pno, "sDigError", -1);
                                    break;
                                case SportActionSubType.POSITIVE:
                                    if (PBP_Action.qualifiers.Contains("good"))
                                        UpdateBoxScore(PBP_Action.gameSet, PBP_Action.teamNumber, PBP_Action.pno, "sDigGood", -1);

                                    if (PBP_Action.qualifiers.Contains("negative"))
                                        UpdateBoxScore(PBP_Action.gameSet, PBP_Action.teamNumber, PBP_Action.pno, "sDigNegative", -1);

                                    if (PBP_Action.qualifiers.Contains("perfect"))
                                        UpdateBoxScore(PBP_Action.gameSet, PBP_Action.teamNumber, PBP_Action.pno, "sDigPerfect", -1);

                                    if (PBP_Action.qualifiers.Contains("positive"))
                                        UpdateBoxScore(PBP_Action.gameSet, PBP_Action.teamNumber, PBP_Action.pno, "sDigPositive", -1);
                                    break;
                                case SportActionSubType.VERYPOOR:
                                    UpdateBoxScore(PBP_Action.gameSet, PBP_Action.teamNumber, PBP_Action.pno, "sDigVeryPoor", -1);
                                    break;
                            }
                            break;
                        case SportActionType.FREEBALL:
                            // The free-ball total is reduced first, then the subtype counters,
                            // mirroring the insert order.
                            UpdateBoxScore(PBP_Action.gameSet, PBP_Action.teamNumber, PBP_Action.pno, "sFreeBalls", -1);

                            switch (Enum.Parse(typeof(SportActionSubType), PBP_Action.subType.ToUpper()))
                            {
                                case SportActionSubType.ERROR:
                                    if (PBP_Action.success == Success.UnSuccessful)
                                        UpdateBoxScore(PBP_Action.gameSet, PBP_Action.teamNumber, PBP_Action.pno, "sFreeBallError", -1);
                                    break;
                                case SportActionSubType.POSITIVE:
                                    if (PBP_Action.qualifiers.Contains("good"))
                                        UpdateBoxScore(PBP_Action.gameSet, PBP_Action.teamNumber, PBP_Action.pno, "sFreeBallGood", -1);

                                    if (PBP_Action.qualifiers.Contains("negative"))
                                        UpdateBoxScore(PBP_Action.gameSet, PBP_Action.teamNumber, PBP_Action.pno, "sFreeBallNegative", -1);

                                    if (PBP_Action.qualifiers.Contains("perfect"))
                                        UpdateBoxScore(PBP_Action.gameSet, PBP_Action.teamNumber, PBP_Action.pno, "sFreeBallPerfect", -1);

                                    if (PBP_Action.qualifiers.Contains("positive"))
                                        UpdateBoxScore(PBP_Action.gameSet, PBP_Action.teamNumber, PBP_Action.pno, "sFreeBallPositive", -1);
                                    break;
                                case SportActionSubType.VERYPOOR:
                                    UpdateBoxScore(PBP_Action.gameSet, PBP_Action.teamNumber, PBP_Action.pno, "sFreeBallVeryPoor", -1);
                                    break;
                            }
                            break;
                        case SportActionType.ONFAULT:
                            // The same flags as the insert are passed with delta -1, so each
                            // sPoints call here cancels its counterpart from the insert.
                            UpdateBoxScore(PBP_Action.gameSet, PBP_Action.teamNumber, PBP_Action.pno, "sPoints", -1, true, false);

                            switch (Enum.Parse(typeof(SportActionSubType), PBP_Action.subType.ToUpper()))
                            {
                                case SportActionSubType.ACK:
                                    UpdateBoxScore(PBP_Action.gameSet, PBP_Action.teamNumber, PBP_Action.pno, "sPoints", -1, false);
                                    UpdateBoxScore(PBP_Action.gameSet, PBP_Action.teamNumber, PBP_Action.pno, "sPointsFromServe", -1);
                                    break;
                                case SportActionSubType.ARK:
                                    UpdateBoxScore(PBP_Action.gameSet, PBP_Action.teamNumber, PBP_Action.pno, "sPoints", -1, false);
                                    UpdateBoxScore(PBP_Action.gameSet, PBP_Action.teamNumber, PBP_Action.pno, "sPointsFromAttack", -1);
                                    break;
                                case SportActionSubType.BLOCK:
                                    // Passes the same ONFAULT value and flags as the insert, with
                                    // delta -1.
                                    UpdateBoxScore(PBP_Action.gameSet, PBP_Action.teamNumber, PBP_Action.pno, "sPointsFromBlock", -1, true, true, (int)SportActionType.ONFAULT);
                                    break;
                            }
                            break;
                        case SportActionType.RECEIVE:
                            // sReceives drops once for each deleted reception.
                            UpdateBoxScore(PBP_Action.gameSet, PBP_Action.teamNumber, PBP_Action.pno, "sReceives", -1);

                            switch (Enum.Parse(typeof(SportActionSubType), PBP_Action.subType.ToUpper()))
                            {
                                case SportActionSubType.ERROR:
                                    if (PBP_Action.success == Success.UnSuccessful)
                                        UpdateBoxScore(PBP_Action.gameSet, PBP_Action.teamNumber, PBP_Action.pno, "sReceiveError", -1);

                                    // The same two spellings are tested as on insert, so the
                                    // team-error counter drops by one at most.
                                    if (PBP_Action.qualifiers.Contains("ReceptionTeamError") || PBP_Action.qualifiers.Contains("receptionTeamError"))
                                        UpdateBoxScore(PBP_Action.gameSet, PBP_Action.teamNumber, PBP_Action.pno, "ReceptionTeamError", -1);
                                    break;
                                case SportActionSubType.POSITIVE:
                                    if (PBP_Action.qualifiers.Contains("good"))
                                        UpdateBoxScore(PBP_Action.gameSet, PBP_Action.teamNumber, PBP_Action.pno, "sReceiveGood", -1);

                                    if (PBP_Action.qualifiers.Contains("negative"))
                                        UpdateBoxScore(PBP_Action.gameSet, PBP_Action.teamNumber, PBP_Action.pno, "sReceiveNegative", -1);

                                    if (PBP_Action.qualifiers.Contains("perfect"))
                                        UpdateBoxScore(PBP_Action.gameSet, PBP_Action.teamNumber, PBP_Action.pno, "sReceivePerfect", -1);

                                    if (PBP_Action.qualifiers.Contains("positive"))
                                        UpdateBoxScore(PBP_Action.gameSet, PBP_Action.teamNumber, PBP_Action.pno, "sReceivePositive", -1);
                                    break;
                                case SportActionSubType.VERYPOOR:
                                    UpdateBoxScore(PBP_Action.gameSet, PBP_Action.teamNumber, PBP_Action.pno, "sReceiveVeryPoor", -1);
                                    break;
                            }
                            break;
                        case SportActionType.SERVE:
                            if (PBP_Action.success == Success.UnSuccessful)
                                UpdateBoxScore(PBP_Action.gameSet, PBP_Action.teamNumber, PBP_Action.pno, "sServeError", -1);

                            // sServes drops for every deleted serve, whatever the success flag.
                            UpdateBoxScore(PBP_Action.gameSet, PBP_Action.teamNumber, PBP_Action.pno, "sServes", -1);

                            if (PBP_Action.qualifiers.Contains("negative"))
                                UpdateBoxScore(PBP_Action.gameSet, PBP_Action.teamNumber, PBP_Action.pno, "sServeNegative", -1);

                            if (PBP_Action.qualifiers.Contains("poor"))
                                UpdateBoxScore(PBP_Action.gameSet, PBP_Action.teamNumber, PBP_Action.pno, "sServePoor", -1);

                            if (PBP_Action.qualifiers.Contains("positive"))
                                UpdateBoxScore(PBP_Action.gameSet, PBP_Action.teamNumber, PBP_Action.pno, "sServePositive", -1);

                            if (PBP_Action.qualifiers.Contains("veryPositive"))
                                UpdateBoxScore(PBP_Action.gameSet, PBP_Action.teamNumber, PBP_Action.pno, "sServeVeryPositive", -1);
                            break;
                        case SportActionType.SET:
                            // sSets drops once for each deleted set action.
                            UpdateBoxScore(PBP_Action.gameSet, PBP_Action.teamNumber, PBP_Action.pno, "sSets", -1);

                            switch (Enum.Parse(typeof(SportActionSubType), PBP_Action.subType.ToUpper()))
                            {
                                case SportActionSubType.ERROR:
                                    if (PBP_Action.success == Success.UnSuccessful)
                                        UpdateBoxScore(PBP_Action.gameSet, PBP_Action.teamNumber, PBP_Action.pno, "sSetError", -1);
                                    break;
                                case SportActionSubType.POSITIVE:
                                    if (PBP_Action.qualifiers.Contains("assist"))
                                    {
                                        // Takes back both the general assist and the set assist
                                        // that the insert added.
                                        UpdateBoxScore(PBP_Action.gameSet, PBP_Action.teamNumber, PBP_Action.pno, "sAssists", -1);
                                        UpdateBoxScore(PBP_Action.gameSet, PBP_Action.teamNumber, PBP_Action.pno, "sSetAssist", -1);
                                    }

                                    if (PBP_Action.qualifiers.Contains("good"))
                                        UpdateBoxScore(PBP_Action.gameSet, PBP_Action.teamNumber, PBP_Action.pno, "sSetGood", -1);

                                    if (PBP_Action.qualifiers.Contains("negative"))
                                        UpdateBoxScore(PBP_Action.gameSet, PBP_Action.teamNumber, PBP_Action.pno, "sSetNegative", -1);

                                    if (PBP_Action.qualifiers.Contains("perfect"))
                                        UpdateBoxScore(PBP_Action.gameSet, PBP_Action.teamNumber, PBP_Action.pno, "sSetPerfect", -1);

                                    if (PBP_Action.qualifiers.Contains("positive"))
                                        UpdateBoxScore(PBP_Action.gameSet, PBP_Action.teamNumber, PBP_Action.pno, "sSetPositive", -1);
                                    break;
                                case SportActionSubType.VERYPOOR:
                                    UpdateBoxScore(PBP_Action.gameSet, PBP_Action.teamNumber, PBP_Action.pno, "sSetVeryPoor", -1);
                                    break;
                            }
                            break;
                    }

                    // FindLast removes only the most recent entry with this actionNumber, so if
                    // the list holds more than one, the earlier ones stay. When none matches, the
                    // list is left unchanged while the counters above have still been reversed.
                    var actionToBeRemoved = ServerPluginPlayByPlay.actions.FindLast(x => x.actionNumber == PBP_Action.actionNumber);
                    if (actionToBeRemoved != null)
                        ServerPluginPlayByPlay.actions.Remove(actionToBeRemoved);
                    break;
                // Neither counters nor the play-by-play list change for either kind of
                // modification. Because counters move only through INSERT and DELETE, an edit that
                // alters success, subtype or qualifiers reaches the totals only as a DELETE of the
                // old action followed by an INSERT of the new one.
                case DataObjects.PBP_Action_ProcessingType.MODIFYQUALIFIER:
                case DataObjects.PBP_Action_ProcessingType.MODIFY:
                    break;
            }
        }
    }
}
