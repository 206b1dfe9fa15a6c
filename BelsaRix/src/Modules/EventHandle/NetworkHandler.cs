/*
 * Handles an IP_CHANGE event by looking up the device and its owner account. It then sends a
 * GetParameterValues request to the device through AcsUtil. Before sending, it records a
 * "Processing" status in FollowStatus, keyed by the same request id. GetIpChangeEventUrl builds
 * the query template whose type value IsIpChangeEvent checks for.
 */
using BelsaRix.AcsServer;
using BelsaRix.AcsServer.Model;
using MiraLin.Entity.ActionEvent;
using MiraLin.Entity.Device;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;

namespace BelsaRix.Modules.EventHandle
{
    public class NetworkHandler
    {
        private const string IP_CHANGE = "IP_CHANGE";

        public NetworkHandler()
        {

        }

        public bool IsIpChangeEvent(ActionEventEntity actionEvent)
        {
            if (actionEvent == null)
                return false;
            return actionEvent.EventType == IP_CHANGE;
        }

        /// <summary>
        /// Stops silently when the device or its owner account cannot be found. The status entry is
        /// added before Acs2Device is called.
        /// </summary>
        public void HandleIpChange(ActionEventEntity actionEvent)
        {
            if (actionEvent == null)
                return;
            string deviceMac = actionEvent.Mac;
            DeviceEntity device = Core.Manage.Instance?.GetDeviceByMac(deviceMac);
            if (device == null)
                return;
            MiraLin.Entity.Account.AccountProxy accountProxy = new MiraLin.Entity.Account.AccountProxy();
            MiraLin.Entity.Account.AccountEntity account = accountProxy.GetAccountById(device.OwnerId);
            if (account == null)
                return;
            // The same id is set on the request, used as the status key and used for the
            // FollowStatus entry.
            string requestId = AcsUtil.GetRequestId(deviceMac);
            //生成状态数据
            GetParameterValues value = new GetParameterValues();
            value.ParameterNames = AcsUtil.GetProvisionNames4Mac(deviceMac);
            value.RequestId = requestId;
            Controllers.Status stu = new Controllers.Status();
            stu.Key = requestId;
            stu.Mac = actionEvent.Mac;
            stu.Type = "Default";
            stu.OwnerId = device.OwnerId;
            stu.StatusCode = "Processing";
            stu.Action = "HM_ACT_PARAMVAL_GET";
            // Method holds the request serialized as JSON.
            stu.Method = new JavaScriptSerializer().Serialize(value);
            //添加状态对象
            Controllers.FollowStatus.GetInstance().AddStatus(requestId, stu);
            //发起远程操作
            AcsUtil.Acs2Device(deviceMac, new List<AbstractMethod>() { value }, account.Username);
        }

        /// <summary>
        /// Always returns "?type=IP_CHANGE&amp;mac=$mac".
        /// </summary>
        public static string GetIpChangeEventUrl()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("?");
            sb.Append("type=IP_CHANGE");
            sb.Append("&mac=$mac");
            return sb.ToString();
        }
    }
}
