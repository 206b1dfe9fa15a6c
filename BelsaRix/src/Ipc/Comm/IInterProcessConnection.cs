/*
 * Disposable contract for an inter-process connection that connects, exchanges text or raw bytes,
 * reports its state and closes.
 */
using System;

namespace BelsaRix.Ipc.Comm
{
    public interface IInterProcessConnection : IDisposable
    {
        int NativeHandle { get; }

        void Connect();

        void Close();

        string Read();

        byte[] ReadBytes();

        void Write(string text);

        void WriteBytes(byte[] bytes);

        InterProcessConnectionState GetState();
    }
}
