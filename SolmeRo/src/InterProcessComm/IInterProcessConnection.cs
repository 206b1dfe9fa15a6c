using System;
using System.Runtime.CompilerServices;

namespace SolmeRo.InterProcessComm
{
    /// <summary>
    /// Disposable, so callers should wrap connections in using or call Close.
    /// </summary>
    public interface IInterProcessConnection : IDisposable
    {
        #region prop
        int NativeHandle { get; }
        #endregion

        void Connect();
        
        void Close();

        string Read();

        byte[] ReadBytes();

        void Write(string text);

        void WriteBytes(byte[] bytes);

        #region method
        InterProcessConnectionState GetState();
        #endregion
    }

    /// <summary>
    /// Members follow the lifecycle order from Creating to Closed. NotSet is 0 and so is the
    /// default value.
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
