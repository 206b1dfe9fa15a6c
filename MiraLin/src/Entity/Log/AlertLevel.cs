namespace MiraLin.Entity.Log
{
    public enum AlertLevel
    {
        /// <summary>
        /// Higher value means a more severe alert, the opposite of NotifyLevel.
        /// </summary>
        LOW = 0, 
        NORMAL = 1, 
        HIGH = 2,
        // The web app's names for the same levels.
        INFO = LOW,
        LEVEL_LOW = LOW,
        WARNING = NORMAL,
        WARN = NORMAL,
        ERROR = HIGH,
        CRITICAL = HIGH
    }
}
