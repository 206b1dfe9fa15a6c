namespace MiraLin.Entity.Log
{
    /// <summary>
    /// Explicit codes keep stored log types stable.
    /// </summary>
    public enum TraceLogType
    {
        UDP_ATTACK = 0, 
        TR069_METHOD = 1,
        SIP_LOG = 2
    }
}
