// Stands in for the legacy driver's MongoServer and MongoDatabase: a server URL and a database
// name only choose the folder (see Store.cs) that holds the collection files.
using System;
using System.IO;

namespace MongoDB.Driver
{
    public class MongoServer
    {
        private readonly string _folder;

        private MongoServer(string folder)
        {
            _folder = folder;
        }

        /// <summary>The server at url, e.g. "mongodb://127.0.0.1:27017"; nothing is contacted.</summary>
        public static MongoServer Create(string url)
        {
            if (string.IsNullOrEmpty(url)) throw new ArgumentNullException("url");
            StandIn.Init();
            return new MongoServer(Path.Combine(Store.Root, Store.Safe(url)));
        }

        public MongoDatabase GetDatabase(string databaseName)
        {
            return new MongoDatabase(Path.Combine(_folder, Store.Safe(databaseName)));
        }
    }

    public class MongoDatabase
    {
        private readonly string _folder;

        internal MongoDatabase(string folder)
        {
            _folder = folder;
        }

        public MongoCollection<TDefaultDocument> GetCollection<TDefaultDocument>(string collectionName)
        {
            return new MongoCollection<TDefaultDocument>(Store.For(_folder, collectionName));
        }
    }
}
