#region

using System;
using System.Collections.Generic;
using System.Linq;
using MiraLin.Data;
using MongoDB.Bson;
using MongoDB.Driver;
using MongoDB.Driver.Builders;

#endregion

namespace MiraLin.Entity.Token
{
    /// <summary>
    /// Token access against the single shared collection; unlike the other proxies it has no owner
    /// scope.
    /// </summary>
    public class TokenProxy
    {
        /// <summary>
        ///   the token entity repository.
        /// </summary>
        private MongoRepository<TokenEntity> _repository = null;

        /// <summary>
        ///   Initializes a new instance of the <see cref="TokenProxy" />
        ///   class.
        /// </summary>
        public TokenProxy()
        {
            _repository = new MongoRepository<TokenEntity>(TokenEntity.CollectionName);
        }

        /// <summary>
        ///   Add token entities.
        /// </summary>
        /// <param name="tokenList"> Token Entity list. </param>
        public void AddTokens(List<TokenEntity> tokenList)
        {
            // Skips the driver call for empty input, which batch insert would reject.
            if (tokenList == null || tokenList.Count == 0) return;
            _repository.Collection.InsertBatch(tokenList);     
        }

        /// <summary>
        ///   Get Token Entity by id.
        /// </summary>
        /// <param name="id"> ObjectID. </param>
        /// <returns>Token Entity</returns>
        public TokenEntity GetTokenById(string id)
        {
            if (id == null || id.Trim().Length == 0) return null;
            // Whitespace is rejected above, but a non-hex id still throws here.
            IMongoQuery query = Query<TokenEntity>.EQ(x => x.Id, new ObjectId(id));
            var tokens = _repository.Find(query);
            if (tokens != null && tokens.Count() > 0)
            {
                var tokenList = tokens.ToList();
                return tokenList[0];
            }
            return null;
        }

        /// <summary>
        ///   Remove token entities by ids.
        /// </summary>
        /// <param name="ids"> ObjectId list. </param>
        public void RemoveTokens(List<string> ids)
        {
            // No-op for null or empty input so an empty In query is never sent.
            if (ids == null || ids.Count == 0) return;
            List<ObjectId> bids = new List<ObjectId>();
            foreach(var id in ids) { bids.Add(new ObjectId(id)); }
            IMongoQuery query = Query<TokenEntity>.In(x => x.Id, bids);
            _repository.Collection.Remove(query);
        }
    }
}
