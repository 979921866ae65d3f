/*
 * Tracks connected clients in a shared list, validates each client's parameters message and pings
 * live connections. AddClient, both RemoveClient overloads and the ping loop all lock the same
 * list. ValidateParameters sets ParameterReceived, which the client's own five-second timer
 * checks. StartPingClients must be called once to begin the one-second ping loop.
 */
using DataObjects;
using log4net;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Timers;

namespace InArena_ClientManager
{
    public class InArenaClientManager
    {
        private static SimpleTCP.SimpleTcpServer _IAserver;
        private static ILog _Logger;
        /// <summary>
        /// Static, so every manager instance shares one client list, and each method takes its lock
        /// on this list.
        /// </summary>
        private static List<InArenaClient> _InArenaClients = new List<InArenaClient>();
        private Timer _PingerTimer;

        /// <summary>
        /// Accepted message type codes; any code outside this set rejects the whole message part.
        /// </summary>
        private static string[] _ValidParametersMessageTypes = { "st", "se", "ac", "mi", "te", "of", "su", "box", "pbp", "sd", "sc", "cs" };
        private static string[] _DefaultParametersMessageTypes = { "se", "ac", "mi", "te", "box", "pbp" };
        private static string[] _ValidParametersStaticianTypes = { "LIVESTATS", "DATAVOLLEY", "ESCORESHEET", "CLICKSCOUT" };

        public List<InArenaClient> InArenaClients { get => _InArenaClients; set => _InArenaClients = value; }
        public int TotalClients { get => InArenaClients.Count; }
        public static ILog Logger { get => _Logger; }
        public static SimpleTCP.SimpleTcpServer IAserver { get => _IAserver; }

        public Timer PingerTimer { get => _PingerTimer; set => _PingerTimer = value; }

        public void AddClient(InArenaClient NewClient)
        {
            lock (InArenaClients)
            {
                NewClient.Logger = Logger;
                InArenaClients.Add(NewClient);
                Logger.Info("New client connected");
            }
        }

        public void RemoveClient(InArenaClient ExistingClient)
        {
            lock (InArenaClients)
            {
                InArenaClients.Remove(ExistingClient);
                Logger.Info("Client disconnected");
            }
        }

        public void RemoveClient(TcpClient ExistingClient)
        {
            lock (InArenaClients)
            {
                // Monitor locks are re-entrant, so taking the list lock again in the other
                // overload is allowed. If no client matches, FindClient yields null, List.Remove
                // finds nothing and the disconnect is still logged.
                RemoveClient(FindClient(ExistingClient));
            }
        }

        public InArenaClient FindClient(TcpClient ExistingClient)
        {
            return InArenaClients.Find(x => x.Client == ExistingClient);
        }

        public InArenaClientManager(SimpleTCP.SimpleTcpServer IAserver, ILog Server_Logger)
        {
            _IAserver = IAserver;
            _Logger = Server_Logger;
        }

        /// <summary>
        /// Types holds message codes, optionally followed by '#' and statistician names. For
        /// example, "se,ac#LIVESTATS" splits into ["se,ac", "LIVESTATS"]; both parts are valid, so
        /// the client subscribes to se and ac, passes the handshake and is marked as a statistic
        /// client. More than one '#' rejects both parts.
        /// </summary>
        public void ValidateParameters(InArenaClient ClientToValidate, Parameters Params)
        {

            bool validParametersMessageTypes = true;
            bool validParametersStatisticianTypes = true;

            if (Params.types.Split('#').Count() <= 2)
            {
                string[] messageTypes = Params.types.Split('#')[0].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

                // An empty first part, as in "#LIVESTATS", leaves no entries after
                // RemoveEmptyEntries, so the default set is used and the message part counts as
                // valid.
                if(messageTypes.Count() == 0)
                {
                    validParametersMessageTypes = true;
                    messageTypes = _DefaultParametersMessageTypes;
                }
                else
                {
                    foreach (string mt in messageTypes)
                    {
                        if (!_ValidParametersMessageTypes.Contains(mt))
                        {
                            validParametersMessageTypes = false;
                            break;
                        }
                    }
                }

                string[] statisticianTypes = new string[0];

                // Without RemoveEmptyEntries, "se#" yields one empty name, which is not in the
                // accepted list and so rejects the statistician part.
                if (Params.types.Split('#').Count() == 2)
                {
                    statisticianTypes = Params.types.Split('#')[1].Split(',');
                }

                // On rejection the previous subscription, initially empty, is kept.
                if(validParametersMessageTypes)
                {
                    ClientToValidate.SubscribedMessageTypes = messageTypes;
                }

                foreach (string st in statisticianTypes)
                {
                    if (!_ValidParametersStaticianTypes.Contains(st))
                    {
                        validParametersStatisticianTypes = false;
                        break;
                    }
                }

                if(statisticianTypes.Count() == 0)
                {
                    validParametersStatisticianTypes = false;
                }

                // PLUGIN is not an accepted statistician name, so a plugin client always ends with
                // IsStatisticClient false.
                ClientToValidate.IsPlugin = statisticianTypes.Contains("PLUGIN");

            }
            else
            {
                validParametersMessageTypes = false;
                validParametersStatisticianTypes = false;
            }

            // This flag is what keeps the client's five-second timer from disconnecting it.
            ClientToValidate.ParameterReceived = validParametersMessageTypes;
            ClientToValidate.IsStatisticClient = validParametersStatisticianTypes;
            ClientToValidate.PlayByPlayOnConnect = Params.playByPlayOnConnect != 0;
        }

        public void StartPingClients()
        {
            try
            {
                // Ticks every second, but a client is pinged only once ten seconds have passed
                // since its last ping, giving roughly ten-second pings per client.
                PingerTimer = new Timer(1000);
                PingerTimer.Elapsed += PingerTimer_Elapsed;
                PingerTimer.AutoReset = true;
                PingerTimer.Start();
            }
            catch (Exception ex)
            {
                Logger.Fatal("StartPingClients: " + ex.ToString());
            }
        }

        public void PingerTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                DateTime currentTimer = DateTime.Now;
                // One serialized ping carrying the same timestamp is reused for every client in
                // this tick.
                string pingStr = JsonConvert.SerializeObject(new Ping() { timestampdate = currentTimer });

                // The list is held while it is walked, so a client that connects or leaves waits.
                lock (InArenaClients)
                {
                    foreach(InArenaClient iac in InArenaClients)
                    {
                        if (iac.Client.Connected)
                        {
                            if(currentTimer.Subtract(iac.LastPingMessage).TotalSeconds >= 10)
                            {
                                IAserver.BroadcastLine(pingStr, iac.Client);
                                iac.LastPingMessage = currentTimer;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Fatal("PingerTimer_Elapsed: " + ex.ToString());
            }
        }

    }
}
