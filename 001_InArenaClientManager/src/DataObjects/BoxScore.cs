/*
 * Carries a match box score message. Each team has one set of whole-match totals and one block per
 * set, and each of those holds a row per player plus a team row. All of these rows use the same
 * BoxScore_Counters fields. The constructor stamps the message type, and every list and nested
 * object starts out created and empty, so rows can be added straight away and an unfilled part
 * serializes as [] or {} rather than null.
 */
using System.Collections.Generic;
using Objects.Messages;

namespace DataObjects
{
    public class Boxscore : BaseMessage
    {
        /// <summary>
        /// Starts empty and is written as [] until teams are added.
        /// </summary>
        public List<BoxScore_Team> teams = new List<BoxScore_Team>();

        /// <summary>
        /// A Boxscore made with new already carries type 10 and is written as "f_matchBoxScore", so
        /// a receiver that reads type first will parse it back as a Boxscore.
        /// </summary>
        public Boxscore() { type = MessageType.f_matchBoxScore; }
    }

    public class BoxScore_Team
    {
        public int teamNumber;
        /// <summary>
        /// Whole-match figures go here, while per-set figures go in sets; the two are kept side by
        /// side and neither is computed from the other in this class.
        /// </summary>
        public BoxScore_Totals total = new BoxScore_Totals();
        public List<BoxScore_Set> sets = new List<BoxScore_Set>();
    }

    /// <summary>Match totals of one team: one row per player plus the team row.</summary>
    public class BoxScore_Totals
    {
        public List<BoxScore_Player> players = new List<BoxScore_Player>();
        public BoxScore_TeamTotal team = new BoxScore_TeamTotal();
    }

    public class BoxScore_Set
    {
        public int gameSet;
        /// <summary>
        /// Defaults to REGULAR (0) unless it is set to DECIDER (1).
        /// </summary>
        public GameSetType gameSetType;
        public List<BoxScore_Player> players = new List<BoxScore_Player>();
        public BoxScore_TeamTotal team = new BoxScore_TeamTotal();
    }

    public class BoxScore_Player : BoxScore_Counters
    {
        /// <summary>
        /// The player row is tied to its player through pno; the counters inherited from
        /// BoxScore_Counters are otherwise the same as on the team row.
        /// </summary>
        public int pno;
    }

    public class BoxScore_TeamTotal : BoxScore_Counters
    {
        /// <summary>
        /// Only BoxScore_TeamTotal declares this field, so player rows never carry it.
        /// </summary>
        public int sReceptionErrorforTeam;
    }

    /// <summary>
    /// The counters kept for a player or a team. Shared block credit is counted in halves, so
    /// sBlocks, sPointsFromBlock and sPoints are decimal; the rest are whole counts.
    /// </summary>
    public class BoxScore_Counters
    {
        public int sAssists;
        public int sSetAssist;
        public int sAttackError;
        public int sAttacks;
        public int sAttackNegative;
        public int sAttackPositive;
        public int sBallHandlingError;
        public int sBlockError;
        public int sBlockInvasion;
        public int sBlockNegative;
        public int sBlockPositive;
        public int sBlockPoor;
        public int sAttackBlockedCovered;
        public int sAttackBlocked;
        public int sBlockAssist;
        public int sBlockSolo;
        public int sDigError;
        public int sDigGood;
        public int sDigNegative;
        public int sDigPerfect;
        public int sDigPositive;
        public int sDigVeryPoor;
        public int sDigs;
        public int sFreeBallError;
        public int sFreeBallGood;
        public int sFreeBallNegative;
        public int sFreeBallPerfect;
        public int sFreeBallPositive;
        public int sFreeBallVeryPoor;
        public int sFreeBalls;
        public int sPointsFromServe;
        public int sPointsFromAttack;
        public int sReceiveError;
        public int sReceiveGood;
        public int sReceiveNegative;
        public int sReceivePerfect;
        public int sReceivePositive;
        public int sReceiveVeryPoor;
        public int sReceives;
        public int sServeVeryPositive;
        public int sServeError;
        public int sServes;
        public int sServeNegative;
        public int sServePoor;
        public int sServePositive;
        public int sSetError;
        public int sSetGood;
        public int sSetNegative;
        public int sSetPerfect;
        public int sSetPositive;
        public int sSetVeryPoor;
        public int sSets;
        /// <summary>
        /// Half credits add exactly as decimal: two shared blocks give 0.5 + 0.5 = 1.0, with none
        /// of the rounding drift a double could show.
        /// </summary>
        public decimal sBlocks;
        public decimal sPointsFromBlock;
        public decimal sPoints;
    }
}
