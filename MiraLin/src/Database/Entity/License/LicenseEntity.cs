/*
 * Stores and reads license documents in the MongoDB collection named by
 * LicenseEntity.CollectionName, through a repository that LicenseProxy builds when it is
 * constructed. Lookups by id turn hex id strings into ObjectId values and match them with one $in
 * query. Lookups by owner or by name return only the first matching document. SearchLicenses pages
 * results 100 at a time and reports the total number of matches separately. The read methods
 * return null rather than an empty list when nothing matches, so callers must check for null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MiraLin.Entity;
using MiraLin.Data;

using MongoDB.Driver;
using MongoDB.Driver.Builders;
using MongoDB.Bson;

namespace Database.Entity.License
{
    public class LicenseProxy
    {
        private MongoRepository<LicenseEntity> _repository = null;

        public LicenseProxy()
        {
            // Each proxy creates its own repository bound to the "licenses" collection.
            _repository = new MongoRepository<LicenseEntity>(LicenseEntity.CollectionName);
        }
        public void AddLicense(LicenseEntity license)
        {
            this._repository.Insert(license);
        }
        public void UpdateLicense(LicenseEntity license)
        {
            this._repository.Save(license);
        }
        public void DeleteLicenses(List<string> ids)
        {
            // A null list is ignored. An empty list builds an $in with no values, which matches no
            // document.
            if (ids == null) return;
            List<ObjectId> objIds = new List<ObjectId>();
            foreach (string id in ids)
            {
                // The ObjectId constructor throws on a string that is not a valid 24-digit hex id,
                // so one bad id ends the call before anything is removed.
                objIds.Add(new ObjectId(id));
            }
            IMongoQuery deleteQuery = Query<LicenseEntity>.In(x => x.Id, objIds);
            this._repository.Collection.Remove(deleteQuery);
        }

        public LicenseEntity GetLicenseById(string ownerId)
        {
            // The argument is matched against the stored OwnerId field, not the document Id. Null
            // or empty input returns null without running a query.
            if (ownerId == null || ownerId == string.Empty) return null;

            var license = this._repository.Find(Query.EQ("OwnerId", ownerId)).SetLimit(1);
            if (license != null && license.Count() > 0)
                return license.FirstOrDefault();

            return null;
        }

        public List<LicenseEntity> GetLicenseByIds(string[] ids)
        {
            // Returns null, not an empty list, both for null or empty input and when no document
            // matches.
            if (ids == null || ids.Count() == 0) return null;

            List<ObjectId> objIds = new List<ObjectId>();
            foreach (string id in ids)
            {
                objIds.Add(new ObjectId(id));
            }
            var licenses = this._repository.Collection.Find(Query<LicenseEntity>.In(x => x.Id, objIds));
            if (licenses != null && licenses.Count() > 0)
                return licenses.ToList();

            return null;
        }

        public LicenseEntity GetLicenseByName(string customName)
        {
            if (customName == null || customName == string.Empty) return null;

            var licenses = this._repository.Find(Query.EQ("CustomName", customName)).SetLimit(1);
            if (licenses != null && licenses.Count() > 0)
                return licenses.FirstOrDefault();

            return null;
        }

        /// <summary>
        /// page is zero-based: page 0 skips nothing, and page 3 skips 300 documents and returns up
        /// to the next 100. count receives the total number of matches, whatever the page.
        /// </summary>
        public List<LicenseEntity> SearchLicenses(int page, string condition, string order, string orderType, out long count)
        {
            count = 0L;

            MongoCursor<LicenseEntity> licenses = null;
            int skip = page * 100;
            // The default order is by the CreateTime string, newest first. A non-blank order names
            // the field to sort on. The sort is descending only when orderType is exactly "desc",
            // and ascending otherwise, including for null or "DESC".
            IMongoSortBy sort = SortBy.Descending("CreateTime");
            if (order != null && order.Trim().Length > 0)
            {
                if (orderType == "desc")
                    sort = SortBy.Descending(order);
                else
                    sort = SortBy.Ascending(order);
            }
            MongoCursor<LicenseEntity> resCursor = null;
            if (condition != null && condition != string.Empty)
            {
                licenses = this._repository.Find(this.GetSearchQuery(condition)).SetSortOrder(sort).SetLimit(100).SetSkip(skip);
                // A second, unpaged cursor over the same filter gives the total used for count.
                // When nothing is found, the method returns null and count stays 0.
                resCursor = this._repository.Find(this.GetSearchQuery(condition));
            }
            else
            {
                licenses = this._repository.Collection.FindAll().SetSortOrder(sort).SetLimit(100).SetSkip(skip);
                resCursor = this._repository.Collection.FindAll();
            }
            if (licenses != null && licenses.Count() > 0)
            {
                count = resCursor.Count();
                List<LicenseEntity> list = licenses.ToList();
                return list;
            }
            return null;
        }

        public List<LicenseEntity> GetAllLicenses()
        {
            var licenses = this._repository.Collection.FindAll();
            if (licenses != null && licenses.Count() > 0)
            {
                List<LicenseEntity> list = licenses.ToList();
                return list;
            }
            return null;
        }

        /// <summary>
        ///  find full text search key ro CreateTime, CustomName, Description
        /// </summary>
        /// <param name="condition"></param>
        /// <returns></returns>
        private IMongoQuery GetSearchQuery(string condition)
        {
            // The condition is used as a case-insensitive regular expression pattern, so "lab"
            // matches a license whose CustomName is "Main LAB". Characters such as '.' or '*' keep
            // their regex meaning.
            return Query.Or(Query<LicenseEntity>.Matches(x => x.CreateTime, new BsonRegularExpression(condition, "i")),
                            Query<LicenseEntity>.Matches(x => x.CustomName, new BsonRegularExpression(condition, "i")),
                            Query<LicenseEntity>.Matches(x => x.Description, new BsonRegularExpression(condition, "i")));
        }
    }

    public class LicenseEntity : MongoEntity
    {
        public static string CollectionName = "licenses";

        public string CustomName { get; set; }
        public string Description { get; set; }
        public string CreateTime { get; set; }

        public string IdString
        {
            get
            {
                // String form of the document Id, which DeleteLicenses and GetLicenseByIds parse
                // back into an ObjectId.
                return this.Id.ToString();
            }
        }
       
    }
}
