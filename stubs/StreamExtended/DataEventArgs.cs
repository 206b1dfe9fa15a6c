// Stand-in for StreamExtended.Network.DataEventArgs: a block of bytes that went through a
// connection (Buffer[Offset .. Offset + Count - 1]).
using System;

namespace StreamExtended.Network
{
    public class DataEventArgs : EventArgs
    {
        public DataEventArgs(byte[] buffer, int offset, int count)
        {
            Buffer = buffer;
            Offset = offset;
            Count = count;
        }

        public byte[] Buffer { get; private set; }

        public int Offset { get; private set; }

        /// <summary>Number of bytes sent or received.</summary>
        public int Count { get; private set; }
    }
}
