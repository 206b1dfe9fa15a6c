/*
 * Holds shared paging limits and helpers that read MongoDB cursors, turning an empty cursor or a
 * read failure into a null or default result.
 */
using MiraLin.Entity;
using MongoDB.Driver;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MiraLin.Utils
{
    public class GlobalUtils
    {
        public const int PAGE_ENTITIES = 100;

        /// <summary>
        /// 当需要获取一个范围数据时使用，管理界面列表等，该常量表示默认最大返回集合的数量
        /// </summary>
        public const int DEF_ENTITIES = 2000;

        /// <summary>
        /// Count() runs a separate count before the fetch. A null or empty cursor, or any exception
        /// while reading, gives null rather than an empty list, so callers must check for null.
        /// </summary>
        public static List<T> CursorToList<T>(MongoCursor<T> cursor) where T : MongoEntity
        {
            if (cursor != null && cursor.Count() > 0)
            {
                try
                {
                    return cursor.ToList<T>();
                }
                catch
                {
                }
            }
            return null;
        }

        public static T CursorFirst<T>(MongoCursor<T> cursor) where T : MongoEntity
        {
            if (cursor != null && cursor.Count() > 0)
            {
                try
                {
                    return cursor.FirstOrDefault();
                }
                catch
                {
                }
            }
            return default(T);
        }
    }
}
