/*
 * Stores and queries device records in one MongoDB collection through a repository opened on
 * DeviceEntity.CollectionName. Writes go through AddDevices and UpdateDevices, which enrich each
 * incoming device through GroupUtils and then match it to stored records by MAC, so one physical
 * device maps to one record and its ownership can pass between users. Reads either return whole
 * result sets or pages of 100 records, filtered by owner, group, binding state, model list, MAC
 * list or a free-text condition. GetSearchQuery and GetBindQuery build the shared text and binding
 * filters. Most readers return null, not an empty list, when nothing matches.
 */
using MongoDB.Bson;
using MongoDB.Driver;
using MongoDB.Driver.Builders;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using MiraLin.Data;
using MiraLin.Entity.Group;
using MiraLin.Utils;
using ICSharpCode.SharpZipLib.Zip;
using System.IO;
using Database;

namespace MiraLin.Entity.Device
{
	/// <summary>
	/// Gives device storage and counting to the rest of the program, and also answers the
	/// statistics count through IStatisticable. A lazily created shared instance is offered, but
	/// the constructor is public, so every extra instance opens its own repository and GroupUtils.
	/// </summary>
	public class DeviceProxy : IStatisticable
	{
        /// <summary>
        /// Supplies the IP extension, version extension and group-to-query conversion used by the
        /// write paths.
        /// </summary>
        private GroupUtils _grpUtils = null;
        private MongoRepository<DeviceEntity> _repository = null;
        /// <summary>
        /// Lazy&lt;T&gt; with its default mode runs the factory once even under concurrent first
        /// access, so every Instance reader gets the same proxy.
        /// </summary>
        private static readonly Lazy<DeviceProxy> lazy = new Lazy<DeviceProxy>(() => new DeviceProxy());
        public static DeviceProxy Instance { get { return lazy.Value; } }
		/// <summary>
		/// Builds its helpers eagerly; nothing is cached beyond these two objects, so each query
		/// goes to the database.
		/// </summary>
		public DeviceProxy()
		{
            _grpUtils = new GroupUtils();
            _repository = new MongoRepository<DeviceEntity>(DeviceEntity.CollectionName);
		}

		#region Public Methods

        /// <summary>
        /// 添加设备: 通过分组管理入口添加时的交付
        /// </summary>
        /// <param name="deviceList"></param>
        public void AddDevices(List<DeviceEntity> deviceList) 
        {
            // Each incoming device is matched by MAC against stored records. A MAC not yet stored
            // is inserted. A MAC stored under another owner goes through UpdateDevices with
            // transfer enabled. A MAC already stored under the same owner is skipped, and nothing
            // is written for it.
            foreach (DeviceEntity device in deviceList)
            {
                // The IP and version extensions are computed before the lookup, so an inserted
                // record already carries them.
                _grpUtils.DeviceIpExtend(device);
                if (device != null)
                    device.VersionExt = _grpUtils.GetVersionExt(device.Version);
                // GetDeviceByMac returns the record with the earliest CreateTime, so with
                // duplicate MACs the owner check below is made against that oldest record only.
                DeviceEntity entity = GetDeviceByMac(device.Mac);
                if (entity != null)
                {
                    // Copying the stored Id means the later save targets the existing record.
                    // UpdateDevices repeats the extension steps and then picks its own stored
                    // record by its priority rules.
                    if (device.OwnerId != entity.OwnerId)
                    {
                        device.Id = entity.Id;
                        UpdateDevices(new List<DeviceEntity>() { device }, true);
                    }
                }
                else
                {
                    // Only reached when no record with this MAC exists in any owner's data.
                    _repository.Collection.Insert(device);
                }
            }
        }

		/// <summary>
		/// Looks up one device by MAC within one owner. A null or blank MAC returns null without
		/// querying. When several records share the MAC and owner, the earliest by CreateTime wins.
		/// </summary>
		public DeviceEntity GetDevice(string mac, string ownerId)
		{
            if (mac == null || mac.Trim().Length == 0)
                return null;
			MongoCursor<DeviceEntity> cursors = _repository.Find(Query.And(Query.EQ("Mac", mac), Query.EQ("OwnerId", ownerId))).SetSortOrder(SortBy.Ascending("CreateTime"));
			// With the legacy driver, MongoCursor.Count runs a count on the server for the whole
			// filter. It only guards against an empty result before FirstOrDefault runs the query
			// a second time.
			if (cursors != null && (cursors as MongoCursor).Count() > 0)
				return cursors.FirstOrDefault();
			return null;
		}

		/// <summary>
		/// Same as GetDevice but across all owners. The ascending CreateTime sort makes the result
		/// the oldest record holding this MAC.
		/// </summary>
		public DeviceEntity GetDeviceByMac(string mac)
		{
            if (mac == null || mac.Trim().Length == 0)
                return null;
            MongoCursor<DeviceEntity> cursors = _repository.Find(Query.EQ("Mac", mac)).SetSortOrder(SortBy.Ascending("CreateTime"));
			if (cursors != null && (cursors as MongoCursor).Count() > 0)
				return cursors.FirstOrDefault();
			return null;
		}

        /// <summary>
        /// Returns every record with this MAC, in store order. A blank MAC or no match gives null,
        /// and UpdateDevices relies on that null to treat the device as new.
        /// </summary>
        public List<DeviceEntity> GetDevicesByMac(string mac)
        {
            if (mac == null || mac.Trim().Length == 0)
                return null;
            MongoCursor<DeviceEntity> cursors = _repository.Find(Query.EQ("Mac", mac));
            List<DeviceEntity> devices = GlobalUtils.CursorToList(cursors);
            if (devices != null && devices.Count > 0)
                return devices;
            return null;
        }

        /// <summary>
        /// 获取 指定用户 拥有的设备 的所有版本号
        /// </summary>
        /// <returns></returns>
        public List<string> GetAllVersion(string ownerId)
        {
            // GetDevices with a single owner id pages through all of that owner's records in
            // blocks of 2000. A null owner id here reads every device.
            List<DeviceEntity> deviceList = GetDevices(ownerId);
            if (deviceList != null && deviceList.Count > 0)
            {
                List<string> versionList = new List<string>();
                foreach (DeviceEntity entity in deviceList)
                {
                    // Keeps each distinct non-blank version once, in the order it first appears.
                    // The result can be an empty list when the owner has devices but none has a
                    // version, while an owner with no devices gives null.
                    if (entity.Version != null && entity.Version.Trim().Length > 0 && !versionList.Contains(entity.Version))
                        versionList.Add(entity.Version);
                }
                return versionList;
            }
            else
                return null;
        }

        /// <summary>
        /// Unsorted match on the Model field across all owners; null when nothing matches.
        /// </summary>
        public List<DeviceEntity> GetDeviceByModel(string model)
        {
            MongoCursor<DeviceEntity> cursors = _repository.Find(Query.EQ("Model", model));
            if (cursors != null && (cursors as MongoCursor).Count() > 0) 
            {
                List<DeviceEntity> devices = cursors.ToList();
                return devices;
            }
            return null;
        }

        /// <summary>
        /// Same as the model-only overload but limited to one owner. A null model or owner returns
        /// null instead of querying.
        /// </summary>
        public List<DeviceEntity> GetDeviceByModel(string model,string ownerId)
        {
            if (model == null || ownerId == null)
                return null;
            MongoCursor<DeviceEntity> cursors = _repository.Find(Query.And(Query.EQ("Model", model), Query.EQ("OwnerId", ownerId)));
            if (cursors != null && (cursors as MongoCursor).Count() > 0) 
            {
                List<DeviceEntity> devices = cursors.ToList();
                return devices;
            }
            return null;
        }

        public DeviceEntity GetDeviceById(string id)
        {
            // The id must be a 24-digit hex ObjectId string; the ObjectId constructor throws on
            // anything else. Because Id is the key, at most one record can match, so devices[0] is
            // the only candidate.
            var query = Query<DeviceEntity>.EQ(x => x.Id, new ObjectId(id));
            MongoCursor<DeviceEntity> cursors = _repository.Find(query);
            if (cursors != null && (cursors as MongoCursor).Count() > 0) 
            {
                List<DeviceEntity> devices = cursors.ToList();
                return devices[0];
            }
            return null;
        }

		/// <summary>
		/// Converts every id before removing anything, so one malformed id throws and no records
		/// are removed. An empty list builds an $in over no values, which matches no record.
		/// </summary>
		public void DeleteDevices(List<string> ids)
		{
            List<ObjectId> objIds = new List<ObjectId>();
            foreach (string id in ids) 
            {
                objIds.Add(new ObjectId(id));
            }
			// The single $in query removes all the listed records in one call.
			var query = Query<DeviceEntity>.In(x => x.Id, objIds);
			(_repository.Collection as MongoCollection).Remove(query);
		}

        /// <summary>
        /// 更新设备: 周期性交付时更新；通过分组管理界面更新时交付
        /// </summary>
        /// <param name="deviceList"></param>
        public void UpdateDevices(List<DeviceEntity> deviceList, bool transferDevices = true)
        {
            // dblist and in_db_entity are reassigned on each pass. in_db_entity is only read when
            // dblist has records for the current MAC, so a value from an earlier device is never
            // used.
            List<DeviceEntity> dblist = null;
            DeviceEntity in_db_entity = null;
            foreach (DeviceEntity device in deviceList)
            {
                // The extensions are computed again for each device, including devices passed on
                // from AddDevices.
                _grpUtils.DeviceIpExtend(device);
                if (device != null)
                    device.VersionExt = _grpUtils.GetVersionExt(device.Version);
                // When no record has this MAC, the device is saved with whatever Id it arrived
                // with.
                dblist = GetDevicesByMac(device.Mac);
                if (dblist != null && dblist.Count>0)
                {
                    // With one record it is the match. With duplicates the choice goes in this
                    // order: a bound record, then one with a SIP account, then an online one, then
                    // the first returned. For example, with two records where only the second is
                    // online and neither is bound nor has a SIP account, the second is chosen.
                    if (dblist.Count == 1)
                        in_db_entity = dblist.First();
                    else
                    {
                        in_db_entity = dblist.Find(item => item.Binded == true);
                        if (in_db_entity == null)
                        {
                            in_db_entity = dblist.Find(item => string.IsNullOrEmpty(item.Sip) == false);
                            if (in_db_entity == null)
                            {
                                in_db_entity = dblist.Find(item => item.Online == true);
                                if (in_db_entity == null)
                                    in_db_entity = dblist.First();
                            }
                        }
                    }
                    // The stored alias always wins over the incoming one, so an alias set in this
                    // system survives periodic updates.
                    if (in_db_entity.Alias != device.Alias)
                        device.Alias = in_db_entity.Alias;
                    if (device.OwnerId != in_db_entity.OwnerId)//设备交付时，如果不同用户下已经添加过该设备，则直接进行设备所有权转移
                    {
                        device.Id = in_db_entity.Id;
                        new DeviceUtils().TransferDevices(new List<DeviceEntity>(1) { device }, in_db_entity.OwnerId, device.OwnerId, transferDevices);// 若目的用户又一次聚道交付此设备，则不转移此设备任务等信息
                    }
                    device.Id = in_db_entity.Id; //防止已有的设备在更新时，创建多个相同MAC的设备

                }
                // Saves the whole incoming entity, so fields it carries replace the stored ones,
                // apart from the alias and Id adjusted above.
                _repository.Save(device);
            }
        }

        /// <summary>
        /// Sets one field, named by the caller, to a string value on the record with this id. The
        /// id must be a valid ObjectId string.
        /// </summary>
        public void UpdateDevice(string id, string name, string value)
        {
            _repository.Update(Query<DeviceEntity>.EQ(x => x.Id, new ObjectId(id)), Update.Set(name, value));
        }

        /// <summary>
        /// Sets one named field on records matching the MAC. The value is converted with
        /// BsonValue.Create, so callers can pass numbers, booleans and other mapped types, not just
        /// strings.
        /// </summary>
        public void UpdateDeviceByMac(string mac, string name, object value)
        {
            _repository.Update(Query.EQ("Mac", mac), Update.Set(name, BsonValue.Create(value)));
        }
		#endregion

        #region 设备分页查询
        /// <summary>
        /// Counts one owner's records; a null owner counts the whole collection.
        /// </summary>
        public long CountDevices(string ownerId)
        {
            MongoCursor<DeviceEntity> cursors = null;
            if (ownerId != null)
            {
                cursors = _repository.Find(Query.EQ("OwnerId", ownerId));
            }
            else
            {
                cursors = _repository.Collection.FindAll();
            }
            if (cursors != null)
                return (cursors as MongoCursor).Count();
            return 0;
        }
        /// <summary>
        /// Reads an owner's devices in blocks of 2000 until a short or empty block appears. For
        /// 4500 devices the blocks hold 2000, 2000 and 500, and the loop stops after the third. For
        /// exactly 4000 the third block is null, which also stops the loop. A first block under
        /// 2000 is returned as it is, and no devices gives null.
        /// </summary>
        public List<DeviceEntity> GetDevices(string ownerId)
        {
            int page = 0, pagesize = 2000;
            List<DeviceEntity> devices = GetDevices(ownerId, page*pagesize, pagesize);
            if (devices != null && devices.Count==pagesize)
            {
                bool flag = false;
                while (!flag)
                {
                    page++;
                    List<DeviceEntity> temp = GetDevices(ownerId, page*pagesize, pagesize);
                    if (temp != null)
                    {
                        devices.AddRange(temp);
                        // A full block may not be the last one, so only a block smaller than
                        // pagesize ends the loop.
                        flag = (temp.Count == pagesize) ? false : true; 
                    }
                    else
                        flag = true;
                }
            }
            return devices;
        }
        /// <summary>
        /// Returns one page of 100 devices of an owner that meet the group's conditions, with count
        /// set to the total number of matches. A missing group gives null with count 0.
        /// </summary>
        public List<DeviceEntity> GetDevicesByGroup(string ownerId, int page, string groupId, string order, string orderType,out long count)
        {
            count = 0;
            // The group is looked up through a GroupProxy scoped to this owner.
            GroupProxy proxy = new GroupProxy(ownerId);
            GroupEntity entity = proxy.GetGroupById(groupId);
            if (entity == null)
                return null;
            GroupUtils utils = new GroupUtils();
            // Group2Querys turns the group definition into query clauses. These are ANDed with the
            // owner filter, and a group with no clauses gives all of the owner's devices.
            List<MongoDB.Driver.IMongoQuery> queryList = utils.Group2Querys(entity);
            // Pages are zero-based and 100 long, so page 3 skips 300 records and returns records
            // 301 to 400.
            int skip = page * 100;
            // Sorts by Model descending unless a sort field is given. The field name is used as it
            // is; orderType "desc" sorts descending and any other value sorts ascending.
            IMongoSortBy sort = SortBy.Descending("Model");
            if (order != null && order.Trim().Length > 0)
            {
                if (orderType == "desc")
                    sort = SortBy.Descending(order);
                else
                    sort = SortBy.Ascending(order);
            }
            IMongoQuery query = null;
            if (queryList != null && queryList.Count > 0)
            {
                List<IMongoQuery> extendList = new List<IMongoQuery>();
                extendList.Add(Query.EQ("OwnerId", ownerId));
                extendList.AddRange(queryList);
                query = Query.And(extendList);
            }
            else
                query = Query.EQ("OwnerId", ownerId);
            // Two cursors over the same query: one limited to the page, one used for the total
            // count.
            MongoCursor<DeviceEntity> cursors = _repository.Find(query).SetSortOrder(sort).SetLimit(100).SetSkip(skip);
            MongoCursor<DeviceEntity> countCursors = _repository.Find(query);
            // MongoCursor.Count ignores skip and limit, so this checks whether the filter matches
            // anything at all. A page past the end therefore returns an empty list with count set,
            // not null.
            if (cursors != null && (cursors as MongoCursor).Count() > 0)
            {
                count = (countCursors as MongoCursor).Count();
                List<DeviceEntity> devices = cursors.ToList();
                return devices;
            }
            return null;
        }
        /// <summary>
        /// One page of 100 devices of one owner, or of all owners when ownerId is null, sorted the
        /// same way as the other paged readers. No total count is returned.
        /// </summary>
        public List<DeviceEntity> GetDevices(string ownerId, int page, string order, string orderType)
        {
            MongoCursor<DeviceEntity> cursors = null;
            int skip = page * 100;
            IMongoSortBy sort = SortBy.Descending("Model");
            if (order != null && order.Trim().Length > 0)
            {
                if (orderType == "desc")
                    sort = SortBy.Descending(order);
                else
                    sort = SortBy.Ascending(order);
            }
            if (ownerId == null)
            {
                cursors = _repository.Collection.FindAll().SetSortOrder(sort).SetLimit(100).SetSkip(skip);
            }
            else
            {
                cursors = _repository.Find(Query.EQ("OwnerId", ownerId)).SetSortOrder(sort).SetLimit(100).SetSkip(skip);
            }
            // As in the other paged readers, Count covers the whole filter, so an out-of-range
            // page yields an empty list.
            if (cursors != null && (cursors as MongoCursor).Count() > 0)
            {
                List<DeviceEntity> devices = cursors.ToList();
                return devices;
            }
            return null;
        }

        /// <summary>
        /// 注意这里只做绑定(binded==true)与未绑定(binded==false)的区分
        /// </summary>
        /// <param name="binded"></param>
        /// <param name="ownerId"></param>
        /// <param name="page"></param>
        /// <param name="order"></param>
        /// <param name="orderType"></param>
        /// <returns></returns>
        public List<DeviceEntity> GetDevicesByBind(bool binded, string ownerId, int page, string order, string orderType)
        {
            // Pages through bound or unbound devices. The binding filter here is built the same
            // way as GetBindQuery: unbound means Binded is false or not stored.
            MongoCursor<DeviceEntity> cursors = null;
            int skip = page * 100;
            IMongoSortBy sort = SortBy.Descending("Model");
            if (order != null && order.Trim().Length > 0)
            {
                if (orderType == "desc")
                    sort = SortBy.Descending(order);
                else
                    sort = SortBy.Ascending(order);
            }
            IMongoQuery query = null;
            if (binded)
                query = Query.EQ("Binded", binded);
            else
                query = Query.Or(Query.NotExists("Binded"), Query.EQ("Binded", binded));
            if (ownerId == null)
            {
                cursors = _repository.Collection.Find(query).SetSortOrder(sort).SetLimit(100).SetSkip(skip);
            }
            else
            {
                cursors = _repository.Find(Query.And(Query.EQ("OwnerId", ownerId), query)).SetSortOrder(sort).SetLimit(100).SetSkip(skip);
            }
            if (cursors != null && (cursors as MongoCursor).Count() > 0)
            {
                List<DeviceEntity> devices = cursors.ToList();
                return devices;
            }
            return null;
        }
        public List<DeviceEntity> GetDevicesByBindInModels(bool binded,string ownerId, int page, string order, string orderType, List<string> models,out long count)
        {
            int skip = page * 100;
            IMongoSortBy sort = SortBy.Descending("Model");
            if (order != null && order.Trim().Length > 0)
            {
                if (orderType == "desc")
                    sort = SortBy.Descending(order);
                else
                    sort = SortBy.Ascending(order);
            }
            // The model list and the binding filter are combined. A null models list throws in
            // ConvertAll, and an empty one matches no record.
            IMongoQuery query2 = Query.And(Query.In("Model", models.ConvertAll<BsonValue>(x => x)), GetBindQuery(binded));
            MongoCursor<DeviceEntity> cursors = null;
            MongoCursor<DeviceEntity> cursors1 = null;
            if (ownerId == null)
            {
                cursors = _repository.Collection.Find(query2).SetSortOrder(sort).SetLimit(100).SetSkip(skip);
                cursors1 = _repository.Collection.Find(query2);
            }
            else
            {
                cursors = _repository.Find(Query.And(Query.EQ("OwnerId", ownerId), query2)).SetSortOrder(sort).SetLimit(100).SetSkip(skip);
                cursors1 = _repository.Find(Query.And(Query.EQ("OwnerId", ownerId), query2));
            }
            count = 0;
            // Count and the page both come from the combined filter.
            if (cursors != null && (cursors as MongoCursor).Count() > 0)
            {
                List<DeviceEntity> devices = cursors.ToList();
                // The binding filter is part of the query, so each page is read from matching
                // devices only, and count is the total for the whole filter.
                count = (cursors1 as MongoCursor).Count();
                return devices;
            }
            return null;
        }
        /// <summary>
        /// 统计符合条件的设备个数
        /// </summary>
        /// <param name="ownerId"></param>
        /// <param name="condition"></param>
        /// <returns></returns>
        public long CountDevices(string ownerId, string condition)
        {
            // Counts devices matching a free-text condition, optionally limited to one owner. Only
            // a null condition drops the text filter; an empty or blank condition still adds it.
            MongoCursor<DeviceEntity> cursors = null;
            // Built before the branches even when unused, because GetSearchQuery turns null into
            // an empty pattern.
            IMongoQuery query = GetSearchQuery(condition);
            if (ownerId == null)
            {
                // With no owner and no condition, every record is counted.
                if (condition != null)
                {
                    cursors = _repository.Find(query);
                }
                else
                    cursors = _repository.Collection.FindAll();
            }
            else
            {
                if (condition == null)
                    cursors = _repository.Find(Query.EQ("OwnerId", ownerId));
                else
                {
                    cursors = _repository.Find(Query.And(Query.EQ("OwnerId", ownerId), query));
                }
            }
            if (cursors != null)
                return (cursors as MongoCursor).Count();
            return 0;
        }
        /// <summary>
        /// 统计满足条件的绑定或未绑定的设备个数
        /// </summary>
        /// <param name="bind"></param>
        /// <param name="ownerId"></param>
        /// <param name="condition"></param>
        /// <returns></returns>
        public long CountDevicesByBind(bool bind, string ownerId, string condition)
        {
            // Counts bound or unbound devices, optionally for one owner and a text condition. The
            // count is the size of the fully loaded result list, which is the same number the
            // cursor count would give.
            MongoCursor<DeviceEntity> cursors = null;
            IMongoQuery query = GetSearchQuery(condition);
            if (ownerId == null)
            {
                if (condition != null)
                {
                    // Records without a Binded field are counted as unbound.
                    cursors = _repository.Find(Query.And(GetBindQuery(bind), query));
                }
                else
                    cursors = _repository.Collection.Find(GetBindQuery(bind));
            }
            else
            {
                if (condition == null)
                    cursors = _repository.Find(Query.And(Query.EQ("OwnerId", ownerId), GetBindQuery(bind)));
                else
                {
                    cursors = _repository.Find(Query.And(Query.EQ("OwnerId", ownerId), GetBindQuery(bind), query));
                }
            }
            // Returns 0 when nothing matches, before loading any records.
            if (cursors != null && (cursors as MongoCursor).Count() > 0) 
            {
                List<DeviceEntity> entities = cursors.ToList();
                return entities.Count;
            }
            return 0;
        }
        /// <summary>
        /// Like GetDevicesByGroup but adds the free-text filter. Owner, group clauses and search
        /// are all ANDed, and count holds the total across pages.
        /// </summary>
        public List<DeviceEntity> SearchDevicesByGroup(string ownerId, int page, string groupId, string condition, string order, string orderType,out long count)
        {
            count = 0;
            GroupProxy proxy = new GroupProxy(ownerId);
            GroupEntity entity = proxy.GetGroupById(groupId);
            if (entity == null)
                return null;
            GroupUtils utils = new GroupUtils();
            List<MongoDB.Driver.IMongoQuery> queryList = utils.Group2Querys(entity);
            int skip = page * 100;
            IMongoSortBy sort = SortBy.Descending("Model");
            if (order != null && order.Trim().Length > 0)
            {
                if (orderType == "desc")
                    sort = SortBy.Descending(order);
                else
                    sort = SortBy.Ascending(order);
            }
            IMongoQuery query = null;
            // An empty condition gives an empty pattern, which puts no text restriction beyond the
            // searched fields holding string values.
            IMongoQuery search = GetSearchQuery(condition);
            if (queryList != null && queryList.Count > 0)
            {
                List<IMongoQuery> extendList = new List<IMongoQuery>();
                extendList.Add(Query.EQ("OwnerId", ownerId));
                extendList.AddRange(queryList);
                extendList.Add(search);
                query = Query.And(extendList);
            }
            else
                query = Query.And(Query.EQ("OwnerId", ownerId), search);
            MongoCursor<DeviceEntity> cursors = _repository.Find(query).SetSortOrder(sort).SetLimit(100).SetSkip(skip);
            MongoCursor<DeviceEntity> countCursors = _repository.Find(query);
            if (cursors != null && (cursors as MongoCursor).Count() > 0)
            {
                count = (countCursors as MongoCursor).Count();
                List<DeviceEntity> devices = cursors.ToList();
                return devices;
            }
            return null;
        }
        /// <summary>
        /// One page of devices matching the text condition, across all owners when ownerId is null,
        /// with no total count.
        /// </summary>
        public List<DeviceEntity> SearchDevices(string ownerId, int page, string condition, string order, string orderType)
        {
            MongoCursor<DeviceEntity> cursors = null;
            int skip = page * 100;
            IMongoSortBy sort = SortBy.Descending("Model");
            if (order != null && order.Trim().Length > 0)
            {
                if (orderType == "desc")
                    sort = SortBy.Descending(order);
                else
                    sort = SortBy.Ascending(order);
            }
            IMongoQuery query = GetSearchQuery(condition);
            if (ownerId == null)
            {
                cursors = _repository.Find(query).SetSortOrder(sort).SetLimit(100).SetSkip(skip);
            }
            else
            {
                cursors = _repository.Find(Query.And(Query.EQ("OwnerId", ownerId), query)).SetSortOrder(sort).SetLimit(100).SetSkip(skip);
            }
            if (cursors != null && (cursors as MongoCursor).Count() > 0)
            {
                List<DeviceEntity> devices = cursors.ToList();
                return devices;
            }
            return null;
        }

        /// <summary>
        /// 按指定条件搜索绑定与否状态下的设备
        /// </summary>
        /// <param name="binded"></param>
        /// <param name="ownerId"></param>
        /// <param name="page"></param>
        /// <param name="condition"></param>
        /// <param name="order"></param>
        /// <param name="orderType"></param>
        /// <returns></returns>
        public List<DeviceEntity> SearchDevicesByBindInModels(bool binded, string ownerId, int page, string condition, string order, string orderType, List<string> models, out long count)
        {
            // Pages through devices that match the binding state, the text condition and one of
            // the given models, with count set to the total number of matches.
            int skip = page * 100;
            IMongoSortBy sort = SortBy.Descending("Model");
            if (order != null && order.Trim().Length > 0)
            {
                if (orderType == "desc")
                    sort = SortBy.Descending(order);
                else
                    sort = SortBy.Ascending(order);
            }
            // The model filter is applied in both cursors, so the page and the count agree.
            IMongoQuery query2 = Query.In("Model", models.ConvertAll<BsonValue>(x => x));
            IMongoQuery query3 = GetSearchQuery(condition);
            MongoCursor<DeviceEntity> cursors = null;
            MongoCursor<DeviceEntity> cursors1 = null;
           
            if (ownerId == null)
            {
                cursors = _repository.Find(Query.And(GetBindQuery(binded), query3, query2)).SetSortOrder(sort).SetLimit(100).SetSkip(skip);
                cursors1 = _repository.Find(Query.And(GetBindQuery(binded), query3, query2));
            }
            else
            {
                cursors = _repository.Find(Query.And(Query.EQ("OwnerId", ownerId), GetBindQuery(binded), query3, query2)).SetSortOrder(sort).SetLimit(100).SetSkip(skip);
                cursors1 = _repository.Find(Query.And(Query.EQ("OwnerId", ownerId), GetBindQuery(binded), query3, query2));
            }
            count = 0;
            if (cursors != null && (cursors as MongoCursor).Count() > 0)
            {
                count = (cursors1 as MongoCursor).Count();
                List<DeviceEntity> devices = cursors.ToList();
                return devices;
            }
            return null;
        }
        /// <summary>
        /// Like SearchDevicesByBindInModels without the model filter and without a count.
        /// </summary>
        public List<DeviceEntity> SearchDevicesByBind(bool binded, string ownerId, int page, string condition, string order, string orderType)
        {
            MongoCursor<DeviceEntity> cursors = null;
            int skip = page * 100;
            IMongoSortBy sort = SortBy.Descending("Model");
            if (order != null && order.Trim().Length > 0)
            {
                if (orderType == "desc")
                    sort = SortBy.Descending(order);
                else
                    sort = SortBy.Ascending(order);
            }
            // Binding and text filters are ANDed, and the owner is added only when given.
            IMongoQuery query = GetSearchQuery(condition);
            if (ownerId == null)
            {
                cursors = _repository.Find(Query.And(GetBindQuery(binded), query)).SetSortOrder(sort).SetLimit(100).SetSkip(skip);
            }
            else
            {
                cursors = _repository.Find(Query.And(Query.EQ("OwnerId", ownerId), GetBindQuery(binded), query)).SetSortOrder(sort).SetLimit(100).SetSkip(skip);
            }
            if (cursors != null && (cursors as MongoCursor).Count() > 0)
            {
                List<DeviceEntity> devices = cursors.ToList();
                return devices;
            }
            return null;
        }

        /// <summary>
        /// 获取指定MAC地址的设备
        /// </summary>
        /// <param name="macs"></param>
        /// <returns></returns>
        public List<DeviceEntity> GetDevicesInMacs(List<string> macs, string condition = "", string ownerId = "")
        {
            // Returns every device whose MAC is in the list, sorted by Model descending and not
            // paged. An optional owner and a text condition narrow the result; a null or empty
            // list returns null without querying.
            if (macs == null || macs.Count == 0)
                return null;
            MongoCursor<DeviceEntity> cursors = null;
            List<IMongoQuery> queryList = new List<IMongoQuery>() { Query.In("Mac", macs.ConvertAll<BsonValue>(x => x)) };
            // The defaults are empty strings, so leaving out ownerId searches all owners.
            if (ownerId != null && ownerId.Trim().Length > 0)
                queryList.Add(Query.EQ("OwnerId", ownerId));
            // A blank condition skips the text filter. Otherwise the match covers only Mac, Model
            // and the three position fields, fewer than GetSearchQuery searches.
            if (condition == null || condition.Trim().Length == 0)
            {
                cursors = _repository.Find(Query.And(queryList)).SetSortOrder(SortBy.Descending("Model"));
            }
            else
            {
                //搜索条件：模糊匹配（Mac地址/设备类型/所在位置）
                condition = Regex.Escape(condition);
                // Each field is matched case-insensitively against the escaped text, so a device
                // matches when any one of these fields contains the condition.
                IMongoQuery queryAll = Query.Or(Query<DeviceEntity>.Matches(x => x.Mac, new BsonRegularExpression(condition, "i")),
                    Query<DeviceEntity>.Matches(x => x.Model, new BsonRegularExpression(condition, "i")),
                    Query<DeviceEntity>.Matches(x => x.Position1, new BsonRegularExpression(condition, "i")),
                    Query<DeviceEntity>.Matches(x => x.Position2, new BsonRegularExpression(condition, "i")),
                    Query<DeviceEntity>.Matches(x => x.Position3, new BsonRegularExpression(condition, "i")));
                queryList.Add(queryAll);
                cursors = _repository.Find(Query.And(queryList)).SetSortOrder(SortBy.Descending("Model"));
            }
            if (cursors != null && (cursors as MongoCursor).Count() > 0)
            {
                List<DeviceEntity> devices = cursors.ToList();
                return devices;
            }
            return null;
        }
        /// <summary>
        /// A page of devices from a MAC list that also match the text condition on Mac, Model or
        /// position, with the usual sort and 100-record pages.
        /// </summary>
        public List<DeviceEntity> SearchDevicesInMacs(List<string> macs, int page, string condition, string order, string orderType)
        {
            int skip = page * 100;
            IMongoSortBy sort = SortBy.Descending("Model");
            if (order != null && order.Trim().Length > 0)
            {
                if (orderType == "desc")
                    sort = SortBy.Descending(order);
                else
                    sort = SortBy.Ascending(order);
            }
            IMongoQuery query1 = Query.In("Mac", macs.ConvertAll<BsonValue>(x => x));
            // Only a non-null condition is escaped before becoming the regex pattern.
            if (condition != null)
                condition = Regex.Escape(condition);
            IMongoQuery query2 = Query.Or(Query<DeviceEntity>.Matches(x => x.Mac, new BsonRegularExpression(condition, "i")),
                Query<DeviceEntity>.Matches(x => x.Model, new BsonRegularExpression(condition, "i")),
                Query<DeviceEntity>.Matches(x => x.Position1, new BsonRegularExpression(condition, "i")),
                Query<DeviceEntity>.Matches(x => x.Position2, new BsonRegularExpression(condition, "i")),
                Query<DeviceEntity>.Matches(x => x.Position3, new BsonRegularExpression(condition, "i")));
            MongoCursor<DeviceEntity> cursors = _repository.Find(Query.And(query1, query2)).SetSortOrder(sort).SetLimit(100).SetSkip(skip);
            if (cursors != null && (cursors as MongoCursor).Count() > 0)
            {
                List<DeviceEntity> devices = cursors.ToList();
                return devices;
            }
            return null;
        }
        /// <summary>
        /// A page of devices whose MAC is in the list, with no text filter and no owner filter.
        /// </summary>
        public List<DeviceEntity> GetDevicesInMacs(List<string> macs, int page,string order,string orderType)
        {
            int skip = page * 100;
            IMongoSortBy sort = SortBy.Descending("Model");
            if (order != null && order.Trim().Length > 0)
            {
                if (orderType == "desc")
                    sort = SortBy.Descending(order);
                else
                    sort = SortBy.Ascending(order);
            }
            IMongoQuery query = Query.In("Mac", macs.ConvertAll<BsonValue>(x => x));
            MongoCursor<DeviceEntity> cursors = _repository.Find(query).SetSortOrder(sort).SetLimit(100).SetSkip(skip);
            if (cursors != null && (cursors as MongoCursor).Count() > 0)
            {
                List<DeviceEntity> devices = cursors.ToList();
                return devices;
            }
            return null;
        }
        /// <summary>
        /// A page of devices whose model is in the list, across all owners, with count holding the
        /// total number of matches.
        /// </summary>
        public List<DeviceEntity> GetDevicesInModels(List<string> models, int page, string order, string orderType, out long count)
        {
            int skip = page * 100;
            IMongoSortBy sort = SortBy.Descending("Model");
            if (order != null && order.Trim().Length > 0)
            {
                if (orderType == "desc")
                    sort = SortBy.Descending(order);
                else
                    sort = SortBy.Ascending(order);
            }
            IMongoQuery query = Query.In("Model", models.ConvertAll<BsonValue>(x => x));
            MongoCursor<DeviceEntity> cursors = _repository.Find(query).SetSortOrder(sort).SetLimit(100).SetSkip(skip);
            MongoCursor<DeviceEntity> cursors1 = _repository.Find(query);
            count = 0;
            if (cursors != null && (cursors as MongoCursor).Count() > 0)
            {
                count = (cursors1 as MongoCursor).Count();
                List<DeviceEntity> devices = cursors.ToList();
                return devices;
            }
            return null;
        }
        #endregion

        #region 获取指定范围内的所有设备
        /// <summary>
        /// Returns all devices whose MAC lies between the two bounds, both included, sorted by
        /// Model descending, or null when none do.
        /// </summary>
        public List<DeviceEntity> GetDevicesInRange(string startMac, string endMac)
        {
            // The comparison is by string order, so it only follows address order when stored MACs
            // and bounds share the same case and separators. For example, "0B" falls between "0A"
            // and "0C", and so does "0B:FF".
            MongoCursor<DeviceEntity> cursors = _repository.Find(Query.And(Query.GTE("Mac", startMac), Query.LTE("Mac", endMac))).SetSortOrder(SortBy.Descending("Model"));
            if (cursors != null && (cursors as MongoCursor).Count() > 0)
            {
                List<DeviceEntity> devices = cursors.ToList();
                return devices;
            }
            return null;
        }
        #endregion

        #region 批量查询分页显示
        /// <summary>
        /// Reads a raw window of an owner's devices, or of all devices when ownerId is null. The
        /// window has no sort order, so consecutive windows follow the server's natural order. This
        /// is the block reader behind GetDevices(ownerId).
        /// </summary>
        public List<DeviceEntity> GetDevices(string ownerId, int skip, int limit = 100)
        {
            // A zero or negative limit returns null, and a negative skip is treated as 0.
            if (limit <= 0)
                return null;
            if (skip < 0)
                skip = 0;
            MongoCursor<DeviceEntity> cursors = null;
            if (ownerId != null)
            {
                cursors = _repository.Find(Query.EQ("OwnerId", ownerId)).SetLimit(limit).SetSkip(skip);
            }
            else
            {
                cursors = _repository.Collection.FindAll().SetLimit(limit).SetSkip(skip);
            }
            // Size, unlike Count, applies skip and limit, so a window past the last record returns
            // null. GetDevices(ownerId) uses this to end its loop.
            if (cursors != null && (cursors as MongoCursor).Size() > 0)
                return cursors.ToList();
            return null;
        }
        #endregion

        #region 获取指定条件的设备
        /// <summary>
        /// 获取指定用户下绑定或未绑定的设备
        /// </summary>
        /// <param name="ownerId"></param>
        /// <param name="bind"></param>
        /// <returns></returns>
        public List<DeviceEntity> GetDevices(string ownerId, bool bind)
        {
            // A null owner returns null instead of searching all owners.
            if (ownerId == null)
                return null;
            // Uses a plain equality on Binded, so with bind false only records that store Binded
            // as false match. Records with no Binded field are not included, unlike in
            // GetBindQuery.
            MongoCursor<DeviceEntity> cursors = _repository.Find(Query.And(Query.EQ("Binded", bind), Query.EQ("OwnerId", ownerId)));
            if (cursors != null && (cursors as MongoCursor).Count() > 0)
                return cursors.ToList();
            return null;
        }
        #endregion

        /// <summary>
        /// Answers the statistics count with the owner's device total, or the whole collection for
        /// a null owner.
        /// </summary>
        public long CountStatisticData(string ownerId)
        {
            return CountDevices(ownerId);
        }

        #region Private Methods
        /// <summary>
        /// 通用查询方式(创建时间/Mac地址/设备类型/设备IP/软件版本/SIP账户/厂商/显示名/别名/设备路由地址/Srv1注册状态/Srv2注册状态/所在位置)
        /// 通过此方式所获得的搜索条件匹配程度有限（只支持“正则表达式”(“i”不区分大小写)的方式，查询效率也比较低）
        /// </summary>
        /// <param name="condition"></param>
        /// <returns></returns>
        private IMongoQuery GetSearchQuery(string condition)
        {
            // Null becomes an empty string, and surrounding spaces are trimmed. Regex.Escape makes
            // regex metacharacters literal, so "1.2" matches only the text "1.2" and not "1x2".
            condition = Regex.Escape((condition ?? string.Empty).Trim());
            // A record matches when any listed field holds the condition anywhere in it, ignoring
            // case. An empty condition gives an empty pattern, which matches any record where one
            // of these fields is a string.
            return Query.Or(Query<DeviceEntity>.Matches(x => x.CreateTime, new BsonRegularExpression(condition, "i")),
                Query<DeviceEntity>.Matches(x => x.Mac, new BsonRegularExpression(condition, "i")),
                Query<DeviceEntity>.Matches(x => x.Model, new BsonRegularExpression(condition, "i")),
                Query<DeviceEntity>.Matches(x => x.Ip, new BsonRegularExpression(condition, "i")),
                Query<DeviceEntity>.Matches(x => x.Version, new BsonRegularExpression(condition, "i")),
                Query<DeviceEntity>.Matches(x => x.Sip, new BsonRegularExpression(condition, "i")),
                Query<DeviceEntity>.Matches(x => x.Vendor, new BsonRegularExpression(condition, "i")),
                Query<DeviceEntity>.Matches(x => x.DisplayName, new BsonRegularExpression(condition, "i")),
                Query<DeviceEntity>.Matches(x => x.Alias, new BsonRegularExpression(condition, "i")),
                Query<DeviceEntity>.Matches(x => x.RouteIp, new BsonRegularExpression(condition, "i")),
                Query<DeviceEntity>.Matches(x => x.RegStateSrv1, new BsonRegularExpression(condition, "i")),
                Query<DeviceEntity>.Matches(x => x.RegStateSrv2, new BsonRegularExpression(condition, "i")), 
                Query<DeviceEntity>.Matches(x => x.Position1, new BsonRegularExpression(condition, "i")),
                Query<DeviceEntity>.Matches(x => x.Position2, new BsonRegularExpression(condition, "i")),
                Query<DeviceEntity>.Matches(x => x.Position3, new BsonRegularExpression(condition, "i")));
        }

        /// <summary>
        /// Bound means Binded is true. Unbound also covers records that never stored Binded, so
        /// older or partial records are counted as unbound.
        /// </summary>
        private IMongoQuery GetBindQuery(bool binded)
        {
            if (binded)
                return Query.EQ("Binded", binded);
            return Query.Or(Query.NotExists("Binded"), Query.EQ("Binded", binded));
        }
        #endregion
	}
}
