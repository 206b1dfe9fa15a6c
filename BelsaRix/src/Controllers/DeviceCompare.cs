using MiraLin.Entity.Device;
using System.Collections.Generic;

namespace BelsaRix.Controllers
{
    /// <summary>
    /// Used with Distinct-style de-duplication: records whose Mac matches case-insensitively count
    /// as one, and each match found deletes one of the pair from storage.
    /// </summary>
    public class DeviceCompare : IEqualityComparer<DeviceEntity>
    {
        DeviceProxy _deviceProxy = null;

        public DeviceCompare()
        {
            _deviceProxy = new DeviceProxy();
        }

        public bool Equals(DeviceEntity x, DeviceEntity y)
        {
            // Throws if either Mac is null; GetHashCode has the same requirement, so every record
            // passed in needs a hardware address.
            bool result = EqualityComparer<string>.Default.Equals(x.Mac.ToLower(), y.Mac.ToLower());

            if (result)
            {
                // y is the record that will be dropped from the result, so y is the one deleted.
                string toDelIds = y.IdString;
                // This runs each time a match is found, so three records with one Mac can cause
                // two deletions.
                _deviceProxy.DeleteDevices(new List<string> { toDelIds });
            }

            // True marks y as a duplicate to be dropped from the result.
            return result; //true为重复,将会被去重
        }

        public int GetHashCode(DeviceEntity dev)
        {
            // Lowercasing here must match the comparison in Equals, or equal Macs could land in
            // different hash buckets and never be compared.
            return dev.Mac.ToLower().GetHashCode();
        }
    }

}
