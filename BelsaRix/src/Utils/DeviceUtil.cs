using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using BelsaRix.Config;
using BelsaRix.Core;
using BelsaRix.Modules.I18n;
using MiraLin.Entity.Acs;
using MiraLin.Entity.Device;
using MiraLin.Entity.Fdmp;
using MiraLin.Utils;

namespace BelsaRix.Utils
{
    /// <summary>
    /// Device lookups and status over the live device pool (Manage), falling back to the
    /// database, and the default column set of the device tables.
    /// </summary>
    public static class DeviceUtil
    {
        /// <summary>
        /// Table name of the device list's column settings; the location page uses deviceloc.
        /// </summary>
        public const string DEVICE_ALL_TABLE = "deviceall";
        public const string DEVICE_LOC_TABLE = "deviceloc";

        /// <summary>
        /// A device is online while its last report is at most two heartbeats old (the same
        /// 100 seconds after which OnlineChecker raises the offline alert).
        /// </summary>
        public const int ONLINE_TIMEOUT = 2 * CommonConfig.UDP_HEARTBEAT_INTERVAL;

        private static readonly Regex MacRegex = new Regex("^[0-9A-Fa-f]{12}$");

        /// <summary>
        /// Device table columns: DeviceEntity property, label key, English label, shown by
        /// default.
        /// </summary>
        private static readonly object[,] DeviceColumns = new object[,]
        {
            { "Mac", "DV_MAC", "MAC", true },
            { "Model", "DV_MODEL", "Model", true },
            { "Ip", "DV_IP", "IP", true },
            { "Version", "DV_VER", "Version", true },
            { "Sip", "DV_SIP", "SIP account", true },
            { "DisplayName", "DV_DISPLAY_NAME", "Display name", false },
            { "RegStateSrv1", "DV_REG_STATUS_SRV_1", "Server 1 registration status", true },
            { "RegStateSrv2", "DV_REG_STATUS_SRV_2", "Server 2 registration status", false },
            { "Position1", "DV_POSITION_1", "Position 1", false },
            { "Position2", "DV_POSITION_2", "Position 2", false },
            { "Position3", "DV_POSITION_3", "Position 3", false },
            { "Alias", "DV_ALIAS", "Alias", false },
            { "Vendor", "DV_VENDOR", "Vendor", false },
            { "RouteIp", "DV_ROUTE_IP", "Route IP", false },
            { "Online", "DV_ONLINE", "Online", true },
            { "CreateTime", "CS_TIME", "Time", false }
        };

        /// <summary>
        /// Owner id of the device with this MAC (live pool, then the device collection, then
        /// the TR-069 CPE records); null when unknown.
        /// </summary>
        public static string GetOwnerIdByMac(string mac)
        {
            if (mac == null || mac.Trim().Length == 0)
                return null;
            DeviceEntity device = FindDevice(mac);
            if (device != null && !string.IsNullOrEmpty(device.OwnerId))
                return device.OwnerId;
            CpeEntity cpe = FindCpe(mac);
            if (cpe != null && !string.IsNullOrEmpty(cpe.OwnerId))
                return cpe.OwnerId;
            return null;
        }

        /// <summary>
        /// A MAC is 12 hex digits without separators, e.g. "0c1105a1b2c3".
        /// </summary>
        public static bool MacCheck(string mac)
        {
            return mac != null && MacRegex.IsMatch(mac);
        }

        /// <summary>
        /// True when the device is in the live pool and reported within ONLINE_TIMEOUT seconds.
        /// </summary>
        public static bool DeviceOnline(string mac)
        {
            return IsOnline(Manage.Instance?.GetDeviceByMac(mac));
        }

        /// <summary>
        /// Log argument naming a device: its position text followed by "[mac]", or the MAC
        /// alone. Commas are dropped because log arguments are comma-separated.
        /// </summary>
        public static string GetAddr4Device(string mac)
        {
            if (mac == null)
                return null;
            DeviceEntity device = FindDevice(mac);
            string addr = device == null ? string.Empty
                : (device.Position1 + device.Position2 + device.Position3).Replace(",", " ").Trim();
            return addr.Length > 0 ? addr + "[" + mac + "]" : mac;
        }

        /// <summary>
        /// Fills the unsaved status of each device: online, NAT error (from the live pool) and
        /// whether it is managed over FDMP.
        /// </summary>
        public static void BatchStatusCheck(List<DeviceEntity> devices)
        {
            if (devices == null || devices.Count == 0)
                return;
            Dictionary<string, HashSet<string>> fdmpMacs = new Dictionary<string, HashSet<string>>();
            FdmpProxy fdmpProxy = new FdmpProxy();
            foreach (DeviceEntity device in devices)
            {
                if (device == null)
                    continue;
                DeviceEntity live = Manage.Instance?.GetDeviceByMac(device.Mac);
                device.SetOnline(IsOnline(live));
                if (live != null && !ReferenceEquals(live, device))
                    device.SetNatError(live.NatError);
                string owner = device.OwnerId ?? string.Empty;
                HashSet<string> macs;
                if (!fdmpMacs.TryGetValue(owner, out macs))
                {
                    List<FdmpEntity> fdmps = owner.Length > 0 ? fdmpProxy.GetFdmps(owner) : null;
                    macs = new HashSet<string>(fdmps == null ? new string[0] : fdmps.Select(x => x.Mac));
                    fdmpMacs.Add(owner, macs);
                }
                device.SetIsFdmp(device.Mac != null && macs.Contains(device.Mac));
            }
        }

        /// <summary>
        /// Turns the raw multi-line SIP fields ("number1=8701&amp;number2=8702") into the
        /// first line's values for display; RegStateSrv2 gets line 2's registration state.
        /// </summary>
        public static void BatchSipRecover(List<DeviceEntity> devices)
        {
            if (devices == null)
                return;
            DeviceAssistant assistant = new DeviceAssistant();
            foreach (DeviceEntity device in devices)
            {
                if (device == null)
                    continue;
                assistant.CurDevice = device;
                assistant.DeviceRecover();
            }
        }

        /// <summary>
        /// Column settings of a device table when the user has saved none: every column, the
        /// main ones shown. A new object on each read.
        /// </summary>
        public static TableFavorEntity DefaultDeviceAllFavor
        {
            get
            {
                TableFavorEntity favor = new TableFavorEntity();
                favor.TableName = DEVICE_ALL_TABLE;
                favor.FavorList = new List<FavorSet>();
                for (int i = 0; i < DeviceColumns.GetLength(0); i++)
                {
                    favor.FavorList.Add(new FavorSet((bool)DeviceColumns[i, 3], (string)DeviceColumns[i, 0], GetColumnLabel(i)));
                }
                return favor;
            }
        }

        /// <summary>
        /// Completes saved column settings: adds columns missing from them (with their default
        /// visibility) and sets every label in the current language.
        /// </summary>
        public static void FillDeviceAllFavor(TableFavorEntity favor)
        {
            if (favor == null)
                return;
            if (favor.FavorList == null)
                favor.FavorList = new List<FavorSet>();
            favor.FavorList.RemoveAll(x => x == null);
            for (int i = 0; i < DeviceColumns.GetLength(0); i++)
            {
                string column = (string)DeviceColumns[i, 0];
                FavorSet set = favor.FavorList.FirstOrDefault(x => x.ColumnName == column);
                if (set == null)
                    favor.FavorList.Add(new FavorSet((bool)DeviceColumns[i, 3], column, GetColumnLabel(i)));
                else
                    set.Description = GetColumnLabel(i);
            }
        }

        /// <summary>
        /// The stored table name for a device table named by a page: deviceloc for the location
        /// table, deviceall for anything else.
        /// </summary>
        public static string GetDeviceTable(string tableName)
        {
            if (tableName != null && tableName.Trim().ToLower().Contains("loc"))
                return DEVICE_LOC_TABLE;
            return DEVICE_ALL_TABLE;
        }

        private static bool IsOnline(DeviceEntity device)
        {
            return device != null && TimeUtil.CurrentTimeStamp - device.LastTiem <= ONLINE_TIMEOUT;
        }

        /// <summary>
        /// The device with this MAC from the live pool, else from the device collection.
        /// </summary>
        internal static DeviceEntity FindDevice(string mac)
        {
            return Manage.Instance?.GetDeviceByMac(mac) ?? DeviceProxy.Instance.GetDeviceByMac(mac);
        }

        /// <summary>
        /// The TR-069 CPE record with this MAC from the live pool, else from the database.
        /// </summary>
        internal static CpeEntity FindCpe(string mac)
        {
            return Manage.Instance?.GetCpeByMac(mac) ?? new CpeProxy().GetCpe(mac);
        }

        private static string GetColumnLabel(int index)
        {
            string label = LangHelper.GetLangByKey(null, (string)DeviceColumns[index, 1]);
            return label == null || label == LangHelper.UNDEF ? (string)DeviceColumns[index, 2] : label;
        }
    }
}
