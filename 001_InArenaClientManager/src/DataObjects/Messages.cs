/*
 * Defines the messages exchanged with the in-arena server: keep-alive, client list, subscription,
 * clear-memory, and the match parts summary, status, setup, officials, teams, action and
 * play-by-play. Each message class derives from BaseMessage and stamps its type in its
 * constructor. The nested helper classes carry data only and have no type. Action and
 * Playbyplay_Action share most of their fields. Action adds message ids, the inserted, edited and
 * deleted times, and forwardToClients.
 */
using System;
using System.Collections.Generic;
using Objects.Messages;

namespace DataObjects
{
    // Message classes. Each sets its own type, because senders build them without setting it.

    /// <summary>Keep-alive sent by the in-arena server to each client.</summary>
    public class Ping : BaseMessage
    {
        /// <summary>
        /// Stays DateTime.MinValue unless the sender sets it.
        /// </summary>
        public DateTime timestampdate;

        public Ping() { type = MessageType.PING; }
    }

    /// <summary>The in-arena server's list of subscribed clients, sent to plug-in clients.</summary>
    public class ClientsInfo : BaseMessage
    {
        /// <summary>
        /// Starts as an empty list and is written as [] when no client is listed.
        /// </summary>
        public List<InArenaClientInfo> inArenaClientsinfo = new List<InArenaClientInfo>();

        public ClientsInfo() { type = MessageType.CLIENTSINFO; }
    }

    public class InArenaClientInfo
    {
        public DateTime ClientConnectionTime;
        /// <summary>
        /// An empty array rather than null, so it can be iterated without a null check.
        /// </summary>
        public string[] SubscribedMessageTypes = new string[0];
        /// <summary>
        /// ClientIP and ClientPort have no initializer, so unlike the other strings here they start
        /// as null and are written as null.
        /// </summary>
        public string ClientIP;
        public string ClientPort;
    }

    /// <summary>
    /// A client's subscription: types = "kinds[#systems]", e.g. "se,ac#LIVESTATS";
    /// fromMessageId -1 asks for no replay of stored messages.
    /// </summary>
    public class Parameters : BaseMessage
    {
        public string types = "";
        /// <summary>
        /// Defaults to 0, not the -1 that asks for no replay, so a client that wants no replay must
        /// set -1 itself.
        /// </summary>
        public int fromMessageId;
        /// <summary>
        /// Defaults to None (0).
        /// </summary>
        public PlayByPlayOnConnect playByPlayOnConnect;

        public Parameters() { type = MessageType.f_params; }
    }

    /// <summary>Tells the in-arena server to forget every stored message.</summary>
    public class ClearMemory : BaseMessage
    {
        /// <summary>
        /// Has no data of its own; the stamped type f_clear_memory (1) is the whole message.
        /// </summary>
        public ClearMemory() { type = MessageType.f_clear_memory; }
    }

    public class Summary : BaseMessage
    {
        public int messageId;
        public int duration;
        public int durationActual;
        public int temperature;
        public int attendance;
        /// <summary>
        /// timeActual and timeEndActual both stay DateTime.MinValue until they are set.
        /// </summary>
        public DateTime timeActual;
        public DateTime timeEndActual;

        public Summary() { type = MessageType.f_matchsummary; }
    }

    public class Status : BaseMessage
    {
        public string clock = "";
        public int countdownRunning;
        public int teamOnLeft;
        /// <summary>
        /// New statuses start as PREGAME, with gameSetStatus PROPOSED and gameSetType REGULAR.
        /// </summary>
        public MatchStatus status;
        public GameSetStatus gameSetStatus;
        public StatusGameSet gameSet = new StatusGameSet();
        /// <summary>
        /// Starts empty. Each Score names its team through teamNumber rather than through its list
        /// position.
        /// </summary>
        public List<Score> scores = new List<Score>();

        public Status() { type = MessageType.f_matchstatus; }
    }

    public class StatusGameSet
    {
        public GameSetType gameSetType;
    }

    public class Score
    {
        public int teamNumber;
        public int setWon;
        public int matchPoints;
        public int setPoints;
        public int substitutionsRemaining;
        public int timeoutsRemaining;
    }

    public class Setup : BaseMessage
    {
        public int messageId;
        public SetupSettings settings = new SetupSettings();

        public Setup() { type = MessageType.f_matchsetup; }
    }

    public class SetupSettings
    {
        /// <summary>
        /// Every count starts at 0 until setup values are filled in.
        /// </summary>
        public int numberOfGameSet;
        public int gameSetLenght;
        public int timeouts;
        public int substitutions;
        public int challenges;
        public int pointsForWin;
        public int pointsForWinTieBreak;
        /// <summary>
        /// "" when no custom formula is given.
        /// </summary>
        public string customEfficiencyFormula = "";
        public InConference inConference;
        public IsNeutralVenue isNeutralVenue;
    }

    public class Officials : BaseMessage
    {
        public int messageId;
        /// <summary>
        /// Both lists start empty, so a new Officials is written with [] for each.
        /// </summary>
        public List<Referee> officials = new List<Referee>();
        public List<Operator> operators = new List<Operator>();

        public Officials() { type = MessageType.f_matchofficials; }
    }

    public class Teams : BaseMessage
    {
        public int messageId;
        public int gameSet;
        public List<Team> teams = new List<Team>();

        public Teams() { type = MessageType.f_matchteams; }
    }

    public class Action : BaseMessage
    {
        public int messageId;
        public int origMessageId;
        public int actionNumber;
        public int teamNumber;
        public int pno;
        public int gameSet;
        public GameSetType gameSetType;
        /// <summary>
        /// Kept as text rather than SportActionType, so names outside that enum, such as the
        /// AdministrativeActionType names, also fit.
        /// </summary>
        public string actionType = "";
        public string subType = "";
        public List<string> qualifiers = new List<string>();
        /// <summary>
        /// Defaults to UnSuccessful. "Y" or "TRUE" read as 1 and are written back as "Successful".
        /// </summary>
        public Success success;
        public string value = "";
        public int previousAction;
        public int officialId;
        public double startingZone;
        public double endingZone;
        /// <summary>
        /// Defaults to "blank" rather than the empty string the other text fields use.
        /// </summary>
        public string side = "blank";
        public string score1 = "";
        public string score2 = "";
        /// <summary>
        /// The four timestamps each stay DateTime.MinValue unless they are set.
        /// </summary>
        public DateTime timeActual;
        public DateTime inserted;
        public DateTime edited;
        public DateTime deleted;
        /// <summary>
        /// Defaults to false. Playbyplay_Action has no such field, so the flag is not carried into
        /// play-by-play entries.
        /// </summary>
        public bool forwardToClients;

        public Action() { type = MessageType.f_matchAction; }
    }

    public class Playbyplay : BaseMessage
    {
        /// <summary>
        /// Starts empty and is written as [].
        /// </summary>
        public List<Playbyplay_Action> actions = new List<Playbyplay_Action>();

        public Playbyplay() { type = MessageType.f_matchPBP; }
    }

    public class Playbyplay_Action
    {
        public int actionNumber;
        public int teamNumber;
        public int pno;
        public DateTime timeActual;
        /// <summary>
        /// Named gameset with a lower-case s, so it is written under a different JSON key from
        /// Action.gameSet.
        /// </summary>
        public int gameset;
        public GameSetType gameSetType;
        public string actionType = "";
        public Success success;
        public string subType = "";
        public List<string> qualifiers = new List<string>();
        public string value = "";
        public int previousAction;
        public int officialId;
        public double startingZone;
        public double endingZone;
        public string side = "blank";
        public string score1 = "";
        public string score2 = "";
    }
}
