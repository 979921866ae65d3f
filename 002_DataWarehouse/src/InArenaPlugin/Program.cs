/*
 * Runs the plug-in's startup and background plumbing. It reads a working directory from the
 * command line, loads or creates an INI settings file, configures log4net, picks test or
 * production database names and service URLs, and opens a loopback TCP server for plug-in clients.
 * Startup runs in a fixed order because each step fills static fields that the next step reads:
 * settings and logger first, then mode, then the TCP server and timers. Background work runs on
 * three cancellable tasks, each started and stopped through its own token source. Timers ping
 * plug-in clients, end the process when none of the watched processes runs, and handle an IA
 * server that has gone silent.
 */
using System;
using System.Data;
using System.Data.SQLite;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Code;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using System.IO;
using System.Text;
using System.Security.Principal;
using Objects;
using Newtonsoft.Json;
using log4net;
using log4net.Config;
using log4net.Appender;
using log4net.Repository.Hierarchy;
using log4net.Repository;
using SimpleTCP;
using System.Timers;

namespace InArenaPlugin
{
    partial class InArenaPlugin
    {
        const Int32 OPERATION_CREATE = 0;
        const Int32 OPERATION_UPDATE = 1;
        const Int32 OPERATION_DELETE = 2;
        const Int32 OPERATION_CREATE_POST = 3;

        /// <summary>
        /// Working directory taken from the first command-line argument; processArgs builds the
        /// settings file path and the default log folder from it.
        /// </summary>
        static string WDirectory;
        static string Settings_FName;
        /// <summary>
        /// Default log folder, replaced by LOG_FOLDER from the settings file when that key is
        /// non-empty.
        /// </summary>
        static string Server_LogFolder;

        #region Threads

        #region ExecutionThread
        /// <summary>
        /// Gets or sets the task instance for ExecutionThread.
        /// </summary>
        public static Task Execution_Thread_Task { get; private set; }
        #endregion
        #region InArenaServerThread
        /// <summary>
        /// Task running IAV_Thread; each Start_IAV_Thread replaces it, so Stop_IAV_Thread has to
        /// finish with the old task before a new start.
        /// </summary>
        public static Task IAV_Thread_Task { get; private set; }
        /// <summary>
        /// Loopback TCP server for plug-in clients; Server_Boot creates it and also hands it to the
        /// publish library.
        /// </summary>
        private static SimpleTcpServer ServerPlugin = null;
        /// <summary>
        /// Fires every 10 seconds to send a ping to plug-in clients.
        /// </summary>
        private static System.Timers.Timer PingerTimer;
        private static System.Timers.Timer Find_NCAA_Process_Timer;
        /// <summary>
        /// Connection to the IA server; the monitor reconnects this same client object rather than
        /// creating a new one.
        /// </summary>
        private static SimpleTcpClient PluginToIAClient;
        /// <summary>
        /// One-second watchdog; StartIAServerMonitor disposes any earlier instance before creating
        /// a new one.
        /// </summary>
        private static System.Timers.Timer IAServer_MonitorTimer;
        private static int Plugin_LastReceivedCommandID = 0;
        private static int LiveStats_LastWrittenCommandID = 0;
        /// <summary>
        /// Match id passed to PluginDB_ReadLastSentSEMessageID when the sending task starts; begins
        /// at 1.
        /// </summary>
        private static int PluginDB_MatchID = 1;
        #endregion
        #region SendingThread
        public static Task SE_Thread_Task { get; private set; }
        #endregion
        /// <summary>
        /// CancellationTokenSource.
        /// Used for ExecutionThread (Work This from IA sockets).
        /// </summary>
        static CancellationTokenSource EXEC_Thread_tokenSource;
        /// <summary>
        /// Each task has its own token source, so one can be cancelled without affecting the
        /// others; each Stop method returns at once while its source is still null.
        /// </summary>
        static CancellationTokenSource IAV_Thread_tokenSource;
        static CancellationTokenSource SE_Thread_tokenSource;

        #endregion

        #region Const
        /// <summary>
        /// Message outcome codes: 0 to send, -1 to skip.
        /// </summary>
        private const int Message_Send = 0;
        private const int Message_SkipSend = -1;
        #endregion

        /// <summary>
        /// Public instance fields, while every method shown here is static and reads power data
        /// through the static state set in initBatteryService.
        /// </summary>
        public ACLineStatus aCLineStatus;
        public BatteryFlag batteryFlag;
        public byte BatteryLifePercent;
        public byte Reserved1;
        public int BatteryLifeTime;
        public int BatteryFullLifeTime;

        #region Main
        /// <summary>
        /// Arguments are checked first; Server_Start then runs the whole startup and, on success,
        /// the main loop.
        /// </summary>
        static void Main(string[] args)
        {
            processArgs(args);

            Server_Start();
        }
        
        static void processArgs(string[] Arguments)
        {//Arguments[0] -> Working directory

            if(Arguments.Length!=0)
            {
                // Only the first argument is used. The settings file and the default log folder
                // are placed under it, so it must not end with a slash.
                WDirectory = Arguments[0];
                Settings_FName = WDirectory + @"/PlugInParams.ini";
                Server_LogFolder = WDirectory + @"/PlugInLogs/";
            }
            else
            {
                Console.WriteLine("PARAMS NOT RECEIVED!");
                // Exits with code -1 and writes only to the console, because the logger isn't
                // configured yet.
                Environment.Exit(-1);
            }
        }

        #region Mains / Settings
        private static void initBatteryService()
        {
            // Reads the power status once and prints it to the console; the log threshold and file
            // are set only later, in Server_Config.
            state = InArenaPlugin.PowerState.GetPowerState();

            Console.WriteLine("System Health Status");
            Console.WriteLine("AC Line: " + state.ACLineStatus);
            Console.WriteLine("Battery: " + state.BatteryFlag);
            Console.WriteLine("Battery life %: " + state.BatteryLifePercent);
        }
        private static void Server_Start()
        {
            // Any exception from the steps below ends in a console message and TerminateWaitESC,
            // since the logger may not be configured when it happens.
            try
            {

                initBatteryService();
                                
                // Server_Config has to come first: Server_SetMode reads DB_Path and
                // Server_Test_Environment from the loaded settings, and every later step logs
                // through the logger it configures.
                if (Server_Config())
                {
                    Server_Logger.Info("Starting PluginService - Stop any previous InArenaServer instance.");
                    // Leftover IA server processes are stopped before this run starts its own
                    // server and timers.
                    StopIAServer_Processes();

                    //Check if environment is test or prod!
                    Server_SetMode();
                    // Server_Boot below depends on Server_SetMode having run, because it stores
                    // the TCP server in SE_PublishAPI_library, which SetMode creates.
                    Server_Logger.Info("Plugin configuration completed");
                    //##-->Start sockets        
                    if (Server_Boot())
                    {
                        // The process watchdog starts only after a successful boot, and before
                        // Server_Loop is entered.
                        StartFind_NCAA_Process_Timer();
                        Server_Logger.Info("Plugin Server booted");
                        Server_Logger.InfoFormat("Running as {0}", Environment.UserName);                     
                        //Decoder:
                        Server_Loop();
                    }
                    else
                    {
                        Server_Logger.Fatal("Server boot failed");
                        TerminateWaitESC();
                    }
                }
                else
                {
                    Console.WriteLine("Server boot failed");
                    TerminateWaitESC();
                }
             }
            catch (Exception excpt)
            {
                Console.WriteLine("EXCEPTION - Server_Start: " + excpt.ToString());
                TerminateWaitESC();
            }
        }

        /// <summary>
        /// Only the execution task is started here; if it fails to start, a Fatal log is written
        /// and the process exits with -1.
        /// </summary>
        private static void PluginThreadLaunch()
        {
            try
            {
                //start monitoring thread...
                Start_EXEC_Thread();
            }
            catch (Exception excpt)
            {
                Server_Logger.Fatal("PluginThreadLaunch - EXCEPTION: " + excpt.ToString());
                Environment.Exit(-1);
            }
        }

        #region Thread_Exec
        private static void Start_EXEC_Thread()
        {
            try
            {
                // A new token source for each start; the lambda captures this token, so the task
                // sees cancellation from this source only.
                EXEC_Thread_tokenSource = new CancellationTokenSource();
                CancellationToken token = EXEC_Thread_tokenSource.Token;

                // The same token is given to the Task, which marks the task cancelled if the token
                // is cancelled before the body runs.
                Execution_Thread_Task = new Task(() => Execution_Thread(token), token);
                Execution_Thread_Task.Start();

            }
            catch (Exception excpt)
            {
                Server_Logger.Fatal("Start_EXEC_Thread - EXCEPTION: " + excpt.ToString());
                Environment.Exit(-1);
            }
        }

        /// <summary>
        /// Same pattern as Start_EXEC_Thread, with an Info log at each step; a start failure exits
        /// with -1.
        /// </summary>
        private static void Start_IAV_Thread()
        {
            try
            {
                Server_Logger.Info("Create InArenaServerThread Cancellation Token");
                IAV_Thread_tokenSource = new CancellationTokenSource();
                CancellationToken token = IAV_Thread_tokenSource.Token;

                Server_Logger.Info("Create InArenaServerThread Instance");
                IAV_Thread_Task = new Task(() => IAV_Thread(token), token);
                
                IAV_Thread_Task.Start();
                Server_Logger.Info("Started InArenaServerThread");
            }
            catch (Exception excpt)
            {
                Server_Logger.Fatal("Start_IAV_Thread - EXCEPTION: " + excpt.ToString());
                Environment.Exit(-1);
            }
        }

        private static void PluginThreadStop()
        {
            try
            {
                Stop_EXEC_Thread();
            }
            catch (Exception excpt)
            {
                Server_Logger.Fatal("PluginThreadStop - EXCEPTION: " + excpt.ToString());
                Environment.Exit(-1);
            }
        }

        private static void Stop_EXEC_Thread()
        {
            // Nothing to stop before the first Start_EXEC_Thread has created the source.
            if (EXEC_Thread_tokenSource == null) return;

            try
            {
                EXEC_Thread_tokenSource.Cancel();

                // Wait blocks until the body notices the cancellation and returns. If the task
                // ends faulted or cancelled, Wait throws, and the catch below logs Fatal and exits
                // the process.
                Execution_Thread_Task.Wait();

                // Dispose is only valid once the task has completed, which the Wait above ensures.
                Execution_Thread_Task.Dispose();

                // Emptying the queue last drops any commands queued while the task was stopping,
                // so a restarted task starts with nothing pending.
                PluginDB_CommandsToProcess.Clear();
            }
            catch (Exception excpt)
            {
                Server_Logger.Fatal("Stop_EXEC_Thread - EXCEPTION: " + excpt.ToString());
                Environment.Exit(-1);
            }
        }

        private static void Stop_IAV_Thread()
        {
            // Same cancel, wait and dispose sequence as Stop_EXEC_Thread, but errors are only
            // logged and the process keeps running, so IAServer_MonitorTimer_Elapsed can go on to
            // Start_IAServer.
            if (IAV_Thread_tokenSource == null) return;

            try
            {
                IAV_Thread_tokenSource.Cancel();

                IAV_Thread_Task.Wait();

                IAV_Thread_Task.Dispose();

                // Stops the watchdog along with the task; the null-conditional covers a stop
                // before StartIAServerMonitor ever ran.
                IAServer_MonitorTimer?.Stop();
            }
            catch (Exception excpt)
            {
                Server_Logger.Fatal("Stop_IAV_Thread - EXCEPTION: " + excpt.ToString());
            }
        }
        #endregion

        #region Thread_Send
        private static void Start_SE_Thread()
        {
            try
            {

                // The resume point for sending is the larger of the id stored for the current
                // match and the one already in memory, so the counter never moves back. Example:
                // DB 40 and memory 42 give 42; DB 50 and memory 0 after a fresh start give 50.
                SE_LastSentMessageID = Math.Max(PluginDB_ReadLastSentSEMessageID(PluginDB_MatchID), SE_LastSentMessageID);


                SE_Thread_tokenSource = new CancellationTokenSource();
                CancellationToken token = SE_Thread_tokenSource.Token;

                SE_Thread_Task = new Task(() => SE_Thread(token), token);
                SE_Thread_Task.Start();

            }
            catch (Exception excpt)
            {
                Server_Logger.Fatal("Start_SE_Thread - EXCEPTION: " + excpt.ToString());
                Environment.Exit(-1);
            }
        }

        private static void Stop_SE_Thread()
        {
            if (SE_Thread_tokenSource == null) return;

            try
            {
                SE_Thread_tokenSource.Cancel();

                SE_Thread_Task.Wait();

                SE_Thread_Task.Dispose();

            }
            catch (Exception excpt)
            {
                Server_Logger.Fatal("Stop_SE_Thread - EXCEPTION: " + excpt.ToString());
            }
        }


        #endregion

        private static void ConnectPluginTo_LiveStats_DB()
        {
            try
            {
                // DB_Path and DB_Name are joined with no separator, so DB_Path has to end with
                // one. A missing file is logged as an error, not thrown.
                if (File.Exists(DB_Path + DB_Name))
                {
                    using (SQLiteConnection connection = new SQLiteConnection(DB_ConnectionString))
                    {
                        connection.OpenEncrypted();

                        // Create a SQLiteCommand
                        using (SQLiteCommand command = new SQLiteCommand("select * from Seasons", connection))
                        {
                            // Execute the query
                            using (SQLiteDataReader sqReader = command.ExecuteReader())
                            {
                                // Reads every Seasons row and prints its Description column to the
                                // console; nothing is returned to the caller.
                                while (sqReader.Read())
                                {
                                    Console.WriteLine("Name: " + sqReader["Description"]?.ToString());
                                }
                            }
                        }

                        // Close the connection
                        connection.Close();
                    }
                }
                else
                {
                    Server_Logger.Error("ConnectPluginTo_LiveStats_DB: DataBase not found!");
                }
            }
            catch (Exception excpt)
            {
                // Errors are logged and not rethrown, so the caller can't tell success from
                // failure.
                Server_Logger.Error("ConnectPluginTo_LiveStats_DB: " + excpt.ToString());
            }
        }

        private static bool Server_Config()
        {
            try
            {
                // Returns false only when Server_LoadSettings throws; Server_InitLogger catches
                // its own errors, so a logger problem still yields true.
                Server_LoadSettings();
                Server_InitLogger();
                return true;
            }
            catch (Exception excpt)
            {
                Console.WriteLine("EXCEPTION - Server_Config: " + excpt.ToString());
                return false;
            }
        }

        private static void Server_SetMode()
        {
            // SE_library is built with DB_Path as loaded from settings, before the environment
            // branch runs.
            SE_library = new PlugIn_SE_Library(Server_Logger, DB_Path);
            // Host name only, without a scheme, for the publish library; each branch sets it to
            // the host part of its own stream URL.
            string SE_Stream_BaseURL_Host = "";
            //Check which environment we are!            
            if (Server_Test_Environment)
            {
                //Test:
                Plugin_DB_Name = "IA_Plugin_Database01_test.db3";
                // Test and production use different database file names, so the two modes work on
                // separate files under DB_Path.
                DB_Name = "LiveStatsDatabase01_test.db3";
                Server_Logger.Info("#ENVIRONMENT: Test Mode");
                //Alter license base URL to test
                PlugIn_SE_Library.License_BaseURL = "http://license.test.stats-vendor.example/api/license/";
                PlugIn_SE_Library.API_BaseURL_Stats = "https://stats.ci.volleyball.stats-vendor.example";
                PlugIn_SE_Library.API_BaseURL_Stream = "https://stream.ci.volleyball.stats-vendor.example";
                SE_Stream_BaseURL_Host = "stream.ci.volleyball.stats-vendor.example";
            }
            else
            {
                //Prod:
                Plugin_DB_Name = "IA_Plugin_Database01_prod.db3";
                DB_Name = "LiveStatsDatabase01.db3";
                Server_Logger.Info("#ENVIRONMENT: Production Mode");
                //Alter license base URL to prod
                PlugIn_SE_Library.License_BaseURL = "http://license.stats-vendor.example/api/license/";
                PlugIn_SE_Library.API_BaseURL_Stats = "https://stats.volleyball.stats-vendor.example";
                PlugIn_SE_Library.API_BaseURL_Stream = "https://stream.volleyball.stats-vendor.example";
                SE_Stream_BaseURL_Host = "stream.volleyball.stats-vendor.example";
            }

            //Create LS for PluginDB connection string
            Plugin_DB_ConnectionString = "data source=" + DB_Path + Plugin_DB_Name + ";version=3;"; 
            // This plug-in connection string replaces the one built in Server_LoadSettings, which
            // included Journal Mode=WAL; this one carries only data source and version.
            Server_Logger.Info("PluginDB Connection string: " + Plugin_DB_ConnectionString);

            //Create LS for LiveStatsDB connection string
            DB_ConnectionString = "data source=" + DB_Path + DB_Name + ";version=3;";
            // DB_library and SE_PublishAPI_library are created only after both strings exist. The
            // publish library also takes IAWebCast_Port and WebCast_AppName, so APP_NAME from
            // settings is already applied.
            Server_Logger.Info("LS Connection string: " + DB_ConnectionString);

            //Create LiveStats DB Library            
            DB_library = new PlugIn_DB_Library(Server_Logger, DB_ConnectionString);

            //Create Stream Publish API Library
            SE_PublishAPI_library = new PlugIn_SE_PublishAPI_Library(Server_Logger, SE_Stream_BaseURL_Host, IAWebCast_Port, WebCast_AppName);
        }

        private static void Server_LoadSettings()
        {
            try
            {
                // Each key follows one rule: a non-empty value overrides the built-in default, and
                // an empty read writes the default back into the file, so missing keys are filled
                // in for later runs.
                INI_File Settings = new INI_File(Settings_FName);
                // When the file doesn't exist, the else branch writes every default and reads
                // nothing, so this run uses the built-in values.
                if (System.IO.File.Exists(Settings.FilePath))
                {
                    if (Settings.Read("SERVER_CONFIG", "SERVER_PORT") != "")
                    {
                        // A non-numeric port makes int.Parse throw. The catch below prints the
                        // error and passes it on, so Server_Config reports the failure.
                        Server_Port = int.Parse(Settings.Read("SERVER_CONFIG", "SERVER_PORT"));
                    }
                    else
                    {
                        Settings.Write("SERVER_CONFIG", "SERVER_PORT", Server_Port.ToString());
                    }

                    if (Settings.Read("SERVER_CONFIG", "IA_SERVER_PORT") != "")
                    {
                        // Same int.Parse rule as SERVER_PORT: non-numeric text throws and fails
                        // startup.
                        IAServer_Port = int.Parse(Settings.Read("SERVER_CONFIG", "IA_SERVER_PORT"));
                    }
                    else
                    {
                        Settings.Write("SERVER_CONFIG", "IA_SERVER_PORT", IAServer_Port.ToString());
                    }

                    if (Settings.Read("SERVER_CONFIG", "PASSWORD") != "")
                    {
                        Server_Password = Settings.Read("SERVER_CONFIG", "PASSWORD");
                    }
                    else
                    {
                        Settings.Write("SERVER_CONFIG", "PASSWORD", Server_Password);
                    }

                    if (Settings.Read("SERVER_CONFIG", "LOG_FOLDER") != "")
                    {
                        Server_LogFolder = Settings.Read("SERVER_CONFIG", "LOG_FOLDER");
                    }
                    else
                    {
                        Settings.Write("SERVER_CONFIG", "LOG_FOLDER", Server_LogFolder);
                    }

                    if (Settings.Read("SERVER_CONFIG", "LOG_FNAME") != "")
                    {
                        Server_LogFName = Settings.Read("SERVER_CONFIG", "LOG_FNAME");
                    }
                    else
                    {
                        Settings.Write("SERVER_CONFIG", "LOG_FNAME", Server_LogFName);
                    }

                    if (Settings.Read("SERVER_CONFIG", "LOG_THRESOLD") != "")
                    {
                        // The key LOG_THRESOLD is used as spelled for both reading and writing.
                        // Its value goes to ChangeLogThreshold, which maps unknown text to All.
                        Server_LogThreshold = Settings.Read("SERVER_CONFIG", "LOG_THRESOLD");
                    }
                    else
                    {
                        Settings.Write("SERVER_CONFIG", "LOG_THRESOLD", Server_LogThreshold);
                    }

                    if (Settings.Read("SERVER_CONFIG", "SERVER_TEST_ENVIRONMENT") != "")
                    {
                        // Convert.ToBoolean accepts True or False in any letter case and throws on
                        // anything else, which the catch turns into a startup failure.
                        Server_Test_Environment = Convert.ToBoolean(Settings.Read("SERVER_CONFIG", "SERVER_TEST_ENVIRONMENT"));
                    }
                    else
                    {
                        Settings.Write("SERVER_CONFIG", "SERVER_TEST_ENVIRONMENT", Convert.ToString(Server_Test_Environment));
                    }

                    if (Settings.Read("SERVER_CONFIG", "PATH_DOCUMENTS") != "")
                    {
                        // Setting PATH_DOCUMENTS also rebuilds both connection strings from
                        // whatever DB_Name and Plugin_DB_Name hold now; Server_SetMode rebuilds
                        // them again after it picks the names.
                        DB_Path = Settings.Read("SERVER_CONFIG", "PATH_DOCUMENTS");
                        DB_ConnectionString = "data source=" + DB_Path + DB_Name + ";version=3;";
                        Plugin_DB_ConnectionString = "data source=" + DB_Path + Plugin_DB_Name + ";version=3;Journal Mode=WAL;";
                    }
                    else
                    {
                        Settings.Write("SERVER_CONFIG", "PATH_DOCUMENTS", DB_Path.ToString());
                    }

                    // APP_NAME is the only key that is read but never written back, either when it
                    // is empty or when the file is created.
                    if (Settings.Read("SERVER_CONFIG", "APP_NAME") != "")
                    {
                        WebCast_AppName = Settings.Read("SERVER_CONFIG", "APP_NAME");
                    }
                }                
                else
                {
                    Settings.Write("SERVER_CONFIG", "SERVER_PORT", Server_Port.ToString());
                    Settings.Write("SERVER_CONFIG", "IA_SERVER_PORT", IAServer_Port.ToString());
                    Settings.Write("SERVER_CONFIG", "PASSWORD", Server_Password);
                    Settings.Write("SERVER_CONFIG", "LOG_FOLDER", Server_LogFolder);
                    Settings.Write("SERVER_CONFIG", "LOG_FNAME", Server_LogFName);
                    Settings.Write("SERVER_CONFIG", "LOG_THRESOLD", Server_LogThreshold);
                    Settings.Write("SERVER_CONFIG", "SERVER_TEST_ENVIRONMENT", Convert.ToString(Server_Test_Environment));
                    Settings.Write("SERVER_CONFIG", "PATH_DOCUMENTS", DB_Path);
                }
            }
            catch (Exception excpt)
            {
                Console.WriteLine("EXCEPTION - Server_LoadSettings: " + excpt.ToString());
                // Rethrown so that Server_Config returns false.
                throw;
            }
        }

        private static void Server_InitLogger()
        {
            try
            {
                // Both calls use the values just loaded. The log path is LOG_FOLDER and LOG_FNAME
                // joined directly, so the folder needs a trailing slash, as the default from
                // processArgs has.
                ChangeLogThreshold(Server_LogThreshold);
                ChangeLogFileName(Server_LogFolder + Server_LogFName);                
                
            }
            catch (Exception excpt)
            {
                Console.WriteLine("EXCEPTION - Server_InitLogger: " + excpt.ToString());
            }
        }

        private static void ChangeLogFileName(string newFullFilPath)
        {
            // Redirects every FileAppender in the current repository, including rolling file
            // appenders, since they derive from FileAppender.
            IAppender[] allAppenders = LogManager.GetRepository().GetAppenders();
            foreach (IAppender appender in allAppenders)
            {
                // ActivateOptions makes the appender close its old file and open the new path;
                // setting File alone doesn't switch the output.
                if (appender is FileAppender)
                {
                    ((FileAppender)appender).File = Path.GetFullPath(newFullFilPath);
                    ((FileAppender)appender).ActivateOptions();
                }
            }
            // The same path, as given and not made absolute, is then passed to Log4Net_Helper for
            // the rolling file output entry, with the executing directory as the helper's base.
            Log4Net_Helper log4NetHelper = new Log4Net_Helper(GetExecutingDirectory());
            log4NetHelper.UpdateConfiguration(Log4Net_Helper.Log4NetConfigItem.RollingFileAppender_FileOutput, newFullFilPath);

        }

        private static void ChangeLogThreshold(string newLevel)
        {
            try
            {
                // Matching is exact and case-sensitive: INFO sets Info, but info or any unknown
                // word falls to the default and logs everything.
                switch (newLevel)
                {
                    case "ALL":
                        LogManager.GetRepository().Threshold = log4net.Core.Level.All;
                        break;
                    case "DEBUG":
                        LogManager.GetRepository().Threshold = log4net.Core.Level.Debug;
                        break;
                    case "INFO":
                        LogManager.GetRepository().Threshold = log4net.Core.Level.Info;
                        break;
                    case "WARN":
                        LogManager.GetRepository().Threshold = log4net.Core.Level.Warn;
                        break;
                    case "ERROR":
                        LogManager.GetRepository().Threshold = log4net.Core.Level.Error;
                        break;
                    case "FATAL":
                        LogManager.GetRepository().Threshold = log4net.Core.Level.Fatal;
                        break;
                    case "OFF":
                        LogManager.GetRepository().Threshold = log4net.Core.Level.Off;
                        break;
                    default:
                        LogManager.GetRepository().Threshold = log4net.Core.Level.All;
                        break;
                }
            }
            catch (Exception excpt)
            {
                // Even if setting the level fails, the repository falls back to logging
                // everything.
                LogManager.GetRepository().Threshold = log4net.Core.Level.All;
                Server_Logger.Error("ChangeLogThreshold: " + excpt.ToString());
            }
        }

        private static bool Server_Boot()
        {
            try
            {
                // Listens on the loopback address only, so only processes on the same machine can
                // connect.
                Server_Logger.Info("PlugIn Server Params: " + IPAddress.Loopback.ToString() + " Port: " + Server_Port.ToString());

                //Create server TCP para comunicação com plugins
                ServerPlugin = new SimpleTcpServer().Start(IPAddress.Loopback, Server_Port);
                
                // Delimiter is a single byte, so only the carriage return of the CR LF pair marks
                // the end of a message.
                ServerPlugin.Delimiter =  Encoding.ASCII.GetBytes("\r\n")[0];
                // Handlers are attached after Start has returned the listening server.
                ServerPlugin.ClientConnected += PluginServer_ClientConnected;
                ServerPlugin.ClientDisconnected += PluginServer_ClientDisconnected;
                ServerPlugin.DelimiterDataReceived += PluginServer_DelimiterDataReceived;

                // The publish library gets the same server object, which lets it reach the
                // connected plug-in clients.
                SE_PublishAPI_library.PLGServer = ServerPlugin;



                // Boot succeeds only if the ping timer also starts.
                return StartPingServerPluginClients();
                                
            }
            catch (Exception excpt)
            {
                Server_Logger.Error("Server BOOT Error:" + excpt.Message);
                return false;
            }
        }
        #endregion

        private static bool StartPingServerPluginClients()
        {
            try 
            { 
                // Fires every 10 seconds. AutoReset makes it repeat, and each Elapsed runs on a
                // pool thread, so a slow send can overlap the next tick.
                PingerTimer = new System.Timers.Timer(10000); //10 seconds between pings
                PingerTimer.Elapsed += PingerTimer_Elapsed;
                PingerTimer.AutoReset = true;
                PingerTimer.Start();

                return true;
            }
            catch (Exception excpt)
            {

                Server_Logger.Error("StartPingClients: "+excpt.ToString());
                return false;
            }
        }


        private static bool StartFind_NCAA_Process_Timer()
        {
            try
            {
                // Same repeating 10-second pattern as the ping timer, but it checks for the
                // watched processes instead of pinging.
                Find_NCAA_Process_Timer = new System.Timers.Timer(10000); //10 seconds between checking if NCAA Livestats is running
                Find_NCAA_Process_Timer.Elapsed += NCAA_Process_Timer_Elapsed;
                Find_NCAA_Process_Timer.AutoReset = true;
                Find_NCAA_Process_Timer.Start();

                return true;
            }
            catch (Exception excpt)
            {

                Server_Logger.Error("StartPingClients: " + excpt.ToString());
                return false;
            }
        }

        private static void NCAA_Process_Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                // When none of the watched process names is found, the plug-in ends itself so it
                // doesn't outlive the watched application.
                if (!IsNCAA_ProcessRunning())
                {
                    TerminateImmediately();
                }
            }
            catch (Exception excpt)
            {
                Server_Logger.Fatal("NCAA_Process_Timer_Elapsed: " + excpt.ToString());
            }
        }

        private static bool IsNCAA_ProcessRunning()
        {
            // Any one of the three process names counts as running; GetProcessesByName takes names
            // without the .exe extension.
            if (isProcessRunning("NCAALiveStats 64")
                || isProcessRunning("NCAALiveStats")
                || isProcessRunning("netbeans"))
            {
                
                return true;
            }
            
            Server_Logger.Info("NCAA LiveStats not running..");
            
            return false;
        }

        private static bool isProcessRunning(string processName)
        {
            // A length of 0 means no process with that name; the returned array isn't used
            // otherwise.
            if (Process.GetProcessesByName(processName).Length == 0)
            {
                return false;
            }
            else
            {
                return true;
            }
        }



        private static void PingerTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                // The local time of the tick, sent as the ping's timestampdate.
                DateTime pingTime = DateTime.Now;
                Send_PingToLS(new DataObjects.Ping()
                {
                    timestampdate = pingTime
                });
            }
            catch (Exception excpt)
            {
                Server_Logger.Fatal("PingerTimer_Elapsed: " +excpt.ToString());
            }

        }

        #region Plugin_Client_IA_Server
                

        private static void StartIAServerMonitor()
        {
            try
            {
                //Stop if previous timer exist!
                if (IAServer_MonitorTimer != null)
                    IAServer_MonitorTimer.Dispose();

                // Checks once a second, and the handler decides whether 20 seconds of silence have
                // passed. The earlier timer is disposed first, so only one watchdog raises
                // Elapsed.
                IAServer_MonitorTimer = new System.Timers.Timer(1000); //1 seconds verification
                IAServer_MonitorTimer.Elapsed += IAServer_MonitorTimer_Elapsed;
                IAServer_MonitorTimer.AutoReset = true;
                IAServer_MonitorTimer.Start();
            }
            catch (Exception excpt)
            {
                Server_Logger.Error("StartIAServerMonitor: " + excpt.ToString());
            }
        }

        private static void IAServer_MonitorTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // MinValue means there has been no ping since the last reset, so there is nothing to
            // time out against yet.
            if (Last_IAServer_Ping == DateTime.MinValue)
                return;

            // A relaunch is already in progress, so this tick leaves it to finish.
            if (IAServer_Connecting)
                return;

            // Acts only after 20 seconds without a ping. Example: with the last ping at t=0, the
            // tick at t=19.6 returns and the tick at t=20.1 goes on.
            if ((DateTime.Now - Last_IAServer_Ping).TotalSeconds < 20)
            {
                return;
            }

            // Cleared before any work, so the ticks that follow stop at the first check until a
            // new ping or a successful reconnect sets the time again.
            Last_IAServer_Ping = DateTime.MinValue; //Invalidates to stop spamming rejection           
                
            try
            {

                // If the server process is still up, only the client connection is renewed; any
                // failure falls through to a full relaunch.
                if (IsIAServerRunnig())
                {
                    //OK, so just reconnect
                    try
                    {
                        Server_Logger.Info("ReConnecting to IA Server");
                        // Connects to GetLocalIpAddress on IAServer_Port as loaded from settings,
                        // reusing the existing client object.
                        PluginToIAClient.Connect(GetLocalIpAddress(), IAServer_Port);
                        // The new connection subscribes again as the plug-in client (the server
                        // drops a silent one), and the silence is counted afresh from now.
                        SendPlugInCommandToCLient("{\"type\": \"parameters\",\"types\": \"se,ac,mi,te,sc,box#PLUGIN\"}");
                        Last_IAServer_Ping = DateTime.Now;
                        return;
                    }
                    catch (Exception excpt)
                    {
                        Server_Logger.Error("PluginToIAClient (Server already running) Error: " + excpt.ToString());
                        //we need to kill the current server and create a new connection...
                    }

                }

                //Try to launch it again....
                Server_Logger.Info("IA Server not running launch it Again...");
                // Set before stopping and restarting, so overlapping ticks return at the check
                // above while this runs.
                IAServer_Connecting = true;
                
                //Stop Thread                                 
                Server_Logger.Info("STOPPING current IAServer Thread");
                // Stopping the old task also stops this watchdog timer through Stop_IAV_Thread;
                // Start_IAServer then brings up the new instance.
                Stop_IAV_Thread();
                Server_Logger.Info("STOPPED current IAServer Thread ");

                Server_Logger.Info("Connecting to a NEW InArenaServer instance...");
                Start_IAServer();

            }                
            catch (Exception excpt)
            {
                Server_Logger.Error("IAServer_MonitorTimer_Elapsed - GenericError: " + excpt.ToString());
            }
        }
        #endregion

        #region Plugin_Server_Client
        /*
         * Plugin Server Events
         */
        private static void PluginServer_ClientConnected(object sender,
                                              TcpClient e)
        {
            //Send StatusMessage
            try
            {
                String statusMessage = "";

                if (IAServer_IsActive == false)
                {
                    statusMessage = "";
                }

                // Each newly connected plug-in client is told right away whether the IA server is
                // active, with an empty status text.
                Send_IA_Server_Status(IAServer_IsActive, statusMessage);
            }
            catch (Exception excpt)
            {
                Server_Logger.Error("PluginServer_ClientConnected: " + excpt.ToString());
            }
        }

        private static void PluginServer_ClientDisconnected(object sender,
                                                 TcpClient e)
        {
        }
        #endregion

        #endregion
    }
}
