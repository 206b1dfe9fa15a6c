/*
 * Holds the registry of running tasks, keyed by each task's Key, in one instance created lazily by
 * GetInstance. Tasks enter through AddProcessTask and leave through RemoveProcessTask, which
 * TaskFinish calls. Tasks can be found by Key or by TaskId, the request id of their latest
 * dispatched method.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using BelsaRix.AcsServer.Model;
using BelsaRix.AcsServer.Control;

namespace BelsaRix.AcsServer.Task
{
    public class AcsProcessTaskManager
    {
        private static AcsProcessTaskManager pTaskManager = null;

        public Dictionary<string, AcsProcessTask> processTaskMap = null;

        private AcsProcessTaskManager()
        {
            processTaskMap = new Dictionary<string, AcsProcessTask>();
        }

        public static AcsProcessTaskManager GetInstance()
        {
            if (pTaskManager == null)
            {
                pTaskManager = new AcsProcessTaskManager();
            }
            return pTaskManager;
        }

        /// <summary>
        /// Clears TaskStatusManager on every call, even when the task is null or its Key is already
        /// registered. Returns false in those two cases and true once the task is stored.
        /// </summary>
        public bool AddProcessTask(AcsProcessTask task)
        {
            /*
             * Clear Anway
             */
            TaskStatusManager.GetInstance().Clear();

            if (task == null)
                return false;

            // Matching is exact, so a registered task with this Key blocks the add.
            if (GetProcessTaskByKey(task.Key) != null)
                return false;

            processTaskMap.Add(task.Key, task);
            return true;
        }

        public bool RemoveProcessTask(string key)
        {
            // An absent key counts as removed, so removing the same key twice still returns true.
            if (!processTaskMap.Keys.Contains(key))
                return true;
            return processTaskMap.Remove(key);
        }

        /// <summary>
        /// Scans all tasks linearly and returns the first whose TaskId equals taskId. Any exception
        /// during enumeration is swallowed and gives null.
        /// </summary>
        public AcsProcessTask GetProcessTaskByTaskId(string taskId)
        {
            try
            {
                foreach (AcsProcessTask task in processTaskMap.Values)
                {
                    if (task.TaskId == taskId)
                    {
                        return task;
                    }
                }
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// A null key matches no entry and returns null.
        /// </summary>
        public AcsProcessTask GetProcessTaskByKey(string key)
        {
            try
            {
                foreach (var item in processTaskMap)
                {
                    // Exact match: only the entry with the given key is returned.
                    if (item.Key == key)
                    {
                        return item.Value;
                    }
                }
            }
            catch
            {
            }
            return null;
        }
    }
}
