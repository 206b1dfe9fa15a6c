/*
 * Collects what one device did on a given date for one owner: operation logs, heartbeat times,
 * action events and call logs. GetDeviceRecordByDate starts four queries in parallel through
 * GetRecords, waits for all of them, then projects the log and trace results into the smaller
 * DeviceRecord shape.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BelsaRix.Modules.Log;

namespace BelsaRix.Modules.Statistics
{
    /// <summary>
    /// Result of one trace; any of its lists may be null when the matching query returned null.
    /// </summary>
    public class DeviceRecord
    {
        public List<OperateRecord> Operations { get; set; }

        public List<string> HeartBeats { get; set; }

        public List<MiraLin.Entity.ActionEvent.ActionEventEntity> ActionEvents { get; set; }

        public List<MiraLin.Entity.Log.CallLogEntity> CallLogs { get; set; }
    }

    public class OperateRecord
    {
        public string Action { get; set; }

        public string CreateTime { get; set; }
    }

    /// <summary>
    /// 设备追踪器
    /// 用于记录设备在某一段时间内的一些行为
    /// </summary>
    public class DeviceTracer
    {
        public DeviceTracer()
        {

        }

        public DeviceRecord GetDeviceRecordByDate(string date,string mac,string ownerId)
        {
            // Both the MAC and the owner ID must be non-blank; the date is passed to each proxy
            // unchanged.
            if (mac == null || mac.Trim().Length == 0 || ownerId == null || ownerId.Trim().Length == 0)
            {
                return null;
            }
            //准备几个需要用到的数据库代理
            MiraLin.Entity.Log.LogProxy logProxy = new MiraLin.Entity.Log.LogProxy(ownerId);
            MiraLin.Entity.Log.TraceLogProxy traceLogProxy = new MiraLin.Entity.Log.TraceLogProxy(ownerId);
            MiraLin.Entity.ActionEvent.ActionEventProxy actionEventProxy = new MiraLin.Entity.ActionEvent.ActionEventProxy();
            MiraLin.Entity.Log.CallLogProxy callLogProxy = new MiraLin.Entity.Log.CallLogProxy(ownerId);
            //并行运行,提高查询效率
            Task<List<MiraLin.Entity.Log.LogEntity>> getLogEntity = GetRecords(date, mac, logProxy);
            Task<List<MiraLin.Entity.Log.TraceLogEntity>> getTraceLogEntity = GetRecords(date, mac, traceLogProxy);
            Task<List<MiraLin.Entity.ActionEvent.ActionEventEntity>> getActionEventEntity = GetRecords(date, mac, actionEventProxy);
            Task<List<MiraLin.Entity.Log.CallLogEntity>> getCallLogEntity = GetRecords(date, mac, callLogProxy);
            // GetRecords returns null only for a null proxy; if any of the first three tasks is
            // missing, no record is built.
            if (getLogEntity != null && getTraceLogEntity != null && getActionEventEntity != null)
            {
                //构造数据
                Task.WaitAll(getLogEntity, getTraceLogEntity, getActionEventEntity, getCallLogEntity);
                DeviceRecord deviceRecord = new DeviceRecord();

                //构造结果
                var logResult = getLogEntity?.Result;
                // The log list goes through ParseLogList before its Action and CreateTime are
                // copied into OperateRecord items.
                OperateRecorder.ParseLogList(logResult, "");
                deviceRecord.Operations = logResult?.Select(l => new OperateRecord()
                {
                    Action = l.Action,
                    CreateTime = l.CreateTime
                })?.ToList();

                // Heartbeats are kept only as the creation time of each trace log entry.
                deviceRecord.HeartBeats = getTraceLogEntity.Result?.Select(h => h.CreateTime)?.ToList();
                deviceRecord.ActionEvents = getActionEventEntity?.Result;
                deviceRecord.CallLogs = getCallLogEntity?.Result;

                return deviceRecord;
            }
            else
                return null;
        }

        private Task<List<T>> GetRecords<T>(string date, string mac, Database.ITraceable<T> proxy) where T : MiraLin.Entity.MongoEntity
        {
            if (proxy == null)
            {
                return null;
            }
            // The task is created and then started explicitly, so each query begins as soon as
            // GetRecords returns and the four queries overlap.
            Task<List<T>> task = new Task<List<T>>(() => { return proxy.GetDeviceTraceRecord(date,mac); ; });
            task.Start();
            return task;
        }
    }
}
