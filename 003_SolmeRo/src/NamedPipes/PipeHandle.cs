using System;
using SolmeRo.InterProcessComm;

namespace SolmeRo.NamedPipes
{
    /// <summary>
    /// A pipe handle number (the key NamedPipeWrapper keeps the open stream under) with its
    /// connection state; -1 marks an unopened pipe.
    /// </summary>
    public sealed class PipeHandle
    {
        public IntPtr Handle;
        public InterProcessConnectionState State;

        public PipeHandle(int hnd, InterProcessConnectionState state)
        {
            Handle = new IntPtr(hnd);
            State = state;
        }

        public PipeHandle()
        {
            Handle = new IntPtr(-1);
            State = InterProcessConnectionState.NotSet;
        }
    }
}
