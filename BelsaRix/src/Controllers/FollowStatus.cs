/*
 * Keeps a process-wide table of in-flight TR069 operation statuses, keyed by a caller-chosen key,
 * and writes their changes to persisted TR069StatusEntity records through TR069StatusProxy.
 * AddStatus registers an entry and creates its record. UpdateStatus, AddFinalStatus and
 * FinalStatusInError then change the in-memory Status object and save it to the record found by
 * key and creation time. AddStatus, AddFinalStatus and FinalStatusInError first call Clear, which
 * drops expired entries and persists TIMEOUT for those still PROCESSING, so a key whose old entry
 * has expired is treated as new.
 */
using BelsaRix.AcsServer.Model;
using BelsaRix.Modules.ErrorAnalysis;
using MiraLin.Entity.Acs;
using MiraLin.Entity.Log;
using MongoDB.Bson;
using System;
using System.Collections.Generic;
using System.Web;

namespace BelsaRix.Controllers
{
    public class FollowStatus
    {
        /// <summary>
        /// Every lookup, add and remove on this map locks the map itself; the Status objects it
        /// holds are changed outside that lock by UpdateStatus and Clear.
        /// </summary>
        private Dictionary<string, Status> pvStatus = null;
        private TR069StatusProxy _tr069StatusProxy = null;
        private ErrorTranslate _errTranslate = null;
        /// <summary>
        /// Status codes stored in Status.StatusCode; SseController and Status.IsTimeout compare
        /// against these same constants.
        /// </summary>
        public const string PROCESSING = "Processing";
        public const string SENT = "Sent";
        public const string ERROR = "Error";
        public const string DONE = "Done";
        public const string TIMEOUT = "Timeout";

        private static FollowStatus _followStatus = null;
        private static readonly object _instanceLock = new object();

        private FollowStatus()
        {
            pvStatus = new Dictionary<string, Status>();
            _tr069StatusProxy = new TR069StatusProxy();
            _errTranslate = new ErrorTranslate();
        }

        public static FollowStatus GetInstance()
        {
            // Locking around the null check makes concurrent first calls construct just one
            // instance.
            lock (_instanceLock)
            {
                if (_followStatus == null)
                {
                    _followStatus = new FollowStatus();
                }
            }
            return _followStatus;
        }

        /// <summary>
        /// 记录任务发送结果
        /// </summary>
        public void FinalStatusInError(string key, int faultCode, string faultString, AbstractMethod result)
        {
            // Clear runs first, so if this key's entry has timed out it is dropped and the call
            // then does nothing.
            Clear();
            if (StatusExist(key))
            {
                Fault error = result as Fault;
                if (error != null)
                {
                    if (faultString != null && faultString.Trim().Length > 0)
                        faultString = faultString + "@" + Environment.NewLine;
                    if (error.SetParamValFaultList != null && error.SetParamValFaultList.Count > 0)
                    {
                        foreach (var setFault in error.SetParamValFaultList)
                        {
                            faultString = faultString + setFault.FaultString + "@" + setFault.ParameterName;
                            faultString += Environment.NewLine;
                        }
                    }
                }
                // ERROR is recorded even when result is not a Fault; the assembled text is
                // translated afterwards inside UpdateStatus.
                UpdateStatus(key, ERROR, faultCode, faultString, result);
            }
        }

        /// <summary>
        /// 记录任务发送结果
        /// </summary>
        public void AddFinalStatus(string key, string statusCode, AbstractMethod result)
        {
            Clear();
            // Unknown or expired keys are ignored, so a final status arriving after expiry is not
            // recorded.
            if (StatusExist(key))
                UpdateStatus(key, statusCode, result);
        }

        public bool StatusExist(string key)
        {
            lock (pvStatus)
            {
                return pvStatus.ContainsKey(key);
            }
        }

        public string GetType(string key)
        {
            Status status = GetStatus(key);
            if(status != null)
            {
                return status.Type;
            }
            return null;
        }

        public void UpdateStatus(string key, string statusCode, AbstractMethod result)
        {
            // Passes fault code 0 and no fault text, so a successful update also overwrites any
            // earlier fault on the entry.
            UpdateStatus(key, statusCode, 0, null, result);
        }

        public void UpdateStatus(string key, string statusCode, int faultCode, string faultString, AbstractMethod result)
        {
            // Does nothing when the key is not tracked in memory; the persisted record is reached
            // only through a live entry.
            Status status = GetStatus(key);
            if(status != null)
            {
                status.StatusCode = statusCode;
                status.SetResult(result);
                status.FaultCode = faultCode;

                // Stores the text returned by ErrorTranslate for this code, message and the
                // status's Method, not the raw faultString.
                status.FaultString = _errTranslate.Translate(faultCode, faultString, status.Method);
                
                status.LastTime = Utils.TimeUtil.CurrentTimeStamp;
                // The record is found by key plus the CreateTime set in AddStatus; if none
                // matches, only the in-memory entry changes.
                TR069StatusEntity statusEntity = _tr069StatusProxy.GetStatusByKey(key, status.CreateTime);
                if(statusEntity != null)
                {
                    statusEntity.Status = status;
                    
                    _tr069StatusProxy.UpdateStatus(statusEntity);
                }
            }
        }

        public string AddStatus(string key, Status status)
        {
            Clear();
            // When the key is already tracked, the passed Status is discarded: only its StatusCode
            // is applied to the existing entry, which also clears that entry's result and fault,
            // and null is returned.
            if (StatusExist(key))
            {
                UpdateStatus(key, status.StatusCode, null);
            }else
            {
                // The same creation time goes into the Status and the entity, which later lookups
                // by key and CreateTime rely on.
                string createTime = Utils.TimeUtil.CurrentTime;
                status.CreateTime = createTime;
                status.LastTime = Utils.TimeUtil.CurrentTimeStamp;
                lock (pvStatus)
                {
                    pvStatus.Add(key, status);
                }
                TR069StatusEntity statusEntity = new TR069StatusEntity();
                statusEntity.OwnerId = status.OwnerId;
                statusEntity.Status = status;
                statusEntity.Key = key;
                statusEntity.CreateTime = createTime;
                _tr069StatusProxy.AddStatus(statusEntity);
                // Returns the entity's id string as read after TR069StatusProxy.AddStatus has
                // stored it.
                return statusEntity.IdString;
            }
            return null;
        }

        public Status GetStatus(string key)
        {
            lock (pvStatus)
            {
                Status status;
                return pvStatus.TryGetValue(key, out status) ? status : null;
            }
        }

        public void RemoveStatus(string key)
        {
            if (StatusExist(key))
            {
                lock (pvStatus)
                {
                    pvStatus.Remove(key);
                }
            }
        }

        public void Clear()
        {
            // Expired entries are collected under the lock and handled after it, so the proxy
            // calls below do not run while the map is locked.
            List<Status> statusList = new List<Status>();
            lock (pvStatus)
            {
                foreach (Status status in pvStatus.Values)
                {
                    if (status.IsTimeout())
                    {
                        statusList.Add(status);                        
                    }
                }
            }
            foreach (Status status in statusList)
            {
                TR069StatusEntity statusEntity = _tr069StatusProxy.GetStatusByKey(status.Key, status.CreateTime);
                if (statusEntity != null)
                {
                    // Only PROCESSING entries get TIMEOUT persisted; entries with other codes
                    // expire after the shorter limit and are just dropped from memory, their
                    // record unchanged.
                    if (status.StatusCode == PROCESSING)
                    {
                        status.StatusCode = TIMEOUT;
                        statusEntity.Status = status;
                        _tr069StatusProxy.UpdateStatus(statusEntity);
                    }
                }
                // The entry is removed from memory even when no persisted record was found.
                RemoveStatus(status.Key);
            }
        }
    }
}
