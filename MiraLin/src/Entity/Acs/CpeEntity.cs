using MiraLin.Data;
using MongoDB.Driver.Builders;
using MongoDB.Bson;

namespace MiraLin.Entity.Acs
{
    /// <summary>
    /// CPE的连接地址等信息
    /// </summary>
    public class CpeEntity : MongoEntity
    {
        /// <summary>
        /// FDMS中cpe所属用户的唯一标识码
        /// </summary>
        public string OwnerId { get; set; }
        /// <summary>
        /// cpe的Mac
        /// </summary>
        public string Mac { get; set; }
        /// <summary>
        /// cpe的连接地址，http访问
        /// </summary>
        public string CpeAddress { get; set; }
        /// <summary>
        /// UDP地址,UDP通信时，ACS请求CPE的地址
        /// </summary>
        public string UdpConnReqAddress { get; set; }
        /// <summary>
        /// Rtsp访问视频流的地址
        /// </summary>
        public string RtspUrl { get; set; }
        /// <summary>
        /// 数据库插入时间
        /// </summary>
        public string CreateTime { get; set; }
        /// <summary>
        /// CreateTime is not set here, so the caller must fill it in.
        /// </summary>
        public CpeEntity()
        { 
        }
        /// <summary>
        /// Collection name used by CpeProxy.
        /// </summary>
        public static string CollectionName = "cpeinfo";
    }
     

}
