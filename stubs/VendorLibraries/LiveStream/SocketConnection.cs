// Stand-in for the vendor's SocketConnection (TCP endpoint of the stream engine), used because
// the vendor library is not available here.
using System;
using System.Net.Sockets;

namespace GeniusSports.LiveStats.DataWarehouse.LiveStream.Client
{
    public class SocketConnection
    {
        public SocketConnection(string host, int port)
        {
            Host = host;
            Port = port;
        }

        public string Host { get; private set; }
        public int Port { get; private set; }

        internal TcpClient Open(TimeSpan timeout)
        {
            TcpClient tcp = new TcpClient { NoDelay = true };
            try
            {
                if (!tcp.ConnectAsync(Host, Port).Wait(timeout))
                    throw new TimeoutException("Connection to " + Host + ":" + Port + " timed out.");
                return tcp;
            }
            catch (AggregateException ex)
            {
                tcp.Dispose();
                throw ex.InnerException;
            }
            catch
            {
                tcp.Dispose();
                throw;
            }
        }
    }
}
