/*
 * Stores, for each address, records that name a device type and either a list of MAC addresses or
 * a MAC range, and turns those records into device lists. AODProxy adds, removes, updates and
 * reads these records through a MongoRepository. Its two device lookups first read records with
 * GetAODs or GetAOD. They then ask Device.DeviceProxy for the matching devices and tag each device
 * with the record's device type. Reads return null rather than an empty list when nothing matches.
 */
using System; using System.Collections.Generic; using MongoDB.Bson; using MongoDB.Driver; using MongoDB.Driver.Builders; using System.Linq;
namespace MiraLin.Entity.Location
{
    public class AODEntity : MongoEntity
    {
        /// <summary>
        /// How Macs is read depends on MacType: for MESSY it is the full set of MAC addresses, and
        /// for RANGE only its first and last entries are used, as the two bounds.
        /// </summary>
        public string AddressId { get; set; }public DeviceType DeviceType { get; set; }public MacType MacType { get; set; }public LinkedList<string> Macs { get; set; }
        public string CreateTime { get; set; }
        public AODEntity() { }
        public static string CollectionName = "addressofdevice";public string IdString { get{ return Id.ToString(); } }
        public string MacTypeString { get { return MacType.ToString(); } }
        public string DeviceTypeString { get { return DeviceType.ToString(); } }
    }
}
namespace MiraLin.Entity.Location
{
    public class AODProxy : MongoProxy
    {
        private MiraLin.Data.MongoRepository<AODEntity> _repository = null;
        public AODProxy(string ownerId) : base(AODEntity.CollectionName, ownerId) { _repository = new MiraLin.Data.MongoRepository<AODEntity>(CollectionName); }
        public void AddAOD(List<AODEntity> aodList)
        {
            _repository.Collection.InsertBatch(aodList);
        }
        public void DeleteAOD(List<string> ids)
        {
            // Every id is converted before the remove runs, so a null list, or an id that is not a
            // 24-digit hex ObjectId string, throws and removes nothing.
            List<ObjectId> reqIds = new List<ObjectId>();
            foreach (string id in ids)
            {
                reqIds.Add(new ObjectId(id));
            }
            IMongoQuery query = Query<AODEntity>.In(x => x.Id, reqIds);
            _repository.Collection.Remove(query);
        }
        public void DeleteAODByAddressId(string addrId)
        {
            _repository.Collection.Remove(Query.EQ("AddressId", addrId));
        }
        /// <summary>
        /// Sets one field, given by its stored name, to a string value on the record with this id;
        /// an id that is not a valid ObjectId string throws.
        /// </summary>
        public void UpdateAOD(string id, string name, string value)
        {
            _repository.Update(
                Query<AODEntity>.EQ(x => x.Id, new ObjectId(id)),
                Update.Set(name, value));
        }
        public void UpdateAODs(List<AODEntity> aodList)
        {
            foreach (AODEntity aod in aodList)
            {
                _repository.Save(aod);
            }
        }
        public AODEntity GetAOD(string addressId, string deviceType)
        {
            // deviceType must be a DeviceType member name or number, or Enum.Parse throws. The
            // query compares the field with the enum's integer value, and only the first matching
            // record is returned.
            MongoCursor<AODEntity> cursor = _repository.Find(
                Query.And(Query.EQ("AddressId", addressId), Query.EQ("DeviceType", (int)(DeviceType)Enum.Parse(typeof(DeviceType), deviceType))));
            if (cursor != null && cursor.Count() > 0)
            {
                List<AODEntity> aodList = cursor.ToList();
                return aodList[0];
            }
            return null;
        }
        public List<AODEntity> GetAODs(string addressId)
        {
            MongoCursor<AODEntity> cursor = _repository.Find(
                Query.EQ("AddressId", addressId));
            if (cursor != null && cursor.Count() > 0)
            {
                List<AODEntity> aodList = cursor.ToList();
                return aodList;
            }
            return null;
        }
        public List<AODEntity> GetAODs()
        {
            MongoCursor<AODEntity> cursor = _repository.Collection.FindAll();
            if (cursor != null && cursor.Count() > 0)
            {
                List<AODEntity> aodList = cursor.ToList();
                return aodList;
            }
            return null;
        }
        #region 获取设备列表
        /// <summary>
        /// Devices from every record of the address are appended in record order. A record whose
        /// MacType is neither MESSY nor RANGE, or whose lookup returns null, adds nothing. If no
        /// record adds anything, the result stays null.
        /// </summary>
        public List<Device.DeviceEntity> GetDeviceByAddress(string addressId)
        {
            List<AODEntity> aodList = GetAODs(addressId);
            if (aodList != null)
            {
                Device.DeviceProxy devProxy = new Device.DeviceProxy();
                List<Device.DeviceEntity> listDev = null;
                List<Device.DeviceEntity> result = null;
                foreach (AODEntity aod in aodList)
                {
                    listDev = null;
                    if (aod.MacType == MacType.MESSY)
                    {
                        listDev = devProxy.GetDevicesInMacs(aod.Macs.ToList<string>(), "", "");
                    }
                    else if (aod.MacType == MacType.RANGE)
                    {
                        // For a RANGE record with an empty Macs list, First() throws here.
                        listDev = devProxy.GetDevicesInRange(aod.Macs.First(), aod.Macs.Last());
                    }
                    if (listDev != null)
                    {
                        foreach (Device.DeviceEntity dev in listDev)
                        {
                            // Each device is tagged with the enum name of the record's DeviceType.
                            dev.SetDeviceType(aod.DeviceType.ToString());
                        }
                        if (result == null)
                            result = new List<Device.DeviceEntity>();
                        result.AddRange(listDev);
                    }
                }
                return result;
            }
            return null;
        }
        /// <summary>
        /// Reads only the first record for this address and type, so devices listed in further
        /// records of the same type are not returned. The device proxy's result is passed back as
        /// is and may be null.
        /// </summary>
        public List<Device.DeviceEntity> GetDeviceByDeviceType(string addressId, string devType)
        {
            AODEntity aod = this.GetAOD(addressId, devType);
            if (aod != null)
            {
                Device.DeviceProxy devProxy = new Device.DeviceProxy();
                List<Device.DeviceEntity> listDev = null;
                if (aod.MacType == MacType.MESSY)
                {
                    listDev = devProxy.GetDevicesInMacs(aod.Macs.ToList<string>(), "", "");
                }
                else if (aod.MacType == MacType.RANGE)
                {
                    listDev = devProxy.GetDevicesInRange(aod.Macs.First(), aod.Macs.Last());
                }
                if (listDev != null)
                {
                    foreach (Device.DeviceEntity dev in listDev)
                    {
                        dev.SetDeviceType(aod.DeviceType.ToString());
                    }
                }
                return listDev;
            }
            return null;
        }
        #endregion
    }
}
