namespace BelsaRix.Ipc.Comm
{
    /// <summary>
    /// Where a connection is in its life; PipeHandle.State holds it and GetState returns it.
    /// Same members and order as the RENVIRA client's InterProcessConnectionState.
    /// </summary>
    public enum InterProcessConnectionState
    {
        NotSet,
        Error,
        Creating,
        Created,
        WaitingForClient,
        ConnectedToClient,
        ConnectingToServer,
        ConnectedToServer,
        Reading,
        ReadData,
        Writing,
        WroteData,
        Flushing,
        FlushedData,
        Disconnecting,
        Disconnected,
        Closing,
        Closed
    }
}
