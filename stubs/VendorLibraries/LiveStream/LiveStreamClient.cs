// Stand-in for the vendor's live-stream publish client, used because the vendor library is not
// available here. It speaks a small protocol of its own (the stream-engine stand-in in
// stubs/StreamEngine speaks the other side): one JSON object per line ("\n") over TCP, UTF-8.
//   client -> server  {"op":"hello","fixtureId":"..","connectionType":"publish","applicationName":".."}
//   server -> client  {"op":"auth","ok":true}            or {"op":"auth","ok":false,"error":".."}
//   server -> client  {"op":"resend","messageId":N}      N = id the server expects next
//   client -> server  {"op":"message","messageId":N,"type":"..","body":{..message JSON..}}
//   server -> client  {"op":"ack","messageId":N}         N taken (or already held)
//   both directions   {"op":"heartbeat"}
// Connect() returns at once; a background thread first waits (up to 5 s) for handlers to be
// attached, because the caller attaches them after Connect() returns, then connects (retrying
// every second while the engine cannot be reached), says hello, waits for the auth reply, raises
// Connected and then the server's events in order.
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using GeniusSports.LiveStats.DataWarehouse.LiveStream.Client.DataContracts;
using GeniusSports.LiveStats.DataWarehouse.LiveStream.DataContracts;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GeniusSports.LiveStats.DataWarehouse.LiveStream.Client
{
    public class LiveStreamClient : IDisposable
    {
        private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(10);
        private static readonly TimeSpan HandlerWait = TimeSpan.FromSeconds(5);
        private static readonly TimeSpan RetryInterval = TimeSpan.FromSeconds(1);
        // An ack is delivered no sooner than this after the SendMessages call that sent the
        // message returned, so a caller that sets its "waiting for ack" state right after
        // SendMessages returns always sees the ack afterwards.
        private const int AckDeliveryDelayMs = 50;

        private readonly SocketConnection _connection;
        private readonly TimeSpan _heartbeatInterval;
        private readonly string _connectionType;
        private readonly string _applicationName;
        private readonly object _writeLock = new object();
        private readonly Stopwatch _sinceLastSend = Stopwatch.StartNew();

        private TcpClient _tcp;
        private StreamReader _reader;
        private StreamWriter _writer;
        private Timer _heartbeat;
        private volatile bool _closing;
        private bool _started;
        private int _disconnectRaised;

        public LiveStreamClient(SocketConnection connection, TimeSpan heartbeatInterval, string fixtureId, string connectionType, string applicationName)
        {
            _connection = connection ?? throw new ArgumentNullException(nameof(connection));
            _heartbeatInterval = heartbeatInterval;
            FixtureId = fixtureId;
            _connectionType = connectionType;
            _applicationName = applicationName;
        }

        public event EventHandler Connected;
        public event EventHandler<FixtureMessageEventArgs> MessageAcknowledged;
        public event EventHandler<FixtureMessageEventArgs> OutgoingMessagesQueued;
        public event EventHandler<FixtureMessageEventArgs> MessageResendingRequested;
        public event EventHandler<DisconnectEventArgs> Disconnected;

        public string FixtureId { get; private set; }

        private volatile bool _authenticated;
        public bool Authenticated { get { return _authenticated; } }

        private int _lastConfirmedMessageId;
        /// <summary>Last id the server confirmed: set by each ack, and to N-1 by a resend request for N.</summary>
        public int LastConfirmedMessageId { get { return Volatile.Read(ref _lastConfirmedMessageId); } }

        private int _lastSentMessageId;
        /// <summary>Id of the last message written by SendMessages.</summary>
        public int LastSentMessageId { get { return Volatile.Read(ref _lastSentMessageId); } }

        /// <summary>
        /// Starts connecting in the background and returns at once: the engine is tried every
        /// second until it answers (or until Disconnect), then hello is sent and the auth reply
        /// awaited; a refusal ends the attempt with Disconnected carrying the reason.
        /// </summary>
        public void Connect()
        {
            if (_started)
                throw new InvalidOperationException("Already connected.");
            _started = true;
            new Thread(Run) { IsBackground = true, Name = "LiveStreamClient " + FixtureId }.Start();
        }

        private void Run()
        {
            // The caller attaches its handlers right after Connect() returns.
            Stopwatch wait = Stopwatch.StartNew();
            while (MessageResendingRequested == null && wait.Elapsed < HandlerWait && !_closing)
                Thread.Sleep(10);
            while (!_closing)
            {
                try
                {
                    if (Open())
                        break;
                    return;
                }
                catch (UnauthorizedAccessException ex)
                {
                    Close(false);
                    RaiseDisconnected(ErrorKind.ConnectionClosed, ex.Message);
                    return;
                }
                catch (Exception)
                {
                    Close(false);
                    Thread.Sleep(RetryInterval);
                }
            }
            if (_closing)
                return;
            if (_heartbeatInterval > TimeSpan.Zero)
                _heartbeat = new Timer(_ => SendHeartbeat(), null, _heartbeatInterval, _heartbeatInterval);
            ReadLoop();
        }

        /// <summary>One connection attempt: false if Disconnect came first; throws if it failed.</summary>
        private bool Open()
        {
            TcpClient tcp = _connection.Open(ConnectTimeout);
            lock (_writeLock)
            {
                if (_closing)
                {
                    tcp.Dispose();
                    return false;
                }
                _tcp = tcp;
                NetworkStream stream = tcp.GetStream();
                _reader = new StreamReader(stream, new UTF8Encoding(false));
                _writer = new StreamWriter(stream, new UTF8Encoding(false)) { NewLine = "\n", AutoFlush = true };
            }

            Write(new JObject
            {
                ["op"] = "hello",
                ["fixtureId"] = FixtureId,
                ["connectionType"] = _connectionType,
                ["applicationName"] = _applicationName
            });

            tcp.ReceiveTimeout = (int)ConnectTimeout.TotalMilliseconds;
            JObject reply;
            do
            {
                string line = _reader.ReadLine();
                if (line == null)
                    throw new IOException("Connection closed by the stream engine before authentication.");
                reply = JObject.Parse(line);
            } while ((string)reply["op"] != "auth");
            tcp.ReceiveTimeout = 0;

            if (!(bool)reply["ok"])
                throw new UnauthorizedAccessException("Authentication refused: " + (string)reply["error"]);
            _authenticated = true;
            return true;
        }

        /// <summary>Writes each message to the server in order; throws if not connected or the write fails.</summary>
        public void SendMessages(IdMessageBase[] messages)
        {
            if (!_authenticated || _tcp == null)
                throw new InvalidOperationException("Not connected to the stream engine.");
            try
            {
                // Restarted before the write too, so an ack read while this call is still running
                // is held back as well.
                lock (_sinceLastSend)
                    _sinceLastSend.Restart();
                foreach (IdMessageBase message in messages)
                {
                    Write(new JObject
                    {
                        ["op"] = "message",
                        ["messageId"] = message.MessageId,
                        ["type"] = message.Type,
                        ["body"] = new JRaw(JsonConvert.SerializeObject(message))
                    });
                    Volatile.Write(ref _lastSentMessageId, message.MessageId);
                    Raise(OutgoingMessagesQueued, new FixtureMessageEventArgs(FixtureId, message.MessageId));
                }
            }
            finally
            {
                lock (_sinceLastSend)
                    _sinceLastSend.Restart();
            }
        }

        public void Disconnect()
        {
            bool wasOpen = _tcp != null;
            Close(true);
            if (wasOpen)
                RaiseDisconnected(ErrorKind.None, "");
        }

        public void Dispose()
        {
            Disconnect();
        }

        private void ReadLoop()
        {
            StreamReader reader = _reader;
            if (!_closing)
                Raise(Connected, EventArgs.Empty);

            ErrorKind kind = ErrorKind.ConnectionClosed;
            string error = "Connection closed by the stream engine.";
            try
            {
                string line;
                while (!_closing && (line = reader.ReadLine()) != null)
                    Handle(JObject.Parse(line));
            }
            catch (Exception ex)
            {
                kind = ex is IOException || ex is SocketException || ex is ObjectDisposedException ? ErrorKind.SocketError : ErrorKind.ConnectionClosed;
                error = ex.Message;
            }
            if (_closing)
                return;
            // Raised before Authenticated turns false, so a caller that sees the lost connection
            // and calls Disconnect() cannot replace this reason with an empty one.
            RaiseDisconnected(kind, error);
            Close(false);
        }

        private void Handle(JObject message)
        {
            switch ((string)message["op"])
            {
                case "resend":
                    int expected = (int)message["messageId"];
                    // Handlers see the previous confirmed id (to tell a step back from a catch-up);
                    // afterwards everything before the expected id counts as confirmed.
                    Raise(MessageResendingRequested, new FixtureMessageEventArgs(FixtureId, expected));
                    Volatile.Write(ref _lastConfirmedMessageId, expected - 1);
                    break;
                case "ack":
                    int id = (int)message["messageId"];
                    WaitAfterSend();
                    Volatile.Write(ref _lastConfirmedMessageId, id);
                    Raise(MessageAcknowledged, new FixtureMessageEventArgs(FixtureId, id));
                    break;
            }
        }

        private void WaitAfterSend()
        {
            while (true)
            {
                long elapsed;
                lock (_sinceLastSend)
                    elapsed = _sinceLastSend.ElapsedMilliseconds;
                if (elapsed >= AckDeliveryDelayMs)
                    return;
                Thread.Sleep((int)(AckDeliveryDelayMs - elapsed));
            }
        }

        private void SendHeartbeat()
        {
            try
            {
                Write(new JObject { ["op"] = "heartbeat" });
            }
            catch (Exception)
            {
                // A failed write closes the socket; the read loop reports the disconnect.
                try { _tcp?.Client?.Shutdown(SocketShutdown.Both); } catch (Exception) { }
            }
        }

        private void Write(JObject message)
        {
            lock (_writeLock)
            {
                if (_writer == null)
                    throw new InvalidOperationException("Not connected to the stream engine.");
                _writer.WriteLine(message.ToString(Formatting.None));
            }
        }

        private void Close(bool requested)
        {
            if (requested)
                _closing = true;
            _authenticated = false;
            _heartbeat?.Dispose();
            _heartbeat = null;
            lock (_writeLock)
            {
                _tcp?.Dispose();
                _tcp = null;
                _writer = null;
            }
        }

        private void RaiseDisconnected(ErrorKind kind, string message)
        {
            if (Interlocked.Exchange(ref _disconnectRaised, 1) == 0)
                Raise(Disconnected, new DisconnectEventArgs(kind, message));
        }

        private void Raise<T>(EventHandler<T> handler, T args)
        {
            try { handler?.Invoke(this, args); } catch (Exception) { }
        }

        private void Raise(EventHandler handler, EventArgs args)
        {
            try { handler?.Invoke(this, args); } catch (Exception) { }
        }
    }
}
