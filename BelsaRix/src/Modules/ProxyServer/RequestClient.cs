using System;
using BelsaRix.Utils;

namespace BelsaRix.Modules.ProxyServer
{
    /// <summary>
    /// 维持与服务器的数据连接
    /// 记录当前信息方便转发请求
    /// </summary>
    public class RequestClient
    {
        /// <summary>
        /// 用户名
        /// </summary>
        public string Username { get; set; }

        /// <summary>
        /// 端口号
        /// </summary>
        public int Port { get; set; }

        /// <summary>
        /// 该连接最后一次活跃(发送或响应)时间
        /// 用以判断是否离线(超过300秒没有发送东西过来就认为离线)
        /// 离线后回收,供后续的请求使用
        /// </summary>
        public int LastActiveTime { get; set; }

        /// <summary>
        /// 标记的设备MAC地址
        /// </summary>
        public string DeviceMac { get; set; }

        /// <summary>
        /// 判断是否离线
        /// 超过300秒没有活跃,认为设备断开连接
        /// </summary>
        public bool Offline {
            get
            {
                var timestampCurrent = TimeUtil.CurrentTimeStamp;
                // Both values are in seconds; exactly 300 seconds of silence still counts as
                // online. After SetToIdel, LastActiveTime is 0, so the connection reads as
                // offline.
                return (timestampCurrent - LastActiveTime) > (300);
            }
        }

        /// <summary>
        /// 判断是否空闲
        /// 用以判别是否可以复用
        /// </summary>
        public bool IsIdel
        {
            get
            {
                // A username of only whitespace also counts as idle.
                if (Username == null || Username.Trim().Length == 0)
                    return true;
                else
                    return false;
            }
        }

        /// <summary>
        /// 将连接设置为空闲
        /// </summary>
        public void SetToIdel()
        {
            // Clearing the username marks the connection idle for reuse; resetting the time also
            // makes it read as offline until it is active again.
            Username = null;
            LastActiveTime = 0;
        }
    }
}
