// Stand-in for the SimpleTCP library (line-delimited TCP server and client), used because
// no package registry reachable here serves SimpleTCP. Only the members the projects call.
// Each connection is read on its own background thread, but a server raises its events one at a
// time; strings are UTF-8; incoming data is split on exactly the delimiter bytes set at the time
// of reading.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SimpleTCP
{
    /// <summary>
    /// Delimiter bytes. Callers assign either a string ("\r\n") or a single byte.
    /// </summary>
    public sealed class LineDelimiter
    {
        internal readonly byte[] Bytes;
        private LineDelimiter(byte[] bytes) { Bytes = bytes; }
        public static implicit operator LineDelimiter(string s) => new LineDelimiter(Encoding.UTF8.GetBytes(s));
        public static implicit operator LineDelimiter(byte b) => new LineDelimiter(new[] { b });
    }

    public class Message
    {
        public Message(string messageString, TcpClient tcpClient)
        {
            MessageString = messageString;
            TcpClient = tcpClient;
        }
        public string MessageString { get; }
        public TcpClient TcpClient { get; }
    }

    internal static class LineReader
    {
        // Reads the connection until it closes, raising onMessage for every delimited message.
        internal static void Run(TcpClient client, Func<LineDelimiter> delimiter, Action<Message> onMessage)
        {
            List<byte> pending = new List<byte>();
            byte[] buffer = new byte[4096];
            try
            {
                NetworkStream stream = client.GetStream();
                int n;
                while ((n = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    for (int i = 0; i < n; i++)
                    {
                        pending.Add(buffer[i]);
                        byte[] d = delimiter().Bytes;
                        if (pending.Count < d.Length) continue;
                        bool match = true;
                        for (int j = 0; j < d.Length && match; j++)
                            match = pending[pending.Count - d.Length + j] == d[j];
                        if (!match) continue;
                        string text = Encoding.UTF8.GetString(pending.ToArray(), 0, pending.Count - d.Length);
                        pending.Clear();
                        // A line feed left over after a carriage-return delimiter makes a blank message; skip those.
                        if (!string.IsNullOrWhiteSpace(text)) onMessage(new Message(text, client));
                    }
                }
            }
            catch (Exception) { }
        }

        internal static void Write(TcpClient client, string line, LineDelimiter delimiter)
        {
            byte[] text = Encoding.UTF8.GetBytes(line);
            byte[] data = new byte[text.Length + delimiter.Bytes.Length];
            text.CopyTo(data, 0);
            delimiter.Bytes.CopyTo(data, text.Length);
            lock (client) { client.GetStream().Write(data, 0, data.Length); }
        }
    }

    public class SimpleTcpServer
    {
        private TcpListener _listener;
        private readonly List<TcpClient> _clients = new List<TcpClient>();
        private readonly object _raising = new object();

        public LineDelimiter Delimiter { get; set; } = (byte)0x13;
        public event EventHandler<TcpClient> ClientConnected;
        public event EventHandler<TcpClient> ClientDisconnected;
        public event EventHandler<Message> DelimiterDataReceived;

        /// <summary>Listens on every interface.</summary>
        public SimpleTcpServer Start(int port, bool ignoreDnsErrors) => Start(IPAddress.Any, port);

        public SimpleTcpServer Start(IPAddress ip, int port)
        {
            _listener = new TcpListener(ip, port);
            _listener.Start();
            TcpListener listener = _listener;
            new Thread(() => AcceptLoop(listener)) { IsBackground = true }.Start();
            return this;
        }

        private void AcceptLoop(TcpListener listener)
        {
            while (true)
            {
                TcpClient client;
                try { client = listener.AcceptTcpClient(); }
                catch (Exception) { return; }
                lock (_clients) _clients.Add(client);
                new Thread(() =>
                {
                    lock (_raising) ClientConnected?.Invoke(this, client);
                    LineReader.Run(client, () => Delimiter, m => { lock (_raising) DelimiterDataReceived?.Invoke(this, m); });
                    bool wasOpen;
                    lock (_clients) wasOpen = _clients.Remove(client);
                    // Raised while the connection is still open, so handlers can read its endpoint.
                    if (wasOpen) lock (_raising) ClientDisconnected?.Invoke(this, client);
                    client.Close();
                }) { IsBackground = true }.Start();
            }
        }

        public void Stop()
        {
            _listener?.Stop();
            _listener = null;
            TcpClient[] clients;
            lock (_clients) { clients = _clients.ToArray(); _clients.Clear(); }
            foreach (TcpClient c in clients) c.Close();
        }

        public void BroadcastLine(string line)
        {
            TcpClient[] clients;
            lock (_clients) clients = _clients.ToArray();
            foreach (TcpClient c in clients) BroadcastLine(line, c);
        }

        public void BroadcastLine(string line, TcpClient client)
        {
            try { LineReader.Write(client, line, Delimiter); }
            catch (Exception) { }
        }
    }

    public class SimpleTcpClient
    {
        public LineDelimiter Delimiter { get; set; } = (byte)0x13;
        public TcpClient TcpClient { get; private set; }
        public event EventHandler<Message> DelimiterDataReceived;

        /// <summary>Connects (closing any earlier connection) and starts reading.</summary>
        public SimpleTcpClient Connect(string host, int port)
        {
            TcpClient?.Close();
            TcpClient client = new TcpClient(host, port);
            TcpClient = client;
            new Thread(() =>
            {
                LineReader.Run(client, () => Delimiter, m => DelimiterDataReceived?.Invoke(this, m));
                client.Close();
            }) { IsBackground = true }.Start();
            return this;
        }

        public void WriteLine(string data) => LineReader.Write(TcpClient, data, Delimiter);
    }
}
