using System.Net;

namespace BelsaRix.Core
{
    /// <summary>
    /// 设备上传的Udp数据包。
    /// </summary>
    public class UdpPacket{
        /// <summary>
        /// 数据包内容。
        /// </summary>
        public string PacketContent{ get; set; }
        /// <summary>
        /// 发送数据包的远端地址。
        /// </summary>
        public IPEndPoint RemoteEndPoint{ get; set; }
        /// <summary>
        /// Both properties stay null until a caller assigns them after construction.
        /// </summary>
        public UdpPacket(){
        }
    }
}
