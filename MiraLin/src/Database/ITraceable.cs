/*
 * Declares a lookup of trace records of type T by date and mac strings.
 */
using System.Collections.Generic;

using MongoDB.Driver;
using MiraLin.Entity;

namespace Database
{
    public interface ITraceable<T> where T : MongoEntity
    {
        List<T> GetDeviceTraceRecord(string date, string mac);
    }
}
