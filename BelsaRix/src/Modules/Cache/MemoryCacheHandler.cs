/*
 * Wraps the process-wide MemoryCache.Default with typed reads, writes that expire a set number of
 * minutes later, existence checks and removal. Every instance shares the same store, so entries
 * are visible to all handlers and to any other code using MemoryCache.Default.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Caching;


namespace BelsaRix.Modules.Cache
{
    public class MemoryCacheHandler
    {
        public MemoryCache Cache
        {
            get
            {
                return MemoryCache.Default;
            }
        }

        /// <summary>
        /// 根据Key获取data
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="key"></param>
        public virtual T Get<T>(string key)
        {
            // A missing key yields null: casting it to a reference type gives null, but casting it
            // to a non-nullable value type throws.
            return (T)Cache[key];
        }

        /// <summary>
        /// 设置data到缓存。
        /// </summary>
        /// <param name="key"></param>
        /// <param name="data"></param>
        /// <param name="cacheTime">过期时间.以分钟为单位</param>
        public virtual void Set(string key, object data, int cacheTime)
        {
            if (data == null)
                return;
            var policy = new CacheItemPolicy();
            // Expiry is absolute: with cacheTime 30 the entry expires 30 minutes after Set,
            // however often it is read.
            policy.AbsoluteExpiration = DateTime.Now + TimeSpan.FromMinutes(cacheTime);
            // Add keeps an existing entry under the same key, so the new data and expiry are
            // ignored until that key is removed.
            Cache.Add(new CacheItem(key, data), policy);
        }

        /// <summary>
        /// 判断是否存在key的缓存
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public virtual bool IsSet(string key)
        {
            return (Cache.Contains(key));
        }

        /// <summary>
        /// 移除指定key的缓存
        /// </summary>
        /// <param name="key"></param>
        public virtual void Remove(string key)
        {
            Cache.Remove(key);
        }

        /// <summary>
        /// 清除所上的缓存
        /// </summary>
        public virtual void Clear()
        {
            foreach (var item in Cache)
            {
                this.Remove(item.Key);
            }
        }

        /// <summary>
        /// 释放
        /// </summary>
        public virtual void Dispose()
        {

        }
    }
}
