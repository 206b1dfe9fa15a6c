namespace SolmeRo.InterProcessComm
{
    /// <summary>
    /// Contract for a server that owns channels and answers string requests.
    /// </summary>
    public interface IChannelManager
    {
        void Initialize();

        void Stop();      

        string HandleRequest(string request);

        bool Listen { get; set; }

        void WakeUp();

        void RemoveServerChannel(object param);
    }
}
