/*
 * Serves XML-RPC calls for one account: registering, removing, listing and checking cards and
 * devices, and sending reboot, door and firmware-download commands to devices. Card calls go
 * through the card proxies and GenCardManage. Device calls use the in-memory Manage.Instance
 * registry, falling back to DeviceProxy when removing devices. Each device command is recorded as
 * a Status in FollowStatus, sent with AcsUtil.Acs2Device, and then polled by GetTr069Status, which
 * can hold the request thread for up to about 51 seconds. Every call that reaches a data proxy
 * reads Account, so Account must be set before the call.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.Script.Serialization;
using CookComputing.XmlRpc;
using BelsaRix.Utils;
using MiraLin.Entity.Account;
using MiraLin.Entity.Acs;
using MiraLin.Entity.Card;
using MiraLin.Entity.Device;
using MiraLin.Entity.Fdmp;
using MiraLin.Entity.Log;
using MiraLin.Utils;
using BelsaRix.Core;
using BelsaRix.Modules.CardManagement;
using BelsaRix.Modules.FileIO;
using BelsaRix.Modules.I18n;
using BelsaRix.Modules.Log;
using BelsaRix.Modules.ModelManagement;
using BelsaRix.Modules.Auth;
using BelsaRix.Controllers;
using BelsaRix.AcsServer;
using BelsaRix.AcsServer.Model;
using BelsaRix.AcsServer.Struct;
using BelsaRix.Modules.Network;
using Newtonsoft.Json;
using System.Threading;
using System.Linq;
using System.IO;
using System.Web.Hosting;

namespace BelsaRix.Modules.Rpc.Service
{
    /// <summary>
    /// Each public method is exposed under the name on its XmlRpcMethod attribute. It replies with
    /// a two-item array: a success flag, then a string. The string is "OK", an error key, a
    /// localized message, a device status code, or a JSON payload.
    /// </summary>
    public class RpcService : XmlRpcListenerService
    {
        /// <summary>
        /// Upper bound on entries per batch call for cards and devices. The rejection messages
        /// write 5000 as literal text, so changing this value does not change those messages.
        /// </summary>
        public const int REQ_MAX_COUNT = 5000;

        /// <summary>
        /// Caller's account. Its IdString scopes every proxy, ownership check and new record. Its
        /// Username goes into operation logs and is passed along with dispatch and ACS commands.
        /// </summary>
        public AccountEntity Account
        {
            get;
            set;
        }

        /// <summary>
        /// Reads persisted TR-069 status records. It is used only by GetTr069Status, when
        /// FollowStatus has no in-memory entry for a request.
        /// </summary>
        TR069StatusProxy _tr069StatusProxy = null;
        public RpcService()
        {
            _tr069StatusProxy = new TR069StatusProxy();
            // Sets the UI culture only on the thread running the constructor. Threads that handle
            // later calls keep their own culture.
            System.Threading.Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo("en-US");
        }

        #region 卡片管理

        /// <summary>
        /// The JSON must deserialize to a card with a non-empty CardId and Name. A parse exception
        /// and the JSON literal null both give params_format_error. When the card is valid, it is
        /// stored, re-read, dispatched to devices and logged, in that order.
        /// </summary>
        [XmlRpcMethod("redirect.registerCard")]
        public object[] RegisterCard(String cardInfo)
        {
            bool req_result = false;
            string result_str = null;
            List<object> result = new List<object>();
            GenCardEntity cardEntity = null;

            try
            {
                cardEntity = JsonConvert.DeserializeObject<GenCardEntity>(cardInfo);
            }
            catch
            {
                result_str = "params_format_error";
            }
            if (cardEntity == null)
            {
                result_str = "params_format_error";
            }
            // The null test keeps this check from running after a parse failure, which has already
            // set the error text.
            if (cardEntity != null && (cardEntity.CardId == null || cardEntity.CardId == string.Empty || cardEntity.Name == null || cardEntity.Name == string.Empty))
            {
                result_str = "cardId or cardName is empty";
            }
            if (result_str == null)
            {
                var genCardProxy = new GenCardProxy(Account.IdString);
                var adminCardProxy = new AdminCardProxy(Account.IdString);
                GenCardEntity card = genCardProxy.GetCardByCardId(cardEntity.CardId);
                AdminCardEntity admin_card = adminCardProxy.GetCardByCardId(cardEntity.CardId);
                // Both the general and the admin card tables are checked, so a new general card
                // cannot reuse an id held by an admin card.
                if (card == null && admin_card == null)
                {
                    var cardRelProxy = new CardRelProxy(Account.IdString);
                    var cardRel = cardRelProxy.GetCardRelByCardId(cardEntity.CardId);
                    if (cardRel != null)
                    {
                        // Position is taken from the relation's CardIdx only when the caller left
                        // it blank or whitespace. For example, "  " becomes the CardIdx, while
                        // "Lobby" is kept. CardIdx itself is always copied from the relation.
                        if(cardEntity.Position == null || cardEntity.Position.Trim().Length == 0)
                        {
                            cardEntity.Position = cardRel.CardIdx;
                        }
                        cardEntity.CardIdx = cardRel.CardIdx;
                    }
                    cardEntity.OwnerId = Account.IdString;
                    cardEntity.CreateTime = TimeUtil.CurrentTime;
                    genCardProxy.AddCards(new List<GenCardEntity>() { cardEntity });
                    // The stored card is read back by its IdString. Dispatch, logging and success
                    // happen only when that read returns a card. Otherwise the reply is false with
                    // a null message.
                    cardEntity = genCardProxy.GetCardById(cardEntity.IdString);
                    if (cardEntity != null)
                    {
                        GenCardManage genCardManage = new GenCardManage(Account.IdString);
                        genCardManage.DispatchCard2Egses(cardEntity, Account.Username);
                        OperateRecorder.AddLog(Account.IdString, Account.Username, "UC_MSG_CARD_ADD", cardEntity.CardId, null);
                        req_result = true;
                        result_str = "OK";
                    }
                }
                else
                {
                    result_str = "card_had_existed";
                }
            }

            result.Add(req_result);
            result.Add(result_str);
            return result.ToArray();
        }

        /// <summary>
        /// Works all-or-nothing. Every entry is validated and checked against stored cards before
        /// anything is written, and the first failure clears the pending list and stops the loop.
        /// For example, with three entries where the second has an existing CardId, the reply is
        /// false with "card_had_existed, card id:" plus that id, and none of the three is stored.
        /// </summary>
        [XmlRpcMethod("redirect.registerGenCards")]
        public object[] RegisterGenCards(String cardListStr)
        {
            bool req_result = false;
            string result_str = null;
            List<object> result = new List<object>();
            List<GenCardEntity> cardEntityList = null;

            try
            {
                // A parse exception is swallowed here. It leaves the list null, which the next
                // check reports as params_format_error.
                cardEntityList = JsonConvert.DeserializeObject<List<GenCardEntity>>(cardListStr);
            }
            catch { }
            if (cardEntityList == null || cardEntityList.Count == 0)
            {
                result_str = "params_format_error";
            }
            else if(cardEntityList.Count > REQ_MAX_COUNT)
            {
                result_str = "please not add more than 5000 cards for one time";
            }
            if (result_str == null)
            {
                List<GenCardEntity> add_card_list = new List<GenCardEntity>();
                var genCardProxy = new GenCardProxy(Account.IdString);
                var adminCardProxy = new AdminCardProxy(Account.IdString);
                var cardRelProxy = new CardRelProxy(Account.IdString);
                foreach (GenCardEntity cardEntity in cardEntityList)
                {
                    if (cardEntity == null || cardEntity.CardId == null || cardEntity.CardId == string.Empty || cardEntity.Name == null || cardEntity.Name == string.Empty)
                    {
                        result_str = "some cardId or cardName is empty";
                        add_card_list.Clear();
                        break;
                    }
                    GenCardEntity card = genCardProxy.GetCardByCardId(cardEntity.CardId);
                    AdminCardEntity admin_card = adminCardProxy.GetCardByCardId(cardEntity.CardId);
                    if (card == null && admin_card == null)
                    {
                        cardEntity.OwnerId = Account.IdString;
                        cardEntity.CreateTime = TimeUtil.CurrentTime;
                        var cardRel = cardRelProxy.GetCardRelByCardId(cardEntity.CardId);
                        if (cardRel != null)
                        {
                            // Unlike the single-card call, a matching relation here overwrites
                            // Position even when the caller supplied one.
                            cardEntity.Position = cardRel.CardIdx;
                            cardEntity.CardIdx = cardRel.CardIdx;
                        }
                        add_card_list.Add(cardEntity);
                    }
                    else
                    {
                        result_str = "card_had_existed, card id:" + cardEntity.CardId;
                        add_card_list.Clear();
                        break;
                    }
                }
                // All cards are written in one AddCards call. Then one log entry is written per
                // card, and the whole list is dispatched in a single call.
                if (add_card_list.Count > 0)
                {
                    genCardProxy.AddCards(add_card_list);
                    foreach (GenCardEntity cardEntity in add_card_list)
                    {
                        OperateRecorder.AddLog(Account.IdString, Account.Username, "UC_MSG_CARD_ADD", cardEntity.CardId, null);
                    }
                    GenCardManage genCardManage = new GenCardManage(Account.IdString);
                    genCardManage.DispatchCards2Egses(add_card_list, Account.Username);
                    req_result = true;
                    result_str = "OK";
                }
            }

            result.Add(req_result);
            result.Add(result_str);
            return result.ToArray();
        }

        /// <summary>
        /// Looks up only general cards, by the external CardId. Removal from devices and deletion
        /// both use the stored card's internal IdString, and device removal is requested before the
        /// row is deleted. An id that matches nothing gives card_not_exist.
        /// </summary>
        [XmlRpcMethod("redirect.deRegisterCard")]
        public object[] DeRegisterCard(String cardId)
        {
            bool req_result = false;
            string result_str = null;
            List<object> result = new List<object>();
            var genCardProxy = new GenCardProxy(Account.IdString);
            GenCardEntity card = genCardProxy.GetCardByCardId(cardId);
            if (card != null)
            {
                var cardIdList = new List<string>() { card.IdString };
                var genCardManage = new GenCardManage(Account.IdString);
                genCardManage.RemoveCardsFromEgs(Account.Username, cardIdList);
                genCardProxy.DeleteCards(cardIdList);
                OperateRecorder.AddLog(Account.IdString, Account.Username, "UC_MSG_CARD_DEL", card.CardId, null);
                result_str = "OK";
                req_result = true;
            }
            else
            {
                result_str = "card_not_exist";
            }

            result.Add(req_result);
            result.Add(result_str);
            return result.ToArray();
        }

        [XmlRpcMethod("redirect.deRegisterGenCards")]
        public object[] DeRegisterGenCards(String[] cardIds)
        {
            bool req_result = false;
            string result_str = null;
            List<object> result = new List<object>();
            var genCardProxy = new GenCardProxy(Account.IdString);
            // A null array passes null to the lookup. Ids with no stored card are skipped
            // silently, so the call succeeds when at least one id matches.
            var cardList = genCardProxy.GetCardsByCardIds(cardIds?.ToList());
            var cardIdList = cardList?.ConvertAll<string>(x => x.IdString);
            if (cardIdList != null && cardIdList.Count > 0)
            {
                var genCardManage = new GenCardManage(Account.IdString);
                genCardManage.RemoveCardsFromEgs(Account.Username, cardIdList);
                // A single match logs its CardId under UC_MSG_CARD_DEL. Several matches log only
                // their count, such as "4", under UC_MSG_CARD_DEL_MUL.
                if (cardIdList.Count == 1)
                {
                    var tmp_card_info = cardList[0];
                    if (tmp_card_info != null)
                        OperateRecorder.AddLog(Account.IdString, Account.Username, "UC_MSG_CARD_DEL", tmp_card_info.CardId, null);
                }
                else
                {
                    OperateRecorder.AddLog(Account.IdString, Account.Username, "UC_MSG_CARD_DEL_MUL", cardIdList.Count + "", null);
                }
                genCardProxy.DeleteCards(cardIdList);
                result_str = "OK";
                req_result = true;
            }
            else
            {
                result_str = "card_not_exist";
            }

            result.Add(req_result);
            result.Add(result_str);
            return result.ToArray();
        }

        /// <summary>
        /// start and limit go unchanged to GetCards. Only the fields listed below are serialized,
        /// with JavaScriptSerializer, into a JSON array string. An empty page gives false with
        /// not_card_found rather than an empty array.
        /// </summary>
        [XmlRpcMethod("redirect.listGenCards")]
        public object[] ListGenCards(int start, int limit)
        {
            bool req_result = false;
            string result_str = null;
            List<object> result = new List<object>();
            List<object> list_str = new List<object>();
            var genCardProxy = new GenCardProxy(Account.IdString);
            List<GenCardEntity> cards = genCardProxy.GetCards(start, limit);
            if (cards != null && cards.Count > 0)
            {
                foreach (var card in cards)
                {
                    list_str.Add(new
                    {
                        Name = card.Name,
                        CardId = card.CardId,
                        CardStatus = card.CardStatus,
                        Department = card.Department,
                        Position = card.Position,
                        Location = card.Location,
                        Number = card.Number,
                        FwdNumber = card.FwdNumber,
                        AccessCode = card.AccessCode,
                        DoubleAuth = card.DoubleAuth,
                        Profile = card.Profile,
                        Type = card.Type
                    });
                }
            }
            if (list_str.Count > 0)
            {
                req_result = true;
                result_str = new JavaScriptSerializer().Serialize(list_str);
            }
            else
            {
                req_result = false;
                result_str = "not_card_found";
            }

            result.Add(req_result);
            result.Add(result_str);
            return result.ToArray();
        }

        [XmlRpcMethod("redirect.checkCard")]
        public object[] CheckCard(String cardId)
        {
            bool req_result = false;
            string result_str = null;
            List<object> result = new List<object>();
            var genCardProxy = new GenCardProxy(Account.IdString);
            GenCardEntity card = genCardProxy.GetCardByCardId(cardId);
            if (card != null)
            {
                req_result = true;
                // Same field set as ListGenCards, serialized as a single JSON object instead of an
                // array.
                result_str = new JavaScriptSerializer().Serialize(new
                {
                    Name = card.Name,
                    CardId = card.CardId,
                    CardStatus = card.CardStatus,
                    Department = card.Department,
                    Position = card.Position,
                    Location = card.Location,
                    Number = card.Number,
                    FwdNumber = card.FwdNumber,
                    AccessCode = card.AccessCode,
                    DoubleAuth = card.DoubleAuth,
                    Profile = card.Profile,
                    Type = card.Type
                });
            }
            else
            {
                result_str = "card_not_exist";
            }

            result.Add(req_result);
            result.Add(result_str);
            return result.ToArray();
        }

        #endregion

        #region 设备管理

        /// <summary>
        /// Checks run in order: a blank model gives miss_params, then the MAC format, then registry
        /// lookup. When Manage.Instance is null, the existence check passes and the device is
        /// stored without notifying a registry. Unlike the batch call, this path checks no device
        /// allowance and registers no unconfigured model.
        /// </summary>
        [XmlRpcMethod("redirect.registerDevice")]
        public object[] RegisterDevice(String model, String mac)
        {
            bool req_result = false;
            string result_str = null;
            List<object> result = new List<object>();
            if (model == null || model.Trim() == string.Empty)
            {
                result_str = "miss_params";
            }
            else if (!DeviceUtil.MacCheck(mac))
            {
                result_str = "mac_format_error";
            }
            else if (Manage.Instance?.GetDeviceByMac(mac) != null)
            {
                result_str = "device_had_existed";
            }
            if (result_str == null)
            {
                var register = new DeviceEntity();
                register.OwnerId = Account.IdString;
                register.Model = model;
                register.Mac = mac;
                register.Vendor = "Sylara";
                register.CreateTime = TimeUtil.CurrentTime;
                DeviceProxy _deviceProxy = new DeviceProxy();
                _deviceProxy.AddDevices(new List<DeviceEntity>() { register });

                Manage.Instance?.NewDevice(register);

                OperateRecorder.AddLog(Account.IdString, Account.Username, "LG_MSG_DEV_ADD", model + "," + mac, null);

                req_result = true;
                result_str = "OK";
            }

            result.Add(req_result);
            result.Add(result_str);
            return result.ToArray();
        }

        /// <summary>
        /// All-or-nothing batch. If any MAC is already known to the registry, the whole batch is
        /// rejected and the first match is named. Any MAC that fails MacCheck also rejects the
        /// batch. Nothing is stored before the allowance check.
        /// </summary>
        [XmlRpcMethod("redirect.registerDevices")]
        public object[] RegisterDevices(String model, string[] macs)
        {
            bool req_result = false;
            string result_str = null;
            List<object> result = new List<object>();
            if (model == null || model.Trim() == string.Empty || macs == null || macs.Length == 0)
            {
                result_str = "miss_param";
            }
            else if (macs != null && macs.Length > REQ_MAX_COUNT)
            {
                result_str = "please not add more than 5000 devices for one time";
            }
            if (result_str == null)
            {
                List<DeviceEntity> device_list = new List<DeviceEntity>();
                List<DeviceEntity> had_device_list = Manage.Instance?.GetDevicesByMacs(macs.ToList());
                if (had_device_list == null || had_device_list.Count == 0)
                {
                    foreach (var mac in macs)
                    {
                        if (DeviceUtil.MacCheck(mac))
                        {
                            var add_device = new DeviceEntity();
                            add_device.OwnerId = Account.IdString;
                            add_device.Model = model;
                            add_device.Mac = mac;
                            add_device.Vendor = "Sylara";
                            add_device.CreateTime = TimeUtil.CurrentTime;
                            device_list.Add(add_device);
                        }
                        else
                        {
                            result_str = "mac_format_error:" + mac;
                            // A null list marks the batch as rejected, so the write block below is
                            // skipped.
                            device_list = null;
                            break;
                        }
                    }
                }
                else
                {
                    result_str = "device_had_existed:" + had_device_list[0].Mac;
                }

                if (device_list != null && device_list.Count > 0)
                {
                    AccountHandler account_handler = new AccountHandler();
                    var device_unused_cnt = account_handler.GetValidDeviceNumber(Account.IdString);
                    // The batch is stored only when the account's unused device count covers the
                    // whole list. For example, with 10 remaining and 12 MACs, nothing is added.
                    if (device_unused_cnt >= device_list.Count)
                    {
                        DeviceProxy _deviceProxy = new DeviceProxy();
                        _deviceProxy.AddDevices(device_list);

                        Manage.Instance?.NewDevices(device_list);

                        // 新增未配置类型
                        ModelRegister modelRegister = new ModelRegister();
                        var unconfiged_models = modelRegister.GetUnconfigedModels(device_list);
                        if (unconfiged_models != null && unconfiged_models.Count > 0)
                            modelRegister.AddUnconfigedModels(unconfiged_models);

                        req_result = true;
                        result_str = "OK";

                        // One MAC logs "model,mac". Several MACs log the model with the first and
                        // last MAC in request order, under LG_MSG_DEV_ADD_MUL.
                        if (macs.Length == 1)
                        {
                            string op = model + "," + macs[0];
                            OperateRecorder.AddLog(Account.IdString, Account.Username, "LG_MSG_DEV_ADD", op, null);
                        }
                        else
                        {
                            string op = model + "," + macs[0] + "," + macs[macs.Length - 1];
                            OperateRecorder.AddLog(Account.IdString, Account.Username, "LG_MSG_DEV_ADD_MUL", op, null);
                        }
                    }

                }
            }

            result.Add(req_result);
            result.Add(result_str);
            return result.ToArray();
        }

        /// <summary>
        /// Removes one device owned by the account. Its MAC is stripped from DOA records, its
        /// alerts are deleted, the registry marks it off, and its device and Fdmp records are
        /// deleted. Finally its model may be dropped from the unconfigured-model list.
        /// </summary>
        [XmlRpcMethod("redirect.deRegisterDevice")]
        public object[] DeRegisterDevice(String mac)
        {
            bool req_result = false;
            string result_str = null;
            List<object> result = new List<object>();
            if (!DeviceUtil.MacCheck(mac))
                result_str = "mac_format_error";
            else
            {
                DeviceProxy _deviceProxy = new DeviceProxy();
                DeviceEntity device = Manage.Instance?.GetDeviceByMac(mac);
                // The in-memory registry is tried first. The database is used when the registry
                // has no entry or the entry has an empty IdString.
                if(device == null || device.IdString == null || device.IdString.Trim() == string.Empty)
                    device = _deviceProxy.GetDeviceByMac(mac);
                // A missing device and a device owned by another account both give
                // device_not_exist.
                if (device != null && device.OwnerId == Account.IdString)
                {
                    var doaProxy = new DOAProxy();
                    var alertProxy = new AlertProxy(Account.IdString);
                    var doaList = doaProxy.GetDOAsByMacs(Account.IdString, new List<String>() { mac });
                    if (doaList != null)
                    {
                        // The MAC is removed from both the EGS and phone lists of every DOA record
                        // returned for it. The records are saved only when the list is non-empty.
                        foreach (var doaInfo in doaList)
                        {
                            if (doaInfo.EgsMacList != null && doaInfo.EgsMacList.Contains(device.Mac))
                                doaInfo.EgsMacList.Remove(device.Mac);
                            if (doaInfo.PhoneMacList != null && doaInfo.PhoneMacList.Contains(device.Mac))
                                doaInfo.PhoneMacList.Remove(device.Mac);
                        }
                        if(doaList != null && doaList.Count > 0)
                            doaProxy.UpdateDOAs(doaList);
                    }
                    alertProxy.DeleteAlertByMac(device.Mac);

                    Manage.Instance?.DeviceOff(device.Mac);

                    // Device and Fdmp records are both deleted by the device's internal IdString,
                    // not by MAC.
                    _deviceProxy.DeleteDevices(new List<String>() { device.IdString });
                    new FdmpProxy().DeleteFdmps(new List<String>() { device.IdString });

                    // （可能）删除未配置类型
                    var device_list = _deviceProxy.GetDeviceByModel(device.Model);
                    // This query runs after DeleteDevices, so the removed device is not counted.
                    // If no stored device still has the model, the model is removed from the
                    // unconfigured-model list.
                    if (device_list == null || device_list.Count == 0)
                    {
                        ModelRegister modelRegister = new ModelRegister();
                        modelRegister.RemoveUncongfigedModels(new List<String>() { device.Model });
                    }

                    req_result = true;
                    result_str = "OK";

                    OperateRecorder.AddLog(Account.IdString, Account.Username, "LG_MSG_DEV_DEL", device.Mac, null);
                }
                else
                {
                    result_str = "device_not_exist";
                }
            }

            result.Add(req_result);
            result.Add(result_str);
            return result.ToArray();
        }

        /// <summary>
        /// Every MAC is format-checked and ownership-checked before any write, and the first
        /// failure aborts the whole batch. DOA records for all MACs are fetched once, edited in
        /// memory while the loop runs, and saved once at the end.
        /// </summary>
        [XmlRpcMethod("redirect.deRegisterDevices")]
        public object[] DeRegisterDevices(string[] macs)
        {
            bool req_result = false;
            string result_str = null;
            List<object> result = new List<object>();
            if (macs == null || macs.Length == 0)
            {
                result_str = "miss_param";
            }
            else if(macs.Length > REQ_MAX_COUNT)
            {
                result_str = "please not add more than 5000 devices for one time";
            }

            if (result_str == null)
            {
                List<string> deviceIdList = new List<string>();
                List<string> deviceMacList = new List<string>();
                List<string> modelList = new List<string>();
                DOAProxy doaProxy = new DOAProxy();
                DeviceProxy _deviceProxy = new DeviceProxy();
                var alertProxy = new AlertProxy(Account.IdString);
                var doaList = doaProxy.GetDOAsByMacs(Account.IdString, macs.ToList());
                foreach (var mac in macs)
                {
                    if (!DeviceUtil.MacCheck(mac))
                    {
                        // Setting the list to null marks the batch as aborted. DOA edits made so
                        // far are discarded because doaList is never saved.
                        deviceIdList = null;
                        result_str = "mac_format_error:" + mac;
                        break;
                    }
                    var device = Manage.Instance?.GetDeviceByMac(mac);
                    if (device == null || device.IdString == null || device.IdString.Trim() == string.Empty)
                        device = _deviceProxy.GetDeviceByMac(mac);
                    if (device != null && device.OwnerId == Account.IdString)
                    {
                        deviceIdList.Add(device.IdString);
                        deviceMacList.Add(device.Mac);
                        if (!modelList.Contains(device.Model))
                            modelList.Add(device.Model);
                        // continue only skips DOA editing. The device has already been queued for
                        // deletion.
                        if (doaList == null || doaList.Count == 0)
                            continue;
                        foreach (var doaInfo in doaList)
                        {
                            if (doaInfo.EgsMacList != null && doaInfo.EgsMacList.Contains(device.Mac))
                                doaInfo.EgsMacList.Remove(device.Mac);
                            if (doaInfo.PhoneMacList != null && doaInfo.PhoneMacList.Contains(device.Mac))
                                doaInfo.PhoneMacList.Remove(device.Mac);
                        }
                    }
                    else
                    {
                        deviceIdList = null;
                        result_str = "device_not_exist:" + mac;
                        break;
                    }
                }
                if (deviceIdList != null && deviceIdList.Count > 0)
                {
                    if (doaList != null && doaList.Count > 0)
                        doaProxy.UpdateDOAs(doaList);
                    _deviceProxy.DeleteDevices(deviceIdList);
                    new FdmpProxy().DeleteFdmps(deviceIdList);

                    Manage.Instance?.DeleteDevices(deviceMacList);
                    alertProxy.DeleteAlertByMacs(deviceMacList);
                    // The loop iterates a copy because Remove changes modelList inside it. The
                    // models left afterwards have no stored devices after the deletion.
                    foreach (var model in modelList.ToList())
                    {
                        // （可能）删除未配置类型
                        var device_list = _deviceProxy.GetDeviceByModel(model);
                        if (device_list != null && device_list.Count > 0)
                            modelList.Remove(model);
                    }
                    if (modelList.Count > 0)
                    {
                        ModelRegister modelRegister = new ModelRegister();
                        modelRegister.RemoveUncongfigedModels(modelList);
                    }

                    req_result = true;
                    result_str = "OK";

                    // Logs the number of deleted devices, such as "3", under the same key that the
                    // single-device delete uses.
                    OperateRecorder.AddLog(Account.IdString, Account.Username, "LG_MSG_DEV_DEL", deviceIdList.Count + "", null);
                }
            }

            result.Add(req_result);
            result.Add(result_str);
            return result.ToArray();
        }

        /// <summary>
        /// Limit agents skip the query and always get not_device_found. Duplicate devices are
        /// removed with DeviceCompare, and BatchStatusCheck runs on the page before fields such as
        /// Online are copied into the JSON array.
        /// </summary>
        [XmlRpcMethod("redirect.listDevices")]
        public object[] ListDevices(int start, int limit)
        {
            bool req_result = false;
            string result_str = null;
            List<object> result = new List<object>();
            List<DeviceEntity> devices = null;
            var accountHandler = new AccountHandler();
            if (!accountHandler.UserIsLimitAgent(Account.IdString))
            {
                var deviceProxy = new DeviceProxy();
                devices = deviceProxy.GetDevices(Account.IdString, start, limit);
            }
            List<object> list_str = new List<object>();
            if (devices != null && devices.Count > 0)
            {
                devices = devices.Distinct(new DeviceCompare()).ToList();
                DeviceUtil.BatchStatusCheck(devices);
                var devAss = new DeviceAssistant();
                foreach (var dev in devices)
                {
                    list_str.Add(new
                    {
                        Mac = dev.Mac,
                        Model = dev.Model,
                        Ip = dev.Ip,
                        Version = dev.Version,
                        Sip = dev.Sip,
                        SipAccount1 = devAss.GetSipByLine(dev.RegStateSrv1, 1),
                        SipAccount2 = devAss.GetSipByLine(dev.RegStateSrv1, 2),
                        Position1 = dev.Position1,
                        Position2 = dev.Position2,
                        Position3 = dev.Position3,
                        Online = dev.Online
                    });
                }
            }
            if (list_str.Count > 0)
            {
                req_result = true;
                result_str = new JavaScriptSerializer().Serialize(list_str);
            }
            else
            {
                req_result = false;
                result_str = "not_device_found";
            }

            result.Add(req_result);
            result.Add(result_str);
            return result.ToArray();
        }

        [XmlRpcMethod("redirect.checkDevice")]
        public object[] CheckDevice(string mac)
        {
            bool req_result = false;
            string result_str = null;
            List<object> result = new List<object>();
            // Only the in-memory registry is consulted, so a device that is stored but absent from
            // the registry reports device_not_exist. The MAC format is still the first error
            // reported.
            DeviceEntity device = Manage.Instance?.GetDeviceByMac(mac);
            if (!DeviceUtil.MacCheck(mac))
                result_str = "mac_format_error";
            else if (device == null || device.OwnerId != Account.IdString)
                result_str = "device_not_exist";
            if (result_str == null)
            {
                DeviceUtil.BatchStatusCheck(new List<DeviceEntity>() { device });
                var devAss = new DeviceAssistant();
                req_result = true;
                result_str = new JavaScriptSerializer().Serialize(new
                {
                    Mac = device.Mac,
                    Model = device.Model,
                    Ip = device.Ip,
                    Version = device.Version,
                    Sip = device.Sip,
                    SipAccount1 = devAss.GetSipByLine(device.RegStateSrv1, 1),
                    SipAccount2 = devAss.GetSipByLine(device.RegStateSrv1, 2),
                    Position1 = device.Position1,
                    Position2 = device.Position2,
                    Position3 = device.Position3,
                    Online = device.Online
                });
            }

            result.Add(req_result);
            result.Add(result_str);
            return result.ToArray();
        }

        /// <summary>
        /// The device must be online or reachable through ACS. The Status is registered in
        /// FollowStatus before the reboot is sent, and the reply then reflects up to about 51
        /// seconds of polling.
        /// </summary>
        [XmlRpcMethod("redirect.rebootDevice")]
        public object[] RebootDevice(string mac)
        {
            bool req_result = false;
            string result_str = null;
            List<object> result = new List<object>();
            DeviceEntity device = Manage.Instance?.GetDeviceByMac(mac);
            if (!DeviceUtil.MacCheck(mac))
                result_str = "mac_format_error";
            else if (device == null || device.OwnerId != Account.IdString)
                result_str = "device_not_exist";
            if (result_str == null)
            {
                if (!DeviceUtil.DeviceOnline(mac) && !AcsUtil.DeviceAccessible(mac))
                {
                    // The offline reply is the localized DV_MSG_OFFLINE text followed by the MAC
                    // in brackets.
                    result_str = LangHelper.GetLangByKey(null, "DV_MSG_OFFLINE") + "[" + mac + "]";
                }
                else
                {
                    var requestId = AcsUtil.GetRequestId(mac);
                    Reboot refresh = new Reboot();
                    refresh.RequestId = requestId;
                    Status status = new Status();
                    status.Key = requestId;
                    status.Mac = mac;
                    status.Type = "Default";
                    status.OwnerId = Account.IdString;
                    status.StatusCode = "Processing";
                    status.Action = "HM_ACT_REBOOT";
                    status.Method = new JavaScriptSerializer().Serialize(refresh);
                    FollowStatus.GetInstance().AddStatus(requestId, status);
                    AcsUtil.Acs2Device(mac, new List<AbstractMethod>() { refresh }, Account.Username);

                    OperateRecorder.AddLog(Account.IdString, Account.Username, "LG_MSG_DEV_REB", mac, null);

                    Status tr069Status = GetTr069Status(requestId, status.CreateTime);

                    // A null poll result gives false with "Processing". Otherwise the status code
                    // is returned, and the flag is true only for "Done".
                    if (tr069Status == null)
                    {
                        req_result = false;
                        result_str = "Processing";
                    }
                    else
                    {
                        result_str = tr069Status.StatusCode;
                        if (tr069Status.StatusCode == "Done")
                            req_result = true;
                        else
                        {
                            req_result = false;
                        }
                    }
                }
            }
            result.Add(req_result);
            result.Add(result_str);
            return result.ToArray();
        }

        /// <summary>
        /// The device model must be non-empty because it selects the model file read for
        /// support_door_open. When the node is missing, the reply is the localized
        /// DV_TIP_METHOD_NO_SUP text. openCode true writes 1 and false writes 0 to the
        /// AccessController int parameter.
        /// </summary>
        [XmlRpcMethod("redirect.openDoor")]
        public object[] OpenDoor(string mac, Boolean openCode)
        {
            bool req_result = false;
            string result_str = null;
            var result = new List<object>();
            var device = Manage.Instance?.GetDeviceByMac(mac);
            if (!DeviceUtil.MacCheck(mac))
                result_str = "mac_format_error";
            else if (device == null || device.OwnerId != Account.IdString)
                result_str = "device_not_exist";
            else if (device != null && (device.Model == null || device.Model.Trim() == string.Empty))
                result_str = "device_not_support";
            if (result_str == null)
            {
                if (!DeviceUtil.DeviceOnline(mac) && !AcsUtil.DeviceAccessible(mac))
                {
                    result_str = LangHelper.GetLangByKey(null, "DV_MSG_OFFLINE") + "[" + mac + "]";
                }
                else
                {
                    var fileModel = new FileModel(null, "ProvisionUiTmps/Models");
                    string support_door_open_val = AcsUtil.GetNodeVal(fileModel.GetFilePath(device.Model), "support_door_open");
                    // Only a node value that Boolean.Parse reads as true, such as "true" or
                    // "True", enables the command. "false" falls through to the not-supported
                    // message.
                    if (support_door_open_val != null && Boolean.Parse(support_door_open_val))
                    {
                        var requestId = AcsUtil.GetRequestId(mac);
                        SetParameterValues setPvs = new SetParameterValues();
                        setPvs.M_ParameterList.AddParamValues(new List<ParameterValueStruct>() { new ParameterValueStruct("InternetGatewayDevice.X_VENDOR_SPECIFIC.DoorPhone.AccessController", openCode ? 1 : 0, "int") });
                        setPvs.RequestId = requestId;
                        AcsUtil.Acs2Device(mac, new List<AbstractMethod>() { setPvs }, Account.Username);
                        Status status = new Status();
                        status.Key = requestId;
                        status.Mac = mac;
                        status.Type = "Default";
                        status.OwnerId = Account.IdString;
                        status.StatusCode = "Processing";
                        status.Action = openCode ? "HM_ACT_DOOR_OPEN" : "HM_ACT_DOOR_CLOSE";
                        status.Method = new JavaScriptSerializer().Serialize(setPvs);
                        FollowStatus.GetInstance().AddStatus(requestId, status);
                        // The log detail is the address returned by GetAddr4Device for the MAC,
                        // not the MAC itself.
                        if (openCode)
                            OperateRecorder.AddLog(Account.IdString, Account.Username, "LG_MSG_DOOR_OPEN", DeviceUtil.GetAddr4Device(mac), null);
                        else
                            OperateRecorder.AddLog(Account.IdString, Account.Username, "LG_MSG_DOOR_CLOSE", DeviceUtil.GetAddr4Device(mac), null);

                        Status tr069Status = GetTr069Status(requestId, status.CreateTime);

                        if (tr069Status == null)
                        {
                            req_result = false;
                            result_str = "Processing";
                        }
                        else
                        {
                            result_str = tr069Status.StatusCode;
                            if (tr069Status.StatusCode == "Done")
                                req_result = true;
                            else
                            {
                                req_result = false;
                            }
                        }

                    }
                    else
                    {
                        result_str = LangHelper.GetLangByKey(null, "DV_TIP_METHOD_NO_SUP");
                    }
                }
            }

            result.Add(req_result);
            result.Add(result_str);
            return result.ToArray();
        }

        /// <summary>
        /// The DownloadMethod JSON names a file by Url, relative to the TemplateFiles folder. The
        /// file must exist and lie inside that folder. Any exception while reading the JSON or the
        /// path, including a null result from the JSON literal null, gives params_format_error.
        /// </summary>
        [XmlRpcMethod("redirect.upgradeDevice")]
        public object[] UpgradeDevice(string mac, string dlMethodJson)
        {
            bool req_result = false;
            string result_str = null;
            var result = new List<object>();
            string path = null;
            DownloadMethod dlMethod = null;
            var device = Manage.Instance?.GetDeviceByMac(mac);
            if (!DeviceUtil.MacCheck(mac))
                result_str = "mac_format_error";
            else if (device == null || device.OwnerId != Account.IdString)
                result_str = "device_not_exist";
            else
            {
                try
                {
                    dlMethod = JsonConvert.DeserializeObject<DownloadMethod>(dlMethodJson);
                    var fileModel = new FileModel(null, "TemplateFiles");
                    // The Url is joined to CurrentDir with a forward slash. For example,
                    // "fw/a.bin" gives "<CurrentDir>/fw/a.bin", while "../web.config" fails the
                    // containment test and returns upgrade_file_not_exist.
                    path = fileModel.CurrentDir + "/" + dlMethod.Url;
                    if (!IsInsideFolder(fileModel.CurrentDir, path) || !File.Exists(path))
                    {
                        path = null;
                        result_str = "upgrade_file_not_exist";
                    }
                    else
                    {
                        // The application root is stripped from the path. The remaining relative
                        // path is used to build the download URL, and it is joined back to the
                        // root to read the file size.
                        path = path.Replace(HttpRuntime.AppDomainAppPath.ToString(), "");
                    }
                }
                catch { result_str = "params_format_error"; }
            }
            if (result_str == null)
            {
                if (!DeviceUtil.DeviceOnline(mac) && !AcsUtil.DeviceAccessible(mac))
                {
                    result_str = LangHelper.GetLangByKey(null, "DV_MSG_OFFLINE") + "[" + mac + "]";
                }
                else
                {
                    var requestId = AcsUtil.GetRequestId(mac);
                    string filename = Path.GetFileName(path);
                    // HttpUtility.UrlEncode encodes the bare file name, turning a space into "+".
                    // That encoded name replaces the name inside the path of the File/Get URL and
                    // also becomes TargetFileName.
                    string srcFileName = HttpUtility.UrlEncode(filename);
                    // The URL is built from NetworkUtil's domain and port, and the file type comes
                    // from the caller's DownloadMethod.
                    Download download = new Download("", "http://" + NetworkUtil.GetDomain() + ":" + NetworkUtil.GetServerPort() + "/en-US/File/Get?file=" + path.Replace(filename, srcFileName), dlMethod.FileType);
                    download.FileSize = new FileInfo(HttpRuntime.AppDomainAppPath.ToString() + path).Length;
                    download.TargetFileName = srcFileName;
                    download.RequestId = requestId;
                    AcsUtil.Acs2Device(mac, new List<AbstractMethod>() { download }, Account.Username);
                    Status status = new Status();
                    status.Key = requestId;
                    status.Mac = mac;
                    status.Type = "Default";
                    status.OwnerId = Account.IdString;
                    status.StatusCode = "Processing";
                    status.Action = "HM_ACT_DOWNLOAD";
                    status.Method = new JavaScriptSerializer().Serialize(download);
                    FollowStatus.GetInstance().AddStatus(requestId, status);

                    // The operation log and the DownloadLogEntity are written with DV_UPG_FAIL at
                    // send time, before any device reply. They are linked through the log's Id and
                    // the RequestId, and the download log is added only when AddLogEx returns an
                    // entity.
                    string op = mac + ",DV_UPG_FAIL";
                    var logEntity = OperateRecorder.AddLogEx(Account.IdString, Account.Username, "LG_MSG_DEV_UPG", op, null);
                    if (logEntity != null)
                    {
                        var downloadLog = new DownloadLogEntity();
                        downloadLog.CreateTime = logEntity.CreateTime;
                        downloadLog.OwnerId = logEntity.OwnerId;
                        downloadLog.logId = logEntity.Id.ToString();
                        downloadLog.Result = "DV_UPG_FAIL";
                        downloadLog.RequestId = requestId;
                        downloadLog.Mac = mac;
                        DownloadLogProxy logProxy = new DownloadLogProxy(Account.IdString);
                        logProxy.AddDownloadLogs(new List<DownloadLogEntity>() { downloadLog });
                    }

                    // Same reply mapping as the other commands: null gives "Processing", "Done"
                    // gives true, and any other code is returned with false.
                    Status tr069Status = GetTr069Status(requestId, status.CreateTime);
                    if (tr069Status == null)
                    {
                        req_result = false;
                        result_str = "Processing";
                    }
                    else
                    {
                        result_str = tr069Status.StatusCode;
                        if (tr069Status.StatusCode == "Done")
                            req_result = true;
                        else
                        {
                            req_result = false;
                        }
                    }
                }
            }

            result.Add(req_result);
            result.Add(result_str);
            return result.ToArray();
        }

        /// <summary>
        /// Resolves both paths to absolute form before comparing, so relative segments cannot
        /// escape the base. For example, "&lt;base&gt;/../web.config" resolves outside the base and
        /// returns false.
        /// </summary>
        private static bool IsInsideFolder(string baseDir, string path)
        {
            // An empty or null base means the current directory. The appended separator stops a
            // sibling such as "TemplateFilesOld" from matching the prefix "TemplateFiles".
            string fullBase = Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(path);
            // The comparison ignores case, so paths that differ only in letter case count as
            // inside.
            return fullPath.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase);
        }

        // 兼容处理
        private Status GetTr069Status(string key, string statusCreateTime)
        {
            // The loop runs for times 0 through 50, so there are at most 51 checks about one
            // second apart. An in-memory status of "Done" is returned at once. If there is no
            // in-memory entry, the persisted record matching the key and create time is read once:
            // when found, a new Status carrying only its StatusCode is returned, whatever that
            // code is; otherwise null is returned immediately. A present but unfinished entry is
            // rechecked after the sleep, and null is returned after the last check.
            int times = 0;
            while (times <= 50)
            {
                Status status_tmp = FollowStatus.GetInstance().GetStatus(key);
                if (status_tmp != null && status_tmp.StatusCode == "Done")
                {
                    return status_tmp;
                }
                else
                {
                    if (status_tmp == null)
                    {
                        // statusCreateTime narrows the persisted lookup to the record created for
                        // this request rather than any earlier record with the same key.
                        TR069StatusEntity tr069StatusEntity = _tr069StatusProxy.GetStatusByKey(key, statusCreateTime);
                        if (tr069StatusEntity != null && tr069StatusEntity.Status != null)
                        {
                            Status status = new Status();
                            status.StatusCode = tr069StatusEntity.Status.StatusCode;
                            return status;
                        }
                        else
                        {
                            break;
                        }
                    }
                }
                times++;
                System.Threading.Thread.Sleep(1000);
            }
            return null;
        }

        #endregion
    }
}
