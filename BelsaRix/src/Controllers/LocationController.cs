/*
 * Serves the location-management pages and the AJAX endpoints behind them. It covers a tree of
 * named locations, addresses built from ordered lists of location IDs, AOD records that tie device
 * MACs to an address, and POA records keyed by agent ID. Each endpoint reads form fields and
 * session values, builds per-user proxies from the session UserId, and writes an AjaxResponse or
 * TableData serialized with String2Json straight to the response instead of returning a result.
 * DeleteLocation is refused while an address or a device placement still refers to the location;
 * when it does run, it uses the recursive GetChildLocationIdList to remove the whole subtree.
 * DeleteAddress instead cascades, unbinding devices and detaching users and cards before the
 * address row is removed. For accounts that UserIsLimitAgent reports as limited, AddLocations,
 * GetAddressesByPage and GetAddresses narrow their work to what the session TrueUserId may manage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using Newtonsoft.Json;
using System.Web.Script.Serialization;
using BelsaRix.Filters;
using BelsaRix.Middleware;
using BelsaRix.Models;
using BelsaRix.Modules.Log;
using BelsaRix.Modules.Auth;
using BelsaRix.Modules.Map;
using BelsaRix.Modules.I18n;
using BelsaRix.Modules.CardManagement;
using BelsaRix.Modules.UserManagement;
using BelsaRix.Modules.ModelManagement;
using BelsaRix.Utils;
using MiraLin.Entity.Device;
using MiraLin.Entity.Location;
using MiraLin.Entity;
using MiraLin.Entity.Account;

namespace BelsaRix.Controllers
{
    /// <summary>
    /// Actions read three session values: "User", a display name passed to the operation log;
    /// "UserId", handed to every per-user proxy and stored as owner; and "TrueUserId", read only
    /// for the limited-agent checks.
    /// </summary>
    [Initialize]
    [Url]
    [Login]
    public class LocationController : Controller
    {
        /// <summary>
        /// Parent key for top-level locations; AddLocations substitutes it when the request carries
        /// no usable parentId.
        /// </summary>
        private const string ROOT_LOCATION = "root";

        /// <summary>
        /// 数据库操作对象代理
        /// </summary>
        private DOAProxy _doaProxy = null;
        /// <summary>
        /// 表格Favor代理
        /// </summary>
        private TableFavorProxy _tableFavorProxy = null;
        /// <summary>
        /// 账号代理
        /// </summary>
        private AccountProxy _accountProxy = null;
        /// <summary>
        /// POA代理
        /// </summary>
        private POAProxy _poaProxy = null;

        /// <summary>
        /// 构造函数
        /// </summary>
        public LocationController()
        {
            // These four proxies take no user argument, so they are built once per controller
            // instance and shared by the actions. The other proxies are built inside each action
            // because their constructors need the session UserId.
            _doaProxy = new DOAProxy();
            _tableFavorProxy = new TableFavorProxy();
            _accountProxy = new AccountProxy();
            _poaProxy = new POAProxy();
        }

        /// <summary>
        /// 位置管理界面
        /// </summary>
        [HttpGet]
        public ActionResult LocationTemp()
        {
            // Renders the page with no model; the AJAX actions set their responses'
            // Controller/Action to this view.
            return View();
        }

        /// <summary>
        /// 位置管理界面
        /// </summary>
        [HttpGet]
        public ActionResult LocationDevice()
        {
            // The saved column layout for the "deviceloc" table is looked up per session user.
            string userId = (string)Session["UserId"];

            //取出数据库的表头并返回
            TableFavorEntity favorEntity = _tableFavorProxy.GetFavorByTableName(userId, "deviceloc");
            // With nothing saved, the shared default layout from DeviceUtil is the view model; a
            // saved layout is first passed through FillDeviceAllFavor.
            if (favorEntity == null)
            {
                favorEntity = DeviceUtil.DefaultDeviceAllFavor;
            }
            else
            {
                DeviceUtil.FillDeviceAllFavor(favorEntity);
            }
            return View(favorEntity);
        }

        /// <summary>
        /// 添加位置
        /// </summary>
        [HttpPost]
        public void AddLocations(FormCollection formCol)
        {
            // Replies 400 with a localized message when a limited agent lacks permission on the
            // parent, or when every requested name already exists under it. Otherwise it replies
            // 200 with the JSON list of the newly created entities.
            AjaxResponse resp = new AjaxResponse();
            resp.Controller = "Location";
            resp.Action = "LocationTemp";

            //获取用户的名称、ID和局部分域ID
            string user = (string)Session["User"];
            string userId = (string)Session["UserId"];
            string trueUserId = (string)Session["TrueUserId"];

            //获取位置列表
            string parentId = formCol["parentId"];
            // Request joins repeated locations[] values with commas, which Split separates again.
            // A blank or missing parentId is then replaced by the root key.
            string[] locations = Request["locations[]"].Split(',');

            //parentId为空则把parentId设为根位置
            if (parentId == null || parentId.Trim().Length == 0)
                parentId = ROOT_LOCATION;

            //判断账号是否受限制
            AccountHandler accountHandler = new AccountHandler();
            // The add is refused only when both checks hold: the true user is a limited agent, and
            // IsPermissionLocation denies the parent, which may be the root key itself. Every
            // other account goes straight to the insert.
            AgentAddressController agentAddr = new Middleware.AgentAddressController(userId);
            if (accountHandler.UserIsLimitAgent(trueUserId) &&      //是经销商，且父节点是经销商没有管理权限的地址节点
                !agentAddr.IsPermissionLocation(parentId, trueUserId))
            {
                resp.StatusCode = 400;
                resp.Message = LangHelper.GetLangByKey(null, "LM_TIP_AGENT_OUT_PERM", "");
            }
            else
            {
                //新建一个List来存放添加的地区
                List<LocationEntity> locationEntityList = new List<LocationEntity>();

                //获取位置代理对象
                LocationProxy locationProxy = new LocationProxy(userId);

                //去重
                locations = locations.GroupBy(p => p).Select(p => p.Key).ToArray();
                // The GroupBy before this loop removes duplicates while keeping first-occurrence
                // order, so A,B,A becomes A,B. Names that LocationExist already finds under the
                // parent are skipped, so a repeated request adds nothing.
                foreach (string location in locations)
                {
                    //若父位置已有该子位置则跳过
                    if (locationProxy.LocationExist(parentId, location))
                        continue;
                    //添加位置实体对象到List中
                    var locationEntity = new LocationEntity();
                    // The owner is the session UserId, not TrueUserId.
                    locationEntity.OwnerId = userId;
                    locationEntity.ParentId = parentId;
                    locationEntity.Location = location;
                    locationEntity.CreateTime = TimeUtil.CurrentTime;
                    locationEntityList.Add(locationEntity);
                }

                //存入数据库
                if (locationEntityList.Count > 0)
                {
                    // All new locations are inserted in one batch call; the call is skipped when
                    // every name was already present.
                    locationProxy.AddLocations(locationEntityList);
                }

                //状态码置为400表示添加失败，即全部已存在
                if (locationEntityList.Count == 0)
                {
                    // An empty list here means nothing new was added, either because all names
                    // already existed or because all were duplicates of one another.
                    resp.StatusCode = 400;
                    resp.Message = LangHelper.GetLangByKey(null, "LM_TIP_POS_EXIST", "");
                }
                else
                {
                    //添加日志
                    if (locationEntityList.Count == 1)
                    {
                        // A single new location logs its name, while more log only the count:
                        // adding three gives "3" with the _MUL key.
                        OperateRecorder.AddLog(userId, user, "LM_MSG_LOC_ADD", locationEntityList[0].Location, null);
                    }
                    else
                    {
                        OperateRecorder.AddLog(userId, user, "LM_MSG_LOC_ADD_MUL", locationEntityList.Count + "", null);
                    }
                    //添加成功则返回新添加的位置列表
                    resp.StatusCode = 200;
                    // The created entities are serialized to JSON into Message, and that response
                    // is then serialized again by String2Json.
                    resp.Message = new JavaScriptSerializer().Serialize(locationEntityList);
                }
            }
            // Every branch reaches this write; the action itself returns nothing.
            Response.Write(resp.String2Json());
        }

        /// <summary>
        /// 删除位置
        /// </summary>
        [HttpPost]
        public void DeleteLocation(FormCollection formCol)
        {
            //获取要删除的位置的ID
            string id = formCol["id"];
            string user = (string)Session["User"];
            string userId = (string)Session["UserId"];
            AjaxResponse resp = new AjaxResponse();
            // StatusCode starts at 500 and is not changed on refusal. A missing location and an
            // in-use location therefore both return 500, distinguished only by their messages.
            resp.StatusCode = 500;

            //获取该位置ID的位置实体类，存在才可以删除
            LocationProxy locationProxy = new LocationProxy(userId);
            LocationEntity locEntity = locationProxy.GetLocationById(id);
            if (locEntity != null)
            {
                //判断位置是否有关联地址
                LinkedList<string> locationIds = new LinkedList<string>();
                // Both lookups below take a list of location IDs; here the list holds only this
                // location's ID.
                locationIds.AddFirst(locEntity.IdString);
                bool isDeleted = true;
                //在地址表查询
                AddressProxy addresses = new AddressProxy(userId);
                List<AddressEntity> addrList = addresses.GetAddresses(locationIds);
                // Deletion proceeds only when the address lookup returns nothing for this ID and
                // no returned DOA holds any phone or EGS MAC. A DOA whose two MAC lists are null
                // or empty does not block it.
                if (addrList == null || addrList.Count == 0)
                {
                    //在设备所在地址表查询
                    List<DOAEntity> doaList = _doaProxy.GetDOAByAddress(userId, locationIds);
                    if (doaList != null)
                    {
                        foreach (var doa in doaList)
                        {
                            if (doa.PhoneMacList != null && doa.PhoneMacList.Count > 0)
                                isDeleted = false;
                            if (doa.EgsMacList != null && doa.EgsMacList.Count > 0)
                                isDeleted = false;
                            // The first DOA that holds any MAC decides the outcome, so the scan
                            // stops there.
                            if (!isDeleted)
                            {
                                break;
                            }
                        }
                    }
                }
                else
                    isDeleted = false;

                if(isDeleted)
                {
                    resp.StatusCode = 200;
                    // The success message and the log entry are prepared before the rows are
                    // deleted.
                    resp.Message = LangHelper.GetLangByKey(null, "LM_TIP_POS_DEL_DONE", "");

                    //添加日志
                    OperateRecorder.AddLog(userId, user, "LM_MSG_LOC_DEL", locEntity.Location, null);

                    // 检索出需要删除的子位置
                    List<LocationEntity> locationList = locationProxy.GetLocations();
                    // All descendants are collected from the user's full location list. If A has
                    // children B and C, and D sits under B, the result is B, D, C, and A itself is
                    // appended afterwards.
                    List<string> locationIdList = GetChildLocationIdList(locEntity.IdString, locationList);
                    // A null result happens only when GetLocations returned null; in that case
                    // just the location itself is deleted.
                    if (locationIdList == null)
                        locationIdList = new List<string> { locEntity.IdString };
                    else
                        locationIdList.Add(locEntity.IdString);
                    //删除该位置数据库
                    locationProxy.DeleteLocations(locationIdList);
                }
                else
                    resp.Message = LangHelper.GetLangByKey(null, "LM_TIP_POS_USED", "");
            }
            else
            {
                resp.Message = LangHelper.GetLangByKey(null, "LM_TIP_POS_NOT_FOUND", "");
            }
            Response.Write(resp.String2Json());
        }

        /// <summary>
        /// 更新位置
        /// </summary>
        [HttpPost]
        public void UpdateLocation(FormCollection formCol)
        {
            // Renames only when the ID resolves and GetLocation finds no sibling under the same
            // parent with the requested name. Renaming to the current name finds the location
            // itself and is skipped.
            string id = formCol["id"];
            string user = (string)Session["User"];
            string userId = (string)Session["UserId"];
            string location = formCol["location"];
            LocationProxy locationProxy = new LocationProxy(userId);
            //位置存在才可以修改
            LocationEntity locEntity = locationProxy.GetLocationById(id);
            if (locEntity != null)
            {
                //不允许有相同名称的子位置
                LocationEntity newLocEntity = locationProxy.GetLocation(locEntity.ParentId, location);
                if (newLocEntity == null)
                {
                    locationProxy.UpdateLocation(id, "Location", location);

                    // The log argument is "old,new", for example "Hall,Lobby".
                    var log = locEntity.Location + "," + location;
                    OperateRecorder.AddLog(userId, user, "LM_MSG_LOC_CHG", log, null);
                }
            }
        }

        /// <summary>
        /// 获取子位置
        /// </summary>
        [HttpPost]
        public void GetLocations(FormCollection formCol)
        {
            // A blank parentId returns the user's whole location list; otherwise GetSubLocations
            // returns the children of that parent.
            AjaxResponse resp = new AjaxResponse();
            resp.Controller = "Location";
            resp.Action = "LocationTemp";

            // 获取父位置ID
            string parentId = formCol["parentId"];

            List<LocationEntity> locationEntityList = null;
            LocationProxy locationProxy = new LocationProxy((string)Session["UserId"]);

            if (parentId == null || parentId.Trim().Length == 0)
            {
                // 不传parentId则调取所有位置
                locationEntityList = locationProxy.GetLocations();
            }
            else
            {
                locationEntityList = locationProxy.GetSubLocations(parentId);
            }

            // Only a null list gives 400 with an empty message; an empty list still returns 200
            // with "[]".
            if (locationEntityList == null)
            {
                resp.StatusCode = 400;
                resp.Message = "";
            }
            else
            {
                resp.StatusCode = 200;
                resp.Message = new JavaScriptSerializer().Serialize(locationEntityList);
            }

            Response.Write(resp.String2Json());
        }

        /// <summary>
        /// 通过id获取位置信息
        /// </summary>
        [HttpPost]
        public void GetLocationsById(FormCollection formCol)
        {
            // IDs that do not resolve are dropped without error, so a 200 reply can hold fewer
            // entries than requested, or none.
            AjaxResponse resp = new AjaxResponse();
            resp.StatusCode = 500;

            //获取位置ID数组
            string[] locationIds = Request["locationIds[]"].Split(',');
            // Split always yields at least one element, so this condition holds whenever the
            // locationIds[] field was present.
            if(locationIds != null && locationIds.Length > 0)
            {
                //新建一个List来存放查询到的位置实体对象
                List<LocationEntity> locationEntityList = new List<LocationEntity>();

                LocationProxy locationProxy = new LocationProxy((string)Session["UserId"]);
                foreach (string locationId in locationIds)
                {
                    LocationEntity locationEntity = locationProxy.GetLocationById(locationId);
                    if (locationEntity != null)
                        locationEntityList.Add(locationEntity);
                }

                resp.StatusCode = 200;
                resp.Message = new JavaScriptSerializer().Serialize(locationEntityList);
            }

            Response.Write(resp.String2Json());
        }

        /// <summary>
        /// 通过AddressId获取AOD对象
        /// </summary>
        [HttpPost]
        public void GetAOD(FormCollection formCol)
        {
            //获取AOD实体类对象
            string addressId = formCol["addressId"];
            // deviceType is passed on as the raw form string, whereas AddAOD parses it into the
            // DeviceType enum.
            string deviceType = formCol["deviceType"];
            var proxy = new AODProxy((string)Session["UserId"]);
            AODEntity aodEntity = proxy.GetAOD(addressId, deviceType);

            AjaxResponse resp = new AjaxResponse();
            resp.Controller = "Location";
            resp.Action = "LocationTemp";

            // When no AOD matches, the reply is 400 and Message is left unset.
            if (aodEntity == null)
            {
                resp.StatusCode = 400;
            }
            else
            {
                resp.StatusCode = 200;
                resp.Message = new JavaScriptSerializer().Serialize(aodEntity);
            }

            Response.Write(resp.String2Json());
        }

        /// <summary>
        /// 更新AOD
        /// </summary>
        [HttpPost]
        public void UpdateAOD(FormCollection formCol)
        {
            // The AOD is replaced rather than edited: the old one is deleted by aodId, then AddAOD
            // builds a new one from the same form. The form must therefore also carry addressId,
            // macType, deviceType and macs[], and the reply is whatever AddAOD writes.
            var aodId = formCol["aodId"];

            //删除旧AOD
            var proxy = new AODProxy((string)Session["UserId"]);

            proxy.DeleteAOD(new List<String>() { aodId });
            
            //再添加AOD
            AddAOD(formCol);
        }

        /// <summary>
        /// 添加AOD
        /// </summary>
        [HttpPost]
        public void AddAOD(FormCollection formCol)
        {
            var addressId = formCol["addressId"];

            // A missing macs[] field makes Request return null, so Split throws; the catch turns
            // that into an empty MAC list.
            string[] macs = null;
            try
            {
                macs = Request["macs[]"].Split(',');
            }
            catch
            {
                macs = new string[0];
            }

            // Enum.Parse accepts an enum name or a numeric string, matched case-sensitively. A
            // missing or unknown value throws before anything is saved.
            MacType macType = (MacType)Enum.Parse(typeof(MacType), formCol["macType"]);
            DeviceType deviceType = (DeviceType)Enum.Parse(typeof(DeviceType), formCol["deviceType"]);

            // The MACs are copied in order into the LinkedList that AODEntity.Macs is assigned.
            LinkedList<string> macList = new LinkedList<string>();
            foreach (string mac in macs)
            {
                macList.AddLast(mac);
            }

            var aodEntity = new AODEntity();
            aodEntity.AddressId = addressId;
            aodEntity.Macs = macList;
            aodEntity.MacType = macType;
            aodEntity.DeviceType = deviceType;
            aodEntity.CreateTime = TimeUtil.CurrentTime;

            string user = (string)Session["User"];
            string userId = (string)Session["UserId"];

            AODProxy accountObjProxy = new AODProxy(userId);
            // The new AOD is saved in a single-item batch, and the reply is set to 200 regardless
            // of the outcome.
            accountObjProxy.AddAOD(new List<AODEntity>() { aodEntity });

            AjaxResponse resp = new AjaxResponse();
            resp.Controller = "Location";
            resp.Action = "LocationTemp";
            resp.StatusCode = 200;

            //添加日志
            var addrProxy = new AddressProxy(userId);
            // The log text pairs the MACs with the readable address composed from the address's
            // location IDs. One MAC gives "mac,address"; any other count, including zero, gives
            // "count,address" under the _MUL key.
            var addrEntity = addrProxy.GetAddressById(addressId);
            var addrMgr = new AddressManage(userId);
            string addrString = addrMgr.GetAddress(addrEntity.LocationIds);
            if (macs.Length == 1)
            {
                string log = macs[0] + "," + addrString;
                OperateRecorder.AddLog(userId, user, "DV_MSG_DV_TO_ADDR", log, null);
            }
            else
            {
                string log = macs.Length + "," + addrString;
                OperateRecorder.AddLog(userId, user, "DV_MSG_DV_TO_ADDR_MUL", log, null);
            }
            Response.Write(resp.String2Json());
        }

        /// <summary>
        /// 添加地址
        /// </summary>
        [HttpPost]
        public void AddAddress(FormCollection formCol)
        {
            AjaxResponse resp = new AjaxResponse();
            resp.Controller = "Location";
            resp.Action = "LocationTemp";
            var addressEntity = new AddressEntity();

            // 获取位置管理对象
            string user = (string)Session["User"];
            string userId = (string)Session["UserId"];
            string parentId = formCol["parentId"];
            string createTime = TimeUtil.CurrentTime;
            // The location IDs arrive as the comma-joined locationIds[] values and are copied in
            // order into a LinkedList, which becomes the new address's LocationIds.
            string[] locationIds = Request["locationIds[]"].Split(',');

            // 检查地址是否存在
            LinkedList<string> locIdList = new LinkedList<string>();
            if (locationIds != null && locationIds.Length != 0)
            {
                foreach (string locationId in locationIds)
                {
                    locIdList.AddLast(locationId);
                }
            }

            // AdressAvailable judges the ordered location-ID list; when it refuses, the reply is
            // 400 with LM_TIP_ADDR_EXIST.
            AddressManage addressMgr = new AddressManage(userId);
            AddressProxy addressProxy = new AddressProxy(userId);

            // 把地址添加到数据库中
            if(addressMgr.AdressAvailable(locIdList))
            {
                addressEntity.OwnerId = userId;
                // parentId is stored exactly as posted; there is no root fallback here as there is
                // in AddLocations.
                addressEntity.ParentId = parentId;
                addressEntity.LocationIds = locIdList;
                addressEntity.CreateTime = createTime;
                addressProxy.AddAddresses(new List<AddressEntity>() { addressEntity });

                // 获取完整地址
                if (addressEntity == null)
                {
                    resp.StatusCode = 400;
                    resp.Message = "";
                }
                else
                {
                    // The readable address is composed from the location IDs and set on the
                    // entity, so both the log and the JSON reply carry it.
                    string address = addressMgr.GetAddress(addressEntity.LocationIds);
                    addressEntity.SetAddress(address);

                    //添加日志
                    OperateRecorder.AddLog(userId, user, "LM_MSG_ADDR_ADD", addressEntity.Address, null);

                    resp.StatusCode = 200;
                    resp.Message = new JavaScriptSerializer().Serialize(addressEntity);
                }
            }
            else
            {
                resp.StatusCode = 400;
                resp.Message = LangHelper.GetLangByKey(null, "LM_TIP_ADDR_EXIST", "");
            }
            Response.Write(resp.String2Json());
        }

        /// <summary>
        /// 删除地址
        /// </summary>
        [HttpPost]
        public void DeleteAddress(FormCollection formCol)
        {
            // The cascade runs in this order: unbind devices and delete their placements, delete
            // the AODs for the address, detach users and cards, and only then delete the address
            // row.
            string user = (string)Session["User"];
            string userId = (string)Session["UserId"];
            //获取要删除的地址的ID
            string id = formCol["id"];

            AddressProxy addressProxy = new AddressProxy(userId);
            AODProxy accountObjProxy = new AODProxy(userId);
            UserManage userMgr = new UserManage(userId);
            GenCardManage genMgr = new GenCardManage(userId);
            AdminCardManage adminMgr = new AdminCardManage(userId);
            AddressManage addressMgr = new AddressManage(userId);

            //获取该地址ID的地址实体类，存在才可以删除
            var addressEntity = addressProxy.GetAddressById(id);
            DeviceBinder binder = new DeviceBinder(userId);

            AjaxResponse resp = new AjaxResponse();
            resp.Controller = "Location";
            resp.Action = "LocationTemp";
            // The reply stays 500 with an empty message when the ID does not resolve.
            resp.StatusCode = 500;
            resp.Message = "";

            if (addressEntity != null)
            {
                // 删除该地址下的所有设备
                List<string> idList = new List<string>();
                // Device placements are found by the address's location IDs, not by its own ID.
                // The EGS and phone MACs of each placement are unbound, then all found placements
                // are deleted in one call.
                List<DOAEntity> doaList = _doaProxy.GetDOAByAddress(userId, addressEntity.LocationIds);
                if (doaList != null)
                {
                    foreach (var doa in doaList)
                    {
                        idList.Add(doa.Id.ToString());
                        binder.DevicesUnbind(doa.EgsMacList);
                        binder.DevicesUnbind(doa.PhoneMacList);
                    }
                }
                _doaProxy.DeleteDOAs(idList);

                // 删除相应的门禁对象组
                accountObjProxy.DeleteAODByAddressId(addressEntity.Id.ToString());

                // 解除其它对象对该地址的绑定
                userMgr.UnbindAddress(addressEntity.LocationIds);
                // Users, general cards and admin cards are detached using the same location-ID
                // list.
                genMgr.UnbindAddress(addressEntity.LocationIds);
                adminMgr.UnbindAddress(addressEntity.LocationIds);

                // 删除该地址
                addressProxy.DeleteAddresses(new List<string>() { id });

                // The readable text is rebuilt after the row is deleted; this still works because
                // it needs only the LocationIds held in memory.
                string address = addressMgr.GetAddress(addressEntity.LocationIds);
                addressEntity.SetAddress(address);

                //添加日志
                OperateRecorder.AddLog(userId, user, "LM_MSG_ADDR_DEL", addressEntity.Address, null);

                resp.StatusCode = 200;
            }

            Response.Write(resp.String2Json());
        }

        /// <summary>
        /// 通过地址ID获取地址
        /// </summary>
        [HttpPost]
        public void GetAddressById(FormCollection formCol)
        {
            AjaxResponse resp = new AjaxResponse();
            resp.Controller = "Location";
            resp.Action = "LocationTemp";

            string user = (string)Session["User"];
            // 获取地址ID
            string addressId = formCol["addressId"];

            AddressProxy addressProxy = new AddressProxy((string)Session["UserId"]);
            AddressEntity addressEntity = addressProxy.GetAddressById(addressId);

            // An unknown ID gives 400 with an empty message; otherwise the full entity is returned
            // as JSON.
            if (addressEntity == null)
            {
                resp.StatusCode = 400;
                resp.Message = "";
            }
            else
            {
                resp.StatusCode = 200;
                resp.Message = new JavaScriptSerializer().Serialize(addressEntity);
            }

            Response.Write(resp.String2Json());
        }

        [HttpPost]
        public void GetAddressesByPage(FormCollection formCol)
        {
            // Backs a paged table. The page index is start / 100, so a start of 0 to 99 is page 0
            // and a start of 250 is page 2.
            TableData<AddressEntity> tabData = new TableData<AddressEntity>();
            // int.Parse throws when start is missing or not numeric.
            int start = int.Parse(formCol["start"]);
            int page = start / 100;
            string search = formCol["search"];
            string order = formCol["order"];
            string orderType = formCol["orderType"];
            string userId = (string)Session["UserId"];
            string trueUserId = (string)Session["TrueUserId"];
            long totalNum = 0;

            List<AddressEntity> addrList = null;

            AccountHandler accountHandler = new AccountHandler();
            //是经销商，且父节点是经销商管理权限的地址节点

            if (accountHandler.UserIsLimitAgent(trueUserId))
            {
                // Limited agents are paged through AgentAddressController using their TrueUserId;
                // all other accounts use AddressProxy directly. A blank search selects the plain
                // listing in both cases.
                AgentAddressController agentAddr = new Middleware.AgentAddressController(userId);
                if (search == null || search.Trim().Length == 0)
                    addrList = agentAddr.GetAddresses(trueUserId, page, order, orderType, out totalNum);
                else
                    addrList = agentAddr.SearchAddresses(trueUserId, page, search, order, orderType, out totalNum);
            }
            else
            {
                AddressProxy addressProxy = new AddressProxy(userId);
                if (search == null || search.Trim().Length == 0)
                    addrList = addressProxy.GetAddresses(page, order, orderType, out totalNum);
                else
                    addrList = addressProxy.SearchAddresses(page, search, order, orderType, out totalNum);
            }

            // For each address on the page, MAC counts are summed over the DOAs matched by its
            // location IDs. Two DOAs holding 2 and 1 EGS MACs give an EgsCount of 3.
            if (addrList != null && addrList.Count > 0)
            {
                foreach (AddressEntity addrEntity in addrList)
                {
                    List<DOAEntity> doaList = _doaProxy.GetDOAByAddress(userId, addrEntity.LocationIds);
                    int egsCount = 0;
                    int phoneCount = 0;
                    if (doaList != null)
                    {
                        foreach (DOAEntity doaEntity in doaList)
                        {
                            if (doaEntity.EgsMacList != null)
                                egsCount += doaEntity.EgsMacList.Count;
                            if (doaEntity.PhoneMacList != null)
                                phoneCount += doaEntity.PhoneMacList.Count;
                        }
                    }
                    addrEntity.SetEgsCount(egsCount);
                    addrEntity.SetPhoneCount(phoneCount);
                }

                // The totals and rows are filled only when the page has entries; an empty page
                // returns TableData's defaults. The filtered count always equals the total.
                tabData.recordsFiltered = tabData.recordsTotal = totalNum;
                tabData.data = addrList;
            }

            Response.Write(tabData.String2Json());
        }

        /// <summary>
        /// 获取地址
        /// </summary>
        [HttpPost]
        public void GetAddresses(FormCollection formCol)
        {
            AjaxResponse resp = new AjaxResponse();
            resp.Controller = "Location";
            resp.Action = "LocationTemp";

            string userId = (string)Session["UserId"];
            // Device counts are added only when needDeviceInfo parses as true.
            string needDeviceInfo = formCol["needDeviceInfo"];

            // 获取地址代理对象
            AddressProxy addressProxy = new AddressProxy(userId);
            LocationProxy locationProxy = new LocationProxy(userId);
            DeviceBinder deviceBinder = new DeviceBinder(userId);

            // 获取所有地址检索出完整地址
            List<AddressEntity> addressEntityList = addressProxy.GetAddresses();
            // Only a null address list gives 400; an empty list flows on to a 200 reply with "[]".
            if(addressEntityList == null)
            {
                resp.StatusCode = 400;
                resp.Message = "";
            }
            else
            {
                //判断账号是否受限制
                string trueUserId = (string)Session["TrueUserId"];
                AccountHandler accountHandler = new AccountHandler();
                //是经销商，且父节点是经销商管理权限的地址节点
                if (accountHandler.UserIsLimitAgent(trueUserId)) {
                    // For limited agents, the list is narrowed to the addresses whose IdString is
                    // in the agent's address ID list.
                    List<string> addrIdList = accountHandler.GetLimitAgentAddresses(trueUserId);
                    if (addrIdList != null && addrIdList.Count > 0)
                        addressEntityList = addressEntityList.Where(a => addrIdList.Contains(a.IdString)).ToList();
                }

                // If GetLocations returns null, the loop is skipped and the reply is 200 with an
                // empty array.
                List<AddressEntity> addrList = new List<AddressEntity>();
                //获取locationList准备做位置检索
                List<LocationEntity> locationList = locationProxy.GetLocations();
                //遍历地址列表
                if (addressEntityList != null && locationList != null)
                {
                    foreach (AddressEntity addressEntity in addressEntityList)
                    {
                        //对list中的所有位置ID进行循环，获得完整地址
                        string addr = null;
                        // The address text is the location names concatenated in LocationIds order
                        // with no separator. Since addr starts null and + treats null as empty,
                        // names "Bldg1" and "Room2" give "Bldg1Room2". IDs not found in the
                        // location list add nothing.
                        foreach (string locationId in addressEntity.LocationIds)
                        {
                            foreach (LocationEntity locationEntity in locationList)
                            {
                                if (locationId == locationEntity.IdString)
                                {
                                    addr += locationEntity.Location;
                                    break;
                                }
                            }
                        }

                        // Boolean.Parse accepts "true" or "false" in any case and throws on any
                        // other non-blank text.
                        if (needDeviceInfo != null && needDeviceInfo.Trim().Length > 0 && Boolean.Parse(needDeviceInfo))
                        {
                            // A device whose model info reports SupportDoorOpen adds one to
                            // EgsCount. Any other device, including one whose model is unknown,
                            // adds one to PhoneCount. The counts add to whatever the entity
                            // already held.
                            List<DeviceEntity> deviceEntityList = deviceBinder.GetDevicesInAddress(addressEntity.LocationIds);
                            if (deviceEntityList != null)
                            {
                                ModelProvider modelProvider = new ModelProvider();
                                foreach (DeviceEntity deviceEntity in deviceEntityList)
                                {
                                    ModelInfo modelInfo = modelProvider.GetModelInfoByName(deviceEntity.Model);
                                    if (modelInfo != null && modelInfo.SupportDoorOpen)
                                        addressEntity.SetEgsCount(addressEntity.EgsCount + 1);
                                    else
                                        addressEntity.SetPhoneCount(addressEntity.PhoneCount + 1);
                                }
                            }
                        }

                        // 设置地址
                        addressEntity.SetAddress(addr);
                        addrList.Add(addressEntity);
                    }
                }

                resp.StatusCode = 200;
                resp.Message = new JavaScriptSerializer().Serialize(addrList);
            }

            Response.Write(resp.String2Json());
        }

        [HttpPost]
        public void GetAddressOfDevice(FormCollection formCol)
        {
            AjaxResponse resp = new AjaxResponse();
            resp.Controller = "Location";
            resp.Action = "LocationTemp";

            string addressId = formCol["addressId"];
            AddressDeviceProvider provider = new AddressDeviceProvider((string)Session["UserId"]);
            List<DeviceEntity> devices = provider.GetDeviceInAddress(addressId);
            // The reply is always 200; Message is set only when the device list is not null, after
            // BatchStatusCheck has run on it.
            if(devices != null)
            {
                DeviceUtil.BatchStatusCheck(devices);
                resp.Message = new JavaScriptSerializer().Serialize(devices);
            }
            resp.StatusCode = 200;

            Response.Write(resp.String2Json());
        }

        /// <summary>
        /// 分页获取地址的设备
        /// </summary>
        /// <param name="formCol"></param>
        [HttpPost]
        public void GetDeviceInAddressByPage(FormCollection formCol)
        {
            TableData<DeviceEntity> tabData = new TableData<DeviceEntity>();
            int start = int.Parse(formCol["start"]);
            // The page size is fixed at 100, and start is passed through as an offset rather than
            // converted to a page index as in GetAddressesByPage.
            int length = 100;
            string search = formCol["search"];
            string order = formCol["order"];
            string orderType = formCol["orderType"];
            string addressId = formCol["addressId"];
            string deviceType = formCol["deviceType"];
            // When deviceType is blank, EGS devices are requested.
            DeviceType devType = DeviceType.TYPE_EGS;
            if(deviceType != null && deviceType.Trim().Length > 0)
                devType = (DeviceType)Enum.Parse(typeof(DeviceType), deviceType);
            
            int totalNum = 0;

            AddressDeviceProvider provider = new AddressDeviceProvider((string)Session["UserId"]);
            List<DeviceEntity> devices = provider.GetEgsInAddress(addressId, start, length, devType, search, out totalNum);
            if (devices != null && devices.Count > 0)
            {
                DeviceUtil.BatchStatusCheck(devices);
                tabData.recordsFiltered = tabData.recordsTotal = totalNum;
                tabData.data = devices;
            }

            Response.Write(tabData.String2Json());
        }
        
        //根据地址id或地区Id查询设备
        [HttpPost]
        public void GetDevicesInAddress(FormCollection formCol)
        {
            // Replies 500 when no location IDs arrive or the device lookup returns null; otherwise
            // it returns 200 with the device list.
            AjaxResponse resp = new AjaxResponse();
            resp.StatusCode = 500;

            string userId = (string)Session["UserId"];
            string[] locationIds = Request["locationIds[]"].Split(',');

            LinkedList<string> locIdList = new LinkedList<string>();
            if (locationIds != null && locationIds.Length != 0)
            {
                foreach (string locationId in locationIds)
                {
                    locIdList.AddLast(locationId);
                }
            }

            if (locIdList.Count > 0)
            {
                DeviceBinder deviceBinder = new DeviceBinder(userId);
                List<DeviceEntity> deviceEntities = deviceBinder.GetDevicesInAddress(locIdList);
                if (deviceEntities != null)
                {
                    // Devices whose Binded flag is false are removed before the status check and
                    // serialization.
                    deviceEntities.RemoveAll(dev => !dev.Binded);
                    DeviceUtil.BatchStatusCheck(deviceEntities);
                    resp.StatusCode = 200;
                    resp.Message = new JavaScriptSerializer().Serialize(deviceEntities);
                }
            }

            Response.Write(resp.String2Json());
        }

        /// <summary>
        /// 添加多个POA
        /// </summary>
        /// <param name="formCol"></param>
        [HttpPost]
        public void AddPOAs(FormCollection formCol)
        {
            // The POAs arrive as a single JSON array in the "poas" field. An empty or null list
            // gives 500 with DV_MSG_FAIL_OP.
            AjaxResponse resp = new AjaxResponse();
            resp.StatusCode = 500;
            //获取参数
            List<POAEntity> poas = JsonConvert.DeserializeObject<List<POAEntity>>(formCol["poas"]);
            if(poas != null && poas.Count > 0)
            {
                //调用POA代理添加列表
                foreach (POAEntity poaEntity in poas)
                {
                    // CreateTime is stamped with server local time as text, for example
                    // "2000-01-31 13:05:00".
                    poaEntity.CreateTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                    // One log entry is written per POA whose agent account is found, and each
                    // entry carries the total count. Two POAs for existing agents therefore write
                    // two entries, both starting with "2,".
                    var accEntity = _accountProxy.GetAccountById(poaEntity.AgentId);
                    if (accEntity != null)
                    {
                        string log = poas.Count + "," + accEntity.Username;
                        OperateRecorder.AddLog((string)Session["UserId"], (string)Session["User"], "SAM_MSG_PERM_ADD", log, null);
                    }
                }
                // The whole list is added in one call, including POAs whose agent account was not
                // found.
                _poaProxy.AddPOAs(poas);
                resp.StatusCode = 200;
                resp.Message = LangHelper.GetLangByKey(null, "DV_MSG_DONE_OP", "");
            }
            else
            {
                resp.Message = LangHelper.GetLangByKey(null, "DV_MSG_FAIL_OP", "");
            }

            Response.Write(resp.String2Json());
        }

        [HttpPost]
        public void UpdatePOA(FormCollection formCol)
        {
            // Only AddressIds from the posted POA is copied onto the stored record, and CreateTime
            // is restamped; all other posted fields are ignored.
            AjaxResponse resp = new AjaxResponse();
            resp.StatusCode = 500;
            //获取参数
            string agentId = formCol["agentId"];
            POAEntity poa = JsonConvert.DeserializeObject<POAEntity>(formCol["poa"]);
            // A blank agentId or a "poa" field that deserializes to null leaves the reply at 500
            // with no message.
            if(agentId != null && agentId.Trim().Length > 0 && poa != null)
            {
                POAEntity orgPoa = _poaProxy.GetPOAByAgentId(agentId);
                if (orgPoa != null)
                {
                    orgPoa.AddressIds = poa.AddressIds;
                    orgPoa.CreateTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                    _poaProxy.UpdatePOA(orgPoa);
                    resp.StatusCode = 200;
                    resp.Message = LangHelper.GetLangByKey(null, "DV_MSG_DONE_OP", "");

                    var accEntity = _accountProxy.GetAccountById(agentId);
                    if (accEntity != null)
                        OperateRecorder.AddLog((string)Session["UserId"], (string)Session["User"], "SAM_MSG_PERM_CHG", accEntity.Username, null);
                }
                else
                {
                    resp.Message = LangHelper.GetLangByKey(null, "DV_MSG_FAIL_OP", "");
                }
            }

            Response.Write(resp.String2Json());
        }

        [HttpPost]
        public void GetPOAByAgentId(FormCollection formCol)
        {
            // A blank agentId gives 500 with no message; an agent without a POA gives 500 with
            // DV_MSG_FAIL_OP.
            AjaxResponse resp = new AjaxResponse();
            resp.StatusCode = 500;

            //获取参数
            string agentId = formCol["agentId"];
            if(agentId != null && agentId.Trim().Length > 0)
            {
                POAEntity poa = _poaProxy.GetPOAByAgentId(agentId);
                if(poa != null)
                {
                    resp.StatusCode = 200;
                    resp.Message = new JavaScriptSerializer().Serialize(poa);
                }
                else
                {
                    resp.Message = LangHelper.GetLangByKey(null, "DV_MSG_FAIL_OP", "");
                }
            }

            Response.Write(resp.String2Json());
        }

        /// <summary>
        /// 递归检索父子位置的位置ID列表
        /// </summary>
        /// <param name="parentId">父位置ID</param>
        /// <param name="locationList">位置对象列表</param>
        /// <returns>ID列表</returns>
        public List<string> GetChildLocationIdList(string parentId, List<LocationEntity> locationList)
        {
            // Returns every descendant of parentId, depth-first, with each child listed before its
            // own children: for children B and C of A, with D under B, the result is B, D, C. Each
            // level rescans the whole list. A null argument yields null, while a parent with no
            // children yields an empty list.
            if (parentId == null || locationList == null)
                return null;

            List<string> locationIdList = new List<string>();
            foreach (LocationEntity locationEntity in locationList)
            {
                if (locationEntity.ParentId == parentId)
                {
                    locationIdList.Add(locationEntity.IdString);
                    List<string> subLocationIdList = GetChildLocationIdList(locationEntity.IdString, locationList);
                    if (subLocationIdList != null && subLocationIdList.Count > 0)
                        locationIdList.AddRange(subLocationIdList);
                }
            }

            return locationIdList;
        }

    }
}
