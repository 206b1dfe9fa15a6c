/*
 * Stored record in the device collection that describes one device under an owner: its MAC, model,
 * addresses, software version, SIP and registration details, positions and timestamps. Four
 * runtime states (the FDMP flag, online status, NAT error and device type) are kept in private
 * fields. They change only through the Set methods and are exposed read-only, so they stay false
 * or null until a caller sets them.
 */
using System;

namespace MiraLin.Entity.Device
{
    /// <summary>
    /// Device
    /// </summary>
    public class DeviceEntity : MongoEntity
    {
        public static string CollectionName = "device";
        private bool _isFdmp = false;
        private bool _online = false;
        private bool _natErr = false;
        private string _devType = null;

        public string OwnerId { get; set; }
        public int Identity { get; set; }
        public string Mac { get; set; }
        /// <summary>
        /// device model
        /// </summary>
        public string Model { get; set; }
        /// <summary>
        /// The IP address of the device
        /// </summary>
        public string Ip { get; set; }
        public string IpExt { get; set; }
        /// <summary>
        /// The software version of the device
        /// </summary>
        public string Version { get; set; }
        public double VersionExt { get; set; }
        public string Sip { get; set; }
        public string Vendor { get; set; }
        public string DisplayName { get; set; }
        public string Alias { get; set; }
        public string RouteIp { get; set; }
        public int RoutePort { get; set; }
        public string RegStateSrv1 { get; set; }
        public string RegStateSrv2 { get; set; }
        public string Position1 { get; set; }
        public string Position2 { get; set; }
        public string Position3 { get; set; }
        public string CreateTime { get; set; }
        /// <summary>
        /// The property name is spelled this way as it stands; with default mapping the stored
        /// element takes the property name, so renaming it changes which field is read.
        /// </summary>
        public long LastTiem { get; set; }
        public bool Binded { get; set; }
        public string IdString { get { return this.Id.ToString(); } }
                
        /// <summary>
        /// These setters are the only way to change the four runtime states.
        /// </summary>
        public void SetIsFdmp(bool flag) { _isFdmp = flag; }
        public void SetOnline(bool flag) { _online = flag; }
        public void SetNatError(bool flag) { _natErr = flag; }
        public void SetDeviceType(string type) { _devType = type; }

        public bool IsFdmp { get { return _isFdmp; } }
        public bool Online { get { return _online; } }
        public bool NatError { get { return _natErr; } }

        public string DeviceType
        {
            get
            {
                return _devType;
            }
        }
    }
}
