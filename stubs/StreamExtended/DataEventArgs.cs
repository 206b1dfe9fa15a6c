// Stand-in for StreamExtended.Network.DataEventArgs: a block of bytes that went through a
// connection. 002's handlers of the proxy's DataSent and DataReceived events read only its Count,
// and the Sylara.Web.Proxy stand-in never raises those events (it relays no device tunnel), so
// none is ever made.
using System;

namespace StreamExtended.Network
{
    public class DataEventArgs : EventArgs
    {
        private DataEventArgs()
        {
        }

        /// <summary>Number of bytes sent or received.</summary>
        public int Count { get; private set; }
    }
}
