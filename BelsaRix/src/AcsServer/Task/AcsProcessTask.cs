/*
 * Drives one multi-step task against a device. Queued actions add sub-tasks, each sub-task hands
 * out methods one at a time, and each method goes to the device's process control while a timeout
 * timer runs. StartTask records a "Processing" status and calls Next. Every response returns
 * through RevAndConfirmMethod, which stops the timer and calls Next again, and each call to Next
 * dispatches at most one method. When no method remains, or the task has been stopped, TaskFinish
 * writes the final status and removes the task from AcsProcessTaskManager. Derived classes
 * override StartTask, TaskFinish and RevAndConfirmMethod to queue actions and parse responses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BelsaRix.AcsServer.Model;
using BelsaRix.AcsServer.Control;
using MiraLin.Entity.Card;
using MiraLin.Entity.Account;
using System.Timers;
using BelsaRix.Modules.ModelManagement;

namespace BelsaRix.AcsServer.Task
{
    public abstract class AcsProcessTask
    {
        // The methods under this control will be appended to the task control
        public delegate void AppendNextTask();
        /// <summary>
        /// Its subscribers are action delegates taken from the head of TaskActionList; invoking it
        /// lets that action add sub-tasks through AddSubTask.
        /// </summary>
        public event AppendNextTask AppendTask;

        // Action
        public LinkedList<AppendNextTask> TaskActionList { get; private set; }

        // Current
        public SubTask CurrentTask { get; private set; }

        // Subtask List
        public LinkedList<SubTask> SubTaskList { get; set; }
        /// <summary>
        /// Set true by StartTask and false by StopTask or TaskFinish; Next reads it to choose
        /// between dispatching more work and finishing.
        /// </summary>
        public bool IsPlaying { get; private set; }

        public string TaskStatusId { get; private set; }
        /// <summary>
        /// Request id of the most recently dispatched method, rewritten by every AddMethod2Control
        /// call; AcsProcessTaskManager.GetProcessTaskByTaskId matches on it, while Key changes only
        /// in the constructor or SetKey.
        /// </summary>
        public string TaskId { get; private set; }

        /// <summary>
        /// Usually the TaskId is equal to the Key.
        /// If there are two or more tasks processed in queue simaltaneously,
        /// the TaskId may be different with the Key, so the Key is always to identity the TaskId
        /// </summary>
        public string Key { get; private set; }
        public String TaskMethod { get; set; }
        public String Action { get; set; }
        public String TaskResult { get; set; }
        /// <summary>
        /// When non-blank, each dispatched method goes to the front of the device queue, and a
        /// timeout deletes this pending card task.
        /// </summary>
        public string PendingTaskId { get; set; }
        /// <summary>
        /// Any nonzero value makes TaskFinish record the final status as an error with FaultString
        /// instead of TaskResult.
        /// </summary>
        public int FaultCode { get; set; }
        public string FaultString { get; set; }
        /// <summary>
        /// Replaced on every dispatch and cleared by TeardownTimer, so at most one timer belongs to
        /// the task at a time.
        /// </summary>
        public System.Timers.Timer Monitor { get; private set; }

        /// <summary>
        /// Description, not very important, just record for remark
        /// </summary>
        public string Owner { get; set; }
        /// <summary>
        /// Description, just record for remark
        /// </summary>
        public string OwnerId { get; set; }

        /// <summary>
        /// Description, just use for timeout
        /// </summary>
        public CardPendingTaskProxy MCardPendingTaskProxy { get; private set; }

        // Key-Values to describe type (Task) and action
        public Dictionary<string, List<string>> TaskStatusParameters
        {
            get;
            set;
        }

        /// <summary>
        /// 150,000 ms, which is 150 s per timer interval; StartTimer ignores the first tick, so a
        /// timeout fires about 300 s after a method is dispatched.
        /// </summary>
        public const int TIMEOUT = 1000 * 150;
        private ModelProvider _modelProvider = null;

        /*
         * Initialize Methods
         */
        public AcsProcessTask(string mac)
        {
            // Key is a request id drawn from the device's process control, which is created if
            // needed; a null or blank mac gives an empty Key.
            this.Key = GetAcsTaskId(mac);
            
            this.IsPlaying = false;
            this.SubTaskList = new LinkedList<SubTask>();
            this.TaskActionList = new LinkedList<AppendNextTask>();
            this.TaskStatusParameters = new Dictionary<string, List<string>>();
            this.MCardPendingTaskProxy = new CardPendingTaskProxy();
            _modelProvider = new ModelProvider();
        }

        /// <summary>
        /// Stops, disposes and clears Monitor, and does nothing when no timer exists, so every path
        /// that ends or restarts waiting can call it.
        /// </summary>
        private void TeardownTimer()
        {
            if (this.Monitor != null)
            {
                this.Monitor.Stop();
                this.Monitor.Dispose();
                this.Monitor = null;
            }
        }

        private void StartTimer()
        {
            // Captured by the handler below, so the first tick only clears this flag and the
            // second tick reports the timeout.
            bool invalidElapsed = true;
            TaskResult = "Processing";
            
            // Dropping the previous method's timer keeps it from timing out the method being
            // dispatched now.
            TeardownTimer();

            Monitor = new System.Timers.Timer(TIMEOUT);
            Monitor.Elapsed += new ElapsedEventHandler(
                (object o, ElapsedEventArgs e)=>
                {
                    if (invalidElapsed)
                        invalidElapsed = false;
                    else
                        TimeoutOccur();
                });
            // AutoReset lets the second tick arrive; TimeoutOccur then tears the timer down, so no
            // third tick follows.
            this.Monitor.AutoReset = true;
            this.Monitor.Start();
        }

        /// <summary>
        /// Sets TaskResult to "Timeout", which TaskFinish keeps because it overwrites only null or
        /// "Processing". Deletes the pending card task if one is set, then stops the timer; it
        /// neither calls Next nor finishes the task.
        /// </summary>
        public virtual void TimeoutOccur()
        {
            this.TaskResult = "Timeout";
            if (this.PendingTaskId != null && this.PendingTaskId.Trim().Length>0)
            {
                List<string> pendingIds = new List<string>();
                pendingIds.Add(PendingTaskId);
                this.MCardPendingTaskProxy.DeleteCardPendingTasks(pendingIds);
            }
            this.TeardownTimer();
        }

        /// <summary>
        /// For an agent account, returns the parent account's Username. When OwnerId finds no
        /// account, the account is not an agent, or the parent is missing, it falls back to Owner.
        /// </summary>
        public string GetParentUsername()
        {
            AccountProxy accountProxy = new AccountProxy();
            AccountEntity accountEntity = accountProxy.GetAccountById(OwnerId);
            if (accountEntity != null  && accountEntity.IsAgent)
            {
                AccountEntity parentEntity = accountProxy.GetAccountById(accountEntity.ParentId);
                if (parentEntity != null)
                    return parentEntity.Username;
            }
            return this.Owner;
        }

        public void SetKey(string mac)
        {
            // A null mac throws, while a blank mac gives an empty Key through GetAcsTaskId.
            if (mac == null)
                throw new ArgumentNullException();

            this.Key = GetAcsTaskId(mac);
        }

        /// <summary>
        /// The status shares this task's TaskStatusParameters dictionary, so a derived class must
        /// fill it before calling this method.
        /// </summary>
        public virtual void StartTask()
        {
            TaskStatus status = new TaskStatus();
            status.Key = this.Key;
            status.Action = Action;
            status.TaskMethod = TaskMethod;
            status.StatusCode = "Processing";
            status.OwnerId = OwnerId;
            status.Parameters = this.TaskStatusParameters;
            /*
             * add
             */
            TaskStatusId = TaskStatusManager.GetInstance().AddTaskStatus(Key, status);

            // Play
            IsPlaying = true;
            // If nothing is queued, Next finishes the task at once.
            Next();
        }

        /// <summary>
        /// Withdraws the method now queued for the device by its RequestId, records error code 1
        /// with "CS_REMOVE_MANUAL", then clears IsPlaying; the task finishes the next time Next
        /// runs.
        /// </summary>
        public void Remove()
        {
            if (this.CurrentTask != null)
            {
                AcsProcessControl macProcessControl = AcsProcessControlManager.GetInstance().GetProcessControl(this.CurrentTask.Mac, true);
                if (macProcessControl != null)
                {
                    macProcessControl.RemoveMethod(this.CurrentTask.CurrentMethod.RequestId);
                }
            }

            TaskStatusManager.GetInstance().FinalTaskStatusInError(Key, 1, "CS_REMOVE_MANUAL");
            this.StopTask();
        }

        public void StopTask()
        {
            this.IsPlaying = false;
        }

        // Pop next
        private void Next()
        {
            // Once stopped, the current sub-task is wound down first, which can still fire the
            // next action, and then the final status is written.
            if (!IsPlaying)
            {
                // stop
                this.SubTaskFinish();
                this.TaskFinish();
            }
            else
            {
                // Check the children
                if (this.CurrentTask == null)
                {
                    // fetch task from tasklist
                    if (this.TaskActionList.Count > 0)
                    {
                        // Append
                        this.AppendTask += TaskActionList.First.Value;
                        // Invoking the event runs every subscribed action; the head action adds
                        // its sub-tasks here, before SubTaskList is read below.
                        this.AppendTask.Invoke();
                    }
                    if (this.SubTaskList.Count > 0)
                    {
                        this.CurrentTask = SubTaskList.First.Value;
                    }

                    // No action added a sub-task, so there is nothing to dispatch.
                    if (this.CurrentTask == null)
                    {
                        this.TaskFinish();
                        return;
                    }
                }

                // Empty sub-tasks are dropped here until one yields a method or none remain.
                AbstractMethod method = this.CurrentTask.NextMethod();
                while (method == null && this.CurrentTask != null)
                {
                    // SubTaskFinish runs while the finished sub-task is still first in the list.
                    // Sub-tasks added by the next action go to the tail, and RemoveFirst then
                    // drops only the finished one. In the parameter test, finishing the names
                    // sub-task fires the values action, whose sub-task becomes the new head.
                    SubTaskFinish();
                    this.CurrentTask = null;
                    this.SubTaskList.RemoveFirst();
                    if (this.SubTaskList.Count > 0)
                    {
                        this.CurrentTask = SubTaskList.First.Value;
                    }

                    if (this.CurrentTask != null)
                    {
                        method = this.CurrentTask.NextMethod();

                    }
                }

                if (method != null)
                {
                    this.AddMethod2Control(method);
                }
                else
                {
                    this.TaskFinish();
                }
            }
        }

        // Task Finish 
        public virtual void TaskFinish()
        {
            this.TeardownTimer();

            // A "Timeout" result is kept; a result still unset or "Processing" becomes "Done".
            if (TaskResult == null || TaskResult == "Processing")
                TaskResult = "Done";
            this.IsPlaying = false;

            if (this.FaultCode != 0)
                TaskStatusManager.GetInstance().FinalTaskStatusInError(Key, FaultCode, FaultString);
            else
                TaskStatusManager.GetInstance().AddFinalTaskStatus(Key, this.TaskResult);

            // Removing by Key lets the manager accept a new task with the same Key.
            var manager = AcsProcessTaskManager.GetInstance();
            manager.RemoveProcessTask(Key);
        }

        // Sub task finish
        public virtual void SubTaskFinish()
        {
            // Remove
            if (this.TaskActionList.Count > 0)
            {
                // Unsubscribes the finished action, drops it and subscribes the next one. With
                // actions A, B and C, finishing A's first sub-task unsubscribes A, subscribes B
                // and invokes it; once C is dropped the event has no subscribers and nothing
                // fires.
                this.AppendTask -= TaskActionList.First.Value;
                this.TaskActionList.RemoveFirst();

                if (this.TaskActionList.Count > 0)
                {
                    this.AppendTask += TaskActionList.First.Value;
                }
            }

            if (this.AppendTask != null)
            {
                AppendTask.Invoke();
            }
            // Discards any methods still queued in the current sub-task.
            if(this.CurrentTask != null)
                this.CurrentTask.Clear();
        }

        // Add children to Task
        public void AddSubTask(SubTask subTask)
        {
            // A null sub-task is ignored.
            if (subTask == null)
                return;
            this.SubTaskList.AddLast(subTask);
        }

        /// <summary>
        /// Base response handling. Overrides parse the response first and then call this, so Next
        /// and any action it fires see the parsed data.
        /// </summary>
        public virtual void RevAndConfirmMethod(AbstractMethod method)
        {
            this.TeardownTimer();
            this.Next();
        }

        public virtual void AddMethod2Control(AbstractMethod method)
        {
            // The timer starts before the method is queued.
            this.StartTimer();

            AcsProcessControl macProcessControl = GetAcsProcessControlByMac(CurrentTask.Mac);

            // A new request id per dispatch ties the device's response back to this task through
            // TaskId.
            string requestId = macProcessControl.GetRequestId(CurrentTask.Mac);
            this.TaskId = requestId;

            method.RequestId = requestId;

            // With a pending card task, the method jumps ahead of the device's other queued
            // requests.
            if (this.PendingTaskId != null && this.PendingTaskId.Trim().Length > 0)
            {
                macProcessControl.AddFirstAcsRequestMethod(method, null);
            }
            else
            {
                macProcessControl.AddAcsRequestMethod(method);
            }
        }

        public bool DeviceIsEgs()
        {
            // Treats the first 12 characters of Key as the MAC. A Key shorter than 12 characters,
            // including the empty Key from a blank mac, makes Substring throw
            // ArgumentOutOfRangeException.
            string mac = this.Key.Substring(0, 12);
            ModelInfo model = _modelProvider.GetModelInfoByMac(mac);
            if (model == null)
                return false;
            return model.SupportDoorOpen;
        }

        /// <summary>
        /// Gets the per-MAC process control, or creates one and registers it with
        /// AcsProcessControlManager so later lookups reuse it.
        /// </summary>
        public AcsProcessControl GetAcsProcessControlByMac(string mac)
        {
            AcsProcessControl macProcessControl = AcsProcessControlManager.GetInstance().GetProcessControl(mac, true);
            if (macProcessControl == null)
            {
                macProcessControl = new AcsProcessControl(mac, "urn:dslforum-org:cwmp-1-0");
                macProcessControl.Mac = mac;
                AcsProcessControlManager.GetInstance().AddProcessControl(macProcessControl);
            }
            return macProcessControl;
        }

        /// <summary>
        /// Shared by the constructor and SetKey.
        /// </summary>
        private string GetAcsTaskId(string mac)
        {
            if (mac == null || mac.Trim().Length == 0)
                return string.Empty;

            AcsProcessControl macProcessControl = GetAcsProcessControlByMac(mac);

            string requestId = macProcessControl.GetRequestId(mac);
        
            return requestId;
        }
    }
}
