/*
 * Pairs a device MAC with a boolean result, both given to the constructor.
 */
namespace BelsaRix.Core
{
    /// <summary>
    /// 设备的Udp响应结果。
    /// </summary>
    public class UdpResponse{
        public string Mac{ get; set; }
        public bool Result{ get; set; }
        public UdpResponse(string mac,bool result){
            Mac = mac;
            Result = result;
        }
    }
}
