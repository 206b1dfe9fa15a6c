namespace BelsaRix.Modules.Log
{
    /// <summary>
    /// Kind of log archived by the OverdueTracker service; each has its own folder under
    /// ExtKits/OverdueTracker (Log, alert, downloadlog, egslog, tracelog).
    /// </summary>
    public enum OverdueLogType
    {
        /// <summary>
        /// Operation logs of the user.
        /// </summary>
        LOG,
        /// <summary>
        /// Alerts of the user.
        /// </summary>
        ALERT,
        /// <summary>
        /// Download (upgrade) logs of the user.
        /// </summary>
        DOWNLOAD_LOG,
        /// <summary>
        /// Door-entry (EGS) logs, one file per device.
        /// </summary>
        EGS_LOG,
        /// <summary>
        /// Device trace logs, one file per device.
        /// </summary>
        TRACE_LOG
    }
}
