using System;

namespace BelsaRix.Ipc.NamedPipes
{
    /// <summary>
    /// Wraps a named pipe and provides read/write access to it 
    /// This class represents the client end of the named pipe - use ServerPipeConnection for the 'server' end
    /// </summary>
    public sealed class ClientPipeConnection : APipeConnection
    {
        /// <summary>
        /// "." names the local machine in a pipe path; the one-argument constructor keeps it.
        /// </summary>
        private string Server = ".";

        public ClientPipeConnection(string name) {
            this.Name = name;
            this.Server = ".";
            // No read-size limit is set for this end of the pipe.
            this.maxReadBytes = int.MaxValue;
        }

        public ClientPipeConnection(string name, string server) {
            this.Name = name;
            this.Server = server;
            this.maxReadBytes = int.MaxValue;
        }

        public bool TryConnect() {
            this.CheckIfDisposed();
            // The handle is written through the out argument; the returned flag carries the
            // outcome instead of an exception.
            bool status = NamedPipeWrapper.TryConnectToPipe(this.Name, this.Server, out this.Handle);
            return status;
        }

        public override void Connect() {
            this.CheckIfDisposed();
            this.Handle = NamedPipeWrapper.ConnectToPipe(this.Name, this.Server);
        }

        public override void Close() {
            this.CheckIfDisposed();
            NamedPipeWrapper.Close(this.Handle);
        }

        #region IDisposable

        ~ClientPipeConnection() {
            // The false argument marks a finalizer call, per the standard dispose pattern.
            Dispose(false);
        }

        #endregion
    }
}
