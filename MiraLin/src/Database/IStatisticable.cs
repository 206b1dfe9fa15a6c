/*
 * Declares a count of statistic data kept for one owner id.
 */
using MiraLin.Entity;
using MongoDB.Driver;
using MongoDB.Bson;

namespace Database
{
    //数据库统计的一些接口
    public interface IStatisticable
    {
        long CountStatisticData(string ownerId);
    }

}
