namespace SolmeRo.NamedPipes
{
    /// <summary>
    /// One server instance of a named pipe: Connect waits for a client, Disconnect drops it so
    /// that Connect can wait for the next one.
    /// </summary>
    public sealed class ServerPipeConnection : APipeConnection
    {
        public ServerPipeConnection(string name, uint outBuffer, uint inBuffer, int maxReadBytes)
        {
            Name = name;
            Handle = NamedPipeWrapper.Create(name, outBuffer, inBuffer);
            this.maxReadBytes = maxReadBytes;
        }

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

        ~ServerPipeConnection()
        {
            Dispose(false);
        }
    }
}
