using System;
using System.IO;
using BelsaRix.Ipc.Comm;

namespace BelsaRix.Ipc.NamedPipes
{
    public sealed class ServerPipeConnection : APipeConnection
    {
        public void Disconnect()
        {
            CheckIfDisposed();
            NamedPipeWrapper.Disconnect(Handle);
        }
        
        public override void Close()
        {
            CheckIfDisposed();
            NamedPipeWrapper.Close(Handle);
        }

        public override void Connect()
        {
            CheckIfDisposed();
            NamedPipeWrapper.Connect(Handle);
        }

        public ServerPipeConnection(string name, uint outBuffer, uint inBuffer, int maxReadBytes)
        {
            Name = name;
            // This overload always passes true as the last Create argument; use the five-argument
            // constructor to choose that value.
            Handle = NamedPipeWrapper.Create(name, outBuffer, inBuffer, true);
            this.maxReadBytes = maxReadBytes;
        }

        public ServerPipeConnection(string name, uint outBuffer, uint inBuffer, int maxReadBytes, bool secure)
        {
            Name = name;
            Handle = NamedPipeWrapper.Create(name, outBuffer, inBuffer, secure);
            this.maxReadBytes = maxReadBytes;
        }


        /// <summary>
        /// Serves one client after another for ever: a framed request in, answer's framed reply
        /// out, then the next. A failed exchange or disconnect goes to failed.
        /// </summary>
        public void Serve(Func<string, string> answer, Action<Exception> failed)
        {
            while (true)
            {
                try
                {
                    Connect();
                    Write(answer(Read()));
                }
                catch (Exception ex)
                {
                    failed(ex);
                }
                try
                {
                    Disconnect();
                }
                catch (Exception ex)
                {
                    failed(ex);
                }
            }
        }

        /// <summary>
        /// Runs only when the object was not disposed explicitly; passing false selects the
        /// finalizer path of Dispose.
        /// </summary>
        ~ServerPipeConnection()
        {
            Dispose(false);
        }
    }
}
