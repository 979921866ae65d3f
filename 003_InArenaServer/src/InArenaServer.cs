/*
 * Runs a console TCP relay for match data. Main reads the working directory from the command line,
 * Server_Config loads ServerParams.ini and points log4net at the chosen file and threshold, and
 * Server_Boot opens a SimpleTCP listener whose three event handlers feed an InArenaClientManager.
 * Each client sends an f_params message first; after that, only a plug-in client whose parameters
 * were accepted may send match data, which is broadcast at once to subscribed non-plug-in clients
 * and cached in Received_Messages. When a client's parameters arrive, a background task replays
 * the cached messages it asked for, and each plug-in gets the current list of connected clients.
 * State lives in static fields shared by the socket callbacks, the replay tasks and the client
 * manager, and Received_Messages is guarded by its own lock.
 */
using InArena_ClientManager;
using SimpleTCP;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading.Tasks;
using Newtonsoft.Json;
using System.Net;
using Code;
using DataObjects;
using log4net;
using log4net.Appender;
using log4net.Core;
using Objects.Messages;
using System.Linq;
using System.Security.Principal;
using System.Globalization;
using System.Runtime.InteropServices;

namespace InArenaServer
{
    /// <summary>
    /// All state is static and is set in call order: processArgs, then Server_LoadSettings, then
    /// Server_InitLogger, then Server_Boot, then Server_StartClientManager. Each field is written
    /// before anything reads it.
    /// </summary>
    class InArenaServer
    {
        /// <summary>
        /// Comes from the second command-line argument. processArgs builds Settings_FName and the
        /// default Server_LogFolder from it, so it must be set before Server_LoadSettings runs.
        /// </summary>
        private static string WDirectory = "";
        private static string Settings_FName;
        private static string Server_LogFolder;
        /// <summary>
        /// Created in Server_Boot. Every outbound send in this class goes through its BroadcastLine
        /// with a single target client.
        /// </summary>
        private static SimpleTcpServer IAserver;
        /// <summary>
        /// Created by Server_StartClientManager. The socket starts listening only after that
        /// assignment, and the connect, disconnect and receive handlers all read it.
        /// </summary>
        private static InArenaClientManager IAClientManager;

        /// <summary>
        /// When true, each outbound JSON line and the client list sent to plug-ins are also written
        /// to the log in full.
        /// </summary>
        private static bool verboseLogging = false;

        /// <summary>
        /// Inbound logging writes one Info line per accepted message and a readable summary of each
        /// action. Outbound logging writes one Info line per live broadcast call.
        /// </summary>
        private static bool LoggingInbound = true;
        private static bool LoggingOutbound = false;

        // Server Params
        private static int Server_Port = 50200;
        /// <summary>
        /// Used only when ServerParams.ini has no PASSWORD value, in which case this default is
        /// written back to the file.
        /// </summary>
        private static string Server_Password = "<SERVER_PASSWORD>";

        /// <summary>
        /// Must be one of the upper-case level names in ChangeLogThreshold. Any other text, lower
        /// case included, falls back to Level.All.
        /// </summary>
        private static string Server_LogThreshold = "ALL";
        private static string Server_LogFName = "InArenaServer.log";

        /// <summary>
        /// The logger is named after the declaring type through reflection, so log4net settings for
        /// that name apply. The same instance is handed to the client manager.
        /// </summary>
        private static readonly ILog Server_Logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType); // Logger

        // For Clients Connect / Disconnect Reports
        private static List<BaseMessage> Received_Messages = new List<BaseMessage>();

        // Custom Json Converter
        private class DecimalJsonConverter : JsonConverter
        {
            /// <summary>
            /// Matches decimal only, so the converter formats decimal members when it is passed to
            /// SerializeObject.
            /// </summary>
            public override bool CanConvert(Type objectType)
            {
                return objectType == typeof(decimal);
            }

            /// <summary>
            /// The converter is only ever passed to SerializeObject, so this read path is never
            /// reached here.
            /// </summary>
            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer) { throw new NotSupportedException(); }
            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                // Math.Round's default midpoint rule rounds to even at three places. The text is
                // then written raw, so it appears as a JSON number. For example, 12.34567 becomes
                // 12.346, 5 becomes 5.000, and 1.2345 becomes 1.234. InvariantCulture keeps the
                // dot as the separator whatever the server's culture is.
                writer.WriteRawValue(Math.Round((decimal)value, 3).ToString("F3", CultureInfo.InvariantCulture));
            }
        }
        #region >>> console

        /// <summary>
        /// These Win32 imports are used only to hide the console window when the first argument
        /// asks for it.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "GetConsoleWindow")]
        private static extern IntPtr GetConsoleWindow();

        [DllImport("user32.dll", EntryPoint = "ShowWindow")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        /// <summary>
        /// Window command values for ShowWindow. Only SW_HIDE is passed in this class.
        /// </summary>
        const int SW_HIDE = 0;
        const int SW_SHOW = 5;

        #endregion >>> console

        #region >>> START UP

        /// <summary>
        /// Server_Start blocks in Server_Loop until a console line is read, so Main returns only
        /// after the listener has stopped or the process has already exited.
        /// </summary>
        static void Main(string[] args)
        {
            processArgs(args);
            Server_Start();

        }

        /// <summary>
        /// The first argument W_HIDE hides the console; any other value leaves it visible. The
        /// second argument is the working directory, and both arguments must be present.
        /// </summary>
        private static void processArgs(string[] Arguments)
        {
            // With fewer than two arguments the process ends with exit code -1 before logging
            // exists, so the message reaches only the console.
            if (Arguments.Length > 1)
            {
                // The comparison is exact and case-sensitive, so w_hide keeps the window visible.
                if (Arguments[0] == "W_HIDE")
                {
                    ShowWindow(GetConsoleWindow(), SW_HIDE);
                }

                WDirectory = Arguments[1];

                // Forward slashes also work as separators on Windows. The log folder keeps its
                // trailing slash because Server_InitLogger appends the file name with no
                // separator.
                Settings_FName = WDirectory + "/ServerParams.ini";
                Server_LogFolder = WDirectory + "/IAServerLogs/";
            }
            else
            {
                Console.WriteLine("PARAMS NOT RECEIVED!");
                System.Environment.Exit(-1);
            }
        }

        private static void Server_Start()
        {
            // Runs configuration, then boot, then the console loop. Each failure path ends in
            // TerminateWaitESC, which waits for Escape and then exits.
            try
            {
                if (Server_Config())
                {
                    Server_Logger.Info("Server configuration completed");

                    // log4net is configured by this point, so boot failures go to the log.
                    // Configuration failures in the else branch below only reach the console.
                    if (Server_Boot())
                    {
                        Server_Logger.Info("Server boot completed");
                        Server_Logger.InfoFormat("Running as {0}", Environment.UserName);
                        Server_Loop();
                    }
                    else
                    {
                        Server_Logger.Fatal("Server boot failed");
                        TerminateWaitESC();
                    };
                }
                else
                {
                    Console.WriteLine("ERROR - Server_Config failed");
                    TerminateWaitESC();
                };

            }
            catch (Exception x)
            {
                Console.WriteLine("EXCEPTION - Server_Start: " + x.ToString());
                TerminateWaitESC();
            }
        }

        /// <summary>
        /// Returns false only when Server_LoadSettings throws, because Server_InitLogger catches
        /// its own errors. For example, a non-numeric SERVER_PORT makes int.Parse throw, so the
        /// server never boots.
        /// </summary>
        private static bool Server_Config()
        {
            try
            {
                Server_LoadSettings();

                Server_InitLogger();

                return true;
            }
            catch (Exception x)
            {
                Console.WriteLine("EXCEPTION - Server_Config: " + x.ToString());
                return false;
            }
        }

        #endregion << START UP

        #region >>> CONFIG

        /// <summary>
        /// Reads each SERVER_CONFIG key. A non-empty value replaces the in-memory default, while an
        /// empty or missing value writes the current default back, so after one run the file holds
        /// every key. Exceptions are printed and rethrown to Server_Config.
        /// </summary>
        private static void Server_LoadSettings()
        {
            try
            {
                INI_File Settings = new INI_File(Settings_FName);

                if (File.Exists(Settings.FilePath))
                {
                    // Server Port
                    if (Settings.Read("SERVER_CONFIG", "SERVER_PORT") != "")
                    {
                        // Parsed with the current culture and with no range check of its own. The
                        // key is read twice: once to test for an empty value and once to parse it.
                        Server_Port = int.Parse(Settings.Read("SERVER_CONFIG", "SERVER_PORT"));
                    }
                    else
                    {
                        Settings.Write("SERVER_CONFIG", "SERVER_PORT", Server_Port.ToString());
                    }

                    // PASSWORD
                    if (Settings.Read("SERVER_CONFIG", "PASSWORD") != "")
                    {
                        Server_Password = Settings.Read("SERVER_CONFIG", "PASSWORD");
                    }
                    else
                    {
                        Settings.Write("SERVER_CONFIG", "PASSWORD", Server_Password);
                    }

                    // Log Folder
                    if (Settings.Read("SERVER_CONFIG", "LOG_FOLDER") != "")
                    {
                        // A configured LOG_FOLDER replaces the working-directory default entirely
                        // and must end with a separator. For example, C:/logs plus
                        // InArenaServer.log gives C:/logsInArenaServer.log.
                        Server_LogFolder = Settings.Read("SERVER_CONFIG", "LOG_FOLDER");
                    }
                    else
                    {
                        Settings.Write("SERVER_CONFIG", "LOG_FOLDER", Server_LogFolder);
                    }

                    // Log FileName
                    if (Settings.Read("SERVER_CONFIG", "LOG_FNAME") != "")
                    {
                        Server_LogFName = Settings.Read("SERVER_CONFIG", "LOG_FNAME");
                    }
                    else
                    {
                        Settings.Write("SERVER_CONFIG", "LOG_FNAME", Server_LogFName);
                    }

                    // Log Threshold
                    if (Settings.Read("SERVER_CONFIG", "LOG_THRESOLD") != "")
                    {
                        // The key is spelled LOG_THRESOLD in both the read and the write, so the
                        // ini file has to use that spelling.
                        Server_LogThreshold = Settings.Read("SERVER_CONFIG", "LOG_THRESOLD");
                    }
                    else
                    {
                        Settings.Write("SERVER_CONFIG", "LOG_THRESOLD", Server_LogThreshold);
                    }
                }
                else
                {
                    // CREATE FILE WITH DEFAULT VALUES
                    Settings.Write("SERVER_CONFIG", "SERVER_PORT", Server_Port.ToString());
                    // Written only when the ini file does not exist yet. The in-memory defaults
                    // stay in effect for this run.
                    Settings.Write("SERVER_CONFIG", "PASSWORD", Server_Password);
                    Settings.Write("SERVER_CONFIG", "LOG_THRESOLD", Server_LogThreshold);
                    Settings.Write("SERVER_CONFIG", "LOG_FOLDER", Server_LogFolder);
                    Settings.Write("SERVER_CONFIG", "LOG_FNAME", Server_LogFName);
                }
            }
            catch (Exception x)
            {
                Console.WriteLine("EXCEPTION - Server_LoadSettings: " + x.ToString());
                throw;
            }
        }

        private static void Server_InitLogger()
        {
            try
            {
                // Errors are only printed here, so the server still boots with whatever log4net
                // configuration it already has if the threshold or path cannot be applied.
                ChangeLogThreshold(Server_LogThreshold);
                ChangeLogFileName(Server_LogFolder + Server_LogFName);
            }
            catch (Exception x)
            {
                Console.WriteLine("EXCEPTION - Server_InitLogger: " + x.ToString());
            }
        }

        /// <summary>
        /// Points every FileAppender in the default repository at the new path; rolling file
        /// appenders count, since they derive from FileAppender. A relative path resolves against
        /// the process's current directory, not WDirectory. ActivateOptions makes the appender
        /// reopen its output at the new path.
        /// </summary>
        private static void ChangeLogFileName(string newFullFilPath)
        {
            foreach (IAppender item in LogManager.GetRepository().GetAppenders())
            {
                if (item is FileAppender)
                {
                    (item as FileAppender).File = Path.GetFullPath(newFullFilPath);
                    (item as FileAppender).ActivateOptions();
                }
            }
        }

        /// <summary>
        /// Sets the level on the repository, which filters every logger in it. For example, WARN
        /// drops Info and Debug lines, including the Info line this class writes for each received
        /// message.
        /// </summary>
        private static void ChangeLogThreshold(string newLevel)
        {
            try
            {
                switch (newLevel)
                {
                    case "ALL":
                        {
                            LogManager.GetRepository().Threshold = Level.All;
                        }
                        break;
                    case "DEBUG":
                        {
                            LogManager.GetRepository().Threshold = Level.Debug;
                        }
                        break;
                    case "INFO":
                        {
                            LogManager.GetRepository().Threshold = Level.Info;
                        }
                        break;
                    case "WARN":
                        {
                            LogManager.GetRepository().Threshold = Level.Warn;
                        }
                        break;
                    case "ERROR":
                        {
                            LogManager.GetRepository().Threshold = Level.Error;
                        }
                        break;
                    case "FATAL":
                        {
                            LogManager.GetRepository().Threshold = Level.Fatal;
                        }
                        break;
                    case "OFF":
                        {
                            LogManager.GetRepository().Threshold = Level.Off;
                        }
                        break;
                    // Unrecognised names such as info or TRACE leave everything logged.
                    default:
                        {
                            LogManager.GetRepository().Threshold = Level.All;
                        }
                        break;
                }
            }
            catch (Exception x)
            {
                // If setting the threshold fails, logging falls back to everything and the error
                // itself is logged.
                LogManager.GetRepository().Threshold = Level.All;
                Server_Logger.Error("ChangeLogThreshold: " + x.ToString());
            }
        }

        #endregion >>> CONFIG

        /// <summary>
        /// Builds the listener, wires its handlers, creates the client manager and then starts
        /// listening. It returns false on any exception so Server_Start can stop. A failure inside
        /// Server_StartClientManager is caught there and does not fail the boot.
        /// </summary>
        private static bool Server_Boot()
        {
            try
            {
                Server_Logger.Info("Create Server Socket.");
                // GetLocalIpAddress returns either an IPv4 address or loopback, and the result is
                // only logged. The listener is started with the port alone.
                Server_Logger.Info("Server Params: " + IPAddress.Parse(GetLocalIpAddress())?.ToString() + " Port: " + Server_Port.ToString());

                // Server
                IAserver = new SimpleTcpServer();
                // Each CRLF-terminated line raises DelimiterDataReceived once. A JSON message must
                // therefore fit on one line, and the sender must end it with CRLF.
                IAserver.Delimiter = "\r\n";
                IAserver.ClientConnected += IAserver_ClientConnected;
                IAserver.ClientDisconnected += IAserver_ClientDisconnected;
                IAserver.DelimiterDataReceived += IAserver_DelimiterDataReceived;

                // Clients
                if (IAClientManager != null)
                {
                    // On a repeated boot, the old manager's client list is emptied before
                    // Server_StartClientManager replaces the manager.
                    IAClientManager.InArenaClients.Clear();
                }

                // Start Client manager
                Server_StartClientManager();

                // Listen only once the handlers and the client manager are ready for a client.
                IAserver.Start(Server_Port, true);
                Server_Logger.Info("Server Socket created.");

                return true;
            }
            catch (Exception x)
            {
                Server_Logger.Fatal("Server_Boot: " + x.ToString());
                return false;
            }
        }

        /// <summary>
        /// The socket is registered straight away. The client stays out of the plug-in's client
        /// list until ParameterReceived is set for it during f_params handling.
        /// </summary>
        private static void IAserver_ClientConnected(object sender, TcpClient e)
        {
            // wait to Params Message to do something
            IAClientManager.AddClient(new InArenaClient(e));
        }

        /// <summary>
        /// The client is removed first, then the updated list is sent so plug-ins see it has left.
        /// </summary>
        private static void IAserver_ClientDisconnected(object sender, TcpClient e)
        {
            IAClientManager.RemoveClient(e);

            // Notify Plug-In of new InArena client List
            sendIAClientListToPLG();
        }

        /// <summary>
        /// Builds one ClientsInfo listing every non-plug-in client that has sent its parameters,
        /// and sends it as a JSON line to each plug-in client. Clients still waiting on parameters,
        /// and the plug-ins themselves, are left out.
        /// </summary>
        private static void sendIAClientListToPLG()
        {
            // Fill Client List
            ClientsInfo clInfo = new ClientsInfo();

            foreach (var item in IAClientManager.InArenaClients)
            {
                if (item.IsPlugin)
                    continue;

                if (!item.ParameterReceived)
                    continue;

                InArenaClientInfo clInfo_client = new InArenaClientInfo();

                clInfo_client.ClientConnectionTime = item.ClientFirstConnection;
                clInfo_client.SubscribedMessageTypes = item.SubscribedMessageTypes;

                clInfo_client.ClientIP = item.Client.Client.RemoteEndPoint.ToString().Split(':')[0];
                clInfo_client.ClientPort = item.Client.Client.RemoteEndPoint.ToString().Split(':')[1];

                clInfo.inArenaClientsinfo.Add(clInfo_client);
            }

            // Send to PlugIn(s)
            foreach (InArenaClient item in IAClientManager.InArenaClients.FindAll(x => x.IsPlugin == true))
            {
                // Writes to the console, not the log, once per plug-in.
                Console.WriteLine("Send Clients Info to \"PLUGIN\" client...");

                // Serialized with default settings, without the decimal converter, once for each
                // plug-in.
                string ClientsInfoToJson = JsonConvert.SerializeObject(clInfo);

                if (verboseLogging)
                {
                    Server_Logger.Info(ClientsInfoToJson);
                }

                IAserver.BroadcastLine(ClientsInfoToJson, item.Client);
            }
        }

        /// <summary>
        /// Called for each received line. Lines from sockets the manager does not know are dropped,
        /// and a line is handled only if its type is above zero. Data messages are parsed into
        /// their concrete type, broadcast live, and then stored for replay.
        /// </summary>
        private static void IAserver_DelimiterDataReceived(object sender, Message e)
        {
            #region >>> HandleMessage

            // Find Client
            InArenaClient Sender_Client = IAClientManager.FindClient(e.TcpClient);

            // The last-received time is updated for any line from a known client, even one the
            // checks below then ignore.
            if (Sender_Client != null)
            {
                // Update Client Last Message Received
                Sender_Client.LastReceivedMessage = DateTime.Now;

                //verificar o que o tipo da messagem que chegou no servidor soh aceitando se nao for outro tipo
                if (JsonConvert.DeserializeObject<BaseMessage>(e.MessageString).type > 0)
                {
                    try
                    {
                        #region << recieve messages from producer/server >>

                        // From here on, errors are caught and logged together with the raw line.
                        BaseMessage message = JsonConvert.DeserializeObject<BaseMessage>(e.MessageString);

                        // Only the plug-in client, once its parameters are valid, clears or sends match data.
                        if (message.type != MessageType.f_params && !(Sender_Client.IsPlugin && Sender_Client.ParameterReceived))
                        {
                            // Returns before the inbound log line, so rejected messages leave no
                            // trace. A non-plug-in client that sends f_matchPBP is ignored, and so
                            // is a plug-in that sends data before its own f_params has been
                            // accepted.
                            return;
                        }

                        if (LoggingInbound)
                        {
                            Server_Logger.InfoFormat("Received {0} message",
                                Enum.GetName(typeof(MessageType), message.type));
                        }

                        // A type with no case below is logged and otherwise ignored.
                        switch (message.type)
                        {
                            // Clear Memory
                            case MessageType.f_clear_memory:
                                MessageClearMemory();
                                break;

                            // PARAMS
                            case MessageType.f_params:
                                // The client list is sent after ValidateParameters, so it reflects
                                // whatever that call set for this client.
                                Parameters Params = JsonConvert.DeserializeObject<Parameters>(e.MessageString);

                                IAClientManager.ValidateParameters(Sender_Client, Params);

                                // Notify Plug-In of new InArena client List
                                sendIAClientListToPLG();

                                // Broadcast Init Messages
                                Task.Run(() =>
                                {
                                    // The replay runs on the thread pool, so this handler returns
                                    // without waiting. The replay reads the cache under the
                                    // Received_Messages lock, so data arriving meanwhile is still
                                    // broadcast live but is stored only after the replay releases
                                    // the lock.
                                    BroadCastConnectionMessages(Sender_Client, Params.fromMessageId, Params.playByPlayOnConnect);
                                });
                                break;


                            // Match Box Score
                            case MessageType.f_matchBoxScore:
                                DataObjects.Boxscore matchBoxScore = JsonConvert.DeserializeObject<DataObjects.Boxscore>(e.MessageString);
                                // Broadcast comes first, then storage. The store keeps only this
                                // latest box score.
                                Broadcast_MatchBoxScore(matchBoxScore);
                                MessageEnqueMemory(matchBoxScore);
                                break;

                            // Match Pbp
                            case MessageType.f_matchPBP:
                                DataObjects.Playbyplay PBP = JsonConvert.DeserializeObject<DataObjects.Playbyplay>(e.MessageString);
                                // The live broadcast skips clients whose PlayByPlayOnConnect is
                                // set.
                                Broadcast_MatchPBP(PBP);
                                MessageEnqueMemory(PBP);
                                break;

                            // Match Information
                            case MessageType.f_matchinformation:
                                DataObjects.MatchInformation IA_MatchInfo = JsonConvert.DeserializeObject<DataObjects.MatchInformation>(e.MessageString);
                                Broadcast_MatchInformations(IA_MatchInfo);
                                MessageEnqueMemory(IA_MatchInfo);
                                break;

                            // Match Summary
                            case MessageType.f_matchsummary:
                                DataObjects.Summary IA_summary = JsonConvert.DeserializeObject<DataObjects.Summary>(e.MessageString);
                                Broadcast_MatchSummary(IA_summary);
                                MessageEnqueMemory(IA_summary);
                                break;

                            // Match Status
                            case MessageType.f_matchstatus:
                                DataObjects.Status IA_Status = JsonConvert.DeserializeObject<DataObjects.Status>(e.MessageString);
                                // Status goes out through the default serializer, while the stored
                                // copy replayed on connect uses the decimal converter.
                                Broadcast_MatchStatus(IA_Status);
                                MessageEnqueMemory(IA_Status);
                                break;
                            // Match Setup
                            case MessageType.f_matchsetup:
                                DataObjects.Setup IA_Setup = JsonConvert.DeserializeObject<DataObjects.Setup>(e.MessageString);
                                Broadcast_MatchSetup(IA_Setup);
                                MessageEnqueMemory(IA_Setup);
                                break;

                            // Match Officials
                            case MessageType.f_matchofficials:
                                DataObjects.Officials IA_Officials = JsonConvert.DeserializeObject<DataObjects.Officials>(e.MessageString);
                                Broadcast_MatchOfficials(IA_Officials);
                                MessageEnqueMemory(IA_Officials);
                                break;

                            // Match Teams
                            case MessageType.f_matchteams:
                                DataObjects.Teams IA_Teams = JsonConvert.DeserializeObject<DataObjects.Teams>(e.MessageString);
                                Broadcast_MatchTeams(IA_Teams);
                                MessageEnqueMemory(IA_Teams);
                                break;

                            // Match Action
                            case MessageType.f_matchAction:
                                DataObjects.Action IA_Action = JsonConvert.DeserializeObject<DataObjects.Action>(e.MessageString);
                                if (LoggingInbound)
                                {
                                    // For example, action 12 of type shot, subtype jump, with
                                    // qualifiers a and b, in set 2 at 10 to 8, logs (12) shot:jump
                                    // [a b ] 2 : 10 - 8.
                                    string actionText = "(" + IA_Action.actionNumber.ToString() + ") " + IA_Action.actionType + ":" + IA_Action.subType + " [";
                                    foreach (string q in IA_Action.qualifiers)
                                    {
                                        actionText += q + " ";
                                    };
                                    actionText += "] " + IA_Action.gameSet.ToString() + " : " + IA_Action.score1 + " - " + IA_Action.score2;
                                    Server_Logger.Info("Received action - " + actionText);
                                }

                                // forwardToClients controls only the live broadcast. The action is
                                // stored either way and can still reach a late joiner through the
                                // messageId replay.
                                if (IA_Action.forwardToClients)
                                {
                                    Broadcast_Action(IA_Action);
                                }
                                MessageEnqueMemory(IA_Action);
                                break;
                        }
                        #endregion << recieve messages from producer/server >>
                    }
                    catch (Exception x)
                    {
                        // A bad line is logged and skipped, the handler returns normally, and
                        // later lines are handled as usual.
                        Server_Logger.Error("IAserver_DelimiterDataReceived - Unable to process message: " + e.MessageString + " - " + "Ex: " + x.ToString());
                    }
                }
            }
            #endregion << HandleMessage
        }

        #region >>> TellClientWhatHappenedOnTheServer

        /// <summary>
        /// Sends a newly accepted non-plug-in client, in order: the latest match information and
        /// status, then stored teams, officials, actions and summaries from fromMessageId on, then
        /// the latest play-by-play and box score. Each part is gated by its subscription code, and
        /// a plug-in receives nothing. A fromMessageId of -1 skips the replay by id.
        /// </summary>
        private static void BroadCastConnectionMessages(InArenaClient receiver_Client, int fromMessageId, PlayByPlayOnConnect playByPlayOnConnect)
        {
            if (!receiver_Client.IsPlugin && receiver_Client.SubscribedMessageTypes.Contains("mi"))
            {
                BroadcastRequestedLastMatchInformations(receiver_Client);
            }
            if (!receiver_Client.IsPlugin && receiver_Client.SubscribedMessageTypes.Contains("st"))
            {
                BroadcastRequestedLastStatus(receiver_Client);
            }
            if (!receiver_Client.IsPlugin && fromMessageId != -1)
            {
                BroadCastRequestedMessagesToClient(receiver_Client, fromMessageId);
            }
            if (!receiver_Client.IsPlugin)
            {
                // Both branches send the last play-by-play, so any client subscribed to pbp gets
                // it whatever playByPlayOnConnect is.
                if (playByPlayOnConnect == PlayByPlayOnConnect.LastPBP && receiver_Client.SubscribedMessageTypes.Contains("pbp"))
                {
                    BroadCastRequestLastPBPToClient(receiver_Client);
                }
                else if (receiver_Client.SubscribedMessageTypes.Contains("pbp"))
                {
                    BroadCastRequestLastPBPToClient(receiver_Client);
                }
            }
            if (!receiver_Client.IsPlugin && receiver_Client.SubscribedMessageTypes.Contains("box"))
            {
                BroadCastRequestLastBoxScoreToClient(receiver_Client);
            }
        }

        /// <summary>
        /// Adds a message under the cache lock. For match information, play-by-play, box score and
        /// status, it first removes the last entry of that type, so each of these four keeps one
        /// copy while all other types pile up until f_clear_memory. The new entry goes to the end,
        /// so [mi#1, ac#2] plus mi#3 becomes [ac#2, mi#3].
        /// </summary>
        private static void MessageEnqueMemory(BaseMessage newMessage)
        {
            try
            {
                lock (Received_Messages)
                {
                    // Keep only the latest message of these types
                    if (newMessage is DataObjects.MatchInformation)
                    {
                        // The previous entry is found by its type field, while the branch is
                        // chosen by the message's class.
                        BaseMessage previous = Received_Messages.FindLast(x => x.type == MessageType.f_matchinformation);
                        if (previous != null)
                        {
                            Received_Messages.Remove(previous);
                        }
                    }
                    else if (newMessage is DataObjects.Playbyplay)
                    {
                        BaseMessage previous = Received_Messages.FindLast(x => x.type == MessageType.f_matchPBP);
                        if (previous != null)
                        {
                            Received_Messages.Remove(previous);
                        }
                    }
                    else if (newMessage is DataObjects.Boxscore)
                    {
                        BaseMessage previous = Received_Messages.FindLast(x => x.type == MessageType.f_matchBoxScore);
                        if (previous != null)
                        {
                            Received_Messages.Remove(previous);
                        }
                    }
                    else if (newMessage is DataObjects.Status)
                    {
                        BaseMessage previous = Received_Messages.FindLast(x => x.type == MessageType.f_matchstatus);
                        if (previous != null)
                        {
                            Received_Messages.Remove(previous);
                        }
                    }

                    Received_Messages.Add(newMessage);
                }
            }
            catch (Exception x)
            {
                Server_Logger.Error("MessageEnqueMemory: " + x.ToString());
            }
        }

        /// <summary>
        /// Empties the whole cache, so later joiners get nothing stored before the clear. Connected
        /// clients are not told about it.
        /// </summary>
        private static void MessageClearMemory()
        {
            try
            {
                lock (Received_Messages)
                {
                    Received_Messages.Clear();
                }
            }
            catch (Exception x)
            {
                Server_Logger.Error("MessageClearMemory: " + x.ToString());
            }
        }

        /// <summary>
        /// Walks the cache in insertion order. It sends each Teams, Officials, Action or Summary
        /// whose messageId is at or above fromMessageId and whose code (te, of, ac, su) the client
        /// subscribes to, so fromMessageId 5 sends ids 5, 6 and up. The lock is held for all sends,
        /// so storing new messages waits until the walk ends.
        /// </summary>
        private static void BroadCastRequestedMessagesToClient(InArenaClient receiver_Client, int fromMessageId)
        {
            try
            {
                lock (Received_Messages)
                {
                    foreach (BaseMessage item in Received_Messages)
                    {
                        var ser = JsonConvert.SerializeObject(item, Formatting.None, new DecimalJsonConverter());

                        if (item is Teams)
                        {
                            if ((item as Teams).messageId >= fromMessageId)
                            {
                                if (receiver_Client.SubscribedMessageTypes.Contains("te"))
                                {
                                    if (verboseLogging)
                                    {
                                        Server_Logger.Info(ser);
                                    }
                                    IAserver.BroadcastLine(ser, receiver_Client.Client);
                                }
                            }
                        }
                        else if (item is Officials)
                        {
                            if ((item as Officials).messageId >= fromMessageId)
                            {
                                if (receiver_Client.SubscribedMessageTypes.Contains("of"))
                                {
                                    if (verboseLogging)
                                    {
                                        Server_Logger.Info(ser);
                                    }
                                    IAserver.BroadcastLine(ser, receiver_Client.Client);
                                }
                            }
                        }
                        else if (item is DataObjects.Action)
                        {
                            if ((item as DataObjects.Action).messageId >= fromMessageId)
                            {
                                if (receiver_Client.SubscribedMessageTypes.Contains("ac"))
                                {
                                    if (verboseLogging)
                                    {
                                        Server_Logger.Info(ser);
                                    }
                                    IAserver.BroadcastLine(ser, receiver_Client.Client);
                                }
                            }
                        }
                        else if (item is Summary)
                        {
                            if ((item as Summary).messageId >= fromMessageId)
                            {
                                if (receiver_Client.SubscribedMessageTypes.Contains("su"))
                                {
                                    if (verboseLogging)
                                    {
                                        Server_Logger.Info(ser);
                                    }
                                    IAserver.BroadcastLine(ser, receiver_Client.Client);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception x)
            {
                Server_Logger.Error("BroadCastRequestedMessagesToClient: " + x.ToString());
            }
        }

        /// <summary>
        /// Sends only the last stored play-by-play. Since the store keeps one per type, the logged
        /// count is normally 0 or 1, and with 0 nothing is sent.
        /// </summary>
        private static void BroadCastRequestLastPBPToClient(InArenaClient receiver_Client)
        {
            try
            {
                lock (Received_Messages)
                {
                    List<DataObjects.Playbyplay> tempList = new List<DataObjects.Playbyplay>();
                    foreach (BaseMessage item in Received_Messages)
                    {
                        if (item is DataObjects.Playbyplay)
                        {
                            tempList.Add(item as DataObjects.Playbyplay);
                        }
                    }
                    Server_Logger.Info("PBP Count: " + tempList.Count.ToString());
                    if (tempList.Count > 0)
                    {
                        var ser = JsonConvert.SerializeObject(tempList.Last(), Formatting.None, new DecimalJsonConverter());

                        if (verboseLogging)
                        {
                            Server_Logger.Info(ser);
                        }

                        IAserver.BroadcastLine(ser, receiver_Client.Client);
                    }
                }
            }
            catch (Exception x)
            {
                Server_Logger.Error("BroadCastRequestLastPBPToClient: " + x.ToString());
            }

        }

        /// <summary>
        /// Works like the play-by-play version above, for the box score.
        /// </summary>
        private static void BroadCastRequestLastBoxScoreToClient(InArenaClient receiver_Client)
        {
            try
            {
                lock (Received_Messages)
                {
                    List<DataObjects.Boxscore> tempList = new List<DataObjects.Boxscore>();
                    foreach (BaseMessage item in Received_Messages)
                    {
                        if (item is DataObjects.Boxscore)
                        {
                            tempList.Add(item as DataObjects.Boxscore);
                        }
                    }
                    Server_Logger.Info("BOX Count: " + tempList.Count.ToString());
                    if (tempList.Count > 0)
                    {
                        var ser = JsonConvert.SerializeObject(tempList.Last(), Formatting.None, new DecimalJsonConverter());

                        if (verboseLogging)
                        {
                            Server_Logger.Info(ser);
                        }

                        IAserver.BroadcastLine(ser, receiver_Client.Client);
                    }
                }
            }
            catch (Exception x)
            {
                Server_Logger.Error("BroadCastRequestLastBoxScoreToClient: " + x.ToString());
            }

        }

        /// <summary>
        /// Sends the newest stored match information, if there is any, through the decimal
        /// converter.
        /// </summary>
        private static void BroadcastRequestedLastMatchInformations(InArenaClient receiver_Client)
        {
            try
            {
                lock (Received_Messages)
                {
                    if (Received_Messages != null)
                    {
                        if (Received_Messages.FindLast(x => x.type == MessageType.f_matchinformation) != null)
                        {
                            string ser = JsonConvert.SerializeObject(Received_Messages.FindLast(x => x.type == MessageType.f_matchinformation) as DataObjects.MatchInformation, Formatting.None, new DecimalJsonConverter());

                            if (verboseLogging)
                            {
                                Server_Logger.Info(ser);
                            }

                            IAserver.BroadcastLine(ser, receiver_Client.Client);
                        }
                    }
                }
            }
            catch (Exception x)
            {
                Server_Logger.Error("BroadCastRequestLastPBPToClient: " + x.ToString());
            }

        }
        /// <summary>
        /// Sends the newest stored status, if there is any. Unlike the live status broadcast, this
        /// copy goes through the decimal converter.
        /// </summary>
        private static void BroadcastRequestedLastStatus(InArenaClient receiver_Client)
        {
            try
            {
                lock (Received_Messages)
                {
                    if (Received_Messages != null)
                    {
                        if (Received_Messages.FindLast(x => x.type == MessageType.f_matchstatus) != null)
                        {
                            string ser = JsonConvert.SerializeObject(Received_Messages.FindLast(x => x.type == MessageType.f_matchstatus) as DataObjects.Status, Formatting.None, new DecimalJsonConverter());

                            if (verboseLogging)
                            {
                                Server_Logger.Info(ser);
                            }

                            IAserver.BroadcastLine(ser, receiver_Client.Client);
                        }
                    }
                }
            }
            catch (Exception x)
            {
                Server_Logger.Error("BroadCastRequestLastPBPToClient: " + x.ToString());
            }
        }
        #endregion <<< TellClientWhatHappenedOnTheServer

        #region >>> MESSAGES TO CLIENTS

        /// <summary>
        /// Broadcast pattern shared by the methods below: do nothing when the manager reports no
        /// clients, pick the clients whose subscriptions contain the code, skip plug-ins, and
        /// serialize once per receiver. Box scores use the code box.
        /// </summary>
        private static void Broadcast_MatchBoxScore(DataObjects.Boxscore matchBoxScore)
        {
            if (IAClientManager.TotalClients > 0)
            {
                if (LoggingOutbound)
                {
                    Server_Logger.Info("Send match status to \"box\" clients...");
                }

                foreach (InArenaClient item in IAClientManager.InArenaClients.FindAll(x => x.SubscribedMessageTypes.Contains("box")))
                {
                    if (item.IsPlugin)
                    {
                        continue;
                    }

                    string ser = JsonConvert.SerializeObject(matchBoxScore, Formatting.None, new DecimalJsonConverter());

                    if (verboseLogging)
                    {
                        Server_Logger.Info(ser);
                    }

                    IAserver.BroadcastLine(ser, item.Client);
                }
            }
        }

        /// <summary>
        /// Also skips clients with PlayByPlayOnConnect set. Those clients get play-by-play only
        /// from the replay sent when their parameters arrive.
        /// </summary>
        private static void Broadcast_MatchPBP(DataObjects.Playbyplay matchPBP)
        {
            if (IAClientManager.TotalClients > 0)
            {
                if (LoggingOutbound)
                {
                    Server_Logger.Info("Send match pbp to \"pbp\" clients...");
                }
                foreach (InArenaClient item in IAClientManager.InArenaClients.FindAll(x => x.SubscribedMessageTypes.Contains("pbp")))
                {
                    if (item.PlayByPlayOnConnect)
                    {
                        continue;
                    }

                    if (item.IsPlugin)
                    {
                        continue;
                    }

                    string ser = JsonConvert.SerializeObject(matchPBP, Formatting.None, new DecimalJsonConverter());

                    if (verboseLogging)
                    {
                        Server_Logger.Info(ser);
                    }

                    IAserver.BroadcastLine(ser, item.Client);
                }
            }
        }

        private static void Broadcast_MatchSummary(DataObjects.Summary matchsummary)
        {
            if (IAClientManager.TotalClients > 0)
            {
                if (LoggingOutbound)
                {
                    Server_Logger.Info("Send match summary to \"su\" clients...");
                }
                foreach (InArenaClient item in IAClientManager.InArenaClients.FindAll(x => x.SubscribedMessageTypes.Contains("su")))
                {
                    if (item.IsPlugin)
                    {
                        continue;
                    }

                    string ser = JsonConvert.SerializeObject(matchsummary, Formatting.None, new DecimalJsonConverter());

                    if (verboseLogging)
                    {
                        Server_Logger.Info(ser);
                    }

                    IAserver.BroadcastLine(ser, item.Client);
                }
            }
        }


        /// <summary>
        /// Serialized with default settings, so decimals keep their default formatting instead of
        /// three fixed places.
        /// </summary>
        private static void Broadcast_MatchStatus(DataObjects.Status matchstatus)
        {
            if (IAClientManager.TotalClients > 0)
            {
                if (LoggingOutbound)
                {
                    Server_Logger.Info("Send match status to \"st\" clients...");
                }

                foreach (InArenaClient item in IAClientManager.InArenaClients.FindAll(x => x.SubscribedMessageTypes.Contains("st")))
                {
                    if (item.IsPlugin)
                    {
                        continue;
                    }

                    string ser = JsonConvert.SerializeObject(matchstatus);

                    if (verboseLogging)
                    {
                        Server_Logger.Info(ser);
                    }

                    IAserver.BroadcastLine(ser, item.Client);
                }
            }
        }


        /// <summary>
        /// Setup messages go to clients subscribed with the code se.
        /// </summary>
        private static void Broadcast_MatchSetup(DataObjects.Setup matchSetup)
        {
            if (IAClientManager.TotalClients > 0)
            {
                if (LoggingOutbound)
                {
                    Server_Logger.Info("Send match setup to \"se\" clients...");
                }
                foreach (InArenaClient item in IAClientManager.InArenaClients.FindAll(x => x.SubscribedMessageTypes.Contains("se")))
                {
                    if (item.IsPlugin)
                    {
                        continue;
                    }

                    string ser = JsonConvert.SerializeObject(matchSetup, Formatting.None, new DecimalJsonConverter());

                    if (verboseLogging)
                    {
                        Server_Logger.Info(ser);
                    }

                    IAserver.BroadcastLine(ser, item.Client);
                }
            }
        }

        /// <summary>
        /// Officials go to clients subscribed with the code of, the same code the replay checks.
        /// </summary>
        private static void Broadcast_MatchOfficials(DataObjects.Officials IA_Officials)
        {
            if (IAClientManager.TotalClients > 0)
            {
                if (LoggingOutbound)
                {
                    Server_Logger.Info("Send match officials to \"of\" clients...");
                }

                foreach (InArenaClient item in IAClientManager.InArenaClients.FindAll(x => x.SubscribedMessageTypes.Contains("of")))
                {
                    if (item.IsPlugin)
                    {
                        continue;
                    }

                    string ser = JsonConvert.SerializeObject(IA_Officials, Formatting.None, new DecimalJsonConverter());

                    if (verboseLogging)
                    {
                        Server_Logger.Info(ser);
                    }

                    IAserver.BroadcastLine(ser, item.Client);
                }
            }
        }

        /// <summary>
        /// Teams go to clients subscribed with the code te, the same code the replay checks.
        /// </summary>
        private static void Broadcast_MatchTeams(DataObjects.Teams IA_Teams)
        {
            if (IAClientManager.TotalClients > 0)
            {
                if (LoggingOutbound)
                {
                    Server_Logger.Info("Send match teams to \"te\" clients...");
                }

                foreach (InArenaClient item in IAClientManager.InArenaClients.FindAll(x => x.SubscribedMessageTypes.Contains("te")))
                {
                    if (item.IsPlugin)
                    {
                        continue;
                    }

                    string ser = JsonConvert.SerializeObject(IA_Teams, Formatting.None, new DecimalJsonConverter());

                    if (verboseLogging)
                    {
                        Server_Logger.Info(ser);
                    }

                    IAserver.BroadcastLine(ser, item.Client);
                }
            }
        }

        /// <summary>
        /// Match information goes to clients subscribed with the code mi.
        /// </summary>
        private static void Broadcast_MatchInformations(DataObjects.MatchInformation matchInformation)
        {
            if (IAClientManager.TotalClients > 0)
            {
                if (LoggingOutbound)
                {
                    Server_Logger.Info("Send match informations to \"mi\" clients...");
                }
                foreach (InArenaClient item in IAClientManager.InArenaClients.FindAll(x => x.SubscribedMessageTypes.Contains("mi")))
                {
                    if (item.IsPlugin)
                    {
                        continue;
                    }

                    string ser = JsonConvert.SerializeObject(matchInformation, Formatting.None, new DecimalJsonConverter());

                    if (verboseLogging)
                    {
                        Server_Logger.Info(ser);
                    }

                    IAserver.BroadcastLine(ser, item.Client);
                }
            }
        }

        /// <summary>
        /// Actions go to clients subscribed with the code ac. The caller invokes this only when
        /// forwardToClients is set.
        /// </summary>
        private static void Broadcast_Action(DataObjects.Action IA_Action)
        {
            if (IAClientManager.TotalClients > 0)
            {
                if (LoggingOutbound)
                {
                    Server_Logger.Info("Send match teams to \"ac\" clients...");
                }
                foreach (InArenaClient item in IAClientManager.InArenaClients.FindAll(x => x.SubscribedMessageTypes.Contains("ac")))
                {
                    if (item.IsPlugin)
                    {
                        continue;
                    }

                    string ser = JsonConvert.SerializeObject(IA_Action, Formatting.None, new DecimalJsonConverter());

                    if (verboseLogging)
                    {
                        Server_Logger.Info(ser);
                    }

                    IAserver.BroadcastLine(ser, item.Client);
                }
            }
        }

        #endregion >>> MESSAGES TO CLIENTS

        /// <summary>
        /// Creates the manager with the listener and logger, then calls StartPingClients on it. An
        /// exception is only logged, so Server_Boot still goes on to start listening.
        /// </summary>
        private static void Server_StartClientManager()
        {
            try
            {
                IAClientManager = new InArenaClientManager(IAserver, Server_Logger);
                IAClientManager.StartPingClients();
            }
            catch (Exception x)
            {
                Server_Logger.Fatal("Server_StartClientManager: " + x.ToString());
            }
        }

        /// <summary>
        /// Blocks the main thread until a console line is read, then stops the listener. All other
        /// work runs on socket callbacks and tasks.
        /// </summary>
        private static void Server_Loop()
        {
            Console.ReadLine();
            IAserver.Stop();
        }

        /// <summary>
        /// Polls Console.KeyAvailable until Escape is pressed, then exits with code 0.
        /// </summary>
        private static void TerminateWaitESC()
        {
            Console.WriteLine("Press ESC to terminate...");
            ConsoleKeyInfo k = new ConsoleKeyInfo();

            do
            {
                if (Console.KeyAvailable)
                {
                    k = Console.ReadKey();
                }
            }
            while (k.Key != ConsoleKey.Escape);

            System.Environment.Exit(0);
        }

        /// <summary>
        /// Takes the entry assembly's CodeBase URI, turns it into a local path and returns that
        /// path's directory.
        /// </summary>
        public static DirectoryInfo GetExecutingDirectory()
        {
            Uri location = new Uri(System.Reflection.Assembly.GetEntryAssembly().GetName().CodeBase);
            FileInfo file = new FileInfo(location.AbsolutePath);
            return file.Directory;
        }

        /// <summary>
        /// Returns the first IPv4 unicast address with a non-zero mask, on an interface that is up
        /// and has a gateway, checking interfaces in the order the system lists them. If none
        /// qualifies or listing fails, it logs a warning and returns 127.0.0.1.
        /// </summary>
        private static string GetLocalIpAddress()
        {
            try
            {
                foreach (NetworkInterface netInterface in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (netInterface.OperationalStatus == OperationalStatus.Up)
                    {
                        IPInterfaceProperties ipProperties = netInterface.GetIPProperties();
                        // Interfaces with no gateway address, such as loopback, are passed over.
                        if (ipProperties.GatewayAddresses.Count == 0)
                            continue;

                        var firstUpUnicastIFFOrDefault = ipProperties.UnicastAddresses.FirstOrDefault(i => (i.Address.AddressFamily == AddressFamily.InterNetwork && i.IPv4Mask.ToString() != "0.0.0.0"));
                        if (firstUpUnicastIFFOrDefault != null)
                        {
                            return firstUpUnicastIFFOrDefault.Address.ToString();
                        }
                    }
                }
            }
            catch (Exception x)
            {
                Server_Logger.Fatal("Couldn't retrieve IP addresses: " + x.Message);
            }

            Server_Logger.Warn("GetLocalIpAddress: USING LOOPBACK");

            return IPAddress.Loopback.ToString();
        }
    }
}
