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
        REG_EXCEPTION = 3 
    }
}
