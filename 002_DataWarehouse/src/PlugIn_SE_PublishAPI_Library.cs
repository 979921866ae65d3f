/*
 * Publishes in-arena volleyball data to a live stream server and reports the connection state back
 * to in-arena clients. The constructor stores the endpoint, port and application name in static
 * fields and starts logging; LiveStreamClient_Open then builds a publishing LiveStreamClient for
 * one game key and subscribes to its events. The send methods convert teams, actions, summaries,
 * officials and setup data from the in-arena object model into stream data contracts, send each
 * one as a single message, and raise waitingAck and messageAdded. Event handlers clear waitingAck
 * when a message is acknowledged, record resend requests and push status changes as JSON lines
 * through PLGServer. The client, endpoint settings, error text and logger are static, so every
 * instance shares them.
 */
using System;
using DataObjects;
using GeniusSports.Logging;
using GeniusSports.Logging.Log4Net;
using GeniusSports.LiveStats.DataWarehouse.LiveStream;
using GeniusSports.LiveStats.DataWarehouse.LiveStream.Client;
using log4net;
using static GeniusSports.LiveStats.Utils.Extensions.TimespanExtensions;
using SimpleTCP;
using log4net.Repository.Hierarchy;
using log4net.Repository;
using log4net.Appender;
using System.Collections.Generic;
using Code;
using GeniusSports.LiveStats.DataWarehouse.LiveStream.Client.DataContracts;


internal class PlugIn_SE_PublishAPI_Library
{
    /// <summary>
    /// Server used to broadcast webcast status lines; while it is null, Send_IAWebCastStatus
    /// returns without doing anything, so callers must assign it to receive connect and disconnect
    /// notices.
    /// </summary>
    public SimpleTCP.SimpleTcpServer PLGServer;
    /// <summary>
    /// Game key passed to the last LiveStreamClient_Open call, which is also the fixture id given
    /// to the client.
    /// </summary>
    public string currentGameKey = string.Empty;
    /// <summary>
    /// Raised by the resend handler when the server asks for a message at or below the last
    /// confirmed id; callers read it through this public field.
    /// </summary>
    public bool resendRequested = false;
    /// <summary>
    /// True once any resend request has arrived since the last LiveStreamClient_Open;
    /// isCompletlyConnected needs it in addition to authentication.
    /// </summary>
    public bool resendRequestedReceived = false;
    /// <summary>
    /// Set after every successful send and cleared by the acknowledgement handler, so it reports
    /// whether the latest send is still unacknowledged.
    /// </summary>
    public bool waitingAck = false;
    /// <summary>
    /// Set after every successful send and reset only by LiveStreamClient_Open, so it tells whether
    /// anything has been queued on the current connection.
    /// </summary>
    public bool messageAdded = false;

    #region Instance Management
    /// <summary>
    /// Endpoint settings are static and read by CreateLiveStreamConnection when a connection is
    /// opened, so a change to them only takes effect at the next LiveStreamClient_Open.
    /// </summary>
    static String Streaming_BaseURL = "";        // IP Address or URL of webcast end point
    static Int32 Streaming_Port = 8000;          // Port Number of webcast
    static String SportType = "volleyball";
    static String ApplicationName = "InArena_VB_PLUGIN";
    /// <summary>
    /// Message id from the last accepted resend request; it stays 0 until one arrives and is not
    /// reset when a new connection is opened.
    /// </summary>
    static int SE_ExpectedMessageId = 0;
    /// <summary>
    /// Last error text, set from disconnect events and cleared on close or on authenticated
    /// connect; getLastError returns it.
    /// </summary>
    static String ErrorMessage = "";
    // In-arena action types and subtypes (the box score's vocabulary) that the stream contract names
    // otherwise, or not at all (None: the grade stays in the qualifiers and the success flag).
    static readonly Dictionary<string, DataWarehouse.LiveStream.DataContracts.ActionType> SE_ActionTypes = new Dictionary<string, DataWarehouse.LiveStream.DataContracts.ActionType>(StringComparer.OrdinalIgnoreCase)
    {
        { "receive", DataWarehouse.LiveStream.DataContracts.ActionType.Reception },
        { "defense", DataWarehouse.LiveStream.DataContracts.ActionType.Dig },
        { "freeball", DataWarehouse.LiveStream.DataContracts.ActionType.Dig },
        { "onfault", DataWarehouse.LiveStream.DataContracts.ActionType.Point }
    };
    /// <summary>
    /// Subtype names compared without regard to case; names not listed here fall through to
    /// Enum.Parse in sendAction.
    /// </summary>
    static readonly Dictionary<string, DataWarehouse.LiveStream.DataContracts.ActionSubtype> SE_SubTypes = new Dictionary<string, DataWarehouse.LiveStream.DataContracts.ActionSubtype>(StringComparer.OrdinalIgnoreCase)
    {
        { "ack", DataWarehouse.LiveStream.DataContracts.ActionSubtype.Ace },
        { "ark", DataWarehouse.LiveStream.DataContracts.ActionSubtype.Attack },
        { "positive", DataWarehouse.LiveStream.DataContracts.ActionSubtype.None },
        { "veryPoor", DataWarehouse.LiveStream.DataContracts.ActionSubtype.None },
        { "attackValid", DataWarehouse.LiveStream.DataContracts.ActionSubtype.None },
        { "attackInvalid", DataWarehouse.LiveStream.DataContracts.ActionSubtype.None },
        { "attackUnread", DataWarehouse.LiveStream.DataContracts.ActionSubtype.None }
    };


    /// <summary>
    /// Single client shared by all instances; it is created by LiveStreamClient_Open and read by
    /// every send and id query method.
    /// </summary>
    static LiveStreamClient liveStreamClient;
 
    /// <summary>
    /// Configures the shared endpoint and logger before any connection is opened; because these
    /// fields are static, a second instance overwrites the settings of the first.
    /// </summary>
    public PlugIn_SE_PublishAPI_Library(ILog Server_Logger, string EndPointUrl, int StreamingPort, String WebCast_AppName)
    {
        // configure Logger
        _Logger = Server_Logger;
        // The ILog passed in becomes the static _Logger used by every method of every instance.
        _Logger.Info("Init PlugIn_SE_PublishAPI_Library Istance");

        // Configure Streaming EndPoint
        Streaming_BaseURL = EndPointUrl;
        Streaming_Port = StreamingPort;
        ApplicationName = WebCast_AppName;

        // Setup SE Log4Net
        SetupSE_Logging();
    }
   
    /// <summary>
    /// Registers a log4net-backed logger, built from the AppDomain's APP_CONFIG_FILE path, with the
    /// stream library's LoggerManager and starts it; it runs on each construction.
    /// </summary>
    private static void SetupSE_Logging()
    {
        LoggerManager.AddLogger(new Log4NetLoggerImplementation(AppDomain.CurrentDomain.GetData("APP_CONFIG_FILE").ToString(), true, true, "Log4Net"));
        LoggerManager.Start();
    }
    #endregion

    /// <summary>
    /// Closing first makes sure the new port is used when the next LiveStreamClient_Open builds its
    /// connection; the close also broadcasts an inactive status.
    /// </summary>
    public bool ChangeWebCastPort(int WebcastPort)
    {
        LiveStreamClient_Close(true);

        Streaming_Port = WebcastPort;

        return true;
    }

    /// <summary>
    /// Reports the webcast as inactive, with InvalidSE_ID as the message text.
    /// </summary>
    public void onInvalidSE_IDError()
    {
        Send_IAWebCastStatus(false, "InvalidSE_ID");
    }

    /// <summary>
    /// Disconnects and disposes the current client if there is one, then clears the error text;
    /// with sendStatus true it broadcasts an inactive status with an empty message.
    /// </summary>
    public bool LiveStreamClient_Close(bool sendStatus)
    {
        if (liveStreamClient != null)
        { 
            liveStreamClient.Disconnect();
            liveStreamClient.Dispose();
        }
        
        ErrorMessage = "";

        if (sendStatus)
        {
            Send_IAWebCastStatus(false, ErrorMessage);
        }
        return true;
    }

    /// <summary>
    /// Creates a new publishing client for the given game key, resetting the per-connection flags
    /// first so that the status queries start fresh; returns false and logs when anything throws.
    /// </summary>
    public bool LiveStreamClient_Open(string gameKey)
    {
        try
        {
            currentGameKey = gameKey;
            resendRequestedReceived = false;
            waitingAck = false;
            messageAdded = false;

            _Logger.Info("SE_Thread: Init connection to SE");
            
            // The fixture id tells the server which game this stream belongs to, and the client
            // sends a heartbeat every 60 seconds.
            liveStreamClient = new LiveStreamClient(
               connection: CreateLiveStreamConnection(),
               heartbeatInterval: 60.Seconds(),
               fixtureId: gameKey,//Key from InArena liststats
               connectionType: "publish",
               applicationName: ApplicationName // Need for channel association
               );

            liveStreamClient.Connect();

            // Handlers are attached after Connect returns; each later connect, acknowledgement,
            // disconnect, queue and resend event then reaches the methods below.
            liveStreamClient.Connected += new EventHandler(LiveStreamClient_Connected);
            liveStreamClient.MessageAcknowledged += new EventHandler<FixtureMessageEventArgs>(LiveStreamClient_MessageAcknowledged);
            liveStreamClient.Disconnected += new EventHandler<DisconnectEventArgs>(LiveStreamClient_Disconnected);
            liveStreamClient.OutgoingMessagesQueued += new EventHandler<FixtureMessageEventArgs>(LiveStreamClient_OutgoingMessagesQueued);
            liveStreamClient.MessageResendingRequested += new EventHandler<FixtureMessageEventArgs>(LiveStreamClient_MessageResendingRequested);

            _Logger.Info("SE_Thread: Init Connection to SE - OK");
            return true;
        }
        catch (System.Exception ex)
        {
            _Logger.Info("SE_Thread: Init Connection to SE - Error = " + ex.Message);
            return false;
        }
    }




    #region "EVENT HANDLERS"

    /// <summary>
    /// Every resend request marks the connection as fully established; it is flagged as a real
    /// resend only when MessageId is at or below LastConfirmedMessageId. With 10 confirmed, a
    /// request for 8 gives 7 &lt; 10 and is flagged, while a request for 11 gives 10 &lt; 10 and is
    /// not.
    /// </summary>
    private void LiveStreamClient_MessageResendingRequested(object sender, FixtureMessageEventArgs e)
    {
        try
        {
            _Logger.Info("SE RESEND REQUESTED: " + e.MessageId + " FOR: " + e.FixtureId);
            resendRequestedReceived = true;
            if (e.MessageId - 1 < liveStreamClient.LastConfirmedMessageId)
            {
                resendRequested = true;
                SE_ExpectedMessageId = e.MessageId;
            }
        }
        catch(System.Exception exc)
        {
            _Logger.Fatal(exc.ToString());
        }
    }

    /// <summary>
    /// Only logs each queued outgoing message id with its fixture.
    /// </summary>
    private void LiveStreamClient_OutgoingMessagesQueued(object sender, FixtureMessageEventArgs e)
    {
        _Logger.Info("OUTGOING: " + e.MessageId + " FOR: " + e.FixtureId);
    }

    /// <summary>
    /// Reports an active status, with the error text cleared, only when the client is
    /// authenticated; an unauthenticated connect sends nothing.
    /// </summary>
    private void LiveStreamClient_Connected(object sender, EventArgs e)
    {
        if (liveStreamClient.Authenticated)
        {
            _Logger.Info("Connected and AUTH to SE server");
            ErrorMessage = "";
            Send_IAWebCastStatus(true, ErrorMessage);
        }
    }
    /// <summary>
    /// True between a send and the acknowledgement that follows it.
    /// </summary>
    public bool isWaitingAck()
    {
        return waitingAck;
    }
    public bool isMessageAddedToQueue()
    {
        return messageAdded;
    }
    /// <summary>
    /// Authenticated state of the shared client, or false before any client has been created.
    /// </summary>
    public bool isConnected()
    {
        if (liveStreamClient == null) return false;

        return liveStreamClient.Authenticated;
    }

 
    /// <summary>
    /// Needs both authentication and at least one resend request since the last
    /// LiveStreamClient_Open, so it can stay false after isConnected turns true.
    /// </summary>
    public bool isCompletlyConnected()
    {
        if (liveStreamClient == null) return false;
        return ( liveStreamClient.Authenticated && resendRequestedReceived);
        
    }

    public String getLastError()
    {
        return ErrorMessage;
    }

    /// <summary>
    /// Keeps the disconnect message as the last error even when it is null or empty, but broadcasts
    /// an inactive status only for a non-empty message.
    /// </summary>
    private void LiveStreamClient_Disconnected(object sender, DisconnectEventArgs e)
    {
        _Logger.Info("LiveStreamClient_Disconnected - ErroKind: " + e.ErrorKind);
        ErrorMessage = e.Message;
        if (ErrorMessage != null && !ErrorMessage.Equals(""))
        {
            Send_IAWebCastStatus(false, ErrorMessage);
        }
        
    }

    /// <summary>
    /// Any acknowledgement clears waitingAck, whatever message id it carries; the sender is cast to
    /// LiveStreamClient only to log its last sent id.
    /// </summary>
    private void LiveStreamClient_MessageAcknowledged(object sender, FixtureMessageEventArgs e)
    {
        LiveStreamClient client = (LiveStreamClient)sender;
        waitingAck = false;
         _Logger.Info("LAST SENT: " + client.LastSentMessageId + " LAST RECEIVED: " + e.MessageId);
    }
    #endregion

    #region "AUXILIARY METHODS"
    /// <summary>
    /// Built from the static base URL and port at the moment of the call.
    /// </summary>
    private SocketConnection CreateLiveStreamConnection()
    {
        _Logger.Info("Connecting to: " + Streaming_BaseURL + ": " + Streaming_Port);
        return new SocketConnection(Streaming_BaseURL, Streaming_Port);
    }

    /// <summary>
    /// Converts every team, with its players and staff, into one teams message and sends it. If any
    /// player has fewer set entries than currentSetNumber, it returns INVALID_SETNUMBER and sends
    /// nothing, even for teams already built; an exception gives EXCEPTION.
    /// </summary>
    public SE_SendingTeamResult sendTeams(Teams IA_Teams, int currentSetNumber)
    {
        try
        {
            DataWarehouse.LiveStream.DataContracts.TeamsMessage SE_Teams = new DataWarehouse.LiveStream.DataContracts.TeamsMessage();

            foreach (Team IA_Team in IA_Teams.teams)
            {
                //Team
                DataWarehouse.LiveStream.DataContracts.Team myTeam = new DataWarehouse.LiveStream.DataContracts.Team();
                myTeam.TeamNumber = IA_Team.teamNumber;
                // Statistics blocks are sent empty; only the detail, players and officials are
                // filled.
                myTeam.CompetitionStatistics = new DataWarehouse.LiveStream.DataContracts.TeamStatistics();
                myTeam.ConferenceStatistics = new DataWarehouse.LiveStream.DataContracts.TeamStatistics();
                myTeam.Detail = new DataWarehouse.LiveStream.DataContracts.Detail();
                myTeam.Detail.TeamName = IA_Team.detail.teamName;
                myTeam.Detail.TeamId = IA_Team.detail.teamId;
                myTeam.Detail.TeamNickname = IA_Team.detail.teamNickname;
                myTeam.Detail.TeamCode = IA_Team.detail.teamCode;
                myTeam.Detail.IsExhibition = IA_Team.detail.isExhibitiongame == EnumTrueFalse.TRUE;
                myTeam.Detail.IsHomeCompetitor = IA_Team.detail.isHomeCompetitor == EnumTrueFalse.TRUE;

                //Players
                List<DataWarehouse.LiveStream.DataContracts.Player> players = new List<DataWarehouse.LiveStream.DataContracts.Player>();

                foreach (Player IA_Player in IA_Team.players)
                {
                    // A player needs an entry for each set up to the current one, because the
                    // current set's index is read below; with currentSetNumber 3, two entries fail
                    // this check.
                    if (IA_Player.setInformation.Count < currentSetNumber)
                    {
                        return SE_SendingTeamResult.INVALID_SETNUMBER;
                    }
                    DataWarehouse.LiveStream.DataContracts.Player player = new DataWarehouse.LiveStream.DataContracts.Player();

                    player.PlayerId = IA_Player.pno;
                    player.PersonId = IA_Player.personId;
                    player.FirstName = IA_Player.firstName;
                    player.FamilyName = IA_Player.familyName;
                    player.shirtNumber = IA_Player.shirtNumber;
                    player.Height = IA_Player.height;
                    player.PlayingPosition = ConvertRoleToPoisiton(IA_Player.role);
                    // With no set entries, which passes the check only when currentSetNumber is 0,
                    // the starter, captain and on-court flags keep their default values.
                    if (IA_Player.setInformation.Count>=1)
                    {
                        // Starter status always comes from the first set, while captain and
                        // on-court status come from the current set (the first one while no set
                        // has begun, set number zero). A libero is never sent as a starter, and is
                        // always sent as on court.
                        int currentSetIndex = Math.Max(currentSetNumber, 1) - 1;
                        if (IA_Player.setInformation[0].libero == Libero.TRUE)
                        {
                            player.IsStarter = false;
                        }
                        else
                        {
                            player.IsStarter = IA_Player.setInformation[0].starter == Starter.TRUE;
                        }
                        player.IsCaptain = IA_Player.setInformation[currentSetIndex].captain == Captain.TRUE;
                        if (IA_Player.setInformation[currentSetIndex].libero == Libero.TRUE)
                        {
                            player.IsOnCourt = true;
                        }
                        else
                        {
                            player.IsOnCourt = IA_Player.setInformation[currentSetIndex].active == Active.TRUE;
                        }
                    }
                  
                    players.Add(player);
                }

                myTeam.Players = new DataWarehouse.LiveStream.DataContracts.Player[players.Count];
                myTeam.Players = players.ToArray();

                //Staff
                List<DataWarehouse.LiveStream.DataContracts.TeamOfficial> staffs = new List<DataWarehouse.LiveStream.DataContracts.TeamOfficial>();

                foreach (Staff IA_Staff in IA_Team.staff)
                {
                    DataWarehouse.LiveStream.DataContracts.TeamOfficial staff = new DataWarehouse.LiveStream.DataContracts.TeamOfficial();

                    staff.FirstName = IA_Staff.firstName;
                    staff.FamilyName = IA_Staff.familyName;
                    // Team officials are always sent with an empty shirt number.
                    staff.shirtNumber = "";
                    staff.Type = ConvertStaffType(IA_Staff.type);

                    staffs.Add(staff);
                }

                myTeam.Officials = new DataWarehouse.LiveStream.DataContracts.TeamOfficial[IA_Team.staff.Count];
                myTeam.Officials = staffs.ToArray();


                SE_Teams.Teams.Add(myTeam);
            }

            // The outgoing message id is taken from the in-arena teams object.
            SE_Teams.MessageId = IA_Teams.messageId;//MESSAGE ID
            //Send Teams
            liveStreamClient.SendMessages(new GeniusSports.LiveStats.DataWarehouse.LiveStream.DataContracts.IdMessageBase[] { SE_Teams });

            // Both flags are raised only after SendMessages returns, so a send that throws leaves
            // them unchanged.
            waitingAck = true;
            messageAdded = true;

            return SE_SendingTeamResult.OK;
        }
        catch (Exception exc)
        {
            _Logger.Error("Team Crash " + exc.ToString());
            return SE_SendingTeamResult.EXCEPTION;
        }
    }

    /// <summary>
    /// Coach and the two assistant coach types are mapped; every other staff type is sent as
    /// UMPIRE.
    /// </summary>
    private DataWarehouse.LiveStream.DataContracts.TeamOfficialType ConvertStaffType(StaffType type)
    {
        switch (type)
        {
            case StaffType.COACH:
                return DataWarehouse.LiveStream.DataContracts.TeamOfficialType.COACH;


            case StaffType.ASSISTANT_COACH_1:
            case StaffType.ASSISTANT_COACH_2:
                return DataWarehouse.LiveStream.DataContracts.TeamOfficialType.ASSISTANT_COACH;
  
        }
        return DataWarehouse.LiveStream.DataContracts.TeamOfficialType.UMPIRE;
    }

    /// <summary>
    /// Maps in-arena roles to stream positions; LEVERO becomes DSL, the MLS roles become MH and RS,
    /// and any unlisted role is sent as UNIVERSAL.
    /// </summary>
    private DataWarehouse.LiveStream.DataContracts.PlayingPosition ConvertRoleToPoisiton(PlayerRole RoleID)
    {
        switch (RoleID)
        {
            case PlayerRole.LIBERO:
                return DataWarehouse.LiveStream.DataContracts.PlayingPosition.LIBERO;
            case PlayerRole.MH:
                return DataWarehouse.LiveStream.DataContracts.PlayingPosition.MIDDLEBLOCKER;
            case PlayerRole.OPP:
                return DataWarehouse.LiveStream.DataContracts.PlayingPosition.OPPOSITE;
            case PlayerRole.OUT:
                return DataWarehouse.LiveStream.DataContracts.PlayingPosition.OUTSIDEHITTER;
            case PlayerRole.SETTER:
                return DataWarehouse.LiveStream.DataContracts.PlayingPosition.SETTER;
            case PlayerRole.UNIVERSAL:
                return DataWarehouse.LiveStream.DataContracts.PlayingPosition.UNIVERSAL;
            case PlayerRole.DS:
                return DataWarehouse.LiveStream.DataContracts.PlayingPosition.DS;
            case PlayerRole.LEVERO:
                return DataWarehouse.LiveStream.DataContracts.PlayingPosition.DSL;
            case PlayerRole.MLS_MH:
                return DataWarehouse.LiveStream.DataContracts.PlayingPosition.MH;
            case PlayerRole.MLS_RS:
                return DataWarehouse.LiveStream.DataContracts.PlayingPosition.RS;
            default:
                return DataWarehouse.LiveStream.DataContracts.PlayingPosition.UNIVERSAL;
        }
    }

    /// <summary>
    /// Converts one in-arena action into an action message and sends it, returning false on any
    /// exception. It writes back to the action object: a large action number and a player number of
    /// -1 are both replaced by 0, and the gamesetbreak subtype is renamed.
    /// </summary>
    public bool sendAction(DataObjects.Action IA_Action, List<String> additionalQualifiers = null)
    {
        try
        {

            DataWarehouse.LiveStream.DataContracts.ActionMessage SE_Action = new DataWarehouse.LiveStream.DataContracts.ActionMessage();

            // Action numbers of 10,000,000 or more are replaced by 0, both in the message and in
            // the caller's object.
            if (IA_Action.actionNumber >= 10000000) 
            {
                IA_Action.actionNumber = 0;
            }
            SE_Action.Id = IA_Action.actionNumber;

            SE_Action.teamNumber = IA_Action.teamNumber;

            // A team number of -1 is sent as 0; unlike pno, the caller's team number is left as it
            // is.
            if (SE_Action.teamNumber == -1)
            {
                SE_Action.teamNumber = 0;
            }

            if (IA_Action.pno == -1)
            {
                IA_Action.pno = 0;
            }
            SE_Action.PlayerId = IA_Action.pno;

            // CALCULATE SET CLOCK
            Code.GameSetInformations IA_GamesetInformations = Code.GameSetInformations.getInstance();

            // Mantain 00:00 til Set is started
            if (IA_Action.timeActual < IA_GamesetInformations.getStartTime(IA_Action.gameSet))
            {
                // Actions timed before the set start always get a zero clock.
                SE_Action.Clock = "00:00:00";
            }
            else
            {
                // Start calculate clock when set is started
                System.TimeSpan clock = IA_Action.timeActual - IA_GamesetInformations.getStartTime(IA_Action.gameSet);// set Start is ar 0:0:0:0

                // The "mm" format gives only the minutes part, 0 to 59, so longer spans use the
                // whole number of minutes instead. A gap of 75 minutes 4.56 seconds gives "15"
                // here, is replaced by "75", and ends as "75:04:56".
                String strMinutes = clock.ToString("mm"); //minutes
                if ((int)Math.Floor(clock.TotalMinutes) > 59) 
                {
                    strMinutes = $"{((int)Math.Floor(clock.TotalMinutes))}";
                }
                // Spans of 1000 minutes or more are capped to 999 minutes, while the seconds and
                // hundredths are still taken from the span itself.
                if ((int)Math.Floor(clock.TotalMinutes) > 999)
                {
                    strMinutes = "999";
                }
               

                String strSeconds = clock.ToString("ss");
                String strHundredths = clock.ToString("ff");
                SE_Action.Clock = strMinutes + ':' + strSeconds + ':' + strHundredths;


            }
            // SET CLOCK

            SE_Action.TimeActualUtc = IA_Action.timeActual;



            // The set number is sent as the period, always of the game set type.
            SE_Action.Period = IA_Action.gameSet;
            SE_Action.PeriodType = DataWarehouse.LiveStream.DataContracts.PeriodType.Gameset;

            //Check MLS Compatibility

            if (IA_Action.actionType == "gameSet")
            {
                SE_Action.ActionType = DataWarehouse.LiveStream.DataContracts.ActionType.Period;
            }
            else if (IA_Action.actionType == "gamesetstatus")
            {
                SE_Action.ActionType = DataWarehouse.LiveStream.DataContracts.ActionType.PeriodStatus;
            }
            else if (IA_Action.actionType == "substitutionforseonly")
            {
                SE_Action.ActionType = DataWarehouse.LiveStream.DataContracts.ActionType.Substitution;
                // A substitution of this kind overrides the clock computed above with zero.
                SE_Action.Clock = "00:00:00";
            }
            else if (IA_Action.actionType == "NOP" || IA_Action.actionType == string.Empty)
            {
                SE_Action.ActionType = DataWarehouse.LiveStream.DataContracts.ActionType.None;
            }
            else if (SE_ActionTypes.ContainsKey(IA_Action.actionType))
            {
                SE_Action.ActionType = SE_ActionTypes[IA_Action.actionType];
            }
            else
            {
                // Any other name must match an ActionType member, ignoring case; if none matches,
                // Enum.Parse throws and the action is not sent.
                SE_Action.ActionType = (DataWarehouse.LiveStream.DataContracts.ActionType)Enum.Parse(typeof(DataWarehouse.LiveStream.DataContracts.ActionType), IA_Action.actionType.ToString(), true);
            }


            // A null subtype leaves SubType at its default value.
            if(IA_Action.subType != null)
            { 
                if (IA_Action.subType == "gamesetbreak")
                {
                    // The in-arena break name is rewritten in the caller's object to the
                    // contract's PeriodBreak name, which the Enum.Parse below then resolves.
                    IA_Action.subType = DataWarehouse.LiveStream.DataContracts.ActionSubtype.PeriodBreak.ToString();
                }
                if (SE_SubTypes.ContainsKey(IA_Action.subType))
                {
                    SE_Action.SubType = SE_SubTypes[IA_Action.subType];
                }
                else
                {
                    // Subtypes that are not in the table must match an ActionSubtype member,
                    // ignoring case, or the send fails and returns false.
                    SE_Action.SubType = (DataWarehouse.LiveStream.DataContracts.ActionSubtype)Enum.Parse(typeof(DataWarehouse.LiveStream.DataContracts.ActionSubtype), IA_Action.subType, true);
                }
            }
            SE_Action.IsSuccessful = IA_Action.success == Success.TRUE;


            // Add passed qualifiers
            foreach (string element in IA_Action.qualifiers)
            {
                SE_Action.Qualifiers.Add(element);
            }
            if (additionalQualifiers != null)
            {
                foreach (string element in additionalQualifiers)
                {
                    SE_Action.Qualifiers.Add(element);
                }
            }


            SE_Action.PreviousActionId = IA_Action.previousAction;
            SE_Action.OfficialId = IA_Action.officialId;
            // The starting and ending zones are sent as X and Y.
            SE_Action.X = IA_Action.startingZone;
            SE_Action.Y = IA_Action.endingZone;
            // The side is passed by name and must match a Side member, ignoring case, or the
            // action is not sent.
            SE_Action.Side = (DataWarehouse.LiveStream.DataContracts.Side)Enum.Parse(typeof(DataWarehouse.LiveStream.DataContracts.Side), IA_Action.side.ToString(), true);

            // SetScore values come from the action itself, while Score1 and Score2 are read from
            // the shared set information for this set and action time.
            SE_Action.SetScore1 = IA_Action.score1;
            SE_Action.SetScore2 = IA_Action.score2;
            SE_Action.Score1 = IA_GamesetInformations.getScore1(IA_Action.gameSet, IA_Action.timeActual).ToString();
            SE_Action.Score2 = IA_GamesetInformations.getScore2(IA_Action.gameSet, IA_Action.timeActual).ToString();

            // DateTime.MinValue marks an unset timestamp, and such timestamps are left out of the
            // message.
            if (IA_Action.edited != DateTime.MinValue)
            {
                SE_Action.EditedUtc = IA_Action.edited;
            }
            if (IA_Action.inserted != DateTime.MinValue)
            {
                SE_Action.InsertedUtc = IA_Action.inserted;
            }
            if (IA_Action.deleted != DateTime.MinValue)
            {
                SE_Action.DeletedUtc = IA_Action.deleted;
            }
            
            
            SE_Action.MessageId = IA_Action.messageId;


            liveStreamClient.SendMessages(new GeniusSports.LiveStats.DataWarehouse.LiveStream.DataContracts.IdMessageBase[] { SE_Action });

            waitingAck = true;
            messageAdded = true;

            return true;
        }
        catch (Exception exc)
        {
            _Logger.Error("Action Crash" + exc.ToString());
            return false;
        }
    }

    /// <summary>
    /// Copies the timing, duration, temperature and attendance fields into a summary message and
    /// sends it; returns false on any exception.
    /// </summary>
    public bool sendSummary(Summary IA_Summary)
    {
        try
        {
            DataWarehouse.LiveStream.DataContracts.SummaryMessage SE_Summary = new DataWarehouse.LiveStream.DataContracts.SummaryMessage();
         
            SE_Summary.TimeActualUtc = IA_Summary.timeActual;

            SE_Summary.TimeEndActualUtc = IA_Summary.timeEndActual;
            SE_Summary.DurationInMinutes = IA_Summary.duration;//in Minutes
            SE_Summary.DurationActualInMinutes = IA_Summary.durationActual;//in Minutes


            SE_Summary.TemperatureInDegreesCelsius = IA_Summary.temperature;
            SE_Summary.Attendance = IA_Summary.attendance;


            SE_Summary.MessageId = IA_Summary.messageId;

            // Send Summary
            liveStreamClient.SendMessages(new GeniusSports.LiveStats.DataWarehouse.LiveStream.DataContracts.IdMessageBase[] { SE_Summary });

            waitingAck = true;
            messageAdded = true;

            return true;
        }
        catch (Exception exc)
        {
            _Logger.Error("Summary Crash" + exc.ToString());
            return false;
        }
    }

    /// <summary>
    /// Builds one officials message from the in-arena operators and referees; entries of other
    /// types are dropped, and any exception returns false.
    /// </summary>
    public bool sendOfficials(Officials IA_Officials)
    {
        try
        {
            DataWarehouse.LiveStream.DataContracts.OfficialsMessage SE_Officials = new DataWarehouse.LiveStream.DataContracts.OfficialsMessage();

            List<DataWarehouse.LiveStream.DataContracts.Statistician> stats = new List<DataWarehouse.LiveStream.DataContracts.Statistician>();

            foreach (Operator IA_Operator in IA_Officials.operators)
            {
                // Only operators and callers become statisticians, so ConvertStaticianType never
                // returns Unspecified for these entries.
                if (IA_Operator.type == OperatorType.OPERATOR || IA_Operator.type == OperatorType.CALLER)
                {
                    DataWarehouse.LiveStream.DataContracts.Statistician stat = new DataWarehouse.LiveStream.DataContracts.Statistician();
                    stat.FirstName = IA_Operator.firstName;
                    stat.FamilyName = IA_Operator.familyName;
                    stat.StatisticianId = IA_Operator.personId;

                    stat.StatisticianType = ConvertStaticianType(IA_Operator.type);

                    stats.Add(stat);
                }
            }
            SE_Officials.Statisticians = stats;

            List<DataWarehouse.LiveStream.DataContracts.MatchOfficial> matchOfficials = new List<DataWarehouse.LiveStream.DataContracts.MatchOfficial>();

            foreach (Referee IA_Referee in IA_Officials.officials)
            {
                // Only the two referees, the video operator, the commissioner and the four line
                // judge types are sent; every other referee type is skipped.
                if (IA_Referee.type == RefereeType.REFEREE_NO_1 || IA_Referee.type == RefereeType.REFEREE_NO_2 ||
                    IA_Referee.type == RefereeType.VIDEO_OPERATOR || IA_Referee.type == RefereeType.COMMISSIONER ||
                    IA_Referee.type == RefereeType.LINE_JUDGE_PICO || IA_Referee.type == RefereeType.LINE_JUDGE_SENTRE_CANCHA ||
                    IA_Referee.type == RefereeType.LINE_JUDGE_MEIA_CANCHA || IA_Referee.type == RefereeType.LINE_JUDGE_REBATEDOR)
                {
                    DataWarehouse.LiveStream.DataContracts.MatchOfficial matchOfficial = new DataWarehouse.LiveStream.DataContracts.MatchOfficial();
                    matchOfficial.FirstName = IA_Referee.firstName;
                    matchOfficial.FamilyName = IA_Referee.familyName;
                    matchOfficial.PersonId = IA_Referee.personId;

                    matchOfficial.OfficialType = ConvertMatchOfficialType(IA_Referee.type);

                    matchOfficials.Add(matchOfficial);
                }
            }
            SE_Officials.Officials = matchOfficials;

            SE_Officials.MessageId = IA_Officials.messageId;

            // Send Officials
            liveStreamClient.SendMessages(new GeniusSports.LiveStats.DataWarehouse.LiveStream.DataContracts.IdMessageBase[] { SE_Officials });

            waitingAck = true;
            messageAdded = true;

            return true;
        }
        catch (Exception exc)
        {
            _Logger.Error("Officials Crash" + exc.ToString());
            return false;
        }
    }

    /// <summary>
    /// Operator and caller are mapped; anything else is Unspecified.
    /// </summary>
    private DataWarehouse.LiveStream.DataContracts.StatisticianType ConvertStaticianType(OperatorType type)
    {
        switch(type)
        {
            case OperatorType.OPERATOR:
                return DataWarehouse.LiveStream.DataContracts.StatisticianType.Operator;
                
            case OperatorType.CALLER:
                return DataWarehouse.LiveStream.DataContracts.StatisticianType.Caller;

        }

        return DataWarehouse.LiveStream.DataContracts.StatisticianType.Unspecified;
    }

    /// <summary>
    /// The four line judge variants all become line_judge; types that are not listed become
    /// Unspecified.
    /// </summary>
    private DataWarehouse.LiveStream.DataContracts.MatchOfficialType ConvertMatchOfficialType(RefereeType type)
    {
        switch(type)
        {
            case RefereeType.REFEREE_NO_1:
                return DataWarehouse.LiveStream.DataContracts.MatchOfficialType.referee1;

            case RefereeType.REFEREE_NO_2:
                return DataWarehouse.LiveStream.DataContracts.MatchOfficialType.referee2;

            case RefereeType.VIDEO_OPERATOR:
                return DataWarehouse.LiveStream.DataContracts.MatchOfficialType.video_operator;

            case RefereeType.COMMISSIONER:
                return DataWarehouse.LiveStream.DataContracts.MatchOfficialType.commissioner;

            case RefereeType.LINE_JUDGE_PICO:
            case RefereeType.LINE_JUDGE_SENTRE_CANCHA:
            case RefereeType.LINE_JUDGE_MEIA_CANCHA:
            case RefereeType.LINE_JUDGE_REBATEDOR:
                return DataWarehouse.LiveStream.DataContracts.MatchOfficialType.line_judge;
        }

        return DataWarehouse.LiveStream.DataContracts.MatchOfficialType.Unspecified;
    }

    /// <summary>
    /// Id from the last accepted resend request, or 0 if none has been accepted.
    /// </summary>
    public int ExpectedMessageID()
    {
        return (SE_ExpectedMessageId);
    }

    /// <summary>
    /// Read from the shared client, so LiveStreamClient_Open must have been called before this.
    /// </summary>
    public int LastConfirmedMessageID()
    {
        return (liveStreamClient.LastConfirmedMessageId);
    }

    /// <summary>
    /// Like LastConfirmedMessageID, this needs a client created by LiveStreamClient_Open.
    /// </summary>
    public int LastSentMessageID()
    {
        return (liveStreamClient.LastSentMessageId);
    }


    /// <summary>
    /// Copies the game settings into a setup message and sends it; returns false on any exception.
    /// </summary>
    public bool sendSetup(Setup IA_Setup)
    {
        try
        {
            DataWarehouse.LiveStream.DataContracts.SetupMessage SE_Setup = new DataWarehouse.LiveStream.DataContracts.SetupMessage();

           
            // Each TRUE/FALSE setting is cast through the numbers 1 and 0 into the contract's enum
            // of the same name.
            SE_Setup.InConference = (DataWarehouse.LiveStream.DataContracts.InConference)(IA_Setup.settings.inConference == DataObjects.InConference.TRUE ? 1 : 0);
            SE_Setup.IsNeutralVenue = (DataWarehouse.LiveStream.DataContracts.IsNeutralVenue)(IA_Setup.settings.isNeutralVenue == DataObjects.IsNeutralVenue.TRUE ? 1 : 0);
            SE_Setup.Periods = new DataWarehouse.LiveStream.DataContracts.Periods()
            {
                Number = IA_Setup.settings.numberOfGameSet,
                LengthInMinutes = IA_Setup.settings.gameSetLenght,
                NumberOfSubstitutionsAllowed = IA_Setup.settings.substitutions,
                NumberOfTimeoutsAllowed = IA_Setup.settings.timeouts
            };
            SE_Setup.PointsForWin = IA_Setup.settings.pointsForWin;
            SE_Setup.PointsForWinTieBreak = IA_Setup.settings.pointsForWinTieBreak;
            SE_Setup.CustomEfficiencyFormula = IA_Setup.settings.customEfficiencyFormula;

            SE_Setup.MessageId = IA_Setup.messageId;

            // Send Setup
            liveStreamClient.SendMessages(new GeniusSports.LiveStats.DataWarehouse.LiveStream.DataContracts.IdMessageBase[] { SE_Setup });

            waitingAck = true;
            messageAdded = true;

            return true;
        }
        catch (Exception exc)
        {
            _Logger.Error("Setup Crash" + exc.ToString());
            return false;
        }
    }

    /// <summary>
    /// Sends a setWebCastStatusChanged command from PLG to LS, carrying the active flag and a
    /// message, as one JSON line to every client of PLGServer; failures are logged and do not reach
    /// the caller.
    /// </summary>
    private void Send_IAWebCastStatus(bool isActive, String errormessage)
    {
        if (PLGServer == null)
        {
            return;
        }

        try
        {
            PluginCommand command = new PluginCommand();
            command.Source = "PLG";
            command.Destination.Add("LS");
            command.Command = "setWebCastStatusChanged";

            PluginCommandParameters status = new PluginCommandParameters();
            status.ParamName = "WebCastStatus";
            // bool.ToString gives "True" or "False".
            status.ParamValue = isActive.ToString();

            command.Parameters.Add(status);

            PluginCommandParameters message = new PluginCommandParameters();
            message.ParamName = "WebCastStatusMessage";
            // A null or empty error is always sent as an empty string, so the message parameter is
            // never null.
            if ((errormessage != null) && !errormessage.Equals(""))
            {
                message.ParamValue = errormessage;
            }
            else
            {
                message.ParamValue = "";
            }
            command.Parameters.Add(message);

            // Newtonsoft.Json serializes the whole command object, and BroadcastLine writes the
            // result to every connected client.
            PLGServer.BroadcastLine(Newtonsoft.Json.JsonConvert.SerializeObject(command));
        }
        catch (Exception exc)
        {
            _Logger.Fatal("Send_IAWebCastStatus: " + exc.ToString());
        }
    }

    /// <summary>
    /// Drops the shared client reference; unlike LiveStreamClient_Close, it neither disconnects nor
    /// disposes the client and sends no status.
    /// </summary>
    internal void forceCleanup()
    {
        try
        {
            if (liveStreamClient != null)
            {
                liveStreamClient = null;
            }

        }
        catch(Exception exc)
        {
            _Logger.Fatal("SE_Thread: forceCleanup failed: " + exc.ToString());
        }
    }

    #endregion
    /// <summary>
    /// Static logger set by the constructor and shared by all instances.
    /// </summary>
    private static log4net.ILog _Logger { get; set; }
}
