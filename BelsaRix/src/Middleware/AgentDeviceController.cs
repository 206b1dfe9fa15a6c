using System.Collections.Generic;
using BelsaRix.Modules.Map;
using MiraLin.Entity.Device;

namespace BelsaRix.Middleware
{
    /// <summary>
    /// 服务代理商设备控制器: the devices of the addresses granted to an agent.
    /// </summary>
    public class AgentDeviceController : AgentBasicController<DeviceEntity>
    {
        private AddressDeviceProvider _addrDeviceProvider = null;

        public AgentDeviceController(string ownerId)
        {
            _addrDeviceProvider = new AddressDeviceProvider(ownerId);
        }

        /// <summary>
        /// Devices are listed by model when no column is chosen, as the device table does.
        /// </summary>
        protected override string DefaultOrder
        {
            get { return "Model"; }
        }

        /// <summary>
        /// One page of the agent's devices; null (total 0) when there are none.
        /// </summary>
        public List<DeviceEntity> GetDevices(string userId, int page, string order, string orderType,
            out long total)
        {
            total = 0;
            List<DeviceEntity> devices = FetchData(userId);
            if (devices != null && devices.Count > 0)
                return ProcessData(devices, page, order, orderType, out total);
            return null;
        }

        /// <summary>
        /// One page of the agent's devices whose MAC, model, IP, version, SIP, vendor, name or
        /// creation time contains search; null (total 0) when none matches.
        /// </summary>
        public List<DeviceEntity> SearchDevices(string userId, int page, string search, string order,
            string orderType, out long total)
        {
            total = 0;
            List<DeviceEntity> devices = FetchData(userId, search);
            if (devices != null && devices.Count > 0)
                return ProcessData(devices, page, order, orderType, out total);
            return null;
        }

        protected override List<DeviceEntity> FetchData(string userId, string condition = null)
        {
            if (userId == null || userId.Trim().Length == 0)
                return null;
            List<string> addresses = GetLimitAgentAddresses(userId);
            if (addresses == null || addresses.Count == 0)
                return null;
            List<DeviceEntity> devices = new List<DeviceEntity>();
            // A device found through two addresses is listed once.
            HashSet<string> macs = new HashSet<string>();
            foreach (string address in addresses)
            {
                List<DeviceEntity> found = condition == null
                    ? _addrDeviceProvider.GetDeviceInAddress(address)
                    : _addrDeviceProvider.SearchDeviceInAddress(address, condition);
                if (found == null)
                    continue;
                foreach (DeviceEntity device in found)
                {
                    if (device != null && (device.Mac == null || macs.Add(device.Mac)))
                        devices.Add(device);
                }
            }
            return devices.Count > 0 ? devices : null;
        }
    }
}
