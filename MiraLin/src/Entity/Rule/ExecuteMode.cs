namespace MiraLin.Entity.Rule
{
    /// <summary>
    /// Initiative is 0 and Passive 1 by declaration order.
    /// </summary>
    public enum ExecuteMode 
    {
        /// <summary>
        /// Timer
        /// </summary>
        Initiative,
        /// <summary>
        /// Callable
        /// </summary>
        Passive,
        // The web app's names: Sync rules run on time, Async ones when the device next informs.
        Sync = Initiative,
        Settime = Initiative,
        Async = Passive
    }
}
