// Stand-in for the vendor's live-stream client event types, used because the vendor library is
// not available here.
using System;

namespace GeniusSports.LiveStats.DataWarehouse.LiveStream.Client.DataContracts
{
    public class FixtureMessageEventArgs : EventArgs
    {
        public FixtureMessageEventArgs(string fixtureId, int messageId)
        {
            FixtureId = fixtureId;
            MessageId = messageId;
        }

        public string FixtureId { get; private set; }
        public int MessageId { get; private set; }
    }

    public enum ErrorKind
    {
        /// <summary>Closed on request (Disconnect/Dispose).</summary>
        None,
        /// <summary>The stream engine closed the connection.</summary>
        ConnectionClosed,
        /// <summary>A socket read or write failed.</summary>
        SocketError
    }

    public class DisconnectEventArgs : EventArgs
    {
        public DisconnectEventArgs(ErrorKind errorKind, string message)
        {
            ErrorKind = errorKind;
            Message = message;
        }

        public ErrorKind ErrorKind { get; private set; }
        /// <summary>Empty when the disconnect was requested; the error text otherwise.</summary>
        public string Message { get; private set; }
    }
}
