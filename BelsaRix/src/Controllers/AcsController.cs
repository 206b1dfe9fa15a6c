/*
 * Acts as the server side of a CWMP (TR-069) session and also serves AJAX endpoints that queue
 * commands for devices. Device POSTs reach Index or Test. ProcessRequest splits the body into SOAP
 * messages, and DoParseCPEMethod turns each one into a method object, keeps the latest Inform in
 * the session and hands it to the device's AcsProcessControl. DoAcsMethods then writes whatever
 * that control has queued into the response. The browser-facing actions build methods, queue them
 * through AcsUtil.Acs2Device, register a Processing Status in FollowStatus under a fresh request
 * id and write an AjaxResponse as JSON. The Inform held in the session is what ties a later empty
 * POST to the right device.
 */
using BelsaRix.Modules.Log;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;
using System.Web.Mvc;
using System.Web;
using System.Net.Sockets;
using System.IO;
using System.Net;
using System.Xml;
using System.Text.RegularExpressions;
using BelsaRix.AcsServer;
using BelsaRix.AcsServer.Control;
using BelsaRix.AcsServer.Task;
using BelsaRix.AcsServer.Task.Test;
using BelsaRix.Filters;
using BelsaRix.AcsServer.Model;
using System.Diagnostics;
using BelsaRix.Config;
using BelsaRix.AcsServer.Struct;
using BelsaRix.Core;
using BelsaRix.Models;

namespace BelsaRix.Controllers
{
    [Url]
    [Initialize]
    public class AcsController : Controller
    {
        /// <summary>
        /// Session key for the most recent parsed Inform, so that later POSTs in the same HTTP
        /// session, empty ones included, can be tied back to their device.
        /// </summary>
        private const string LAST_INFORM = "lastInform";
        /// <summary>
        /// Set only by Test when the query contains type=. It switches an empty POST from the
        /// normal pending-work checks to starting a test task.
        /// </summary>
        private bool isTest = false;
        /// <summary>
        /// Text taken from the query after type=. ProcessRequest prefixes it with the test
        /// namespace to find the class of the task it creates.
        /// </summary>
        private string _testType = null;
        /// <summary>
        /// Both parsers are built fresh in Index on each request. DoParseCPEMethod gives the Inform
        /// parser the device's process control and hands the response parser to that control.
        /// </summary>
        InformParse _informParse = null;
        ResponseParse _responseParse = null;

        MiraLin.Entity.Device.DeviceProxy _deviceProxy = null;

        public AcsController()
        {
            _deviceProxy = new MiraLin.Entity.Device.DeviceProxy();
            
        }

        /// <summary>
        /// Entry point for CWMP traffic. The two parser fields must be set before ProcessRequest,
        /// because DoParseCPEMethod dereferences both of them whenever an Inform arrives.
        /// </summary>
        [HttpAuthorize]
        public void Index()
        {
            _informParse = new InformParse(new InformHandler());
            _responseParse = new ResponseParse(new DefaultResponseHandleAdpter());
            ProcessRequest();
        }

        /// <summary>
        /// Behaves like Index, but first looks for type= in the raw query. With ?type=Foo the test
        /// type becomes Foo and isTest becomes true. With no type= the request is handled exactly
        /// as in Index.
        /// </summary>
        [HttpAuthorize]
        public void Test() 
        {
            string query = Request.Url.Query;

            if (query != null)
            {
                int index = query.IndexOf("type=");

                if (index >= 0)
                {
                    try
                    {
                        // Takes everything after the marker to the end of the query string, so
                        // ?type=Foo&x=1 yields Foo&x=1 as the type name.
                        _testType = query.Substring(index + "type=".Length);
                        isTest = true;
                    }
                    catch
                    {
                        _testType = null;
                        isTest = false;
                    }
                }
            }

            Index();
        }

        /// <summary>
        /// Re-sends cached provisioning values to each selected device. Any MAC that is neither
        /// online nor accessible is skipped: its offline message is added to errMsg and AllDone is
        /// cleared. For every other MAC, the cached CpeParamValues entries are filtered to the
        /// names in that device's provision list. Only a non-empty result produces a
        /// SetParameterValues, a tracked Status and an operate log entry.
        /// </summary>
        [HttpPost]
        [Login]
        public void CpeReprovision(FormCollection formCol)
        {
            // The posted field is split on commas. The null-conditional leaves macs null when the
            // field is missing, and that case takes the 400 branch below.
            string[] macs = formCol["cpeMacs[]"]?.Split(',');
            AjaxResponse response = new AjaxResponse();
            response.Controller = "Cpe";
            response.Action = "Devices";

            if (macs != null && macs.Length != 0)
            {
                List<Status> statusList = new List<Status>();
                string errMsg = null;

                foreach (string mac in macs)
                {
                    // A device counts as reachable if either check succeeds, so it is skipped only
                    // when both fail.
                    if (!Utils.DeviceUtil.DeviceOnline(mac) && !AcsServer.AcsUtil.DeviceAccessible(mac))
                    {
                        response.AllDone = false;

                        // errMsg starts as null, so the br separator goes only between messages.
                        // Appending to null concatenates as empty, so the first message has no
                        // leading break.
                        if (errMsg != null)
                            errMsg += "<br/>";
                        errMsg += Modules.I18n.LangHelper.GetLangByKey(null, "DV_MSG_OFFLINE") + "[" + mac + "]";

                        continue;
                    }

                    Modules.FileIO.FileModel fileModelParamValues = new Modules.FileIO.FileModel(null, "CpeParamValues");
                    ParameterValueStructList paramList = fileModelParamValues.GetParamValuesByMac(mac);
                    ParameterValueStructList paramListTmp = new ParameterValueStructList();

                    List<string> provisionNames = AcsServer.AcsUtil.GetProvisionNames4Mac(mac);
                    // Keeps only cached values whose names appear in the device's provision name
                    // list. If either list is null or the name list is empty, paramListTmp stays
                    // empty and nothing is sent for this MAC.
                    if (paramList != null && provisionNames != null && provisionNames.Count > 0)
                        foreach (ParameterValueStruct paramVal in paramList)
                            if (provisionNames.Contains(paramVal.Name))
                                paramListTmp.Add(paramVal);

                    if (paramListTmp != null && paramListTmp.Count > 0)
                    {
                        // One request id per device ties together the queued method, the
                        // FollowStatus entry and the Status returned to the page.
                        string requestId = AcsServer.AcsUtil.GetRequestId(mac);

                        SetParameterValues setParamValMethod = new SetParameterValues();
                        setParamValMethod.M_ParameterList.AddParamValues(paramListTmp.ToList());
                        setParamValMethod.RequestId = requestId;

                        // Queues the method for the device under the session's PUser. The boolean
                        // result is not checked here, unlike in AcsRequest.
                        AcsServer.AcsUtil.Acs2Device(mac, new List<AbstractMethod>() { setParamValMethod }, (string)(Session["PUser"]));

                        Status status = new Status();
                        status.Mac = mac;
                        status.Key = requestId;
                        status.Type = "Default";
                        status.StatusCode = "Processing";
                        status.OwnerId = (string)(Session["UserId"]);
                        status.Action = "HM_ACT_REPROV";
                        // The serialized method is stored on the Status, so the tracker keeps a
                        // JSON copy of exactly what was queued.
                        status.Method = new JavaScriptSerializer().Serialize(setParamValMethod);

                        FollowStatus.GetInstance().AddStatus(requestId, status);
                        statusList.Add(status);

                        Modules.Log.OperateRecorder.AddLog((string)(Session["UserId"]), (string)(Session["User"]), "LG_MSG_REPROV", mac);
                    }
                }

                // The reply is 200 even when some devices were skipped. Whenever any MAC was
                // offline, the joined offline messages replace the done text, and AllDone is
                // false.
                response.StatusCode = 200;
                response.StatusList = statusList;
                response.Message = errMsg == null ? Modules.I18n.LangHelper.GetLangByKey(null, "DV_MSG_DONE_REPROV") : errMsg;
            }
            else
            {
                response.StatusCode = 400;
                response.Message = Modules.I18n.LangHelper.GetLangByKey(null, "DV_MSG_EMPTY_CPE");
            }

            Response.Write(response.String2Json());
        }

        /// <summary>
        /// Sets the door access parameter on one device, but only when its model template declares
        /// support_door_open as true. openCode is read with bool.Parse before the argument checks,
        /// so the field must be present and read as true or false.
        /// </summary>
        [HttpPost]
        [Login]
        public void OpenDoor(FormCollection formCol)
        {
            string mac = formCol["mac"];
            string model = formCol["model"];
            bool openCode = bool.Parse(formCol["openCode"]);
            AjaxResponse response = new AjaxResponse();

            if (mac == null || mac.Trim().Length == 0 || model == null || model.Trim().Length == 0)
            {
                response.StatusCode = 500;
                response.Message = Modules.I18n.LangHelper.GetLangByKey(null, "DV_MSG_LOSS_ARGS");

                Response.Write(response.String2Json());
                return;
            }

            if (!Utils.DeviceUtil.DeviceOnline(mac) && !AcsServer.AcsUtil.DeviceAccessible(mac))
            {
                response.StatusCode = 500;
                response.Message = Modules.I18n.LangHelper.GetLangByKey(null, "DV_MSG_OFFLINE") + "[" + mac + "]";

                Response.Write(response.String2Json());
                return;
            }

            // Reads the support_door_open node from the model's file under ProvisionUiTmps/Models.
            // A null value is treated as unsupported and gets the not-supported reply.
            string val = AcsUtil.GetNodeVal(new Modules.FileIO.FileModel(null, "ProvisionUiTmps/Models")
                                                .GetFilePath(model), "support_door_open");

            if (val != null && bool.Parse(val))
            {
                string requestId = AcsServer.AcsUtil.GetRequestId(mac);

                SetParameterValues setParamValMethod = new SetParameterValues();
                // An openCode of true sends 1 and false sends 0, typed as int, to the single
                // DoorPhone AccessController parameter.
                setParamValMethod.M_ParameterList.AddParamValues(new List<ParameterValueStruct>
                { new ParameterValueStruct("InternetGatewayDevice.X_VENDOR_SPECIFIC.DoorPhone.AccessController", openCode ? 1 : 0, "int") });
                setParamValMethod.RequestId = requestId;

                AcsServer.AcsUtil.Acs2Device(mac, new List<AbstractMethod>() { setParamValMethod }, (string)(Session["PUser"]));

                Status status = new Status();
                status.Key = requestId;
                status.Mac = mac;
                status.Type = "Default";
                status.OwnerId = (string)(Session["UserId"]);
                status.StatusCode = "Processing";
                status.Action = openCode ? "HM_ACT_DOOR_OPEN" : "HM_ACT_DOOR_CLOSE";
                status.Method = new JavaScriptSerializer().Serialize(setParamValMethod);

                // The Status is registered under the same request id the method carries, which is
                // how the tracker links them.
                FollowStatus.GetInstance().AddStatus(requestId, status);

                response.StatusCode = 200;
                // Unlike the batch actions, the single Status is returned serialized inside
                // Message, and StatusList is left unset.
                response.Message = new JavaScriptSerializer().Serialize(status);

                // The log entry records the device address from GetAddr4Device rather than the raw
                // MAC. The log key depends on openCode.
                if (openCode)
                    Modules.Log.OperateRecorder.AddLog((string)(Session["UserId"]), (string)(Session["User"]), "LG_MSG_DOOR_OPEN",
                        Utils.DeviceUtil.GetAddr4Device(mac));
                else
                    Modules.Log.OperateRecorder.AddLog((string)(Session["UserId"]), (string)(Session["User"]), "LG_MSG_DOOR_CLOSE",
                        Utils.DeviceUtil.GetAddr4Device(mac));
            }
            else
            {
                response.StatusCode = 500;
                response.Message = Modules.I18n.LangHelper.GetLangByKey(null, "DV_TIP_METHOD_NO_SUP");
            }

            Response.Write(response.String2Json());

        }


        /// <summary>
        /// Asks one device to upload a log file to this server. StatusCode starts at 500, so a
        /// blank or missing mac falls through to a 500 reply with no message.
        /// </summary>
        [HttpPost]
        [Login]
        public void EgsLogUpload(FormCollection formCol)
        {
            AjaxResponse response = new AjaxResponse();
            response.StatusCode = 500;

            string mac = formCol["mac"];
            string user = (string)(Session["User"]);
            string userId = (string)(Session["UserId"]);

            if (mac != null && mac.Trim().Length > 0)
            {
                if (!Utils.DeviceUtil.DeviceOnline(mac) && !AcsServer.AcsUtil.DeviceAccessible(mac))
                {
                    response.StatusCode = 500;
                    response.Message = Modules.I18n.LangHelper.GetLangByKey(null, "DV_MSG_OFFLINE") + "[" + mac + "]";

                    Response.Write(response.String2Json());
                    return;
                }

                string requestId = AcsServer.AcsUtil.GetRequestId(mac);
                Upload acsMethod = new Upload();
                acsMethod.CommandKey = "M Upload";
                acsMethod.FileType = "3 doorPhonelog";
                // The upload URL is built from the server's domain and port. It carries the
                // request id as the bare query string, the same key FollowStatus is given below.
                acsMethod.Url = "http://" + Modules.Network.NetworkUtil.GetDomain() + ":" + Modules.Network.NetworkUtil.GetServerPort()
                    + "/en-US/File/FreeUploadEgsLog?" + requestId;
                acsMethod.RequestId = requestId;

                AcsServer.AcsUtil.Acs2Device(mac, new List<AbstractMethod>() { acsMethod }, (string)(Session["PUser"]));

                Status status = new Status();
                status.Key = requestId;
                status.Mac = mac;
                status.Type = "Default";
                status.OwnerId = userId;
                status.StatusCode = "Processing";
                status.Action = "HM_ACT_UPLOAD_CARD";
                status.Method = new JavaScriptSerializer().Serialize(acsMethod);

                FollowStatus.GetInstance().AddStatus(requestId, status);

                Modules.Log.OperateRecorder.AddLog(userId, user, "LG_MSG_EGS_LOG_UP",
                    Utils.DeviceUtil.GetAddr4Device(mac));

                response.StatusCode = 200;
                response.Message = new JavaScriptSerializer().Serialize(status);
            }

            Response.Write(response.String2Json());
        }

        /// <summary>
        /// Follows the same flow as EgsLogUpload and differs only in FileType, the upload endpoint
        /// path and the log key. A blank mac again yields a 500 with no message.
        /// </summary>
        [HttpPost]
        [Login]
        public void CardsUpload(FormCollection formCol)
        {
            AjaxResponse response = new AjaxResponse();
            response.StatusCode = 500;

            string mac = formCol["mac"];
            string user = (string)(Session["User"]);
            string userId = (string)(Session["UserId"]);

            if (mac != null && mac.Trim().Length > 0)
            {
                if (!Utils.DeviceUtil.DeviceOnline(mac) && !AcsServer.AcsUtil.DeviceAccessible(mac))
                {
                    response.StatusCode = 500;
                    response.Message = Modules.I18n.LangHelper.GetLangByKey(null, "DV_MSG_OFFLINE") + "[" + mac + "]";

                    Response.Write(response.String2Json());
                    return;
                }

                string requestId = AcsServer.AcsUtil.GetRequestId(mac);
                Upload acsMethod = new Upload();
                acsMethod.CommandKey = "M Upload";
                acsMethod.FileType = "4 Vendor access list File";
                acsMethod.Url = "http://" + Modules.Network.NetworkUtil.GetDomain() + ":" + Modules.Network.NetworkUtil.GetServerPort()
                    + "/en-US/File/FreeUploadCards?" + requestId;
                acsMethod.RequestId = requestId;

                AcsServer.AcsUtil.Acs2Device(mac, new List<AbstractMethod>() { acsMethod }, (string)(Session["PUser"]));

                Status status = new Status();
                status.Key = requestId;
                status.Mac = mac;
                status.Type = "Default";
                status.OwnerId = userId;
                status.StatusCode = "Processing";
                status.Action = "HM_ACT_UPLOAD_CARD";
                status.Method = new JavaScriptSerializer().Serialize(acsMethod);

                FollowStatus.GetInstance().AddStatus(requestId, status);

                Modules.Log.OperateRecorder.AddLog(userId, user, "UC_MSG_CARD_SYNC",
                    Utils.DeviceUtil.GetAddr4Device(mac));

                response.StatusCode = 200;
                response.Message = new JavaScriptSerializer().Serialize(status);
            }

            Response.Write(response.String2Json());
        }

        /// <summary>
        /// Returns how to view a device's camera. The model template must declare support_video
        /// true, and the device must be on a reachable network. A cached RTSP URL is wrapped with
        /// the user's first stream relay settings and returned at once. Otherwise a
        /// GetParameterValues for IPCameraUrl is queued, and a list holding one Status is returned
        /// instead.
        /// </summary>
        [HttpPost]
        [Login]
        public void GetRtspAddr(FormCollection formCol)
        {
            string mac = formCol["mac"];
            string model = formCol["model"];
            AjaxResponse response = new AjaxResponse();

            if (mac == null || mac.Trim().Length == 0 || model == null || model.Trim().Length == 0)
            {
                response.StatusCode = 500;
                response.Message = Modules.I18n.LangHelper.GetLangByKey(null, "DV_MSG_LOSS_ARGS");

                Response.Write(response.String2Json());
                return;
            }

            string support_video = AcsUtil.GetNodeVal(new Modules.FileIO.FileModel(null, "ProvisionUiTmps/Models")
                                                      .GetFilePath(model), "support_video");
            string serverIp = Modules.Network.NetworkUtil.GetServerIp();
            var device = Core.Manage.Instance?.GetDeviceByMac(mac);
            // localNet defaults to true, so the network check is skipped whenever the device
            // record, its IP or the server IP is unknown.
            bool localNet = true;

            if (device != null && device.Ip != null && device.Ip.Trim().Length > 0 &&
                serverIp != null && serverIp.Trim().Length > 0)
            {
                // Passes if the device IP answers directly or if it shares a LAN with the server.
                // IPAddress.Parse throws on a stored address that is not a valid IP.
                localNet = Modules.Network.NetworkUtil.IPAccessible(device.Ip)
                            || Modules.Network.NetworkUtil.IsSameLanNet(IPAddress.Parse(device.Ip), IPAddress.Parse(serverIp));
            }

            if (support_video != null && bool.Parse(support_video) && localNet)
            {
                response.StatusCode = 200;

                // A cached URL is answered without contacting the device, so the online check
                // below applies only when the device has to be asked.
                string rtspUrl = GetRtspUrl(mac);
                if (rtspUrl != null)
                {
                    // When the user has no relay configuration, GetStreamAddr returns null and the
                    // reply is 200 with a null Message.
                    response.Message = GetStreamAddr(rtspUrl);
                }
                else
                {
                    if (!Utils.DeviceUtil.DeviceOnline(mac) && !AcsServer.AcsUtil.DeviceAccessible(mac))
                    {
                        response.StatusCode = 500;
                        response.Message = Modules.I18n.LangHelper.GetLangByKey(null, "DV_MSG_OFFLINE") + "[" + mac + "]";

                        Response.Write(response.String2Json());
                        return;
                    }

                    string requestId = AcsServer.AcsUtil.GetRequestId(mac);
                    GetParameterValues getParamValMethod = new GetParameterValues();

                    getParamValMethod.ParameterNames =
                        new List<string>() { "InternetGatewayDevice.X_VENDOR_SPECIFIC.DoorPhone.IPCameraUrl" };
                    getParamValMethod.RequestId = requestId;

                    AcsServer.AcsUtil.Acs2Device(mac, new List<AbstractMethod>() { getParamValMethod }, (string)(Session["PUser"]));

                    List<Status> statuses = new List<Status>();

                    Status status = new Status();
                    status.Mac = mac;
                    status.Key = requestId;
                    // Type is RtspAddr here, which sets this Status apart from the Default ones
                    // the other actions register.
                    status.Type = "RtspAddr";
                    status.OwnerId = (string)(Session["UserId"]);
                    status.StatusCode = "Processing";
                    status.Action = "HM_ACT_VIEW_CAM";
                    status.Method = new JavaScriptSerializer().Serialize(getParamValMethod);

                    statuses.Add(status);
                    // Message holds a serialized list of one Status here, whereas OpenDoor
                    // serializes the single Status on its own.
                    response.Message = new JavaScriptSerializer().Serialize(statuses);

                    FollowStatus.GetInstance().AddStatus(requestId, status);
                }

                // Logged in both sub-branches, including when the URL came from the cache and
                // nothing was sent to the device.
                Modules.Log.OperateRecorder.AddLog((string)(Session["UserId"]), (string)(Session["User"]), "LG_MSG_CAM_PREV",
                    Utils.DeviceUtil.GetAddr4Device(mac));
            }
            else
            {
                response.StatusCode = 500;
                response.Message = Modules.I18n.LangHelper.GetLangByKey(null, "DV_TIP_METHOD_NO_SUP");
            }

            Response.Write(response.String2Json());
        }


        /// <summary>
        /// Runs a batch of operations from a JSON body: a list of devices, each with its own list
        /// of methods. For each reachable device, every method gets its own request id and Status.
        /// The built methods are sent in a single Acs2Device call. An empty body, or one without a
        /// request list, leaves the 400 reply.
        /// </summary>
        [HttpPost]
        [Login]
        public void AcsRequest()
        {
            string json = null;
            using (StreamReader sr = new StreamReader(Request.InputStream))
            {
                json = sr.ReadToEnd();
            }

            AjaxResponse response = new AjaxResponse();
            response.StatusCode = 400;
            response.Controller = "Cpe";
            response.Action = "Devices";

            if (json != null && json.Length > 0)
            {
                AcsRequestList bean = Newtonsoft.Json.JsonConvert.DeserializeObject<AcsRequestList>(json);

                if (bean != null && bean.AcsRequestBeanList != null)
                {
                    List<Status> statusList = new List<Status>();
                    string errMsg = null;

                    foreach (AcsRequestBean bean_ in bean.AcsRequestBeanList)
                    {
                        string mac = bean_.Mac;

                        // Offline devices are reported the same way as in CpeReprovision. They are
                        // skipped with no Status added.
                        if (!Utils.DeviceUtil.DeviceOnline(mac) && !AcsServer.AcsUtil.DeviceAccessible(mac))
                        {
                            response.AllDone = false;

                            if (errMsg != null)
                                errMsg += "<br/>";
                            errMsg += Modules.I18n.LangHelper.GetLangByKey(null, "DV_MSG_OFFLINE") + "[" + mac + "]";

                            continue;
                        }

                        List<AbstractMethod> methodList = new List<AbstractMethod>();

                        // Every method adds its Status to the returned list, including names that
                        // fall to default, which have no Action. Only recognized names add a
                        // method to send.
                        foreach (AcsMethod method in bean_.AcsMethods)
                        {
                            string requestId = AcsServer.AcsUtil.GetRequestId(mac);
                            Status status = new Status();
                            status.Key = requestId;
                            status.Mac = mac;
                            status.Type = "Default";
                            status.OwnerId = (string)(Session["UserId"]);
                            status.StatusCode = "Processing";

                            switch (method.Method)
                            {
                                case "Download":
                                    DownloadMethod downloadMethod = Newtonsoft.Json.JsonConvert.DeserializeObject<DownloadMethod>
                                        ((Convert.ToString(method.Params)));

                                    // Backslashes become slashes so the path works both as a URL
                                    // part and, appended to the application path, as a file path.
                                    // For files\fw.bin the URL part is files/fw.bin and the file
                                    // name is fw.bin.
                                    string originalFileUrl = downloadMethod.Url.Replace('\\', '/');
                                    string fileName = Path.GetFileName(originalFileUrl);
                                    string fileNameEncoded = HttpUtility.UrlEncode(fileName);
                                    string appPath = HttpRuntime.AppDomainAppPath.ToString();
                                    // GetFullPath resolves any .. segments, so the containment
                                    // check below sees the real target.
                                    string localFilePath = Path.GetFullPath(appPath + originalFileUrl);

                                    // A file that resolves outside the application folder is
                                    // refused. Its Status is marked Error and still returned, but
                                    // nothing is queued, tracked or logged for it.
                                    if (!IsInsideFolder(localFilePath, appPath))
                                    {
                                        status.StatusCode = "Error";
                                        break;
                                    }

                                    // The device is given a File/Get URL on this server in which
                                    // the file name part is URL-encoded. The encoded name is also
                                    // used as the target file name.
                                    Download acsMethod = new Download(downloadMethod.CommandKey, "http://" + Modules.Network.NetworkUtil.GetDomain() + ":" + Modules.Network.NetworkUtil.GetServerPort()
                                    + "/en-US/File/Get?file=" + originalFileUrl.Replace(fileName, fileNameEncoded), downloadMethod.FileType);
                                    // FileInfo.Length throws if the file does not exist, so the
                                    // path must name a real file under the application folder.
                                    acsMethod.FileSize = new FileInfo(localFilePath).Length;
                                    acsMethod.TargetFileName = fileNameEncoded;
                                    acsMethod.RequestId = requestId;
                                    methodList.Add(acsMethod);

                                    status.Action = "HM_ACT_DOWNLOAD";
                                    status.Method = new JavaScriptSerializer().Serialize(acsMethod);
                                    FollowStatus.GetInstance().AddStatus(requestId, status);
                                    // The log entry and its download detail are written at queue
                                    // time with the DV_UPG_FAIL result. The detail carries this
                                    // request id and MAC.
                                    string desc = mac + ",DV_UPG_FAIL";
                                    MiraLin.Entity.Log.LogEntity log = Modules.Log.OperateRecorder.AddLogEx((string)(Session["UserId"]), (string)(Session["User"]), "LG_MSG_DEV_UPG",
                                        desc);
                                    // When AddLogEx returns null, no download detail row is
                                    // stored.
                                    if (log != null)
                                    {
                                        MiraLin.Entity.Log.DownloadLogEntity logDetail = new MiraLin.Entity.Log.DownloadLogEntity();
                                        logDetail.CreateTime = log.CreateTime;
                                        logDetail.OwnerId = log.OwnerId;
                                        logDetail.logId = log.Id.ToString();
                                        logDetail.Result = "DV_UPG_FAIL";
                                        logDetail.RequestId = requestId;
                                        logDetail.Mac = mac;

                                        MiraLin.Entity.Log.DownloadLogProxy prox = new MiraLin.Entity.Log.DownloadLogProxy((string)(Session["UserId"]));
                                        prox.AddDownloadLogs(new List<MiraLin.Entity.Log.DownloadLogEntity> { logDetail });
                                    }
                                    break;
                                case "GetParameterValues":
                                    List<string> paramNames = new List<string>();
                                    List<GetParameterValuesMethod> paramVals =
                                        Newtonsoft.Json.JsonConvert.DeserializeObject<List<GetParameterValuesMethod>>
                                        (Convert.ToString(method.Params));

                                    // Only the Name of each posted entry is used. Any other fields
                                    // are ignored.
                                    foreach (GetParameterValuesMethod paramVal in paramVals)
                                        paramNames.Add(paramVal.Name);

                                    GetParameterValues getParamValMethod = new GetParameterValues();
                                    getParamValMethod.ParameterNames = paramNames;
                                    getParamValMethod.RequestId = requestId;
                                    methodList.Add(getParamValMethod);

                                    status.Action = "HM_ACT_PARAMVAL_GET";
                                    status.Method = new JavaScriptSerializer().Serialize(getParamValMethod);

                                    // A parameter read is registered in FollowStatus only for
                                    // Favorite or Detail requests, with Favorite taking
                                    // precedence. Otherwise its Status is returned to the page but
                                    // not tracked.
                                    if (bean_.Favorite || bean_.IsDetail)
                                    {
                                        status.Type = bean_.Favorite ? "Favorite" : "Detail";
                                        FollowStatus.GetInstance().AddStatus(requestId, status);
                                    }

                                    Modules.Log.OperateRecorder.AddLog((string)(Session["UserId"]), (string)(Session["User"]), "LG_MSG_DEV_PARAM_GET",
                                        mac);
                                    break;
                                case "SetParameterValues":
                                    ParameterValueStructList paramValList = new ParameterValueStructList();

                                    List<SetParameterValuesMethod> paramListTmp =
                                        Newtonsoft.Json.JsonConvert.DeserializeObject<List<SetParameterValuesMethod>>
                                        (Convert.ToString(method.Params));

                                    foreach (SetParameterValuesMethod v in paramListTmp)
                                    {
                                        ParameterValueStruct paramVal =
                                            new ParameterValueStruct(v.Name, v.Value, v.ValueType);
                                        paramValList.Add(paramVal);
                                    }

                                    // Values are merged into the per-MAC caches before sending.
                                    // CpeParamValues always gets existing names updated and new
                                    // names added. CpeParamValuesFavorite gets existing names
                                    // updated, and new names added only for favorite requests.
                                    CacheSetParamVal(mac, new Modules.FileIO.FileModel(null, "CpeParamValues"), requestId, true,
                                        paramValList);
                                    CacheSetParamVal(mac, new Modules.FileIO.FileModel(null, "CpeParamValuesFavorite"), requestId,
                                        bean_.Favorite, paramValList);

                                    SetParameterValues setParamValMethod = new SetParameterValues();
                                    setParamValMethod.M_ParameterList.AddParamValues(paramValList.ToList());
                                    setParamValMethod.RequestId = requestId;
                                    methodList.Add(setParamValMethod);

                                    // A favorite write keeps Type Favorite. Every other write
                                    // stays Default, and all writes are tracked.
                                    if (bean_.Favorite)
                                        status.Type = "Favorite";

                                    status.Action = "HM_ACT_PARAMVAL_SET";
                                    status.Method = new JavaScriptSerializer().Serialize(setParamValMethod);
                                    FollowStatus.GetInstance().AddStatus(requestId, status);

                                    Modules.Log.OperateRecorder.AddLog((string)(Session["UserId"]), (string)(Session["User"]), "LG_MSG_DEV_PARAM_SET",
                                        mac);
                                    break;
                                case "Reboot":
                                    Reboot rebootMethod = new Reboot();
                                    rebootMethod.RequestId = requestId;
                                    methodList.Add(rebootMethod);

                                    status.Action = "HM_ACT_REBOOT";
                                    status.Method = new JavaScriptSerializer().Serialize(rebootMethod);
                                    FollowStatus.GetInstance().AddStatus(requestId, status);

                                    Modules.Log.OperateRecorder.AddLog((string)(Session["UserId"]), (string)(Session["User"]), "LG_MSG_DEV_REB",
                                        mac);
                                    break;
                                case "FactoryReset":
                                    FactoryReset resetMethod = new FactoryReset();
                                    resetMethod.RequestId = requestId;
                                    methodList.Add(resetMethod);

                                    status.Action = "DV_RESET";
                                    status.Method = new JavaScriptSerializer().Serialize(resetMethod);
                                    FollowStatus.GetInstance().AddStatus(requestId, status);

                                    Modules.Log.OperateRecorder.AddLog((string)(Session["UserId"]), (string)(Session["User"]), "LG_MSG_DEV_RESET",
                                        mac);
                                    break;
                                default:
                                    break;
                            }

                            statusList.Add(status);
                        }

                        // All of one device's methods go out in one call. statusList spans every
                        // device, so the MAC test limits the Error marking to this device's
                        // entries.
                        if (!AcsServer.AcsUtil.Acs2Device(mac, methodList, (string)(Session["PUser"])))
                            foreach (Status status in statusList)
                                if (status.Mac == mac)
                                    status.StatusCode = "Error";
                    }

                    // Reaching here gives 200 even if every device was offline or failed. The
                    // message and the per-Status codes carry the details.
                    response.StatusCode = 200;
                    response.Message = errMsg == null ? Modules.I18n.LangHelper.GetLangByKey(null, "DV_MSG_DONE_OP") : errMsg;
                    response.StatusList = statusList;
                }
            }

            Response.Write(response.String2Json());
        }

#region private
        /// <summary>
        /// Compares full paths by prefix, ignoring case. The separator is appended so a sibling
        /// folder whose name starts the same way does not match. For example, with C:\app the root
        /// is C:\app\, so C:\app2\x fails while C:\app\files\x passes. The folder path itself also
        /// fails.
        /// </summary>
        private static bool IsInsideFolder(string fullPath, string folder)
        {
            string root = Path.GetFullPath(folder);
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
                root += Path.DirectorySeparatorChar;

            return fullPath.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns the RTSP URL stored on the CPE record. Returns null when the manager instance or
        /// the record is missing.
        /// </summary>
        private string GetRtspUrl(string mac)
        {
            MiraLin.Entity.Acs.CpeEntity entity = Core.Manage.Instance?.GetCpeByMac(mac);
            if (entity != null)
                return entity.RtspUrl;

            return null;
        }

        /// <summary>
        /// Builds a JSON object with WS_SRV, WS_PORT and RTSP_URL from the session user's first
        /// relay configuration. The loop stops after one entry, and an empty list leaves the result
        /// null.
        /// </summary>
        private string GetStreamAddr(string rtspUrl)
        {
            string streamAddr = null;
            MountManagement.RenviraClient.RenviraClientConfigList cfgList = MountManagement.RenviraClient.RenviraClientUtil.GetUserFlmCfgList((string)Session["User"]);

            foreach (MountManagement.RenviraClient.FlmConfig cfg in cfgList)
            {
                Dictionary<string, string> tmp = new Dictionary<string, string>();
                tmp.Add("WS_SRV", cfg.WebSocketSrv);
                tmp.Add("WS_PORT", cfg.WebSocketPort.ToString());
                tmp.Add("RTSP_URL", rtspUrl);
                streamAddr = new JavaScriptSerializer().Serialize(tmp);

                break;
            }

            return streamAddr;
        }

        /// <summary>
        /// Merges new values into the MAC's cached list by name. Matching entries get the new
        /// value, and unmatched ones are appended only when addNotExist is true. For a cache of A=1
        /// and new values A=2, B=3, the result is A=2, B=3 with adding and A=2 without. The merged
        /// list is stored under the MAC plus the request id.
        /// </summary>
        private void CacheSetParamVal(string mac, Modules.FileIO.FileModel fileModel, string cacheId, bool addNotExist, ParameterValueStructList paramValList)
        {
            ParameterValueStructList list = fileModel.GetParamValuesByMac(mac);
            // A MAC with no cache starts from an empty list. With addNotExist false nothing is
            // added to it, yet an empty list is still stored.
            if (list == null) list = new ParameterValueStructList();

            foreach (ParameterValueStruct paramVal in paramValList)
            {
                bool existed = false;
                foreach (ParameterValueStruct par in list)
                {
                    if (par.Name == paramVal.Name)
                    {
                        // Only the first cached entry with a matching name is updated.
                        par.Value = paramVal.Value;
                        existed = true;
                        break;
                    }
                }

                if (!existed && addNotExist)
                    list.Add(paramVal);
            }

            fileModel.StoreFile(mac + cacheId + ".xml", list.Write());
        }

        /// <summary>
        /// Handles both kinds of CWMP POST. A body is split into SOAP messages that are dispatched
        /// in order, with the latest Inform threaded through them. A zero-length POST means the
        /// device has nothing more to send. The session's stored Inform then identifies the device,
        /// a test task or the pending-work checks run, and queued methods are written back. Without
        /// a stored Inform, an empty POST gets no body.
        /// </summary>
        private void ProcessRequest()
        {
            // The XML content type is set before anything is written, whichever branch runs.
            Response.ContentType = "text/xml;charset=UTF-8";
            Inform lastInform = null;
            object obj = Session[LAST_INFORM];

            if (obj != null)
            {
                // The cast relies on only an Inform ever being stored under this key, which is all
                // DoParseCPEMethod stores there.
                lastInform = (Inform)obj;
            }

            if (Request.ContentLength == 0)
            {
                if (lastInform != null)
                {
                    if (isTest)
                    {
                        /////////////////////////////////////////////////////
                        // test                                            //
                        /////////////////////////////////////////////////////
                        AcsProcessTaskManager manager = AcsProcessTaskManager.GetInstance();
                        try
                        {
                            // Task keys are the MAC plus a request number, so the device's task is found by its MAC.
                            AcsProcessTask task = manager.processTaskMap.Values.FirstOrDefault(
                                                        t => t.Key.Contains(lastInform.M_DeviceId.Mac));
                            // A test task is created only when none matches the MAC, and an
                            // existing one is restarted only when it is not already playing. Any
                            // exception is swallowed by the empty catch, and DoAcsMethods still
                            // runs afterwards.
                            if (task == null || (task != null && !task.IsPlaying))
                            {
                                if (task == null)
                                {
                                    // The class is looked up in the test namespace. An unknown
                                    // name gives a null type, and CreateInstance then throws into
                                    // the empty catch.
                                    Type type = Type.GetType("BelsaRix.AcsServer.Task.Test." + _testType);
                                    // The test tasks take the device's MAC.
                                    task = (AcsProcessTask)Activator.CreateInstance(type, lastInform.M_DeviceId.Mac);
                                    // The key is set to the bare MAC, which the Contains lookup
                                    // above matches on later empty POSTs.
                                    task.SetKey(
                                        lastInform.M_DeviceId.Mac);
                                    manager.AddProcessTask(task);
                                }

                                task.StartTask();
                            }
                        }
                        catch { }
                    }
                    else
                    {
                        /////////////////////////////////////////////////////
                        // If no prms value in fmod, update them.          //
                        /////////////////////////////////////////////////////
                        Modules.FileIO.FileModel iniFileModel = new Modules.FileIO.FileModel(null, "CpeParamValues");
                        ParameterValueStructList paramList = iniFileModel.GetParamValuesByMac(lastInform.M_DeviceId.Mac);

                        // When nothing is cached for this MAC, a read of all its provision names
                        // is queued on the existing process control. With no control, nothing is
                        // queued.
                        if (paramList == null || paramList.Count == 0)
                        {
                            AcsProcessControl pctrl = AcsProcessControlManager.GetInstance().GetProcessControl(lastInform.M_DeviceId);

                            if (pctrl != null)
                            {
                                GetParameterValues getParamValMethod = new GetParameterValues();
                                getParamValMethod.ParameterNames = AcsServer.AcsUtil.GetProvisionNames4Mac(lastInform.M_DeviceId.Mac);
                                // This uses the control's own request id rather than
                                // AcsUtil.GetRequestId, and no FollowStatus entry is made for it.
                                getParamValMethod.RequestId = pctrl.GetRequestId(lastInform.M_DeviceId.Mac);
                                pctrl.AddAcsRequestMethod(getParamValMethod);
                            }
                        }
                        /////////////////////////////////////////////////////
                        // Check if any provision left to be handled        //
                        /////////////////////////////////////////////////////
                        new Modules.Provision.ProvisionSettings().ProvisionCheck(lastInform.M_DeviceId.Mac);
                        /////////////////////////////////////////////////////
                        // Check if unhandled card tasks left                //
                        /////////////////////////////////////////////////////
                        Modules.CardManagement.CardPendingTaskHandler.PendingTaskCheck(lastInform.M_DeviceId.Mac);

                        ////////////////////////////////////////////////////
                        // Check if any passive rules applied             //
                        ////////////////////////////////////////////////////
                        Modules.Rule.RuleServer.Instance?.FiltPassiveRule(lastInform.M_DeviceId.Mac);
                    }
                    // Runs on both the test and the normal path, after the checks above, so that
                    // anything queued by then can go out in this reply.
                    DoAcsMethods(lastInform);
                }
            }
            else
            {
                /////////////////////////////////////////////////////
                // Parse the informs and their responses from input stream
                /////////////////////////////////////////////////////
                StreamReader requestStream = new StreamReader(Request.InputStream);
                // Each call may replace lastInform, so an Inform earlier in the body lets later
                // responses in the same body reach its device.
                SoapMessageModel[] soapMessages = ParseInputStream2SoapMsgs(requestStream);

                foreach (SoapMessageModel soapMessage in soapMessages)
                {
                    lastInform = DoParseCPEMethod(lastInform, soapMessage);
                }
                // Called once after all messages, with the Inform left by the last one. If that
                // Inform is null, DoAcsMethods only writes a trace.
                DoAcsMethods(lastInform);
            }
        }


        /// <summary>
        /// Finds the process control for the Inform's device, lets it write its queued methods to
        /// the response, then flushes. A null Inform or an unknown device only writes a debug trace
        /// and leaves the body empty.
        /// </summary>
        private void DoAcsMethods(Inform lastInform)
        {
            if (lastInform == null)
            {
                Logger.Trace("ResponseEmptyDebug","AcsController DoAcsMethods 001",LogType.DEBUG);
                return;
            }

            AcsProcessControl pctrl = AcsProcessControlManager.GetInstance().GetProcessControl(lastInform.M_DeviceId);

            if (pctrl != null)
            {
                pctrl.DoAcsMethods(Response);
                Response.OutputStream.Flush();
            }else
                Logger.Trace("ResponseEmptyDebug", "AcsController DoAcsMethods 002",LogType.DEBUG);
        }

        /// <summary>
        /// Splits a body that may hold several XML documents on each xml declaration, adding one
        /// first when the body has none. Text before the first declaration is dropped. A piece that
        /// fails to load is traced and skipped, so the array can be shorter than the number of
        /// declarations, or empty.
        /// </summary>
        private SoapMessageModel[] ParseInputStream2SoapMsgs(StreamReader streamReader)
        {

            string docStr = streamReader.ReadToEnd();

            int flag = docStr.IndexOf("<?xml");
            if (flag < 0)
            {
                // For a body of only <a/>, the prefix is added and the split yields an empty first
                // piece plus one document, so one SOAP message results.
                docStr = "<?xml version=\"1.0\" encoding=\"utf-8\"?>" + docStr;
            }

            string[] splits = Regex.Split(docStr, "\\<\\?xml", RegexOptions.None);
            int len = splits.Length - 1;
            LinkedList<SoapMessageModel> docList = new LinkedList<SoapMessageModel>();
            for (int i = 0; i < len; i++)
            {
                // Regex.Split removes the delimiter, so it is put back on each piece before
                // parsing.
                string xm = "<?xml" + splits[i + 1];
                XmlDocument xmlDoc = new XmlDocument();
                try
                {
                    xmlDoc.LoadXml(xm);
                    docList.AddLast(new SoapMessageModel(xmlDoc));
                }
                catch (Exception e)
                {
                    Logger.Trace("ResponseEmptyDebug", "AcsController ParseInputStream2SoapMsgs 001, xml: "+xm+", Error: " + e.Message + Environment.NewLine
                        + "［InnerException］" + e.InnerException + Environment.NewLine
                        + "［Source］" + e.Source + Environment.NewLine
                        + "［TargetSite］" + e.TargetSite + Environment.NewLine
                        + "［StackTrace］" + e.StackTrace, LogType.DEBUG);
                }
            }
            return docList.ToArray();
        }

        /// <summary>
        /// Turns one SOAP message into a method object named after its request element and routes
        /// it. An Inform replaces the one in the session, gets or creates its device's control,
        /// passes through the Inform parser and is confirmed. Any other method is confirmed only if
        /// a current Inform has a control. Returns the Inform now in effect, or null on failure,
        /// and the caller carries that null into later messages.
        /// </summary>
        private Inform DoParseCPEMethod(Inform lastInform, SoapMessageModel soapMsg)
        {
            string requestName = AbstractMethod.GetRequestName(soapMsg);

            if (requestName == null)
            {
                Logger.Trace("ResponseEmptyDebug", "AcsController DoParseCPEMethod 001, meta data: " + soapMsg?.Document?.OuterXml,LogType.DEBUG);
                return null;
            }

            AcsProcessControl pctrl = null;
            AbstractMethod requestMethod = null;

            try
            {
                // The class name is the request name under the Model namespace. An unknown name
                // makes type null, and the dereference on the next line throws into the catch.
                Type type = Type.GetType("BelsaRix.AcsServer.Model." + requestName);
                requestMethod = (AbstractMethod)type.Assembly.CreateInstance("BelsaRix.AcsServer.Model." + requestName);
            }
            catch (Exception e)
            {
                Logger.Trace("ResponseEmptyDebug", "AcsController DoParseCPEMethod 002 Error: " + e.Message + Environment.NewLine
                        + "［InnerException］" + e.InnerException + Environment.NewLine
                        + "［Source］" + e.Source + Environment.NewLine
                        + "［TargetSite］" + e.TargetSite + Environment.NewLine
                        + "［StackTrace］" + e.StackTrace, false, LogType.WARN);
                return null;
            }

            if (requestMethod == null)
            {
                Logger.Trace("ResponseEmptyDebug", "AcsController DoParseCPEMethod 003",false, LogType.WARN);
                return null;
            }

            requestMethod.Parse(soapMsg);

            if (requestMethod is Inform)
            {
                lastInform = (Inform)requestMethod;
                Session[LAST_INFORM] = lastInform;

                pctrl = AcsProcessControlManager.GetInstance().GetProcessControl(lastInform.M_DeviceId);
                if (pctrl == null)
                {
                    // A new control is built from the CPE id and the Inform's CWMP version, then
                    // registered so later messages from this device find it.
                    pctrl = new AcsProcessControl(lastInform.M_DeviceId.CpeId, lastInform.GetUrnCwmpVersion());
                    pctrl.Mac = lastInform.M_DeviceId.Mac;
                    AcsProcessControlManager.GetInstance().AddProcessControl(pctrl);
                }

                // The null-conditionals skip the unbind when the UDP server or its resender is
                // absent.
                Core.UdpServer.Instance?.Resender?.Unbind(pctrl.Mac);
                // The handler receives this device's control before ParseInform runs, so parsing
                // works against the right device.
                _informParse.IIfmHandle.SetAcsProcessControl(pctrl);
                _informParse.ParseInform(lastInform);
                // call method handler
                if (pctrl != null)
                {
                    TraceLogger.Trace(pctrl.Mac, requestMethod.MethodName, MiraLin.Entity.Log.TraceLogType.RevInform);
                    // The control stores the latest Inform and the response parser before
                    // RevAndConfirmMethod receives the Inform itself.
                    pctrl.DeviceInform = lastInform;
                    pctrl.SetResponseParse(_responseParse);
                    pctrl.RevAndConfirmMethod(requestMethod);
                }
            }
            else
            {
                // A response that arrives with no Inform yet in effect is ignored, and lastInform
                // stays null.
                if (lastInform != null)
                {
                    pctrl = AcsProcessControlManager.GetInstance().GetProcessControl(lastInform.M_DeviceId);
                    if (pctrl != null)
                    {
                        TraceLogger.Trace(pctrl.Mac, requestMethod.MethodName, MiraLin.Entity.Log.TraceLogType.RevInform);
                        pctrl.RevAndConfirmMethod(requestMethod);
                    }
                }
            }

            return lastInform;
        }
#endregion
    }
}
