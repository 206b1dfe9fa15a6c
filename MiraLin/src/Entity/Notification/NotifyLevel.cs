namespace MiraLin.Entity.Notification
{
    /// <summary>
    /// Priority of notification.
    /// </summary>
    public enum NotifyLevel
    {
        /// <summary>
        /// Exigent.
        /// </summary>
        HIGH = 0, 
        /// <summary>
        /// General
        /// </summary>
        NORMAL = 1, 
        /// <summary>
        /// General or below.
        /// </summary>
        LOW = 2,
        Normal = NORMAL
    }
}
