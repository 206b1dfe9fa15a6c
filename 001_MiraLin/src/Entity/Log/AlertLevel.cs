namespace MiraLin.Entity.Log
{
    public enum AlertLevel
    {
        /// <summary>
        /// Higher value means a more severe alert, the opposite of NotifyLevel.
        /// </summary>
        LOW = 0, 
        NORMAL = 1, 
        HIGH = 2
    }
}
