namespace BelsaRix.Filters
{
    /// <summary>
    /// 认证票据辅助类
    /// </summary>
    class AuthTicket
    {
        // 验证次数
        public int Count { get; set; }

        // 是否被锁定
        public bool Locked { get; set; }

        // 用户名
        public string Username { get; set; }

        // 锁定时间
        public System.TimeSpan Time { get; set; }

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="count"></param>
        /// <param name="locked"></param>
        /// <param name="username"></param>
        /// <param name="time"></param>
        public AuthTicket(int count, bool locked, string username, System.TimeSpan time)
        {
            // Values are stored as given, without range or null checks.
            Count = count;
            Locked = locked;
            Username = username;
            // A TimeSpan holds a duration, not a moment in time, and nothing here ties it to
            // Locked.
            Time = time;
        }
    }
}
