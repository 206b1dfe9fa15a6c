namespace MiraLin.Entity.Log
{
    /// <summary>
    /// Explicit codes keep stored log types stable.
    /// </summary>
    public enum TraceLogType
    {
        UDP_ATTACK = 0, 
        TR069_METHOD = 1,
        SIP_LOG = 2,
        // The web app's names: TR-069 methods received are its information entries, device
        // warnings its error entries.
        RevInform = TR069_METHOD,
        INFO = TR069_METHOD,
        SIPMSG = SIP_LOG,
        DEVICE_WARINING = 3,
        ERROR = DEVICE_WARINING,
        SendLog = 4
    }
}
