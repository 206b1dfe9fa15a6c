/*
 * Two Mongo document classes for log records, one for trace entries and one for game entries, each
 * pairing a stored Mac with an in-memory device description that falls back to that Mac. Device
 * text and, for game entries, the card index are set through methods rather than property setters,
 * and CreateTime is kept as a string.
 */
using System;

namespace MiraLin.Entity.Log
{
    public class TraceLogEntity : MongoEntity
    {
        public TraceLogEntity()
        {
            // Only trace entries stamp their creation time here, in local time. The format is
            // fixed-width and zero-padded, so string order matches time order, and the proxy's
            // string range queries and sorts depend on that. EgsLogEntity leaves CreateTime null
            // until it is set.
            this.CreateTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        }

        public static string CollectionName = "tracelog";

        private string _devInfo = null;

        public string OwnerId { get; set; }

        public string IdString
        {
            get { return Id.ToString(); }
        }

        public void SetDeviceInfo(string devInfo)
        {
            _devInfo = devInfo;
        }

        /// <summary>
        /// Returns the text given to SetDeviceInfo, or Mac when none was given. Passing null to
        /// SetDeviceInfo brings back the Mac fallback.
        /// </summary>
        public string DeviceInfo
        {
            get
            {
                if (_devInfo != null)
                    return _devInfo;
                else
                    return Mac;
            }
        }

        public string Mac { get; set; }
        /// <summary>
        /// 操作
        /// </summary>
        public TraceLogType Type { get; set; }
        /// <summary>
        /// 备注
        /// </summary>
        public string Remark { get; set; }
        /// <summary>
        /// 创建时间
        /// </summary>
        public string CreateTime { get; set; }
    }

    public class EgsLogEntity : MongoEntity
    {
        public EgsLogEntity()
        {

        }

        public static string CollectionName = "egslog";
        private string _devInfo = null;
        private string _cardIdx = null;

        public string OwnerId { get; set; }

        public string IdString
        {
            get { return Id.ToString(); }
        }

        public void SetDeviceInfo(string devInfo)
        {
            _devInfo = devInfo;
        }

        public string DeviceInfo
        {
            get
            {
                if (_devInfo != null)
                    return _devInfo;
                else
                    return Mac;
            }
        }

        public void SetCardIdx(string cardIdx)
        {
            _cardIdx = cardIdx;
        }

        /// <summary>
        /// Stays null until SetCardIdx is called, and unlike DeviceInfo it has no fallback.
        /// </summary>
        public string CardIdx
        {
            get
            {
                return _cardIdx;
            }
        }

        public string Mac { get; set; }
        /// <summary>
        /// Game Play
        /// Game Play 的原因
        /// </summary>
        public string Result { get; set; }
        /// <summary>
        /// 操作人
        /// </summary>
        public string Operator { get; set; }
        /// <summary>
        /// 创建时间
        /// </summary>
        public string CreateTime { get; set; }
        /// <summary>
        /// 上下分的卡号
        /// </summary>
        public string CardNumber { get; set; }
        /// <summary>
        /// 游戏记录的类型
        /// 开门/上分/下分 分类
        /// </summary>
        public string AccessType { get; set; }
    }
}
