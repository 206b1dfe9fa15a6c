/*
 * Keeps the in-memory status of ACS tasks keyed by task key, and mirrors each status into storage
 * through TaskStatusProxy. A single shared manager holds one dictionary guarded by a lock on that
 * dictionary. Adding, reading and finishing a status each first run Clear. Clear evicts entries
 * whose last update is older than their timeout, marks stored entries still Processing as Timeout,
 * and drops the matching process task from AcsProcessTaskManager. Updates refresh LastTime, so a
 * status stays in memory only while it keeps changing.
 */
using MiraLin.Entity.Acs;
using BelsaRix.Config;
using BelsaRix.Modules.ErrorAnalysis;
using BelsaRix.Utils;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace BelsaRix.AcsServer.Task
{
    public class TaskStatus : AcsTaskStatus
    {
        /// <summary>
        /// A status in Processing gets TRANSFER_TIMEOUT (150); any other status gets
        /// CTRL_DEF_TIMEOUT (60), both measured from LastTime. For example, Processing with
        /// LastTime 1000 times out at 1151 but not at 1150. The same entry marked Done at 1000
        /// would be evicted after 1060.
        /// </summary>
        public bool IsTimeout()
        {
            if (this.StatusCode == TaskStatusManager.PROCESSING)
            {
                //期间会下载文件，传送时间较长，设定为150S
                return TimeUtil.CurrentTimeStamp - this.LastTime > CommonConfig.TRANSFER_TIMEOUT;
            }
            else
            {
                //控制通讯，设定为60S
                return TimeUtil.CurrentTimeStamp - this.LastTime > CommonConfig.CTRL_DEF_TIMEOUT;
            }
        }
    }
    public class TaskStatusManager
    {
        /// <summary>
        /// Status codes stored in TaskStatus.StatusCode. Only PROCESSING selects the longer
        /// timeout, and only PROCESSING is turned into TIMEOUT by Clear.
        /// </summary>
        public const string PROCESSING = "Processing";
        public const string ERROR = "Error";
        public const string DONE = "Done";
        public const string TIMEOUT = "Timeout";
        public const string PENDING = "Pending";
        static TaskStatusManager _taskStatusManager = null;
        /// <summary>
        /// Live statuses by task key. Every access to it locks on this dictionary object.
        /// </summary>
        Dictionary<string, TaskStatus> _taskStatusList = null;
        TaskStatusProxy _taskStatusProxy = null;
        ErrorTranslate _errTranslate = null;
        private TaskStatusManager()
        {
            _taskStatusList = new Dictionary<string, TaskStatus>();
            _taskStatusProxy = new TaskStatusProxy();
            _errTranslate = new ErrorTranslate();
        }
        /// <summary>
        /// 获取TaskStatusManager的实例对象
        /// </summary>
        /// <returns>返回TaskStatusManager</returns>
        public static TaskStatusManager GetInstance()
        {
            if (_taskStatusManager == null)
            {
                _taskStatusManager = new TaskStatusManager();
            }
            return _taskStatusManager;
        }
        /// <summary>
        /// For a new key, stamps LastTime, stores the status in memory and storage, and returns the
        /// stored entity's IdString. For an existing key, it only sets the new status code
        /// (clearing the fault code) and returns null.
        /// </summary>
        public string AddTaskStatus(string key, TaskStatus status)
        {
            Clear();
            // Runs after Clear, so a key that has just timed out is treated as new and stored
            // again.
            if (TaskStatusExist(key))
            {
                UpdateTaskStatus(key, status.StatusCode);
            }
            else
            {

                status.LastTime = TimeUtil.CurrentTimeStamp;
                lock (_taskStatusList)
                {
                    _taskStatusList.Add(key, status);
                }
                TaskStatusEntity taskStatus = new TaskStatusEntity();
                taskStatus.OwnerId = status.OwnerId;
                taskStatus.Status = status;
                taskStatus.Key = key;
                taskStatus.CreateTime = TimeUtil.CurrentTime;
                _taskStatusProxy.AddStatus(taskStatus);
                return taskStatus.IdString;
            }
            return null;
        }
        private void UpdateTaskStatus(string key, string statusCode)
        {
            UpdateTaskStatus(key, 0, null, statusCode);
        }
        private void UpdateTaskStatus(string key, int faultCode, string faultString, string statusCode)
        {
            TaskStatus status;
            lock (_taskStatusList)
            {
                _taskStatusList.TryGetValue(key, out status);
            }
            if (status != null)
            {
                status.StatusCode = statusCode;
                status.FaultCode = faultCode;
                // The stored fault text comes from ErrorTranslate, using the code, the raw text
                // and the task method. The plain overload passes code 0 and null text.
                status.FaultString = _errTranslate.Translate(faultCode, faultString, status.TaskMethod);
                // Refreshing LastTime restarts the timeout window for this status.
                status.LastTime = TimeUtil.CurrentTimeStamp;
                // Storage is updated only when an entity with this key was saved earlier;
                // otherwise only the memory copy changes.
                TaskStatusEntity entity = _taskStatusProxy.GetStatusByKey(key);
                if (entity != null)
                {
                    entity.Status = status;
                    _taskStatusProxy.UpdateStatus(entity);
                }
            }
        }
        /// <summary>
        /// 删除TaskStatus对象
        /// </summary>
        public void Clear()
        {
            // Expired entries are gathered under the lock and handled afterwards, because removing
            // from the dictionary while enumerating its Values would throw.
            List<TaskStatus> taskStatusList = new List<TaskStatus>();
            lock (_taskStatusList)
            {
                foreach (TaskStatus taskStatus in _taskStatusList.Values)
                {
                    //设定超时时间
                    if (taskStatus.IsTimeout())
                    {
                        taskStatusList.Add(taskStatus);
                    }
                }
            }
            foreach (TaskStatus taskStatus in taskStatusList)
            {
                TaskStatusEntity entity = _taskStatusProxy.GetStatusByKey(taskStatus.Key);
                // Only a status still Processing has its stored entity rewritten as Timeout.
                // Expired Done, Error or Pending statuses keep their stored code.
                if (entity != null && taskStatus.StatusCode == PROCESSING)
                {
                    taskStatus.StatusCode = TIMEOUT;
                    entity.Status = taskStatus;
                    _taskStatusProxy.UpdateStatus(entity);
                }
                // Every expired status leaves memory, and its process task is removed as well,
                // whatever its code.
                RemoveTaskStatus(taskStatus.Key);
                AcsProcessTaskManager.GetInstance().RemoveProcessTask(taskStatus.Key);

            }
        }
        /// <summary>
        /// 根据TaskStatus的Key值，删除当前任务状态信息
        /// </summary>
        /// <param name="key">TaskStatus的Key</param>
        public void RemoveTaskStatus(string key)
        {
            if (TaskStatusExist(key))
            {
                lock (_taskStatusList)
                {
                    _taskStatusList.Remove(key);
                }
            }
        }
        /// <summary>
        /// 判断TaskStatusmanager的Dictionary集合是否包含参数key
        /// </summary>
        public bool TaskStatusExist(string key)
        {
            // Reads under the same lock used by adds and removes on other threads.
            lock (_taskStatusList)
            {
                return _taskStatusList.ContainsKey(key);
            }
        }
        /// <summary>
        /// 得到当前key对应的TaskStatus对象
        /// </summary>
        public TaskStatus GetTaskStatus(string key)
        {
            // Expired statuses are evicted first, so this returns null for both unknown keys and
            // keys that just timed out.
            Clear();
            lock (_taskStatusList)
            {
                TaskStatus status;
                return _taskStatusList.TryGetValue(key, out status) ? status : null;
            }
        }
        /// <summary>
        /// 添加最终状态信息
        /// </summary>
        public void AddFinalTaskStatus(string key, string statusCode)
        {
            Clear();
            // Finishing a key that is unknown or already evicted does nothing, so a late result
            // cannot revive it.
            if (TaskStatusExist(key))
                UpdateTaskStatus(key, statusCode);
        }
        /// <summary>
        /// 将最终状态设定为Error
        /// </summary>
        /// <param name="key">键</param>
        /// <param name="faultCode">错误码</param>
        /// <param name="faultString">错误信息</param>
        public void FinalTaskStatusInError(string key, int faultCode, string faultString)
        {
            Clear();
            if (TaskStatusExist(key))
                UpdateTaskStatus(key, faultCode, faultString, TaskStatusManager.ERROR);
        }

    }
}
