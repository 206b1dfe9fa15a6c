namespace Database.Entity.Remind
{
    /// <summary>
    /// 提醒消息的等级
    /// </summary>
    public enum RemindLevel
    {
        /// <summary>
        /// 系统级别
        /// </summary>
        SYS = 0,

        /// <summary>
        /// 用户自定义
        /// </summary>
        USER = 1
    }
}
