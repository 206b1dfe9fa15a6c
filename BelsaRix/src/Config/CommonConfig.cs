
namespace BelsaRix.Config
{
    /// <summary>
    /// Timeouts below are compared against second-based timestamps by task status checks.
    /// </summary>
    public class CommonConfig
    {
        /// <summary>
        /// 最大的显示告警数量
        /// </summary>
        public const int MAX_DISP_ALERT = 1000;
        /// <summary>
        /// UDP信令的心跳间隔
        /// </summary>
        public const int UDP_HEARTBEAT_INTERVAL = 50;
        /// <summary>
        /// 服务器重启挂起大小设定：每个cpe的未决状态≈ 88 bytes
        /// </summary>
        public const int SERVER_RESTART_PENDING_SIZE = 1000;

        /// <summary>
        /// UDP心跳时的最大序列号
        /// </summary>
        public const int UDP_HEARTBEAT_MAX_SEQ = 5;

        /// <summary>
        /// 传输过程的超时时间
        /// </summary>
        public const int TRANSFER_TIMEOUT = 150;

        /// <summary>
        /// QOS超时时间
        /// </summary>
        public const int QOS_TIMEOUT = 120;

        /// <summary>
        /// 控制器处理的超时时间
        /// </summary>
        public const int CTRL_PROC_TIMEOUT = 150;

        /// <summary>
        /// 控制器处理的超时修正偏移
        /// </summary>
        public const int ACS_PROC_CTRL_TIMEOUT_OFFSET = 60;

        /// <summary>
        /// 默认控制器处理的超时时间
        /// </summary>
        public const int CTRL_DEF_TIMEOUT = 60;

    }
}
