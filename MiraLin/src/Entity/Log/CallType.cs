namespace MiraLin.Entity.Log
{
    /// <summary>
    /// Implicit values from INCOMING 0 to TRANSFER 3; append new members at the end.
    /// </summary>
    public enum CallType
    {
        /// <summary>
        /// Incoming call.
        /// </summary>
        INCOMING, 
        /// <summary>
        /// Outbound call
        /// </summary>
        OUTGOING, 
        /// <summary>
        /// Missed call
        /// </summary>
        MISSED,
        /// <summary>
        /// Transfer call
        /// </summary>
        TRANSFER,
        /// <summary>
        /// Call ended
        /// </summary>
        TERMINATE
    }
}
