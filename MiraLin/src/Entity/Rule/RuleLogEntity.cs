/*
 * Holds a log entry for a rule, keyed by RuleId, with lists of device ids, task ids and unexecuted
 * devices, stamped with its creation time.
 */
using System;
using System.Collections.Generic;
using MongoDB.Bson;

namespace MiraLin.Entity.Rule
{
    public class RuleLogEntity : MongoEntity
    {
        public static string CollectionName = "rulelog";

        /// <summary>
        /// 规则ID
        /// </summary>
        public string RuleId { get; set; }

        /// <summary>
        /// 设备列表
        /// </summary>
        public List<string> Tr069IdList { get; set; }

        /// <summary>
        /// 任务列表
        /// </summary>
        public List<string> TaskIdList { get; set; }

        /// <summary>
        /// 设备列表
        /// </summary>
        public List<string> UnExecDeviceList { get; set; }

        /// <summary>
        /// 创建时间
        /// </summary>
        public string CreateTime { get; set; }

        public RuleLogEntity()
        {
            // Local time in a zero-padded format, so the descending CreateTime sort in
            // RuleLogProxy is also chronological.
            CreateTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        }

        public string IdString
        {
            get { return Id.ToString(); }
        }
    }
}
