/*
 * Stores card pending tasks in the MongoDB collection named by
 * CardPendingTaskEntity.CollectionName and reads them back for a user. CardPendingTaskEntity is
 * the document shape. CardPendingTaskProxy wraps a MongoRepository over that collection to insert,
 * save and delete tasks and to look them up by Id or Mac. The two listing methods filter by
 * OwnerId, sort, take a page of 100 and report the total match count through an out parameter.
 * They then pass the page to Bind, so DeviceUtils can fill in device details before the list is
 * returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using MongoDB.Driver.Builders;
using MiraLin.Data;
using MongoDB.Bson;
using MongoDB.Driver;
using MiraLin.Utils;

namespace MiraLin.Entity.Card
{
	public class CardPendingTaskEntity : MongoEntity
	{
		/// <summary>
		/// Public, static and writable. Each proxy reads it in its constructor, so a change affects
		/// only proxies created afterwards.
		/// </summary>
		public static string CollectionName = "cardpendingtask";

		public string Action { get; set; }
		public string Method { get; set; }
		public string Owner { get; set; }
		public string OwnerId { get; set; }
		public string CardType { get; set; }
		public string Mac { get; set; }

		public List<string> CardIdList { get; set; }
		public List<string> CardNumList { get; set; }

		/// <summary>
		/// Overrides what DeviceInfo reports, and stays null until SetDeviceInfo is called.
		/// </summary>
		private string _devInfo = null;

		public CardPendingTaskEntity()
		{
		}

		public string IdString
		{
			get
			{
				return Id.ToString();
			}
		}

		public void SetDeviceInfo(string devInfo)
		{
			_devInfo = devInfo;
		}

		/// <summary>
		/// Falls back to Mac when no device info has been set, so a task without it still shows its
		/// Mac.
		/// </summary>
		public string DeviceInfo 
		{
			get
			{
				if (_devInfo != null) return _devInfo;
				return Mac;
			}
		}

		public string CreateTime { get; set; }

	}

    public class CardPendingTaskProxy
    {
        MongoRepository<CardPendingTaskEntity> _repository = null;

        public CardPendingTaskProxy()
        {
            _repository = new MongoRepository<CardPendingTaskEntity>(CardPendingTaskEntity.CollectionName);
        }

        /// <summary>
        /// Saves each task in list order, with one repository call per item.
        /// </summary>
        public void UpdateCardPendingTasks(List<CardPendingTaskEntity> cardPendingTaskList)
        {
            foreach (CardPendingTaskEntity item in cardPendingTaskList)
            {
                _repository.Save(item);
            }
        }

        /// <summary>
        /// The id is trimmed and then parsed as an ObjectId, so text not in ObjectId form makes the
        /// constructor throw instead of returning null. Only the first match is returned, or null
        /// when there is none.
        /// </summary>
        public CardPendingTaskEntity GetCardPendingTaskById(string id)
        {
            MongoCursor<CardPendingTaskEntity> result =
                _repository.Find(Query<CardPendingTaskEntity>.EQ(x => x.Id, new ObjectId(id.Trim())));

            if (result != null && result.Count() > 0)
            {
                List<CardPendingTaskEntity> tempList = result.ToList();
                return tempList[0];
            }
            else
            {
                return null;
            }
        }

		public CardPendingTaskEntity GetCardPendingTaskByMac(string mac)
		{
			// A null or blank mac returns null without querying. The match on Mac is exact and
			// case-sensitive, unlike the search below.
			if (mac == null || mac.Trim().Length == 0) return null;

			MongoCursor<CardPendingTaskEntity> result = _repository.Find(Query.EQ("Mac", mac));

			if (result != null && result.Count() > 0)
			{
				List<CardPendingTaskEntity> tempList = result.ToList();
				return tempList[0];
			}
			else
			{
				return null;
			}
		}

        /// <summary>
        /// Pages are zero-based and hold 100 tasks each: page 2 gives skip 200, which covers
        /// entries 201 to 300 of the sorted matches. The default sort is newest CreateTime first.
        /// The order argument names a field, and any orderType other than "desc" sorts ascending.
        /// </summary>
        public List<CardPendingTaskEntity> SearchPendingTasks(string userId, int page, string condition, 
            string order, string orderType, out long count)
        {
            int skip   = page * 100;
            IMongoSortBy sortBy = SortBy.Descending("CreateTime");
            if (order != null && order.Trim().Length > 0)
            {
                if (orderType == "desc")
                    sortBy = SortBy.Descending(order);
                else
                    sortBy = SortBy.Ascending(order);
            }
            // Escaping makes condition match literally, as a case-insensitive substring of Mac,
            // Method or CreateTime.
            string pattern = condition == null ? null : Regex.Escape(condition);
            IMongoQuery queryCondition = Query.Or(
                Query<CardPendingTaskEntity>.Matches(x => x.Mac, new BsonRegularExpression(pattern, "i")),
                Query<CardPendingTaskEntity>.Matches(x => x.Method, new BsonRegularExpression(pattern, "i")),
                Query<CardPendingTaskEntity>.Matches(x => x.CreateTime, new BsonRegularExpression(pattern, "i"))
            );

            MongoCursor<CardPendingTaskEntity> result = _repository.Collection
                .Find(Query.And(Query.EQ("OwnerId", userId), queryCondition))
                .SetSortOrder(sortBy).SetLimit(100).SetSkip(skip);
            // Uses the same filter without skip or limit, to report the total number of matches.
            MongoCursor<CardPendingTaskEntity> tempResult = _repository.Collection
                .Find(Query.And(Query.EQ("OwnerId", userId), queryCondition));
            // Stays 0 whenever null is returned.
            count = 0;

            if (result != null && result.Count() > 0)
            {
                count = tempResult.Count();
                List<CardPendingTaskEntity> pendingTaskList = result.ToList();
				Bind(pendingTaskList);
                return pendingTaskList;
            }
            else
            {
                return null;
            }
        }

		/// <summary>
		/// Uses the same paging and sorting as SearchPendingTasks, but lists every task owned by
		/// userId with no text filter.
		/// </summary>
		public List<CardPendingTaskEntity> GetPendingTasks(string userId, int page, string order, string orderType, out long count)
		{
			int skip = page * 100;
			IMongoSortBy sortBy = SortBy.Descending("CreateTime");
			if (order != null && order.Trim().Length > 0)
			{
				if (orderType == "desc")
					sortBy = SortBy.Descending(order);
				else
					sortBy = SortBy.Ascending(order);
			}

			MongoCursor<CardPendingTaskEntity> result = _repository.Collection
				.Find(Query.EQ("OwnerId", userId))
				.SetSortOrder(sortBy).SetLimit(100).SetSkip(skip);
			MongoCursor<CardPendingTaskEntity> tempResult = _repository.Collection
				.Find(Query.EQ("OwnerId", userId));
			count = 0;

			if (result != null && result.Count() > 0)
			{
				count = tempResult.Count();
				List<CardPendingTaskEntity> pendingTaskList = result.ToList();
			    Bind(pendingTaskList);
				return pendingTaskList;
			}
			else
			{
				return null;
			}
		}

        /// <summary>
        /// Every id is parsed into an ObjectId before the query runs, so one bad id throws before
        /// anything is removed. All documents matching any of the ids are then removed in a single
        /// call.
        /// </summary>
        public void DeleteCardPendingTasks(List<string> ids)
        {
            List<ObjectId> idList = new List<ObjectId>();             
            foreach (string id in ids)
            {
                idList.Add(new ObjectId(id));
            }
            IMongoQuery queryExp = Query<CardPendingTaskEntity>.In(x => x.Id, idList);
            _repository.Collection.Remove(queryExp);
        }


		/// <summary>
		/// Sends the whole list in one InsertBatch call instead of one save per task.
		/// </summary>
		public void AddCardPendingTasks(List<CardPendingTaskEntity> cardPendingTaskList)
		{
			_repository.Collection.InsertBatch(cardPendingTaskList);
		}

		/// <summary>
		/// 用于数据表中没有的一些字段值的计算
		/// </summary>
		/// <param name="pendingTaskList"></param>
		private void Bind(List<CardPendingTaskEntity> pendingTaskList)
		{
			// A null or empty list has nothing to enrich.
			if (pendingTaskList == null || pendingTaskList.Count == 0) return;

			DeviceUtils devUtil = new DeviceUtils();

			devUtil.BindPendingTaskDeviceInfo(pendingTaskList);
		}

    }
}
