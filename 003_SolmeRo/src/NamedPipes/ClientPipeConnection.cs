namespace SolmeRo.NamedPipes
{
    /// <summary>
    /// The client end of a named pipe ("." is this machine); ServerPipeConnection is the server end.
    /// </summary>
    public sealed class ClientPipeConnection : APipeConnection
    {
        private string Server = ".";

        public ClientPipeConnection(string name, string server)
        {
            this.Name = name;
            this.Server = server;
            this.maxReadBytes = int.MaxValue;
        }

        public override void Connect()
        {
            this.CheckIfDisposed();
            this.Handle = NamedPipeWrapper.ConnectToPipe(this.Name, this.Server);
        }

        public override void Close()
        {
            this.CheckIfDisposed();
            NamedPipeWrapper.Close(this.Handle);
        }

        ~ClientPipeConnection()
        {
            Dispose(false);
        }
    }
}
