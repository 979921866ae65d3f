/*
 * Holds the per-connection state for one TCP client and enforces a handshake deadline. The
 * constructor starts a one-shot five-second timer. Unless something sets ParameterReceived to true
 * before it fires, the elapsed handler shuts down and disconnects the socket.
 */
using log4net;
using System;
using System.Net.Sockets;
using System.Timers;


namespace InArena_ClientManager
{
    public class InArenaClient
    {
        private static ILog _Logger;
        private TcpClient _Client;
        private bool _ParameterReceived;
        /// <summary>
        /// Starts empty, so a client that never passes validation is subscribed to no message
        /// types.
        /// </summary>
        private string[] _SubscribedMessageTypes = new string[0];
        private bool _IsStatisticClient;
        private bool _IsPlugin;
        private DateTime _ClientFirstConnection;
        /// <summary>
        /// Set to the connection time in the constructor, so the manager's ten-second ping rule
        /// first pings a client about ten seconds after it connects.
        /// </summary>
        private DateTime _LastPingMessage;
        private DateTime _LastReceivedMessage;
        private Timer _ParametersTimer;

        public bool PlayByPlayOnConnect;

        public TcpClient Client { get => _Client; }

        public Timer ParametersTimer { get => _ParametersTimer; set => _ParametersTimer = value; }
        public ILog Logger { get => _Logger; set => _Logger = value; }
        public bool ParameterReceived { get => _ParameterReceived; set => _ParameterReceived = value; }
        public bool IsStatisticClient { get => _IsStatisticClient; set => _IsStatisticClient = value; }
        public bool IsPlugin { get => _IsPlugin; set => _IsPlugin = value; }
        public DateTime LastPingMessage { get => _LastPingMessage; set => _LastPingMessage = value; }
        public DateTime LastReceivedMessage { get => _LastReceivedMessage; set => _LastReceivedMessage = value; }
        public string[] SubscribedMessageTypes { get => _SubscribedMessageTypes; set => _SubscribedMessageTypes = value; }
        public DateTime ClientFirstConnection { get => _ClientFirstConnection; }

        public InArenaClient(TcpClient newClient)
        {
            _Client = newClient;
            _ClientFirstConnection = DateTime.Now;
            _LastPingMessage = DateTime.Now;

            _ParametersTimer = new Timer(5000);
            _ParametersTimer.Elapsed += ParametersTimer_Elapsed;
            // With AutoReset false the timer fires once and nothing restarts it, so the parameter
            // check happens only at the five-second mark.
            _ParametersTimer.AutoReset = false;
            _ParametersTimer.Enabled = true;
            _ParametersTimer.Start();
        }

        private void ParametersTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (!_ParameterReceived)
            {
                // Runs on a timer thread and reads ParameterReceived only once, so validation that
                // completes after this check no longer prevents the disconnect.
                Client.Client.Shutdown(SocketShutdown.Both);
                Client.Client.Disconnect(false);

                Logger.Info("No valid parameters message received, disconnecting");
            }
        }

    }

}
