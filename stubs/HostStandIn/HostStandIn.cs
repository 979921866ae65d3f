// Stand-in for the host statistics desktop application, used because that Windows program is not
// available here. It plays the host's side of the plug-in's TCP connection.
//
// Usage: netbeans <host database file> <plug-in port>
//   <host database file>  SQLite file of the host; created from HostDatabase.sql (next to this
//                         program) when the file does not exist yet.
//   <plug-in port>        TCP port the plug-in listens on at 127.0.0.1; connection is retried
//                         for up to 30 s while the plug-in is starting.
// Every line read from standard input is sent as one command ended by a carriage return (the
// plug-in splits on '\r'). Every line received from the plug-in is printed to standard output.
// The process (named "netbeans", so the plug-in sees its host running) stays alive until standard
// input ends, then exits; a connection closed by the plug-in is reported on standard error.
using System;
using System.Data.SQLite;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace HostStandIn
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length != 2 || !int.TryParse(args[1], out int port))
            {
                Console.Error.WriteLine("usage: netbeans <host database file> <plug-in port>");
                return 2;
            }

            if (!File.Exists(args[0]))
            {
                string schema = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "HostDatabase.sql"));
                using (SQLiteConnection db = new SQLiteConnection("Data Source=" + args[0]))
                {
                    db.Open();
                    using (SQLiteCommand cmd = new SQLiteCommand(schema, db)) cmd.ExecuteNonQuery();
                }
            }

            TcpClient client = null;
            DateTime deadline = DateTime.UtcNow.AddSeconds(30);
            while (client == null)
            {
                try { client = new TcpClient("127.0.0.1", port); }
                catch (SocketException)
                {
                    if (DateTime.UtcNow > deadline)
                    {
                        Console.Error.WriteLine("could not connect to the plug-in on port " + port);
                        return 1;
                    }
                    Thread.Sleep(500);
                }
            }
            NetworkStream stream = client.GetStream();
            new Thread(() => Receive(stream)) { IsBackground = true }.Start();

            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                byte[] data = Encoding.UTF8.GetBytes(line + "\r");
                try { stream.Write(data, 0, data.Length); }
                catch (IOException) { Console.Error.WriteLine("connection closed, command not sent: " + line); }
            }
            client.Close();
            return 0;
        }

        // Prints each received line; the plug-in ends its lines with '\r' (a '\n' is also accepted).
        private static void Receive(NetworkStream stream)
        {
            StringBuilder pending = new StringBuilder();
            Decoder decoder = Encoding.UTF8.GetDecoder();
            byte[] buffer = new byte[4096];
            char[] chars = new char[Encoding.UTF8.GetMaxCharCount(buffer.Length)];
            try
            {
                int n;
                while ((n = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    int count = decoder.GetChars(buffer, 0, n, chars, 0);
                    for (int i = 0; i < count; i++)
                    {
                        if (chars[i] != '\r' && chars[i] != '\n') { pending.Append(chars[i]); continue; }
                        if (pending.Length == 0) continue;
                        Console.Out.WriteLine(pending.ToString());
                        Console.Out.Flush();
                        pending.Clear();
                    }
                }
            }
            catch (Exception) { }
            Console.Error.WriteLine("connection closed by the plug-in");
        }
    }
}
