namespace BelsaRix.Controllers
{
    /// <summary>
    /// Holds device and model counts plus status flags, with no logic of its own.
    /// </summary>
    public class SysInfo
    {
        /// <summary>
        /// Leaves the counts at 0 and every flag false until they are set.
        /// </summary>
        public SysInfo()
        {
            
        }

        /// <summary>
        /// 设备总数
        /// </summary>
        public long DeviceCount { get; set; }

        /// <summary>
        /// 机型总数
        /// </summary>
        public long ModelCount { get; set; }

        /// <summary>
        /// 在线功能是否开启
        /// </summary>
        public bool OnlineCheckEnable { get; set; }

        /// <summary>
        /// 通知功能是否开启
        /// </summary>
        public bool NotifyEnable { get; set; }

        /// <summary>
        /// 定时任务是否异常
        /// </summary>
        public bool ServiceException { get; set; }

        /// <summary>
        /// ServerHost是否正确
        /// </summary>
        public bool ServerHostCorrect { get; set; }

        /// <summary>
        /// ServerPort是否正确
        /// </summary>
        public bool ServerPortCorrect { get; set; }
    }
}
