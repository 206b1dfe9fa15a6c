/*
 * Serves the device pages and their AJAX calls: listing, paging and searching devices, adding and
 * importing them, deleting them, binding them to address locations, changing their fields, and
 * sending upgrade files, parameter tests, reboots and discovery requests to them. Most actions
 * read the caller from the Session keys "UserId", "User", "PUser" and "TrueUserId". They work on
 * three stores: the device, fdmp and DOA proxies; the in-memory device registry behind
 * Manage.Instance; and command messages sent over a named pipe, whose name comes from the
 * session's "PUser". Almost every POST action returns nothing and writes one JSON object to the
 * response: an AjaxResponse with a StatusCode and Message, or a TableData page for grids. Device
 * changes are logged through OperateRecorder under a language key with comma-joined arguments.
 */
using System;
using System.Web;
using System.Web.Mvc;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Xml;
using System.Data;
using System.Net;

using BelsaRix.Filters;
using BelsaRix.Models;
using BelsaRix.Modules.FileIO;
using BelsaRix.Modules.Log;
using BelsaRix.Modules.ModelManagement;
using BelsaRix.Modules.I18n;
using BelsaRix.Modules.Auth;
using BelsaRix.Utils;
using BelsaRix.Core;
using BelsaRix.Ipc.Cmd;
using BelsaRix.MountManagement.RenviraClient;
using BelsaRix.Modules.Network;
using BelsaRix.AcsServer;
using BelsaRix.AcsServer.Model;
using BelsaRix.AcsServer.Task;
using BelsaRix.AcsServer.Task.Test;
using BelsaRix.Modules.Statistics;
using BelsaRix.Modules.Map;

using MiraLin.Entity.Device;

using Newtonsoft.Json;

namespace BelsaRix.Controllers
{
    [Initialize]
    [Url]
    [Login]
    public class CpeController : Controller
    {
        /// <summary>
        /// Each proxy is created once per controller instance and shared by all of its actions.
        /// _deviceProxy holds the device records, _fdmpProxy the per-device fdmp records,
        /// _tableFavorProxy the per-user grid settings and _doaProxy the lists that bind device
        /// MACs to location paths.
        /// </summary>
        private DeviceProxy _deviceProxy = null;
        private MiraLin.Entity.Fdmp.FdmpProxy _fdmpProxy = null;
        private MiraLin.Entity.Device.TableFavorProxy _tableFavorProxy = null;
        private MiraLin.Entity.Device.DOAProxy _doaProxy = null;

        public CpeController()
        {
            this._deviceProxy = new DeviceProxy();
            this._fdmpProxy = new MiraLin.Entity.Fdmp.FdmpProxy();
            this._tableFavorProxy = new MiraLin.Entity.Device.TableFavorProxy();
            this._doaProxy = new MiraLin.Entity.Device.DOAProxy();
        }

        /// <summary>
        /// Renders the device page with the current user's saved layout for the "deviceall" table.
        /// If the user has never saved one, the shared default is used. Otherwise the stored record
        /// is completed by DeviceUtil.FillDeviceAllFavor before the view gets it.
        /// </summary>
        public ActionResult Devices()
        {
            string userId = (string)Session["UserId"];
            TableFavorEntity favor = this._tableFavorProxy.GetFavorByTableName(userId, "deviceall");
            if(favor == null)
            {
                favor = DeviceUtil.DefaultDeviceAllFavor;
            }
            else
            {
                DeviceUtil.FillDeviceAllFavor(favor);
            }
            return View(favor);
        }

        [HttpPost]
        public void GetDeviceRecordByDate(FormCollection formCol)
        {
            // The status starts at 500 and only turns into 200 when a record is found. So if the
            // MAC is valid but there is no record, the reply is 500 with an empty Message.
            // int.Parse throws if "skip" is missing or not a number, and nothing catches it here.
            AjaxResponse resp = new AjaxResponse();
            resp.StatusCode = (int)HttpStatusCode.InternalServerError;
            int skip = int.Parse(formCol["skip"]);
            string mac = formCol["mac"];
            if(mac != null && mac.Trim().Length>0)
            {
                DeviceTracer dt = new DeviceTracer();
                DeviceRecord record = dt.GetDeviceRecordByDate(TimeUtil.Skip(-skip),mac,(string)Session["UserId"]);
                if(record != null)
                {
                    resp.StatusCode = (int)HttpStatusCode.OK;
                    resp.Message = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(record);
                }
            }
            else
            {
                // A blank or missing MAC gets the localized failure text with status 500, and the
                // tracer is not queried.
                resp.Message = LangHelper.GetLangByKey(null,"DV_MSG_FAIL_OP");
            }
            Response.Write(resp.String2Json());
        }
        [HttpPost]
        public void CheckDevicesUsed(FormCollection formCol)
        {
            // Finds which of the requested MACs already belong to another binding that clashes
            // with the chosen location path. The reply has status 200 when none clash, and 500
            // with the clashing MACs as a JSON array when some do. If either input list turns out
            // empty, the reply stays 200 with no Message.
            AjaxResponse resp = new AjaxResponse();
            resp.StatusCode = (int)HttpStatusCode.OK;
            string user = (string)Session["User"];
            string userId = (string)Session["UserId"];

            LinkedList<string> locationIds = new LinkedList<string>();
            List<string> macList = new List<string>();
            List<string> hadUsedList = new List<string>();
            try
            {
                // All three form values are read inside one try block. If "locationIds[]" is
                // missing, Split on null throws and the empty catch skips the MAC reads too, so
                // both lists stay empty and no check is made.
                string[] locationTemp = Request["locationIds[]"].Split(',');
                string egsArr = Request["egsMacs[]"];
                string phoneArr = Request["phoneMacs[]"];

                if (locationTemp != null && locationTemp.Length > 0)
                {
                    foreach (string locId in locationTemp)
                    {
                        locationIds.AddLast(locId);
                    }
                }

                if (egsArr != null && egsArr.Length > 0)
                {
                    string[] egsHtml = egsArr.Split(',');
                    if (egsHtml != null && egsHtml.Length > 0)
                        macList.AddRange(egsHtml.ToList());
                }

                if (phoneArr != null && phoneArr.Length > 0)
                {
                    string[] phoneHtml = phoneArr.Split(',');
                    if (phoneHtml != null && phoneHtml.Length > 0)
                        macList.AddRange(phoneHtml.ToList());
                }
            }
            catch { }

            //check
            if(macList.Count>0 && locationIds.Count > 0)
            {
                // Only devices that exist in the device store are checked; MACs that are not found
                // are never reported. Each device is compared with every DOA the user has, through
                // the EGS list first and then, as an alternative, through the phone list.
                List<DeviceEntity> devs = this._deviceProxy.GetDevicesInMacs(macList);
                if(devs!=null && devs.Count>0)
                {
                    List<DOAEntity> doas = this._doaProxy.GetDOAByUser(userId);
                    if(doas!=null && doas.Count > 0)
                    {
                        foreach(DeviceEntity dev in devs)
                        {
                            foreach(DOAEntity doa in doas)
                            {
                                // A match at a location that AddressContains accepts (every DOA
                                // location id is in the requested path) is flagged only when the
                                // DOA carries a UserId. A match at any other location is always
                                // flagged. Example: requested [a,b,c] and DOA [a,b] with no UserId
                                // is not flagged, but DOA [a,d] is flagged.
                                if (doa.EgsMacList != null && doa.EgsMacList.Contains(dev.Mac))
                                {
                                    if (this.AddressContains(locationIds, doa.LocationIds))
                                    {
                                        if (doa.UserId != null)     //bound by other user
                                        {
                                            // The Contains check keeps each MAC in the result
                                            // once, even when several DOAs match it.
                                            if (!hadUsedList.Contains(dev.Mac))
                                                hadUsedList.Add(dev.Mac);
                                        }
                                    }
                                    else
                                    {
                                        if (!hadUsedList.Contains(dev.Mac))
                                            hadUsedList.Add(dev.Mac);
                                    }
                                }
                                else if (doa.PhoneMacList != null && doa.PhoneMacList.Contains(dev.Mac))
                                {
                                    if (this.AddressContains(locationIds, doa.LocationIds))
                                    {
                                        if (doa.UserId != null)     //bound by other user
                                        {
                                            if (!hadUsedList.Contains(dev.Mac))
                                                hadUsedList.Add(dev.Mac);
                                        }
                                    }
                                    else
                                    {
                                        if (!hadUsedList.Contains(dev.Mac))
                                            hadUsedList.Add(dev.Mac);
                                    }
                                }
                            }
                        }
                    }
                }
                // Any clash turns the status into 500, and the client has to read the MAC list in
                // Message to see which devices clash.
                if (hadUsedList.Count > 0)
                    resp.StatusCode = (int)HttpStatusCode.InternalServerError;
                resp.Message = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(hadUsedList);
            }
            Response.Write(resp.String2Json());
        }

        [HttpPost]
        public void AddDevices2Address(FormCollection formCol)
        {
            // Binds the posted MACs to one location path and records the change in the DOA store,
            // the resource tree and the operation log. "type" must be exactly "EGS" or "PHONE" to
            // say which MAC list of the DOA receives the MACs.
            AjaxResponse resp = new AjaxResponse();
            resp.Controller = "Cpe";
            resp.Action = "Devices";
            resp.StatusCode = (int)HttpStatusCode.InternalServerError;

            string user = (string)Session["User"];
            string userId = (string)Session["UserId"];
            string type = formCol["type"];
            LinkedList<string> locationIds = new LinkedList<string>();
            string[] locationTemp = null;
            string[] macsTemp = null;
            
            // A missing "locationIds[]" or "macs[]" makes Split throw; the catch then leaves the
            // missing array null, and the reply stays 500.
            try {
                locationTemp = Request["locationIds[]"].Split(',');
                macsTemp = Request["macs[]"].Split(',');
            }
            catch { }

            if (locationTemp != null && locationTemp.Length > 0)
            {
                foreach (string locId in locationTemp)
                {
                    locationIds.AddLast(locId);
                }
            }

            if (macsTemp != null && macsTemp.Length > 0 && locationIds.Count > 0)
            {
                //update doa
                DOAEntity doa = this._doaProxy.GetDOAByLocationIds(userId, locationIds);
                // GetDOAByLocationIds looks up the user's DOA for this exact path. When none
                // exists, a new one is created with this user as owner. With any type other than
                // "EGS" or "PHONE", that new DOA is still saved, but with no MAC list set.
                if(doa == null)
                {
                    doa = new DOAEntity();
                    doa.OwnerId = userId;
                    doa.CreateTime = TimeUtil.CurrentTime;
                    doa.LocationIds = locationIds;
                    if (type == "EGS")
                    {
                        doa.EgsMacList = macsTemp.ToList();
                    }
                    else if(type == "PHONE")
                    {
                        doa.PhoneMacList = macsTemp.ToList();
                    }
                    this._doaProxy.AddDOAs(new List<DOAEntity>() { doa });
                }
                else
                {
                    if (type == "EGS")
                    {
                        // When merging into an existing DOA, the new MACs are appended and
                        // Distinct removes repeats. Example: [m1,m2] plus [m2,m3] is stored as
                        // [m1,m2,m3].
                        if (doa.EgsMacList == null)
                            doa.EgsMacList = macsTemp.ToList();
                        else
                            doa.EgsMacList.AddRange(macsTemp.ToList());
                        doa.EgsMacList = doa.EgsMacList.Distinct().ToList();
                    }
                    else if (type == "PHONE")
                    {
                        if (doa.PhoneMacList == null)
                            doa.PhoneMacList = macsTemp.ToList();
                        else
                            doa.PhoneMacList.AddRange(macsTemp.ToList());
                        doa.PhoneMacList = doa.PhoneMacList.Distinct().ToList();
                    }
                    this._doaProxy.UpdateDOAs(new List<DOAEntity>() { doa });
                }

                AddressManage manager = new AddressManage(userId);
                // The readable address text is used only in the log message below.
                string addrDesc = manager.GetAddress(locationIds);
                //update resourceTree
                DeviceBinder binder = new DeviceBinder(userId);
                // After the DOA is saved, the same MACs are passed to the DeviceBinder for the
                // user's resource tree.
                binder.DevicesBinded(macsTemp.ToList());
                //write log
                if(macsTemp.Length == 1)
                {
                    // One MAC is logged as "mac,address" under the single-device key. Several MACs
                    // are logged as "count,address" under the multi-device key; for example three
                    // MACs give "3,<address>".
                    string msg2 = macsTemp[0] + "," + addrDesc;
                    OperateRecorder.AddLog(userId, user, "DV_MSG_DV_TO_ADDR", msg2);
                }
                else
                {
                    string msg2 = macsTemp.Length + "," + addrDesc;
                    OperateRecorder.AddLog(userId, user, "DV_MSG_DV_TO_ADDR_MUL", msg2);
                }
                resp.StatusCode = (int)HttpStatusCode.OK;
            }
            Response.Write(resp.String2Json());
        }

        [HttpPost]
        public void GetLonelyDevices(FormCollection formCol)
        {
            TableData<DeviceEntity> data = new TableData<DeviceEntity>();
            // Returns one grid page of devices that are not yet bound (the false flag), limited to
            // the EGS models when deviceType is "EGS" and to the phone models otherwise. The page
            // index is start divided by 100 using integer division, so start 0 to 99 gives 0 and
            // start 250 gives 2.
            int start = int.Parse(formCol["start"]);
            
            int skip = start / 100;
            string search = formCol["search"];
            string orderType = formCol["order"];
            string direction = formCol["orderType"];
            string deviceType = formCol["deviceType"];
            string userId = (string)Session["UserId"];

            ModelProvider modelPro = new ModelProvider();
            List<string> availableModels = null;
            long total = 0;
            if (deviceType == "EGS")
                availableModels = modelPro.GetEgsModels();
            else
                availableModels = modelPro.GetPhoneModels();
            // If the model provider returns no models, the device store is not queried and an
            // empty TableData is written.
            if (availableModels != null && availableModels.Count > 0)
            {
                List<DeviceEntity> lonelyDevs = null;
                // A blank or whitespace-only search lists the devices; any other value goes
                // through the search variant. Both variants report the full match count through
                // total.
                if (search == null || search.Trim().Length == 0)
                    lonelyDevs = this._deviceProxy.GetDevicesByBindInModels(false, userId, skip, orderType, direction, availableModels,out total);
                else
                    lonelyDevs = this._deviceProxy.SearchDevicesByBindInModels(false, userId, skip, search, orderType, direction, availableModels,out total);
                if(lonelyDevs != null && lonelyDevs.Count > 0)
                {
                    // DeviceCompare removes repeated devices before BatchStatusCheck updates each
                    // device's state for display. recordsTotal and recordsFiltered both take the
                    // store's count, not the size of this page.
                    lonelyDevs = lonelyDevs.Distinct(new DeviceCompare()).ToList();
                    DeviceUtil.BatchStatusCheck(lonelyDevs);
                    data.recordsFiltered = data.recordsTotal = total;
                    data.data = lonelyDevs;
                }
            }
            Response.Write(data.String2Json());
        }


        [HttpPost]
        public void DeleteDevicesFromAddress()
        {
            // Unbinds the listed devices from their locations. The reply is always 200 with the
            // "done" text, even when no ids are posted or none of them match a device.
            AjaxResponse resp = new AjaxResponse();
            resp.Controller = "Cpe";
            resp.Action = "Devices";
            resp.StatusCode = (int)HttpStatusCode.OK;
            resp.Message = LangHelper.GetLangByKey(null,"DV_MSG_DONE_OP");
            // The null-conditional Split leaves cpeIds null when the form has no "cpeIds[]" value,
            // so nothing is removed.
            string[] cpeIds = Request["cpeIds[]"]?.Split(',');
            int deviceCount = 0;
            string macTemp = null;
            string addressDesc = null;
            if(cpeIds!=null && cpeIds.Length > 0)
            {
                //resource tree
                DeviceBinder binder = new DeviceBinder((string)Session["UserId"]);
                foreach (string cpeId in cpeIds)
                {
                    DeviceEntity dev = this._deviceProxy.GetDeviceById(cpeId);
                    if(dev != null)
                    {
                        // The address text is looked up only for the first device found and is
                        // reused in the log for all of them. It stays null if that device has no
                        // address.
                        if(addressDesc == null)    //get address
                        {
                            AddressManage manager = new AddressManage((string)Session["UserId"]);
                            LinkedList<string> addrIds = binder.GetDeviceAddress(dev.Mac);
                            if (addrIds != null)
                                addressDesc = manager.GetAddress(addrIds);
                        }
                        //delete from doa
                        binder.RemoveDeviceFromDOA(dev);
                        deviceCount += 1;
                        macTemp = dev.Mac;
                    }
                }
                string msg1 = addressDesc + "," + deviceCount;
                string msg2 = addressDesc + "," + macTemp;
                // The log entry is written only when at least one id matched a device. One device
                // is logged with its MAC, and more devices with their count. macTemp holds the
                // last device processed.
                if (deviceCount == 1)
                    OperateRecorder.AddLog((string)Session["UserId"], (string)Session["User"], "LG_MSG_DEV_REMOVE_ONE", msg2);
                else if (deviceCount > 1)
                    OperateRecorder.AddLog((string)Session["UserId"], (string)Session["User"], "LG_MSG_DEV_REMOVE", msg1);
            }
            Response.Write(resp.String2Json());
        }

        [HttpPost]
        public void DeleteDevices()
        {
            // Removes devices for good. For each found device it takes the device off the
            // in-memory registry, deletes its alerts and strips its MAC from every DOA of the
            // user. It then deletes the stored device and fdmp records, removes the MACs from the
            // registry, sends a removal command over the pipe, and drops models that no longer
            // have any device.
            string userId = (string)Session["UserId"];
            string[] cpeIds = Request["cpeIds[]"]?.Split(',');
            AjaxResponse resp = new AjaxResponse();
            resp.Controller = "Cpe";
            resp.Action = "Devices";
            if(cpeIds!=null && cpeIds.Length > 0)
            {
                MiraLin.Entity.Log.AlertProxy alertProxy = new MiraLin.Entity.Log.AlertProxy(userId);
                DOAProxy doaProxy = new DOAProxy();
                // The user's DOAs are loaded once and changed in memory for every device. They are
                // written back in one UpdateDOAs call after the loop.
                List<DOAEntity> doas = doaProxy.GetDOAByUser(userId);
                List<string> macList = new List<string>();
                List<string> modelList = new List<string>();
                foreach(string id in cpeIds)
                {
                    DeviceEntity dev = this._deviceProxy.GetDeviceById(id);
                    if (dev != null)
                    {
                        macList.Add(dev.Mac);
                        modelList.Add(dev.Model);
                        
                        // Manage.Instance may be null, so every registry call in this method
                        // checks it first.
                        if (Manage.Instance != null)
                            Manage.Instance.DeviceOff(dev.Mac);
                        //delete alert
                        alertProxy.DeleteAlertByMac(dev.Mac);
                        //delete doa
                        if (doas == null || doas.Count == 0)
                            continue;
                        // A MAC is removed from both the EGS and the phone list of every DOA that
                        // holds it.
                        foreach (DOAEntity doa in doas)
                        {
                            if (doa.EgsMacList != null && doa.EgsMacList.Contains(dev.Mac))
                                doa.EgsMacList.Remove(dev.Mac);
                            if (doa.PhoneMacList != null && doa.PhoneMacList.Contains(dev.Mac))
                                doa.PhoneMacList.Remove(dev.Mac);
                        }
                    }
                }
                if (doas != null && doas.Count > 0)
                    doaProxy.UpdateDOAs(doas);  
                //delete from mongodb
                this._deviceProxy.DeleteDevices(cpeIds.ToList());
                // Deletion uses all posted ids, including ids that matched no device. macList
                // holds only the MACs of devices that were found.
                this._fdmpProxy.DeleteFdmps(cpeIds.ToList());

                if (Manage.Instance != null)
                    Manage.Instance.DeleteDevices(macList);
                //notify acs
                Cmd cmd = new Cmd();
                // The pipe command carries one parameter per removed MAC, in the order the devices
                // were found. Its send result, bSend, does not change the reply.
                cmd.ClassName = "RequestHandler";
                cmd.MethodName = "RemoveDevices";
                cmd.Params = new System.Collections.Generic.List<object>();
                foreach (string mac in macList)
                {
                    cmd.Params.Add(mac);
                }
                CmdController cmdCon = new CmdController();
                bool bSend = cmdCon.CmdSend(RenviraClientUtil.GetPipeName((string)Session["PUser"]), new List<Cmd>() { cmd });

                //delete undefined model in modelMgr
                foreach (string model in modelList.ToList())
                {
                    // The loop runs over a copy made by ToList because models are removed from
                    // modelList inside it. A model that still has devices is kept out of the
                    // removal; the rest are removed by RemoveUncongfigedModels.
                    List<DeviceEntity> tempList = this._deviceProxy.GetDeviceByModel(model);
                    if (tempList != null && tempList.Count > 0)
                        modelList.Remove(model);
                }
                if (modelList.Count > 0)
                {
                    ModelRegister modelReg = new ModelRegister();
                    modelReg.RemoveUncongfigedModels(modelList);
                }
                resp.StatusCode = (int)HttpStatusCode.OK;
                resp.Message = LangHelper.GetLangByKey(null, "DV_MSG_DONE_OP");
                // The log records how many ids were posted, not how many devices were found.
                OperateRecorder.AddLog(userId, (string)Session["User"], "LG_MSG_DEV_DEL", cpeIds.Length + "");
            }
            else
            {
                // An empty or missing id list gets status 400 with the "empty device" text.
                resp.StatusCode = (int)HttpStatusCode.BadRequest;
                resp.Message = LangHelper.GetLangByKey(null, "DV_MSG_EMPTY_CPE");
            }
            Response.Write(resp.String2Json());
        }

        [HttpPost]
        public void ModifyDevice(FormCollection formCol)
        {
            // Sets one named field of one device to the posted value and logs it. Nothing is
            // written back to the response.
            string id = formCol["id"];
            string field = formCol["name"];
            string value = formCol["value"];
            string target = null;
            DeviceEntity dev = this._deviceProxy.GetDeviceById(id);
            // The update is refused, silently, when the device does not exist, when it belongs to
            // a user other than the session user, or when the field named is OwnerId in any letter
            // case. So ownership can't be moved through this action.
            if (dev == null || dev.OwnerId != (string)Session["UserId"] || string.Equals(field, nameof(DeviceEntity.OwnerId), StringComparison.OrdinalIgnoreCase))
                return;
            this._deviceProxy.UpdateDevice(id, field, value);
            // The log names the device by MAC when it has one and by id otherwise. Its message is
            // "field label,new value,target", where GetKeyByValue maps the field name to its
            // label.
            if (dev != null && dev.Mac.Length > 0)
                target = dev.Mac;
            else
                target = id;
            string msg = LangHelper.GetKeyByValue(null, field) + "," + formCol["value"] + "," + target;
            OperateRecorder.AddLog((string)Session["UserId"], (string)Session["User"], "LG_MSG_DEV_MD", msg);
        }

        [HttpPost]
        public void AddDevices(FormCollection formCol)
        {
            // Creates one device per posted MAC under a single model. Every new record gets the
            // session user as owner, a fixed vendor string and TimeUtil.OriginalTime as its
            // creation time.
            string userId = (string)Session["UserId"];
            string model = formCol["model"];
            string[] macs = null;
            try
            {
                // A missing "macs[]" makes Split throw; the catch leaves macs null, which leads to
                // the "empty device" reply below.
                macs = Request["macs[]"].Split(',');
            }
            catch { }
            
            AjaxResponse resp = new AjaxResponse();
            resp.Controller = "Cpe";
            resp.Action = "Devices";
            if (model != null && model.Trim().Length > 0)
            {
                if (macs != null && macs.Length > 0)
                {
                    List<DeviceEntity> devs = new List<DeviceEntity>();
                    foreach(string mac in macs)
                    {
                        DeviceEntity dev = new DeviceEntity();
                        dev.OwnerId = userId;
                        dev.Model = model;
                        dev.Mac = mac;
                        dev.Vendor = "Sylara";
                        dev.CreateTime = TimeUtil.OriginalTime;
                        devs.Add(dev);
                    }
                    AccountHandler actHdl = new AccountHandler();
                    // GetValidDeviceNumber gives how many more devices the user may add. All
                    // devices are added only if they all fit; there is no partial add. Example:
                    // room for 5 and 6 MACs posted gives status 500 with the quota text followed
                    // by 5.
                    int availableCount = actHdl.GetValidDeviceNumber(userId);
                    if (availableCount >= devs.Count)
                    {
                        // Devices go into the in-memory registry first, then into the device
                        // store. Models the register does not know yet are then recorded as
                        // unconfigured.
                        if (Manage.Instance != null)
                            Manage.Instance.NewDevices(devs);
                        //devices in mongodb
                        this._deviceProxy.AddDevices(devs);
                        //update modelRegister
                        ModelRegister modelReg = new ModelRegister();
                        List<string> unconfigedModel = modelReg.GetUnconfigedModels(devs);
                        if (unconfigedModel != null && unconfigedModel.Count > 0)
                            modelReg.AddUnconfigedModels(unconfigedModel);
                        resp.StatusCode = (int)HttpStatusCode.OK;
                        resp.Message = LangHelper.GetLangByKey(null, "DV_MSG_DONE_OP");
                        if (macs.Length == 1)
                        {
                            string msg = model + "," + macs[0];
                            OperateRecorder.AddLog((string)Session["UserId"], (string)Session["User"], "LG_MSG_DEV_ADD", msg);
                        }
                        else
                        {
                            // A batch is logged with the model and its first and last MAC, in the
                            // order they were posted.
                            string msg = model + "," + macs[0] + "," + macs[macs.Length - 1];
                            OperateRecorder.AddLog((string)Session["UserId"], (string)Session["User"], "LG_MSG_DEV_ADD_MUL", msg);
                        }
                    }
                    else
                    {
                        resp.StatusCode = (int)HttpStatusCode.InternalServerError;
                        resp.Message = LangHelper.GetLangByKey(null, "DV_TIP_OUTOF_VALID") + " " + availableCount;
                    }
                }
                else
                {
                    resp.StatusCode = (int)HttpStatusCode.InternalServerError;
                    resp.Message = LangHelper.GetLangByKey(null, "DV_MSG_EMPTY_CPE");
                }
            }
            else
            {
                resp.StatusCode = (int)HttpStatusCode.InternalServerError;
                resp.Message = LangHelper.GetLangByKey(null, "DV_MSG_LOSS_ARGS");
            }
            Response.Write(resp.String2Json());
        }

        [HttpPost]
        public void ImportDevices(HttpPostedFileBase file)
        {
            // Adds devices listed in an uploaded spreadsheet, which Parse2Devices turns into a
            // model to MAC-list map. A null or empty map, such as a non-".xls" file or an
            // unreadable sheet, is answered with the file extension error.
            string userId = (string)Session["UserId"];
            string user = (string)Session["User"];
            Dictionary<string, List<string>> modelMac = this.Parse2Devices(file);
            AjaxResponse resp = new AjaxResponse();
            resp.Controller = "Cpe";
            if(modelMac!=null && modelMac.Count > 0)
            {
                List<DeviceEntity> devs = new List<DeviceEntity>();
                foreach(KeyValuePair<string,List<string>> item in modelMac)
                {
                    string model = item.Key;
                    foreach(string mac in item.Value)
                    {
                        // A MAC is skipped if its format is invalid or the in-memory registry
                        // already has it. Each skip overwrites resp.Message, so only the last
                        // problem is kept. If at least one device is then added, the "done" text
                        // replaces that message.
                        if (!DeviceUtil.MacCheck(mac))
                        {
                            resp.Message = "mac_format_error:[" + mac + "]";
                        }
                        else if (Manage.Instance?.GetDeviceByMac(mac) != null)
                        {
                            resp.Message = "device_had_existed:[" + mac + "]";
                        }
                        else
                        {
                            DeviceEntity dev = new DeviceEntity();
                            dev.OwnerId = userId;
                            dev.Model = model;
                            dev.Mac = mac;
                            dev.Vendor = "Sylara";
                            dev.CreateTime = TimeUtil.OriginalTime;
                            devs.Add(dev);
                        }
                    }
                }
                AccountHandler actHdl = new AccountHandler();
                int availableCount = actHdl.GetValidDeviceNumber(userId);
                // When every row was skipped, the reply is 500 carrying the last skip message. The
                // quota check runs only when there are devices to add.
                if (devs.Count == 0)
                    resp.StatusCode = (int)HttpStatusCode.InternalServerError;
                else if (availableCount >= devs.Count)
                {
                    if (Manage.Instance != null)
                        Manage.Instance.NewDevices(devs);
                    //devices in mongodb
                    this._deviceProxy.AddDevices(devs);
                    //update modelRegister
                    ModelRegister modelReg = new ModelRegister();
                    List<string> unconfigedModel = modelReg.GetUnconfigedModels(devs);
                    if (unconfigedModel != null && unconfigedModel.Count > 0)
                        modelReg.AddUnconfigedModels(unconfigedModel);
                    resp.StatusCode = (int)HttpStatusCode.OK;
                    resp.Message = LangHelper.GetLangByKey(null, "DV_MSG_DONE_OP");
                    if (devs.Count == 1)
                    {
                        string msg = devs[0].Model + "," + devs[0].Mac;
                        OperateRecorder.AddLog(userId, (string)Session["User"], "LG_MSG_DEV_ADD", msg);
                    }
                    else
                    {
                        // A batch import is logged under a literal English message with the device
                        // count as its argument, not under a language key.
                        OperateRecorder.AddLog(userId,user, "The devices had been added", devs.Count + "");
                    }
                }
                else
                {
                    resp.StatusCode = (int)HttpStatusCode.InternalServerError;
                    resp.Message = LangHelper.GetLangByKey(null, "DV_TIP_OUTOF_VALID")+" "+ availableCount;
                }
            }
            else
            {
                resp.StatusCode = (int)HttpStatusCode.InternalServerError;
                resp.Message = LangHelper.GetLangByKey(null, "UM_TIP_FILE_EXT_ERR");
            }
            Response.Write(resp.String2Json());
        }

        [HttpPost]
        public void GetDeviceByPage(FormCollection formCol)
        {
            TableData<DeviceEntity> data = new TableData<DeviceEntity>();
            // Fills one grid page of the user's devices. int.Parse throws if "start" is missing,
            // and the page index is start divided by 100, as in GetLonelyDevices.
            int start = int.Parse(formCol["start"]);

            int skip = start / 100;
            string search = formCol["search"];
            string orderType = formCol["order"];
            string direction = formCol["orderType"];
            string userId = (string)Session["UserId"];
            string trueUserId = (string)Session["TrueUserId"];
            

            List<DeviceEntity> records = null;

            long total = 0;

            AccountHandler actHdl = new AccountHandler();
            // The check uses the TrueUserId session value. When it names a limited agent, the
            // agent middleware lists and counts devices for that true user. Otherwise the device
            // proxy lists by UserId and counts in a separate CountDevices call with the same
            // search text.
            if (actHdl.UserIsLimitAgent(trueUserId))
            {
                Middleware.AgentDeviceController ctr = new Middleware.AgentDeviceController(userId);
                if (search == null || search.Trim().Length == 0)
                    records = ctr.GetDevices(trueUserId, skip, orderType, direction,out total);
                else
                    records = ctr.SearchDevices(trueUserId, skip, search, orderType, direction,out total);
            }
            else
            {
                if (search == null || search.Trim().Length == 0)
                    records = this._deviceProxy.GetDevices(userId, skip, orderType, direction);
                else
                    records = this._deviceProxy.SearchDevices(userId, skip, search, orderType, direction);
                total = this._deviceProxy.CountDevices(userId, search);
            }

            //deal with eliminate
            if (records != null && records.Count > 0)
            {
                // Repeated devices are removed before the status check. The total is still the
                // store's count, so it can be larger than the number of rows shown.
                records = records.Distinct(new DeviceCompare()).ToList();
                DeviceUtil.BatchStatusCheck(records);              
                data.recordsFiltered = data.recordsTotal = total;
                data.data = records;
            }
            Response.Write(data.String2Json());
        }

        [HttpPost]
        public void UpgradeDevice(FormCollection formCol, HttpPostedFileBase file)
        {
            AjaxResponse resp = new AjaxResponse();
            resp.StatusCode = (int)HttpStatusCode.InternalServerError;
            // Checks an uploaded file, stores it under the model's folder for its upgrade type,
            // and asks each listed device to download it. A missing or zero-length file gets the
            // "choose file" text with status 500.
            if (file != null && file.ContentLength > 0)
            {
                string fileName = Path.GetFileName(file.FileName);
                string model = formCol["model"];
                string macsArr = formCol["macs"];
                // RemoveEmptyEntries drops blank items, so "m1,,m2," gives two MACs. If the "macs"
                // field is missing, Split on null throws.
                string[] macs = macsArr.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                bool supported = true;
                int size = file.ContentLength;
                string type = file.ContentType;
                int max = 0;
                string upgradeType = null;
                // The reported content type sets the upgrade type string sent in the download
                // request and the byte limit for the file. Types not listed here are rejected.
                switch (type)
                {
                    case "application/x-compress":
                    case "application/x-zip-compressed":
                    case "application/zip":    //z
                        upgradeType = "1 Firmware Upgrade Image";
                        max = 314572800; //300MB
                        break;
                    case "text/plain": //pvc
                        upgradeType = "3 Vendor Configuration File";
                        max = 10485760;
                        break;
                    case "application/vnd.ms-excel":    //phonebook
                    case "text/x-vcard":
                        upgradeType = "X 010001 Phonebook";
                        max = 31457280;
                        break;
                    // An XML file counts as a vendor configuration file unless it contains at
                    // least one DirectoryEntry element, in which case it counts as a phonebook
                    // with the larger limit. If the XML fails to parse, the configuration-file
                    // setting stays.
                    case "text/xml":   //phonebook,pvc
                        upgradeType = "3 Vendor Configuration File";
                        max = 10485760;
                        XmlDocument doc = new XmlDocument();
                        try
                        {
                            // Loading the XML reads file.InputStream. That stream is read again
                            // later by SaveAs.
                            doc.Load(file.InputStream);

                            XmlElement root = doc.DocumentElement;
                            XmlNodeList directories = root.SelectNodes("//DirectoryEntry");
                            if (directories != null && directories.Count > 0)
                            {
                                upgradeType = "X 010001 Phonebook";
                                max = 31457280;
                            }
                        }
                        catch { }
                        break;
                    case "image/bmp":   //background
                        max = 31457280;
                        upgradeType = "X 010001 Background File";
                        break;
                    case "application/x-x509-ca-cert": //certificate
                        upgradeType = "X 010001 Certificate File";
                        max = 31457280;
                        break;
                    // A generic binary is sorted by its extension: ".z" or ".bin" is a firmware
                    // image, and ".crt", ".key", ".ovpn" or ".pem" is a certificate. The extension
                    // match is case-sensitive. Any other extension leaves max at 0, so the size
                    // check below rejects the file.
                    case "application/octet-stream":
                        string exten = Path.GetExtension(file.FileName);
                        List<string> enFw = new List<string>() { ".z", ".bin" };
                        List<string> enCt = new List<string>() { ".crt", ".key", ".ovpn", ".pem" };
                        if (enFw!=null && enFw.Contains(exten))
                        {
                            max = 314572800; //300MB
                            upgradeType = "1 Firmware Upgrade Image";
                        }
                        else if (enCt != null && enCt.Contains(exten))
                        {
                            upgradeType = "X 010001 Certificate File";
                            max = 31457280;//30MB
                        }
                        break;
                    default:
                        supported = false;
                        break;
                }

                // The size must be above zero and strictly below the limit. A file exactly at the
                // limit is rejected.
                if (supported)
                    supported = size > 0 && size < max;

                // Trailing dots and spaces are trimmed and the extension is lower-cased before the
                // check against the blocked server-side extensions. For example "shell.ASPX. "
                // becomes ".aspx" and is refused.
                string[] scriptExts = { ".aspx", ".asp", ".ashx", ".asmx", ".asax", ".ascx", ".axd", ".cshtml", ".vbhtml", ".svc", ".config", ".cs", ".vb", ".dll", ".exe", ".php", ".jsp", ".shtml" };
                if (supported)
                    supported = !scriptExts.Contains(Path.GetExtension(fileName.TrimEnd('.', ' ')).ToLowerInvariant());

                if (supported)
                {
                    FileModel fileMod = new FileModel(null, (string)Session["User"]);
                    // The file is saved as "<type folder>/<original file name>", so an earlier
                    // upload with the same name is overwritten. A failure while saving is
                    // swallowed, and the code goes on to log the upload and notify devices.
                    string downloadDir = fileMod.GetFileDir(model, upgradeType);
                    string path = downloadDir + "/" + fileName;
                    try
                    {
                        file.SaveAs(path);
                    }
                    catch { }

                    //write log
                    OperateRecorder.AddLog((string)Session["UserId"], (string)Session["User"], "LG_MSG_FILE_UP", fileName);

                    string errMsg = null;
                    List<Status> sList = null;
                    // The reply is 200 with the per-device statuses only when every device was
                    // notified. Otherwise it is 500 with the collected error text, and the
                    // statuses are not returned.
                    if (this.UpgradeDevices(macs, path, upgradeType, out errMsg, out sList))
                    {
                        resp.StatusCode = (int)HttpStatusCode.OK;
                        resp.StatusList = sList;
                        resp.Message = LangHelper.GetLangByKey(null, "DV_UPG_DONE");
                    }
                       
                    else
                        resp.Message = errMsg;
                }
                else
                    resp.Message = LangHelper.GetLangByKey(null, "DV_UPG_INVALID_FILE");
            }
            else
                resp.Message = LangHelper.GetLangByKey(null, "DV_UPG_CHOOSE_FILE");
            Response.Write(resp.String2Json());
        }
        [HttpPost]
        public void GetEgsDevices(FormCollection formCol)
        {
            
            // Lists one page of devices of the EGS models from every owner; userId is read but not
            // used in the query. Each device takes its NAT error flag, and its last-seen time as
            // CreateTime, from the in-memory registry entry with the same MAC.
            int start = int.Parse(formCol["start"]);
            string userId = (string)Session["UserId"];
            int skip = start / 100;
            AjaxResponse resp = new AjaxResponse();
            resp.StatusCode = (int)HttpStatusCode.InternalServerError;
            resp.Message = LangHelper.GetLangByKey(null, "CS_NO_DATA");
            long total = 0;
            ModelProvider modelManager = new ModelProvider();
            List<string> egsModels = modelManager.GetEgsModels();
            // A null sort field and direction leave the store's own order in place.
            List<DeviceEntity> records = this._deviceProxy.GetDevicesInModels(egsModels, skip, null, null, out total);
            TableData<DeviceEntity> data = new TableData<DeviceEntity>();
            if (records != null && records.Count > 0)
            {
                records = records.Distinct(new DeviceCompare()).ToList();
                foreach (DeviceEntity dev in records)
                {
                    // Manage.Instance is used here without a null check, unlike in the other
                    // actions.
                    DeviceEntity natDevice = Manage.Instance.GetDeviceByMac(dev.Mac);
                    // A device missing from the registry gets a NAT error of false and keeps its
                    // stored CreateTime.
                    dev.SetNatError(natDevice != null ? natDevice.NatError : false);
                    if (natDevice != null)
                        dev.CreateTime = TimeUtil.DateFormat(natDevice.LastTiem);
                }
                DeviceUtil.BatchSipRecover(records);
                data.recordsFiltered = data.recordsTotal = total;
                data.data = records;
                resp.StatusCode = (int)HttpStatusCode.OK;
                // The grid data is serialized once into Message and then again as part of the
                // AjaxResponse, so the client has to parse Message a second time.
                resp.Message = data.String2Json();
            }
            Response.Write(resp.String2Json());
        }

        [HttpPost]
        public void GetUnconfigedModels()
        {
            // Returns the session user's unconfigured model names as a JSON array. The reply is
            // 500 with no message when there are none.
            AjaxResponse resp = new AjaxResponse();
            resp.StatusCode = (int)HttpStatusCode.InternalServerError;
            ModelRegister manager = new ModelRegister();
            List<string> unconfigedModels = manager.GetUnconfigedModels((string)Session["UserId"]);
            if(unconfigedModels!=null && unconfigedModels.Count > 0)
            {
                resp.StatusCode = (int)HttpStatusCode.OK;
                resp.Message = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(unconfigedModels);
            }
            Response.Write(resp.String2Json());
        }

        [HttpPost]
        public void DevicesOnlineCheck()
        {
            // The body is read as raw JSON: an array of objects with a DevMac field. A body that
            // is not such JSON makes DeserializeObject throw, and nothing catches it.
            string strReq = null;
            using(StreamReader sr = new StreamReader(Request.InputStream))
            {
                strReq = sr.ReadToEnd();
            }
            AjaxResponse resp = new AjaxResponse();
            resp.Controller = "Cpe";
            resp.Action = "Devices";
            if (strReq != null && strReq.Length > 0)
            {
                List<JsonDevice> devs = JsonConvert.DeserializeObject<List<JsonDevice>>(strReq);
                foreach(JsonDevice dev in devs)
                {
                    // Each device is asked to connect through AcsUtil.NotifyCpe for the session's
                    // PUser and is logged on its own. The reply is 200 whatever each notify
                    // returns.
                    AcsUtil.NotifyCpe(dev.DevMac, (string)Session["PUser"]);
                    OperateRecorder.AddLog((string)Session["UserId"], (string)Session["User"], "LG_MSG_DEV_CHK", dev.DevMac);
                }
                resp.StatusCode = (int)HttpStatusCode.OK;
                resp.Message = LangHelper.GetLangByKey(null, "DV_MSG_DONE_OP");
            }
            else
            {
                resp.StatusCode = (int)HttpStatusCode.BadRequest;
                resp.Message = LangHelper.GetLangByKey(null, "DV_MSG_EMPTY_CPE");
            }
            Response.Write(resp.String2Json());
        }

        [HttpPost]
        public void GetDevicesByMacs(FormCollection formCol)
        {
            // Looks up each posted MAC in the in-memory registry and returns the hits as grid
            // data. MACs not in the registry are left out. Both record counts are set to 0, not to
            // the number of rows.
            TableData<DeviceEntity> data = new TableData<DeviceEntity>();
            List<DeviceEntity> records = null;
            string[] macs = Request["macs[]"]?.Split(',');
            if (macs != null && macs.Length > 0)
            {
                records = new List<DeviceEntity>();
                foreach(string mac in macs)
                {
                    DeviceEntity dev = Manage.Instance?.GetDeviceByMac(mac);
                    if(dev != null)
                        records.Add(dev);
                }
            }
            if (records != null && records.Count > 0)
            {
                records = records.Distinct(new DeviceCompare()).ToList();
                DeviceUtil.BatchStatusCheck(records);
                data.recordsFiltered = data.recordsTotal = 0;
                data.data = records;
            }
            Response.Write(data.String2Json());
        }

        [HttpPost]
        public void GetDevices(FormCollection formCol)
        {
            // Returns the registry records for the posted MACs, each marked online or offline by
            // DeviceUtil.DeviceOnline, as a JSON array.
            string[] macs = null;
            try
            {
                macs = Request["macs[]"].Split(',');
            }
            catch { }
            
            AjaxResponse resp = new AjaxResponse();
            resp.Controller = "Cpe";
            resp.Action = "Devices";
            if(macs!=null && macs.Length > 0)
            {
                List<DeviceEntity> devs = new List<DeviceEntity>();
                foreach(string mac in macs)
                {
                    DeviceEntity dev = Manage.Instance?.GetDeviceByMac(mac);
                    if (dev != null)
                    {
                        // Online state and NAT error are set through their setters before
                        // serializing. SetNatError is passed the device's own NatError value.
                        dev.SetOnline(DeviceUtil.DeviceOnline(dev.Mac));
                        dev.SetNatError(dev.NatError);
                        devs.Add(dev);
                    }
                }
                // If none of the MACs is in the registry, the reply keeps its default status and
                // has no message.
                if(devs.Count>0)
                {
                    resp.StatusCode = (int)HttpStatusCode.OK;
                    resp.Message = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(devs);
                }
            }
            else
            {
                resp.StatusCode = (int)HttpStatusCode.InternalServerError;
                resp.Message = LangHelper.GetLangByKey(null, "DV_MSG_EMPTY_CPE");
            }
            Response.Write(resp.String2Json());
        }

        [HttpPost]
        public void ParameterTest(FormCollection formCol)
        {
            String mac = formCol["mac"];
            string paramModulesArr = Request["moduleNames[]"];
            // Module names come from "moduleNames[]" as one comma-separated string. A missing
            // value leaves paramModules null, and the "empty device" text is returned.
            string[] paramModules = paramModulesArr != null ? paramModulesArr.Split(',') : null;

            AjaxResponse resp = new AjaxResponse();
            resp.Controller = "Cpe";
            resp.Action = "Devices";
            resp.StatusCode = (int)HttpStatusCode.InternalServerError;
            if (mac != null && mac.Trim().Length > 0 && paramModules != null && paramModules.Length > 0)
            {
                // A device is tested only if DeviceUtil reports it online or AcsUtil finds it
                // reachable. If both checks fail, the reply names the offline MAC.
                if(!DeviceUtil.DeviceOnline(mac) && !AcsUtil.DeviceAccessible(mac))
                {
                    resp.Message = LangHelper.GetLangByKey(null, "DV_MSG_OFFLINE") + "[" + mac + "]";
                }
                else
                {
                    string current = (string)Session["User"];
                    // The task is keyed by the MAC. AddProcessTask returns false when the process
                    // task manager refuses the task; the reply then uses the same-task message and
                    // the test is never started.
                    CpeParameterTest test = new CpeParameterTest(mac);
                    test.SetParamModules(paramModules);
                    test.SetKey(mac);
                    test.Owner = current;
                    test.OwnerId = (string)Session["UserId"];
                    if (AcsProcessTaskManager.GetInstance().AddProcessTask(test))
                    {
                        // The task is started before the device is notified, so it is already
                        // running when the device connects. The reply carries the task status
                        // stored under the same key.
                        test.StartTask();
                        AcsUtil.NotifyCpe(mac, (string)Session["PUser"]);

                        resp.StatusCode = (int)HttpStatusCode.OK;
                        resp.Message = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(TaskStatusManager.GetInstance().GetTaskStatus(test.Key));
                        OperateRecorder.AddLog((string)Session["UserId"], (string)Session["User"], "DV_MSG_PARAM_TEST", mac);
                    }
                    else
                        resp.Message = LangHelper.GetLangByKey(null,"UC_TIP_CPE_SAME_TASK");
                }                  
            }
            else
            {
                resp.Message = LangHelper.GetLangByKey(null, "DV_MSG_EMPTY_CPE");
            }
            Response.Write(resp.String2Json());
        }

        [HttpPost]
        public void GetParamModules()
        {
            // Returns each parameter module name with its translated label as a JSON object. A
            // name with no translation, where TranslateLine returns "undefined", is used as its
            // own label.
            AjaxResponse resp = new AjaxResponse();
            resp.Controller = "Cpe";
            resp.Action = "Devices";
            resp.StatusCode = (int)HttpStatusCode.InternalServerError;
            List<string> allparamModules = AcsUtil.GetParameterModuleNames();
            if (allparamModules!=null && allparamModules.Count > 0)
            {
                Dictionary<string, string> cmParamModules = new Dictionary<string, string>();
                foreach(string page in allparamModules)
                {
                    string line = Translator.GetInstance().TranslateLine(page);
                    // Dictionary.Add throws on a repeated key, so the module names must be
                    // distinct.
                    cmParamModules.Add(page, line == "undefined" ? page : line);
                }
                resp.StatusCode = (int)HttpStatusCode.OK;
                resp.Message = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(cmParamModules);
            }
            Response.Write(resp.String2Json());
        }

        [HttpPost]
        public void GetTR069Config()
        {
            // Returns the stored test settings for each parameter module. On first use the
            // settings file is created with every module enabled for get tests and, except
            // "$PUCC_NETWORK$", for set tests.
            AjaxResponse resp = new AjaxResponse();
            resp.StatusCode = (int)HttpStatusCode.InternalServerError;
            FileModel fileMod = new FileModel(null, "CpeParamTest");
            string path = fileMod.GetFilePath("TR069Config");
            TR069ConfigList config = TR069ConfigList.Read(path);
            // TR069ConfigList.Read is expected to return an empty list rather than null when
            // nothing is stored yet, because Count is read right away.
            if(config.Count == 0)      //new
            {
                List<string> allparamModules = AcsUtil.GetParameterModuleNames();
                if(allparamModules!=null && allparamModules.Count > 0)
                {
                    foreach(string page in allparamModules)
                    {
                        TR069Config item = new TR069Config();
                        item.PageName = page;
                        item.TestGetEnable = true;
                        item.TestSetEnable = page == "$PUCC_NETWORK$" ? false : true;
                        config.Add(item);
                    }
                    // The seeded list, including the network module, is written before the network
                    // entry is dropped below. So the stored file keeps that entry even though the
                    // reply leaves it out.
                    config.Write(path);
                }       
            }
            //config has values
            if(config.Count > 0)
            {
                // Each entry with a translation gets it as DisplayName. The "$PUCC_NETWORK$" entry
                // is held back and removed after the loop, because removing it during the foreach
                // would throw.
                TR069Config network = null;
                foreach(TR069Config item in config)
                {
                    if(item.PageName == "$PUCC_NETWORK$")
                    {
                        network = item;
                        continue;
                    }
                    string line = Translator.GetInstance().TranslateLine(item.PageName);
                    if(line != "undefined")
                    {
                        item.DisplayName = line;
                    }
                }
                if (network != null)
                    config.Remove(network);
                resp.StatusCode = (int)HttpStatusCode.OK;
                resp.Message = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(config);
            }
            Response.Write(resp.String2Json());
        }
        [HttpPost]
        public void ModifyTR069Config(FormCollection formCol)
        {
            // Inserts or updates the get and set test flags of one module in the stored settings.
            // Both flags must parse as booleans ("true" or "false", any letter case) and PageName
            // must be present; otherwise nothing is saved and the reply is 500.
            string pageName = formCol["PageName"];
            string testSet = formCol["TestSetEnable"];
            string testGet = formCol["TestGetEnable"];
            bool setFlag, getFlag;
            AjaxResponse resp = new AjaxResponse();
            resp.StatusCode = (int)HttpStatusCode.InternalServerError;
            if(pageName!=null &&bool.TryParse(testSet,out setFlag)&&bool.TryParse(testGet,out getFlag) )
            {
                FileModel fileMod = new FileModel(null, "CpeParamTest");
                string path = fileMod.GetFilePath("TR069Config");
                TR069ConfigList config = TR069ConfigList.Read(path);
                // The page name match is exact and case-sensitive. A new name is added as a new
                // entry, not rejected.
                TR069Config item = config.Where(x => x.PageName == pageName).FirstOrDefault();
                if (item == null)
                {
                    item = new TR069Config();
                    item.PageName = pageName;
                    item.TestGetEnable = getFlag;
                    item.TestSetEnable = setFlag;
                    config.Add(item);
                }
                else
                {
                    item.TestGetEnable = getFlag;
                    item.TestSetEnable = setFlag;
                }
                config.Write(path);
                resp.StatusCode = (int)HttpStatusCode.OK;
            }
            Response.Write(resp.String2Json());
        }
        [HttpPost]
        public void RebootDevices()
        {
            // Reboots devices given in the raw JSON body. Each entry supplies RouteIp and
            // RoutePort, which SendNotify passes in a "RebootNotify" command.
            string strReq = null;
            using (StreamReader sr = new StreamReader(Request.InputStream))
            {
                strReq = sr.ReadToEnd();
            }
            AjaxResponse resp = new AjaxResponse();
            resp.Controller = "Cpe";
            resp.Action = "Devices";
            if (strReq != null && strReq.Length > 0)
            {
                List<JsonDevice> devs = JsonConvert.DeserializeObject<List<JsonDevice>>(strReq);
                foreach (JsonDevice dev in devs)
                {
                    // What SendNotify returns is not checked. A device with a bad port or no IP is
                    // still logged and counted as done.
                    SendNotify(dev.RouteIp,dev.RoutePort,"RebootNotify");
                    OperateRecorder.AddLog((string)Session["UserId"], (string)Session["User"], "LG_MSG_DEV_REB", dev.DevMac);
                }
                resp.StatusCode = (int)HttpStatusCode.OK;
                resp.Message = LangHelper.GetLangByKey(null, "DV_MSG_DONE_OP");
            }
            else
            {
                resp.StatusCode = (int)HttpStatusCode.BadRequest;
                resp.Message = LangHelper.GetLangByKey(null, "DV_MSG_EMPTY_CPE");
            }
            Response.Write(resp.String2Json());
        }

        [HttpPost]
        public void DeviceDiscovery()
        {
            // Starts device discovery by sending a multicast command and then an fdmp discovery
            // command over the pipe. Only the first command decides the reply, and it counts as a
            // success only when ResponseData is exactly the string "True".
            List<Cmd> cmds = new List<Cmd>();
            //udp multi cast
            Cmd cmd = new Cmd();
            cmd.ClassName = "SIPHandler";
            cmd.MethodName = "MulticastNotify";
            cmds.Add(cmd);
            CmdController cmdCon = new CmdController();
            bool bResult = cmdCon.CmdSend(RenviraClientUtil.GetPipeName((string)Session["PUser"]), cmds);

            AjaxResponse resp = new AjaxResponse();
            resp.Controller = "Cpe";
            resp.Action = "Devices";

            // The fdmp discovery runs whatever happened with the multicast command, and its result
            // is not used.
            this.FdmpDiscovery();

            if (bResult && cmdCon.ResponseData == "True")
            {
                resp.StatusCode = (int)HttpStatusCode.OK;
                resp.Message = LangHelper.GetLangByKey(null, "DV_MSG_DONE_OP");
                OperateRecorder.AddLog((string)Session["UserId"], (string)Session["User"], "LG_MSG_DEV_SEARCH", null);
            }
            else
            {
                resp.StatusCode = (int)HttpStatusCode.InternalServerError;
                resp.Message = LangHelper.GetLangByKey(null, "DV_MSG_FAIL_OP");
            }
            Response.Write(resp.String2Json());
        }

        [HttpPost]
        private bool FdmpDiscovery()
        {
            // Sends the fdmp discovery command. It returns true only if the send succeeds and the
            // reply data is exactly "True".
            List<Cmd> cmds = new List<Cmd>();
            //udp multi cast
            Cmd cmd = new Cmd();
            cmd.ClassName = "FdmpHelper";
            cmd.MethodName = "SendDiscovery";
            cmds.Add(cmd);
            CmdController cmdCon = new CmdController();
            if (cmdCon.CmdSend(RenviraClientUtil.GetPipeName((string)Session["PUser"]), cmds) && cmdCon.ResponseData == "True")
            {
                return true;
            }
            return false;
        }
        [HttpGet]
        public ActionResult DownloadDeviceTemp()
        {
            // Serves the device import template from the template folder. The download name adds
            // the user id and the current short time to "Device-". If the file is missing, a "not
            // found" text is written and null is returned, so no file result is produced.
            FileModel fileMod = new FileModel(null, "PrivProvTemp");
            string path = fileMod.CurrentDir + "/Device.xls";
            if (System.IO.File.Exists(path))
            {
                string exten = System.IO.Path.GetExtension(path);
                string type = FileUtil.GetMimeType(exten);
                return File(path, type, "Device-" + (string)Session["UserId"]+"-"+DateTime.Now.ToShortTimeString() + ".xls");
            }
            else
            {
                Response.Write(LangHelper.GetLangByKey(null, "ST_MSG_NOT_FOUND_FILE"));
                return null;
            }
        }

        #region private methods
        /// <summary>
        /// Sends a download request for the stored file to each MAC and registers a "Processing"
        /// status for each device it reaches. It returns false with errMsg set if any device was
        /// offline or could not be notified. sList gets the statuses for the devices that were
        /// tried, whatever the result.
        /// </summary>
        private bool UpgradeDevices(string[] macArr, string filePath, string type, out string errMsg, out List<Status> sList)
        {
            errMsg = null;
            sList = null;
            if (macArr == null || macArr.Length == 0 || filePath == null || filePath.Trim().Length == 0)
                return false;
            List<Status> statusList = new List<Status>();
            foreach (string mac in macArr)
            {
                // An offline device gets no request and no status entry. Its error line is joined
                // to earlier ones with "<br/>".
                if (!DeviceUtil.DeviceOnline(mac) && !AcsUtil.DeviceAccessible(mac))
                {
                    if (errMsg != null)
                        errMsg += "<br/>";
                    errMsg += LangHelper.GetLangByKey(null, "DV_MSG_OFFLINE") + "[" + mac + "]";
                    continue;
                }
                string requestId = AcsUtil.GetRequestId(mac);
                // The path becomes relative to the application root. For example, a root of
                // "C:\site\" and a file "C:\site\Files\m\fw.bin" give "Files\m\fw.bin". That
                // relative path is placed into the file download URL and also used to read the
                // file's size.
                string path = filePath.Substring(filePath.IndexOf(HttpRuntime.AppDomainAppPath.ToString()) + HttpRuntime.AppDomainAppPath.ToString().Length);
                Download download = new Download(null, "http://" + NetworkUtil.GetDomain() + ":" + NetworkUtil.GetServerPort() + "/en-US/File/Get?file=" + path, type);
                download.FileSize = new FileInfo(HttpRuntime.AppDomainAppPath.ToString() + path.Replace(@"\", "/")).Length;
                download.TargetFileName = System.IO.Path.GetFileName(path);
                download.RequestId = requestId;
                //add to active
                Status msg = new Status();
                // The status is keyed by the device's request id, and FollowStatus keeps it under
                // that key for later updates.
                msg.Key = requestId;
                msg.Mac = mac;
                msg.Type = "Default";
                msg.OwnerId = (string)Session["UserId"];
                msg.StatusCode = "Processing";
                msg.Action = "HM_ACT_DOWNLOAD";
                msg.Method = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(download);
                FollowStatus.GetInstance().AddStatus(requestId, msg);
                statusList.Add(msg);
                // The log and the download log start with the result "DV_UPG_FAIL". The download
                // log is linked to the log by its id and request id, and is written only if
                // AddLogEx returns an entry.
                string msg2 = mac + "," + "DV_UPG_FAIL";
                //add log
                MiraLin.Entity.Log.LogEntity log = OperateRecorder.AddLogEx((string)Session["UserId"], (string)Session["User"], "LG_MSG_DEV_UPG", msg2);
                if(log!=null)
                {
                    MiraLin.Entity.Log.DownloadLogEntity dLog = new MiraLin.Entity.Log.DownloadLogEntity();
                    dLog.CreateTime = log.CreateTime;
                    dLog.OwnerId = log.OwnerId;
                    dLog.logId = log.Id.ToString();
                    dLog.RequestId = requestId;
                    dLog.Result = "DV_UPG_FAIL";
                    dLog.Mac = mac;
                    MiraLin.Entity.Log.DownloadLogProxy dLogPro = new MiraLin.Entity.Log.DownloadLogProxy((string)Session["UserId"]);
                    dLogPro.AddDownloadLogs(new List<MiraLin.Entity.Log.DownloadLogEntity>() { dLog });
                }

                // If the request can't be handed to the device, its status becomes "Error" and a
                // failure line is added to errMsg. The status stays in sList.
                if (!AcsUtil.Acs2Device(mac, new List<AbstractMethod>() { download }, (string)Session["PUser"]))
                {
                    foreach (Status status in statusList)
                    {
                        if (status.Mac == mac)
                            status.StatusCode = "Error";
                    }
                    errMsg += "Failed to Notify Device [" + mac + "]";
                }
            }
            sList = statusList;
            if (errMsg != null)
                return false;
            return true;
        }
        private bool SendNotify(string id,string port,string method)
        {
            // Sends one command to the "SIPHandler" class over the session's pipe. Its two
            // parameters are the target IP and the numeric port. A blank IP or a port that doesn't
            // parse as an int returns false without sending, so the initial 5060 is never used.
            if (id == null || id.Trim().Length == 0)
                return false;
            int _port = 5060;
            try
            {
                _port = int.Parse(port);
            }
            catch
            {
                return false;
            }
            List<Cmd> cmds = new List<Cmd>();
            Cmd cmd = new Cmd();
            List<object> paramArr = new List<object>();
            paramArr.Add(id);
            paramArr.Add(_port);
            cmd.ClassName = "SIPHandler";
            cmd.MethodName =method;
            cmd.Params = paramArr;
            cmds.Add(cmd);
            CmdController cmdCon = new CmdController();
            if (cmdCon.CmdSend(RenviraClientUtil.GetPipeName((string)Session["PUser"]), cmds) && cmdCon.ResponseData=="True")
                return true;
            return false;
        }

        private bool AddressContains(LinkedList<string> srcAddr,LinkedList<string> dstAddr)
        {
            // Returns true when every id of dstAddr is also in srcAddr, in any order. A null list
            // gives false, and a shorter srcAddr fails at once. An empty dstAddr gives true.
            if (srcAddr == null || dstAddr == null)
                return false;
            if (srcAddr.Count < dstAddr.Count)
                return false;
            foreach(string id in dstAddr)
            {
                if (!srcAddr.Contains(id))
                    return false;
            }
            return true;
        }

        private Dictionary<string, List<string>> Parse2Devices(HttpPostedFileBase file)
        {
            Dictionary<string, List<string>> modelMac = null;
            // Only a non-empty upload whose extension contains ".xls" is parsed, so ".xlsx" passes
            // too. In any other case the method returns null.
            string fileExtension = file != null ? Path.GetExtension(file.FileName) : null;
            if (file == null || file.ContentLength == 0 || fileExtension == null || !fileExtension.Contains(".xls"))
                return modelMac;
            // The upload is saved to a fixed per-user path in the template folder, after any older
            // copy is deleted, and then read back with ExcelOperate.
            string remote = "Device-" + (string)Session["UserId"] +".xls";
            FileModel fileMod = new FileModel(null, "PrivProvTemp");
            string path = fileMod.CurrentDir + "/" + remote;
            if (System.IO.File.Exists(path))
                System.IO.File.Delete(path);
            file.SaveAs(path);
            ExcelOperate exo = new ExcelOperate();
            DataSet ds = exo.Read(path);
            if(ds!=null && ds.Tables!=null && ds.Tables.Count>0)
            {
                modelMac = new Dictionary<string, List<string>>();
                // Only the first sheet is read, and it needs columns named "MODEL" and "MAC". A
                // row with an empty model or MAC is skipped. MACs are grouped by model, and a MAC
                // repeated in the sheet stays in its model's list. A sheet with no rows gives an
                // empty map, not null.
                DataRow[] temp = ds.Tables[0].Select();
                int total = temp.Count();
                for(int i = 0; i < total; ++i)
                {
                    DataRow row = temp[i];
                    string model = System.Convert.ToString(row["MODEL"]).Trim();
                    string mac = System.Convert.ToString(row["MAC"]).Trim();
                    if(model == string.Empty || mac == string.Empty)
                    { }
                    else if(modelMac.ContainsKey(model))
                    {
                        modelMac[model].Add(mac);
                    }
                    else
                    {
                        modelMac.Add(model, new List<string>() { mac });
                    }
                }
            }
               
            return modelMac;
        }

        #endregion

        /// <summary>
        /// Newtonsoft fills these properties from the request JSON by matching property names.
        /// RouteIp and RoutePort are used by RebootDevices, and DevMac by both body-reading
        /// actions.
        /// </summary>
        private class JsonDevice
        {
            public string RouteIp { set; get; }
            public string RoutePort { set; get; }
            public string DevMac { set; get; }
        }
    }
}
