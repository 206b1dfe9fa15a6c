/*
 * Pairs a native pipe handle, stored as an IntPtr built from an int, with its inter-process
 * connection state.
 */
using System;



using BelsaRix.Ipc.Comm;

namespace BelsaRix.Ipc.NamedPipes
{
  public sealed class PipeHandle
  {
    public IntPtr Handle;
    public InterProcessConnectionState State;

        public PipeHandle(int hnd)
        {
            Handle = new IntPtr(hnd);
            State = InterProcessConnectionState.NotSet;
        }


        public PipeHandle(int hnd, InterProcessConnectionState state)
        {
            Handle = new IntPtr(hnd);
            State = state;
        }

        public PipeHandle()
        {
            // With no handle given, the handle starts at -1 and the state at NotSet.
            Handle = new IntPtr(-1);
            State = InterProcessConnectionState.NotSet;
        }

   
  }
}
