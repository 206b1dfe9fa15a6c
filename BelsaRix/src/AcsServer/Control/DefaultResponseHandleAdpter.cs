/*
 * Handles what a TR-069 device sends to the ACS and its replies to ACS requests, keeping device
 * records, cached parameter files and request status in step. The device MAC comes from the
 * AcsProcessControl given to SetAcsProcessControl, so that call must come before any handler that
 * reads Mac. An Inform clears the offline alert, binds the device to the request's owner or moves
 * it there, and records the device's connection-request addresses. Replies to ACS requests post a
 * final status to FollowStatus under their RequestId. GetParameterValues replies are merged into
 * per-MAC XML files. SetParameterValues outcomes either promote or delete the per-request cache
 * files. AfterHandle then wakes the task waiting on that RequestId.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

using BelsaRix.AcsServer.Model;
using BelsaRix.AcsServer.Struct;
using BelsaRix.Modules.FileIO;
using BelsaRix.Modules.Log;
using BelsaRix.AcsServer.Task;
using BelsaRix.Controllers;
using BelsaRix.Core;
using BelsaRix.Utils;
using MiraLin.Entity.Acs;
using BelsaRix.Modules.Auth;
using BelsaRix.Modules.ModelManagement;
using BelsaRix.Filters;
using MongoDB.Bson;

namespace BelsaRix.AcsServer.Control
{
    /// <summary>
    /// 默认回调处理模块。主要处理TR069 Rpc Inform请求和ACS主动发送的RPC请求方法的应答，
    /// </summary>
    public class DefaultResponseHandleAdpter : IResponseHandle
    {
        /// <summary>
        /// Parameter name whose empty value is filled in while GetParameterValues results are
        /// cached (see ParseGetParamValuesResMethod).
        /// </summary>
        private const string AUTH_PWD = "InternetGatewayDevice.ManagementServer.Password";
        /// <summary>
        /// Null until SetAcsProcessControl runs. Every handler that reads Mac from it throws
        /// NullReferenceException before then.
        /// </summary>
        private AcsProcessControl acsProcessControl = null;

        public AcsProcessControl GetAcsProcessControl()
        {
            return this.acsProcessControl;
        }

        /// <summary>
        /// Acts only when both the object name and the parameter key are non-blank and the name is
        /// one fixed path. It then passes the session MAC and the parameter key to
        /// EgsLogger.NewEgsLog.
        /// </summary>
        public void ParseAddObjectMethod(AddObject addObj)
        {
            string objName = addObj.ObjectName;
            string paramKey = addObj.ParameterKey;

            if (objName != null && objName.Trim().Length > 0 
                && paramKey != null && paramKey.Trim().Length > 0)
            {
                // Exact, case-sensitive comparison. Any other object path is ignored without
                // effect.
                if ("InternetGatewayDevice.X_VENDOR_SPECIFIC.DoorPhone.NewEgsLog" == objName)
                {
                    EgsLogger.NewEgsLog(this.acsProcessControl.Mac, paramKey);
                }
            }
        }
        
        /// <summary>
        /// The steps run in a fixed order: clear the offline alert, bind or transfer the device,
        /// then create or update the CPE record from the connection-request addresses found in the
        /// parameter list.
        /// </summary>
        public void ParseInformMethod(Inform inform)
        {
            // An Inform with no parameter list does nothing at all: no alert is cleared and no
            // binding happens.
            if (inform == null || inform.M_ParameterList == null || inform.M_ParameterList.ParameterValueList == null)
            {
                return;
            }

            // 取消设备离线告警
            if (OnlineChecker.Instance != null)
            {
                // The alert is keyed by the MAC in the Inform's DeviceId, while the CPE record
                // below is keyed by the session MAC from acsProcessControl.
                OnlineChecker.Instance.UnbindAlert(inform.M_DeviceId.Mac, MiraLin.Entity.Log.WarnType.OFFLINE);
            }

            // 设备绑定
            AddDeviceByTr069(inform);

            // 存储新发现CPE
            String cpeAddress = null;
            String udpConnReqAddress = null;
            // Each matching parameter overwrites the value before it, so if a name appears twice,
            // the last value wins.
            foreach (ParameterValueStruct param in inform.M_ParameterList.ParameterValueList)
            {
                if (param.Name == "InternetGatewayDevice.ManagementServer.ConnectionRequestURL")
                {
                    cpeAddress = System.Convert.ToString(param.Value);
                }
                else if (param.Name == "InternetGatewayDevice.ManagementServer.UDPConnectionRequestAddress")
                {
                    udpConnReqAddress = System.Convert.ToString(param.Value);
                }
            }

            // With neither address reported, the method stops here. The external report is
            // skipped, and no CPE record is created or updated.
            if (cpeAddress == null && udpConnReqAddress == null)
            {
                return;
            }

            // 上报设备信息供外部开发者对接
            if (Manage.Instance != null)
            {
                // This runs on every Inform that carries at least one address, before the stored
                // record is checked. Either address may be null here.
                Manage.Instance.DeviceAttackByHttp(
                    this.acsProcessControl.Mac, inform.M_DeviceId.ProductClass, cpeAddress, udpConnReqAddress);
            }

            string mac = this.acsProcessControl.Mac;
            CpeProxy proxy = new CpeProxy();
            // This is null when Manage.Instance is null, which sends control into the first-online
            // branch even for a known device.
            CpeEntity cpe = Manage.Instance?.GetCpeByMac(mac);

            if (cpe == null)
            {
                // 设备首次上线
                cpe = new CpeEntity();
                // The owner comes from the current HTTP request's Items. The "as string" cast
                // yields null when the entry is missing, and HttpContext.Current must be non-null
                // here.
                cpe.OwnerId = System.Web.HttpContext.Current.Items[HttpAuthorizeAttribute.OWNER_ID] as string;
                cpe.Mac = mac;
                cpe.CpeAddress = cpeAddress;
                cpe.UdpConnReqAddress = udpConnReqAddress;
                cpe.CreateTime = TimeUtil.CurrentTime;

                // The record is written to the store first and then added to the Manage cache. The
                // early return skips the change detection below.
                proxy.AddCpe(cpe);
                Manage.Instance?.NewCpe(cpe);
                return;
            }

            // 发现终端查询地址有变更
            bool anyUpdated = false;
            // A null address means it was not reported this time, so the stored value is kept. For
            // example, an Inform carrying only the UDP address leaves CpeAddress untouched.
            if (cpeAddress != null && cpeAddress != cpe.CpeAddress)
            {
                cpe.CpeAddress = cpeAddress;
                anyUpdated = true;
            }

            // A changed UDP address also clears any conflict recorded for this MAC in
            // Manage.Instance.ConflictCollection.
            if (udpConnReqAddress != null && udpConnReqAddress != cpe.UdpConnReqAddress)
            {
                cpe.UdpConnReqAddress = udpConnReqAddress;
                anyUpdated = true;

                // 冲突解除
                Manage.Instance?.ConflictCollection.UnbindConflict(mac);
            }

            // The record is written only when something changed, so an Inform with unchanged
            // addresses causes no store write.
            if (anyUpdated)
            {
                proxy.UpdateCpe(cpe);
            }
        }

        /// <summary>
        /// Must be called before any handler that reads this.acsProcessControl.Mac.
        /// </summary>
        public void SetAcsProcessControl(AcsProcessControl acsProcessControl)
        {
            this.acsProcessControl = acsProcessControl;
        }

        /// <summary>
        /// 解析前回调（暂用不到）
        /// </summary>
        /// <param name="method">解析后的ACS响应对象</param>
        /// <param name="attObj">ACS请求的关联对象</param>
        public void BeforeParse(AbstractMethod method, object attObj)
        {
        }

        /// <summary>
        /// 解析后回调（主要是信号通知）
        /// </summary>
        /// <param name="method">解析后的ACS响应对象</param>
        /// <param name="attObj">ACS请求的关联对象</param>
        public void AfterHandle(AbstractMethod method, object attObj)
        {
            // The response's RequestId is used as the task id. If no task is registered under it,
            // nothing is signalled.
            AcsProcessTaskManager acsProcess = AcsProcessTaskManager.GetInstance();
            AcsProcessTask acsProcessTask = acsProcess.GetProcessTaskByTaskId(method.RequestId);
            if (acsProcessTask != null)
            {
                // 子线程通知主线程收到数据包
                acsProcessTask.RevAndConfirmMethod(method);
            }
        }

        /// <summary>
        /// AddObject回调
        /// </summary>
        /// <param name="addObjectResp">AddObject应答对象</param>
        /// <param name="attObj">附加对象（通常是ACS请求对象,暂时用不到）</param>
        public void ParseAddObjectResMethod(AddObjectResponse addObjectResp, object attObj)
        {
        }

        /// <summary>
        /// DeleteObject回调
        /// </summary>
        /// <param name="delObjectResp">DeleteObject应答对象</param>
        /// <param name="attObj">附加对象（通常是ACS请求对象,暂时用不到）</param>
        public void ParseDelObjectResMethod(DeleteObjectResponse delObjectResp, object attObj)
        {
        }

        /// <summary>
        /// FactoryReset回调
        /// </summary>
        /// <param name="fRestLoadResp">FactoryReset应答对象</param>
        /// <param name="attObj">附加对象</param>
        public void ParseFactoryRestResMethod(FactoryResetResponse fRestLoadResp, object attObj)
        {
            // Records the final status "Done" together with the response, keyed by the request id.
            FollowStatus.GetInstance().AddFinalStatus(fRestLoadResp.RequestId, "Done", fRestLoadResp);
        }

        /// <summary>
        /// 处理其他方法的回调
        /// </summary>
        /// <param name="otherMethod">其他方法对象</param>
        /// <param name="attObj">附加对象</param>
        public void ParseOtherMethod(AbstractMethod otherMethod, object attObj)
        {
        }

        /// <summary>
        /// Fault回调
        /// </summary>
        /// <param name="faultMethod">Fault方法对象</param>
        /// <param name="attObj">附加对象</param>
        public void ParseFault(Fault faultMethod, object attObj)
        {
            // The fault code and fault string become the request's error status. The per-request
            // cache files for this MAC are then deleted, so no pending parameter copy survives a
            // failed request.
            string mac = this.acsProcessControl.Mac;
            FollowStatus.GetInstance().FinalStatusInError(faultMethod.RequestId, faultMethod.FaultStt.FaultCode,
                faultMethod.FaultStt.FaultString, faultMethod);

            RemoveCacheFile(mac, faultMethod.RequestId);
        }

        /// <summary>
        /// SetParameterAttributesResponse回调
        /// </summary>
        /// <param name="setParamAttrResp">SetParameterAttributes应答对象</param>
        /// <param name="attObj">附加对象</param>
        public void ParseSetParamAttrResMethod(SetParameterAttributesResponse setParamAttrResp, object attObj)
        {
        }

        /// <summary>
        /// UploadResponse回调
        /// </summary>
        /// <param name="uploadResp">Upload应答对象</param>
        /// <param name="attObj">附加对象</param>
        public void ParseUploadResMethod(UploadResponse uploadResp, object attObj)
        {
        }

        /// <summary>
        /// GetRPCMethodsResponse回调
        /// </summary>
        /// <param name="getRpcMethodsResp">GetRPCMethods应答对象</param>
        /// <param name="attObj">附加对象</param>
        public void ParseGetRPCResMethod(GetRPCMethodsResponse getRpcMethodsResp, object attObj)
        {
        }

        /// <summary>
        /// 处理TransferComplete回调
        /// </summary>
        /// <param name="tranfCmp">TransferComplete方法对象</param>
        public void ParseTranCmpMethod(TransferComplete tranfCmp)
        {
            // Only a fault code of 0 updates the logs. Any nonzero code leaves the download log
            // and the log record unchanged.
            int faultCode = tranfCmp.M_FaultStruct.FaultCode;
            if (faultCode == 0)
            {
                /* rpc:Download 应答结果在设备升级结束后有回报 */
                string mac = this.acsProcessControl.Mac;
                // The download log store is opened for the owner that DeviceUtil resolves from the
                // MAC.
                MiraLin.Entity.Log.DownloadLogProxy logProxy
                                    = new MiraLin.Entity.Log.DownloadLogProxy(DeviceUtil.GetOwnerIdByMac(mac));
                MiraLin.Entity.Log.DownloadLogEntity log = logProxy.GetDownloadLog(mac);
                // On success the download log is marked DV_UPG_DONE, completed and time-stamped,
                // then saved. After that, the general log record it points to through logId has
                // its Arguments rewritten.
                if (log != null)
                {
                    /* bugfix - 使用tranfCmp的结果判断升级状态
                     * 结果和报警追查记录回传一致 */
                    log.Result = "DV_UPG_DONE";
                    log.Completed = true;
                    log.ResponseTime = TimeUtil.CurrentTime;
                    logProxy.UpdateDownloadLog(log);

                    // 更新记录
                    MiraLin.Entity.Log.LogProxy rlogProxy = new MiraLin.Entity.Log.LogProxy(log.OwnerId);
                    MiraLin.Entity.Log.LogEntity rlog = rlogProxy.GetLog(log.logId);
                    if (rlog != null)
                    {
                        // For a MAC written as <mac>, Arguments becomes "<mac>,DV_UPG_DONE".
                        string arg = log.Mac + ",DV_UPG_DONE";
                        rlog.Arguments = arg;
                        rlogProxy.UpdateLog(rlog);
                    }
                }
            }
        }

        /// <summary>
        /// DownloadResponse回调
        /// </summary>
        /// <param name="downloadResp">Download应答对象</param>
        /// <param name="attObj">附加对象</param>
        public void ParseDownloadResMethod(DownloadResponse downloadResp, object attObj)
        {
            // Records "Done" for the request as soon as the device acknowledges the Download.
            FollowStatus.GetInstance().AddFinalStatus(downloadResp.RequestId, "Done", downloadResp);
        }

        /// <summary>
        /// 处理GetParameterValuesResponse回调
        /// </summary>
        /// <param name="getParamValuesResp">GetParameterValuesResponse对象</param>
        /// <param name="attObj">附加对象</param>
        public void ParseGetParamValuesResMethod(GetParameterValuesResponse getParamValuesResp, object attObj)
        {
            // A missing or empty parameter list is stored as error code 1, "CS_EMPTY_PARAM_VAL".
            // Otherwise the values are merged into a cache file chosen by the request's type, and
            // "Done" is recorded.
            string mac = this.acsProcessControl.Mac;
            if (getParamValuesResp == null || getParamValuesResp.M_ParameterList == null ||
                getParamValuesResp.M_ParameterList.ParameterValueList == null ||
                getParamValuesResp.M_ParameterList.ParameterValueList.Count == 0)
            {
                FollowStatus.GetInstance().FinalStatusInError(getParamValuesResp.RequestId,
                    1, "CS_EMPTY_PARAM_VAL", getParamValuesResp);
            }
            else
            {
                FileModel model = null;
                
                // The request type picks the target. "Detail" goes to the DetailValues folder and
                // "Favorite" to CpeParamValuesFavorite. "RtspAddr" writes no file. Any other
                // value, including null, falls to the CpeParamValues default.
                string ackType = FollowStatus.GetInstance().GetType(getParamValuesResp.RequestId);
                switch (ackType)
                {
                    case "Detail":
                        model = new FileModel(null, "DetailValues");
                        break;
                    case "Favorite":
                        model = new FileModel(null, "CpeParamValuesFavorite");
                        break;
                    case "RtspAddr":
                        // 固定场景：获取RTSP URL并入库
                        CpeProxy proxy = new CpeProxy();
                        CpeEntity cpe = Manage.Instance?.GetCpeByMac(mac);
                        // Only the first returned parameter is read, and it is taken as the RTSP
                        // URL.
                        String paraValue = (String)getParamValuesResp.M_ParameterList.ParameterValueList[0].Value;
                        // Values of 15 characters or fewer are ignored, so neither a new record
                        // nor an update happens. For example, a 20-character value passes the
                        // check.
                        if (paraValue != null && paraValue.Length > 15)
                        {
                            // With no known CPE, a record is created that holds only the owner,
                            // MAC, RTSP URL and creation time. It has no connection-request
                            // addresses.
                            if (cpe == null)
                            {
                                cpe = new CpeEntity();
                                cpe.OwnerId = System.Web.HttpContext.Current.Items[HttpAuthorizeAttribute.OWNER_ID] as string;
                                cpe.Mac = mac;
                                cpe.RtspUrl = paraValue;
                                cpe.CreateTime = TimeUtil.CurrentTime;

                                proxy.AddCpe(cpe);
                                Manage.Instance?.NewCpe(cpe);
                            }
                            else
                            {
                                // The store is written only when the URL actually differs from the
                                // saved one.
                                if (cpe.RtspUrl != paraValue)
                                {
                                    cpe.RtspUrl = paraValue;
                                    proxy.UpdateCpe(cpe);
                                }
                            }
                        }
                        break;
                    default:
                        model = new FileModel(null, "CpeParamValues");
                        break;
                }

                // The model is null only in the RtspAddr case, so that path skips file caching and
                // goes straight to the Done status.
                if (model != null)
                {
                    // The merge starts from the list already cached for this MAC, or from an empty
                    // list. The whole merged list is then rewritten to <mac>.xml.
                    ParameterValueStructList tmpParamVals = model.GetParamValuesByMac(mac);
                    if (tmpParamVals == null)
                        tmpParamVals = new ParameterValueStructList();
                    foreach (ParameterValueStruct pvS in getParamValuesResp.M_ParameterList.ParameterValueList)
                    {
                        ParameterValueStruct oldParamVal = null;
                        //先判断该节点是否已经设置过，是的话，覆盖
                        foreach (ParameterValueStruct doneVal in tmpParamVals)
                        {
                            if (pvS.Name == doneVal.Name)
                            {
                                oldParamVal = doneVal;
                                break;
                            }
                        }

                        if (oldParamVal != null)
                        {
                            tmpParamVals.Remove(oldParamVal);
                        }

                        // An empty password value is replaced by HttpAuthorizeAttribute.Encrypt of
                        // the owner's username, but only when both the owner id and the account
                        // resolve. Because pvS belongs to the response's own list, the status
                        // recorded below carries the replaced value too.
                        if (pvS.Name == AUTH_PWD)
                        {
                            if (pvS.Value == null || pvS.Value.ToString().Trim().Length == 0)
                            {
                                string ownerId = DeviceUtil.GetOwnerIdByMac(mac);
                                if (ownerId != null && ownerId.Trim().Length > 0)
                                {
                                    MiraLin.Entity.Account.AccountProxy proxyAccount
                                        = new MiraLin.Entity.Account.AccountProxy();
                                    MiraLin.Entity.Account.AccountEntity accountOwner = proxyAccount.GetAccountById(ownerId);
                                    if (accountOwner != null)
                                    {
                                        pvS.Value = HttpAuthorizeAttribute.Encrypt(accountOwner.Username);
                                    }
                                }
                            }
                        }

                        // A fresh entry is built from the name, value and type, with ReadWrite
                        // copied across, rather than adding the response's object itself.
                        oldParamVal = new ParameterValueStruct(pvS.Name,
                            pvS.Value, pvS.ValueType);

                        oldParamVal.ReadWrite = pvS.ReadWrite; //只有从CPE返回的参数才有读写权限

                        tmpParamVals.Add(oldParamVal);
                    }

                    //write value into file
                    model.StoreFile(mac + ".xml", tmpParamVals.Write());
                }

                // "Done" is recorded only after the file or CPE update has finished, and this
                // includes the RtspAddr path.
                FollowStatus.GetInstance().AddFinalStatus(getParamValuesResp.RequestId,
                    "Done", getParamValuesResp);
            }
        }

        /// <summary>
        /// Deletes the per-request copies, named by the MAC joined directly to the request id, from
        /// the favorite folder and the CpeParamValues folder. For example, MAC M1 and request R7
        /// give the name "M1R7".
        /// </summary>
        private void RemoveCacheFile(string mac, string requestId)
        {
            FileModel favModel = new FileModel(null, "CpeParamValuesFavorite");
            FileModel detailModel = new FileModel(null, "CpeParamValues");
            FileUtil.DeleteFile(favModel.GetFilePath(mac + requestId));
            FileUtil.DeleteFile(detailModel.GetFilePath(mac + requestId));
        }

        /// <summary>
        /// 处理GetParameterValuesResponse回调
        /// </summary>
        /// <param name="setParamValuesResp">SetParameterValuesResponse对象</param>
        /// <param name="attObj">附加对象</param>
        public void ParseSetParamValuesResMethod(SetParameterValuesResponse setParamValuesResp, object attObj)
        {
            // A status of 0 records "Done" and renames both per-request files to the MAC-only
            // name, then lets Manage rebind the device. Any other status records error code 1,
            // "CS_FAIL_SET_PARAM_VAL", and deletes those files.
            String mac = this.acsProcessControl.Mac;
            if (setParamValuesResp.Status == 0)
            {
                FollowStatus.GetInstance().AddFinalStatus(setParamValuesResp.RequestId,
                    "Done", setParamValuesResp);

                // 更新参数文件
                FileModel favModel = new FileModel(null, "CpeParamValuesFavorite");
                FileModel detailModel = new FileModel(null, "CpeParamValues");
                // The source name is the MAC followed by the request id, and the target name is
                // the MAC alone, in the same folder.
                FileUtil.RenameFile(favModel.GetFilePath(mac + setParamValuesResp.RequestId),
                    favModel.GetFilePath(mac));
                FileUtil.RenameFile(detailModel.GetFilePath(mac + setParamValuesResp.RequestId),
                    detailModel.GetFilePath(mac));

                // 换绑设备
                if(Manage.Instance != null)
                    Manage.Instance.ChangeDeviceByTr069(mac, setParamValuesResp);
            }
            else
            {
                FollowStatus.GetInstance().FinalStatusInError(setParamValuesResp.RequestId,
                    1, "CS_FAIL_SET_PARAM_VAL", setParamValuesResp);

                RemoveCacheFile(mac, setParamValuesResp.RequestId);
            }
        }

        /// <summary>
        /// 处理ParseGetParamNamesResponse回调
        /// </summary>
        /// <param name="getParamNamesResp">ParseGetParamNamesResponse对象</param>
        /// <param name="attObj">附加对象（暂时用不到）</param>
        public void ParseGetParamNamesResMethod(GetParameterNamesResponse getParamNamesResp, object attObj)
        {
            // A null or empty name list returns at once. Nothing is written to the CpeParamNames
            // folder and no status is posted.
            if (getParamNamesResp.ParameterList == null ||
                getParamNamesResp.ParameterList.Count == 0)
            {
                return;
            }

            string mac = this.acsProcessControl.Mac;
            FileModel model = new FileModel(null, "CpeParamNames");
            // Unlike parameter values, names are not merged: the whole returned list is written as
            // <mac>.xml.
            model.StoreFile(mac + ".xml", getParamNamesResp.ParameterList.Write());
        }

        /// <summary>
        /// 处理ParseGetParamAttrResponse回调
        /// </summary>
        /// <param name="getParamAttrResp">ParseGetParamAttrResponse对象</param>
        /// <param name="attObj">附加对象（暂时用不到）</param>
        public void ParseGetParamAttrResMethod(GetParameterAttributesResponse getParamAttrResp, object attObj)
        {
        }

        /// <summary>
        /// 处理RebootResponse回调
        /// </summary>
        /// <param name="rebootResp">RebootResponse对象</param>
        /// <param name="attObj">附加对象</param>
        public void ParseRebootResMethod(RebootResponse rebootResp, object attObj)
        {
            // Records "Done" for the request as soon as the Reboot is acknowledged.
            FollowStatus.GetInstance().AddFinalStatus(rebootResp.RequestId, "Done", rebootResp);
        }
        
        /// <summary>
        /// 添加设备，用于通过tr069发现新设备的场景
        /// </summary>
        /// <param name="inform"></param>
        private void AddDeviceByTr069(Inform inform)
        {
            // 校验输入
            if (inform == null)
                return;

            // A blank MAC skips binding entirely, but ParseInformMethod still goes on with its own
            // steps.
            String mac = inform.M_DeviceId.Mac;
            if (mac == null || mac.Trim().Length == 0)
                return;


            MiraLin.Entity.Device.DeviceProxy proxyDevice
                = new MiraLin.Entity.Device.DeviceProxy();
            // Without Manage.Instance this lookup is null, so the device is treated as new.
            MiraLin.Entity.Device.DeviceEntity device = Manage.Instance?.GetDeviceByMac(mac);
            if (device == null)
            {
                // 新设备直接绑定
                device = Inform2Device(inform);
                // Inform2Device returns null when the request has no owner id, and then nothing is
                // bound.
                if (device != null)
                {
                    AccountHandler handler = new AccountHandler();
                    int iNumbers = handler.GetValidDeviceNumber(device.OwnerId);
                    // A count of zero or less leaves the device unregistered. When registration
                    // happens, the order is: Manage cache first, then the store, then registration
                    // of any models not yet configured.
                    if (iNumbers > 0)
                    {
                        // 注册设备
                        Manage.Instance?.NewDevice(device);
                        proxyDevice.AddDevices(new List<MiraLin.Entity.Device.DeviceEntity>() { device });

                        // 机型未注册时注册机型
                        ModelRegister regModel = new ModelRegister();
                        List<string> lModels = regModel.GetUnconfigedModels(
                            new List<MiraLin.Entity.Device.DeviceEntity>() { device });
                        if (lModels != null && lModels.Count > 0)
                            regModel.AddUnconfigedModels(lModels);
                    }
                }
            }
            else
            {
                // 当前账户与设备所属账户不符时，自动将设备转入当前账户
                string ownerId = System.Web.HttpContext.Current.Items[HttpAuthorizeAttribute.OWNER_ID] as string;
                // A known device belonging to another owner is moved to the request's owner. A
                // missing owner id leaves it where it is.
                if (ownerId != null && ownerId != device.OwnerId)
                {
                    MiraLin.Utils.DeviceUtils deviceUtil = new MiraLin.Utils.DeviceUtils();
                    deviceUtil.TransferDevices(new List<MiraLin.Entity.Device.DeviceEntity>() { device },
                        device.OwnerId, ownerId);
                }
            }
        }

        /// <summary>
        /// 通过Inform信息创建Device对象
        /// </summary>
        /// <param name="inform"></param>
        /// <returns></returns>
        private MiraLin.Entity.Device.DeviceEntity Inform2Device(Inform inform)
        {
            if (inform == null)
                return null;

            // A device cannot be built without a non-blank owner id from the current request.
            string ownerId = System.Web.HttpContext.Current.Items[HttpAuthorizeAttribute.OWNER_ID] as string;
            if (ownerId == null || ownerId.Trim() == string.Empty)
                return null;

            MiraLin.Entity.Device.DeviceEntity device = new MiraLin.Entity.Device.DeviceEntity();
            device.OwnerId = ownerId;
            device.Mac = inform.M_DeviceId.Mac;
            device.Model = inform.M_DeviceId.ProductClass;
            device.Vendor = inform.M_DeviceId.Manufacturer;
            // The version is taken from SoftwareVersion. The IP is taken from any WAN IP or PPP
            // connection ExternalIPAddress, e.g.
            // InternetGatewayDevice.WANDevice.1.WANConnectionDevice.1.WANPPPConnection.1.ExternalIPAddress.
            // The pattern is anchored at both ends, and when several connections match, the last
            // one wins.
            foreach (ParameterValueStruct pvStru in inform.M_ParameterList.ParameterValueList)
            {
                if (pvStru.Name == "InternetGatewayDevice.DeviceInfo.SoftwareVersion")
                {
                    device.Version = System.Convert.ToString(pvStru.Value);
                }
                else if (pvStru.Name != null && Regex.IsMatch(pvStru.Name,
                    @"^InternetGatewayDevice\.WANDevice\.\d+\.WANConnectionDevice\.\d+\.WAN(IP|PPP)Connection\.\d+\.ExternalIPAddress$"))
                {
                    device.Ip = System.Convert.ToString(pvStru.Value);
                }
            }

            device.CreateTime = TimeUtil.CurrentTime;

            return device;
        }
    }
}
