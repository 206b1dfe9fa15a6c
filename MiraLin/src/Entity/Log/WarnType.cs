namespace MiraLin.Entity.Log
{
    public enum WarnType
    {
        /// <summary>
        /// Explicit codes keep stored warning types stable.
        /// </summary>
        OFFLINE = 0, 
        REFLECT_CONFLICT = 1,
        FAIL_CTRL = 2, 
        REG_EXCEPTION = 3,
        // The web app's names for the same kinds.
        AREYOU_THERE = OFFLINE,
        CONNECTION_LOST = OFFLINE,
        DEVICE_OFF = OFFLINE,
        ADDR_CONFLICT = REFLECT_CONFLICT,
        CONFLICT = REFLECT_CONFLICT,
        WORK_ERROR = REFLECT_CONFLICT,
        DEVICE_EXCEPT = REFLECT_CONFLICT,
        CTRL_FAIL = FAIL_CTRL,
        SIP_ERROR = REG_EXCEPTION,
        /// <summary>
        /// A host scanning the heartbeat port.
        /// </summary>
        HOST_SCAN = 4
    }
}
