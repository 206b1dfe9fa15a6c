namespace MiraLin.Entity.Device
{
    /// <summary>
    /// Ordered from worst to best, so a higher value means a better connection.
    /// </summary>
    public enum QoSScore
    {
        /// <summary>
        /// Connection unavailable
        /// </summary>
        CONNECTION_LOST,
        /// <summary>
        /// Connection poor
        /// </summary>
        POOR,
        /// <summary>
        /// Connection normal
        /// </summary>
        NORMAL,
        /// <summary>
        /// Connection good
        /// </summary>
        GOOD,
        /// <summary>
        /// Not a score; equals the count of real scores, 4, for sizing arrays or loops.
        /// </summary>
        MAX_NUM
    }
}
