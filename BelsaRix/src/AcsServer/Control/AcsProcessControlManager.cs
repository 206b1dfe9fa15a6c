/*
 * Keeps every live device session (AcsProcessControl) in one shared map keyed by CpeId, and
 * reports to the monitor how many sessions still have work pending. Adding a session and looking
 * one up both first purge sessions whose IsTimeout is true. Lookup by DeviceId tries the CpeId and
 * then the MAC, matching either as a substring of the map keys. Access to the map is guarded by
 * locking the dictionary itself.
 */
using BelsaRix.AcsServer.Model;
using BelsaRix.AcsServer.Struct;
using BelsaRix.Config;
using BelsaRix.Controllers;
using BelsaRix.Maintain.Monitor;
using BelsaRix.Modules.I18n;
using BelsaRix.Modules.Log;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace BelsaRix.AcsServer.Control
{
    public class AcsProcessControlManager : StatusMonitor
    {
        /// <summary>
        /// Created lazily by GetInstance; the Instance property returns null until GetInstance has
        /// run once.
        /// </summary>
        private static AcsProcessControlManager pcManager = null;
        public Dictionary<string, AcsProcessControl> processControlMap = null;

        private AcsProcessControlManager()
        {
            processControlMap = new Dictionary<String, AcsProcessControl>();
        }

        public static AcsProcessControlManager GetInstance()
        {
            if (pcManager == null)
            {
                pcManager = new AcsProcessControlManager();
            }
            return pcManager;
        }
        public static AcsProcessControlManager Instance
        {
            get
            {
                return pcManager;
            }
        }

        /// <summary>
        /// PendingSize is the number of sessions with at least one queued or unconfirmed method,
        /// not the total number of methods.
        /// </summary>
        public ModuleStatus ReportStatus()
        {
            int pendingSize = 0;
            if (processControlMap != null)
            {
                lock (processControlMap)
                {
                    foreach (AcsProcessControl pcl in processControlMap.Values)
                    {
                        if (pcl.PendingConfirmMethodNum != 0 || pcl.PendingRequestMethodNum != 0)
                            pendingSize++;
                    }
                }
            }
            ModuleStatus status = new ModuleStatus();
            status.ClassName = MethodBase.GetCurrentMethod().DeclaringType.FullName;
            status.ModuleName = LangHelper.GetLangByKey(null, "HS_CTRL_TR069");
            status.Enable = true;
            status.PendingSize = pendingSize;
            return status;
        }

        /// <summary>
        /// InRunning, ForceStart and ForceStop take no action and report success.
        /// </summary>
        public bool InRunning()
        {
            return true;
        }

        public bool ForceStart()
        {
            return true;
        }

        public bool ForceStop()
        {
            return true;
        }

        /// <summary>
        /// Timed-out sessions are purged first, even when pcl is null.
        /// </summary>
        public Boolean AddProcessControl(AcsProcessControl pcl)
        {
            Clear();
            if (pcl == null)
                return false;
            if (processControlMap == null)
                processControlMap = new Dictionary<string, AcsProcessControl>();
            try
            {
                lock (processControlMap)
                {
                    // A session whose CpeId is already present is not replaced, yet the method
                    // still returns true.
                    if(processControlMap.Keys != null && !processControlMap.Keys.Contains(pcl.CpeId))
                        processControlMap.Add(pcl.CpeId, pcl);
                }
            }
            catch (Exception ae)
            {
                Logger.Trace("ResponseEmptyDebug", "AcsProcessControlManager AddProcessControl 1 001" +
                    " Error: " + ae.Message +
                    Environment.NewLine + "［InnerException］" + ae.InnerException +
                    Environment.NewLine + "［Source］" + ae.Source +
                    Environment.NewLine + "［TargetSite］" + ae.TargetSite +
                    Environment.NewLine + "［StackTrace］" + ae.StackTrace, false, LogType.WARN);
                return false;
            }
            return true;
        }

        /// <summary>
        /// The removed session is cleared as well, so holders of a reference to it see empty queues
        /// afterwards.
        /// </summary>
        public Boolean RemoveProcessControl(string cpeId)
        {
            Boolean result = false;
            lock(processControlMap)
            {
                if (processControlMap.Keys.Contains(cpeId))
                {
                    AcsProcessControl pcl = processControlMap[cpeId];
                    result = processControlMap.Remove(cpeId);
                    if (pcl != null)
                        pcl.Clear();
                }
            }
            return result;
        }

        /// <summary>
        /// Works in two passes: expired keys are collected while the map is being enumerated, then
        /// removed through RemoveProcessControl. Removing during enumeration would throw
        /// InvalidOperationException.
        /// </summary>
        private void Clear()
        {
            if (processControlMap == null || processControlMap.Count == 0)
                return;
            if (processControlMap.Values != null && processControlMap.Values.Count > 0)
            {
                List<string> removePcl = new List<string>();
                lock(processControlMap)
                {
                    foreach (AcsProcessControl value in processControlMap.Values)
                    {
                        if (value.IsTimeout())
                        {
                            //自动清除已经过久的device连接
                            removePcl.Add(value.CpeId);
                        }
                    }
                }
                if (removePcl.Count > 0)
                {
                    foreach (String pclKey in removePcl)
                    {
                        RemoveProcessControl(pclKey);
                    }
                }
            }
        }
        
        /// <summary>
        /// Falls back to the MAC when no key contains the CpeId; the second lookup skips the purge
        /// because the first one already ran it.
        /// </summary>
        public AcsProcessControl GetProcessControl(DeviceId devId)
        {
            try
            {
                AcsProcessControl pcl = GetProcessControl(devId.CpeId);
                if (pcl == null)
                {//CPE通过代理ACS访问ACS，此时DeviceID中没有CPE Id
                    pcl = GetProcessControl(devId.Mac, false);
                }
                return pcl;
            }
            catch (Exception ae)
            {
                Logger.Trace("ResponseEmptyDebug", "AcsProcessControlManager GetProcessControl 1 001" +
                    " Error: " + ae.Message +
                    Environment.NewLine + "［InnerException］" + ae.InnerException +
                    Environment.NewLine + "［Source］" + ae.Source +
                    Environment.NewLine + "［TargetSite］" + ae.TargetSite +
                    Environment.NewLine + "［StackTrace］" + ae.StackTrace, false, LogType.WARN);
                return null;
            }
        }

        /// <summary>
        /// Returns the first session whose key contains acsPclId as a substring, in dictionary
        /// order. For example, "00AA" matches a key "00AA11-X". A null acsPclId makes
        /// string.Contains throw; the exception is logged and null is returned.
        /// </summary>
        public AcsProcessControl GetProcessControl(String acsPclId, bool needClear = true)
        {
            if (needClear)
                Clear();
            if (processControlMap == null)
            {
                // A missing map is recreated empty, so the lookup finds nothing.
                processControlMap = new Dictionary<string, AcsProcessControl>();
                return null;
            }
            else
            {
                try
                {
                    AcsProcessControl pcl = null;
                    lock(processControlMap)
                    {
                        foreach (KeyValuePair<string, AcsProcessControl> pair in processControlMap)
                        {
                            if (pair.Key != null && pair.Key.Contains(acsPclId))
                            {
                                pcl = pair.Value;
                                break;
                            }
                        }
                    }
                    return pcl;
                }
                catch (Exception ae)
                {
                    Logger.Trace("ResponseEmptyDebug", "AcsProcessControlManager GetProcessControl 2 001" +
                        " Error: " + ae.Message +
                        Environment.NewLine + "［InnerException］" + ae.InnerException +
                        Environment.NewLine + "［Source］" + ae.Source +
                        Environment.NewLine + "［TargetSite］" + ae.TargetSite +
                        Environment.NewLine + "［StackTrace］" + ae.StackTrace, false, LogType.WARN);
                    return null;
                }
            }
        }
    }
}
