/*
 * Singleton in-memory registry of progress records for server transfer and upgrade steps, keyed by
 * a string, so the source server's front end can poll how far a job has got. Adding, updating and
 * reading a record each first purge stale records. A record is stale when its LastTime is more
 * than 150 timestamp units old, unless it is in the packing, uploading or inform-upgrade state.
 * ProcessStatus carries the step code, a message, data names and the last-update stamp that this
 * expiry rule uses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using BelsaRix.Utils;

namespace BelsaRix.Service
{
    /// <summary>
    /// 进程状态管理类
    /// @desc: 用以提供迁移进度给迁移源服务器的前台
    /// </summary>
    public class ProcessStatusManager
    {
        #region 状态定义

        /// <summary>
        /// Values for ProcessStatus.StatusCode. Clear exempts only three of these codes from
        /// expiry.
        /// </summary>
        public const string TRANSFER_REQUEST = "Transfer_Request";                      //请求迁移

        public const string TRANSFER_SERVER_CHECK = "Transfer_Server_Check";            //服务端检查

        public const string TRANSFER_SERVICE_CLOSE = "Transfer_Service_Close";            //服务器关闭

        public const string TRANSFER_DATA_PACKING = "Transfer_Data_Packing";            //打包数据

        public const string TRANSFER_DATA_PACKED = "Transfer_Data_Packed";               //打包完成，可在此步后取消迁移请求

        public const string TRANSFER_DATA_UPLOADING = "Transfer_Data_Uploading";        //数据上传

        public const string TRANSFER_DATA_DOWNLOADING = "Transfer_Data_Downloading";        //数据下载

        public const string TRANSFER_INFORM_UPGRADE = "Transfer_Inform_Upgrade";        //通知升级

        public const string TRANSFER_SYSTEM_RECOVER = "Transfer_System_Recover";        //系统恢复

        public const string TRANSFER_DONE = "Transfer_Done";                            //迁移完成

        public const string UPGRADE_REQUEST = "Upgrade_Request";                            //请求升级

        public const string UPGRADE_PATCH_DOWNLOADING = "Upgrade_Patch_Downloading";        //补丁下载

        public const string UPGRADE_SYSTEM_UPGRADE = "Upgrade_System_Upgrade";            //系统升级

        public const string UPGRADE_DONE = "Upgrade_Done";                              //升级完成

        #endregion

        #region 构造方法

        /// <summary>
        /// 私有构造方法
        /// </summary>
        private ProcessStatusManager()
        {
            _statusDict = new Dictionary<string, ProcessStatus>();
        }


        /// <summary>
        /// 获取实例
        /// </summary>
        /// <returns></returns>
        public static ProcessStatusManager GetInstance()
        {
            if (_processStatusMgr == null) _processStatusMgr = new ProcessStatusManager();

            return _processStatusMgr;
        }

        #endregion

        #region 字典的字段与操作

        private static ProcessStatusManager _processStatusMgr = null;

        private Dictionary<string, ProcessStatus> _statusDict = null;

        /// <summary>
        /// 添加进度状态
        /// </summary>
        /// <param name="key">键值</param>
        /// <param name="taskStatus">任务状态</param>
        public void AddStatus(string key, ProcessStatus taskStatus)
        {
            //加入之前计算是否过期
            Clear();

            // Null or empty keys and null records are ignored, but the purge above has already
            // run.
            if (string.IsNullOrEmpty(key) || taskStatus == null) return;

            if (_statusDict == null)
                _statusDict = new Dictionary<string, ProcessStatus>();

            lock (_statusDict)
            {
                if (_statusDict.ContainsKey(key))
                {
                    // UpdateStatus locks the same dictionary again; C# locks can be re-entered on
                    // the same thread, so this does not deadlock.
                    UpdateStatus(key, taskStatus);
                }
                else
                {
                    _statusDict.Add(key, taskStatus);
                }
            }
        }

        /// <summary>
        /// 更新进度状态
        /// </summary>
        /// <param name="key">键值</param>
        /// <param name="status">任务状态</param>
        public void UpdateStatus(string key, ProcessStatus status)
        {
            //修改之前计算是否过期
            Clear();

            if (string.IsNullOrEmpty(key) || status == null) return;

            // Only replaces an existing key; an unknown key is silently ignored, so callers must
            // call AddStatus first. LastTime is not refreshed here, so the record keeps whatever
            // stamp it carries.
            if (_statusDict == null || !_statusDict.ContainsKey(key)) return;

            lock (_statusDict)
            {
                _statusDict[key] = status;
            }
        }

        /// <summary>
        /// 更新进度状态
        /// </summary>
        /// <param name="status">任务状态</param>
        /// <param name="statusCode">任务状态码</param>
        public void UpdateStatus(ProcessStatus status, string statusCode)
        {
            if (status == null || string.IsNullOrEmpty(statusCode)) return;

            // The stamp is refreshed here, which restarts the 150-unit expiry. The record is then
            // stored under its own Key, so that Key must match its dictionary key.
            status.StatusCode = statusCode;
            status.LastTime = TimeUtil.CurrentTimeStamp;

            UpdateStatus(status.Key, status);
        }

        /// <summary>
        /// 获取进度状态
        /// </summary>
        /// <param name="key">键值</param>
        /// <returns></returns>
        public ProcessStatus GetStatusByKey(string key)
        {
            //获取前判断是否过期
            Clear();

            // Returns the stored instance itself, so any change a caller makes to it edits the
            // record without refreshing LastTime.
            if (key == null || key.Trim().Length == 0) return null;
            else if (_statusDict == null || !_statusDict.ContainsKey(key)) return null;
            else return _statusDict[key];
        }

        /// <summary>
        /// 移除进度状态
        /// </summary>
        /// <param name="key">键值</param>
        public void RemoveStatusByKey(string key)
        {
            // Blank or unknown keys are ignored; Remove does not run the purge first.
            if (key == null || key.Trim().Length == 0) return;
            if (_statusDict == null || !_statusDict.ContainsKey(key)) return;

            lock (_statusDict)
            {
                _statusDict.Remove(key);
            }
        }

        /// <summary>
        /// 清空过期记录
        /// </summary>
        private void Clear()
        {
            if (_statusDict == null || _statusDict.Count == 0) return;

            lock (_statusDict)
            {
                // Iterating a ToList snapshot lets entries be removed from the dictionary inside
                // the loop.
                foreach (KeyValuePair<string, ProcessStatus> status in _statusDict.ToList())
                {
                    if (status.Value.StatusCode == TRANSFER_DATA_PACKING)
                    {
                        //打包过程不会超时
                        continue;
                    }
                    else if (status.Value.StatusCode == TRANSFER_DATA_UPLOADING)
                    {
                        //目标服务器下载过程不会超时
                        continue;
                    }
                    else if (status.Value.StatusCode == TRANSFER_INFORM_UPGRADE)
                    {
                        //目标服务器完成升级过程不会超时
                        continue;
                    }

                    // Example: LastTime 1000 and a current stamp of 1151 gives 151, which is more
                    // than 150, so the record is dropped; at 1150 it stays.
                    if (status.Value.IsTimeout()) _statusDict.Remove(status.Key);
                }
            }
        }

        #endregion
    }

    /// <summary>
    /// 进度状态模型
    /// </summary>
    public class ProcessStatus
    {
        public string Key { get; set; }

        public string StatusCode { get; set; }

        public string Message { get; set; }

        public List<string> DataNameList { get; set; }

        /// <summary>
        /// Timestamp from TimeUtil.CurrentTimeStamp, set when the record is created and refreshed
        /// by UpdateStatus(status, statusCode).
        /// </summary>
        public int LastTime { get; set; }

        /// <summary>
        /// 构造方法，最后更新时间默认为创建时
        /// </summary>
        public ProcessStatus() { LastTime = TimeUtil.CurrentTimeStamp; }

        /// <summary>
        /// 构造方法，最后更新时间默认为创建时
        /// </summary>
        public ProcessStatus(string key, string statusCode)
        {
            // Key should match the dictionary key used with the manager, because
            // UpdateStatus(status, statusCode) stores the record under this value.
            Key = key;
            StatusCode = statusCode;
            LastTime = TimeUtil.CurrentTimeStamp;
        }

        /// <summary>
        /// 是否已经长时间没有变化，如果长时间没有更新则可以清理了
        /// 根据更新时间计算
        /// </summary>
        /// <returns>是否过期</returns>
        public bool IsTimeout()
        {
            // The comparison is strict: a gap of exactly 150 is not yet a timeout.
            return TimeUtil.CurrentTimeStamp - LastTime > 150;
        }
    }
}
