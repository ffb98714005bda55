/*
 * Wraps one MongoClient and its database handle, and hands out collection wrappers that are
 * created once per name and then reused. Connect must run before GetCollection, because
 * GetCollection reads db, which only Connect sets.
 */
using MongoDB.Bson;
using MongoDB.Bson.IO;
using MongoDB.Driver;
using MongoDB.Driver.Core.Configuration;
using System.Collections.Generic;

namespace SQLServer2MongoDb.Database
{
    /// <summary>
    /// This class has a function that operates DB .
    /// </summary>
    public class MongoDb
    {
        public MongoClient dbClient;

        public IMongoDatabase db { get; private set; }

        /// <summary>
        /// collection table for performance
        /// </summary>
        private Dictionary<string, MongoDbCollection> _dbCollectionDict = new Dictionary<string, MongoDbCollection>();

        /// <summary>
        /// Lookups and inserts on _dbCollectionDict run one at a time, so callers asking for the
        /// same name at once get one shared MongoDbCollection.
        /// </summary>
        private readonly object _collectionLock = new object();

        public MongoDb()
        {
            // Replaces the driver's process-wide default chunk pool on every construction, with at
            // most 16 pooled chunks of 64 KB each, affecting every client in the process.
            MongoDB.Bson.IO.BsonChunkPool.Default = new BsonChunkPool(16, 1024 * 64);
        }

        /// <summary>
        /// Connect Mongo DB
        /// </summary>
        /// <param name="connectionString"></param>
        /// <param name="dbName"></param>
        public void Connect(string connectionString, string dbName)
        {
            MongoClientSettings dbSettings = MongoClientSettings.FromConnectionString(connectionString);
            // The ClusterConfigurator has to be set on the settings before the MongoClient is
            // built, because the client reads its settings when it is constructed.
            dbSettings.ClusterConfigurator = MongoPoolMonitor.Configure;
            dbClient = new MongoClient(dbSettings);
            db = dbClient.GetDatabase(dbName);
        }

        /// <summary>
        /// Get document form DB
        /// </summary>
        /// <param name="collectionName"></param>
        /// <returns></returns>
        public MongoDbCollection GetCollection(string collectionName)
        {
            lock (_collectionLock)
            {
                if (_dbCollectionDict.ContainsKey(collectionName))
                {
                    return _dbCollectionDict[collectionName];
                }

                var collection = db.GetCollection<BsonDocument>(collectionName);
                MongoDbCollection mongoDbCollection =
                    new MongoDbCollection(this, collection, collectionName);
                _dbCollectionDict.Add(collectionName, mongoDbCollection);
                return mongoDbCollection;
            }
        }

        /// <summary>
        /// close
        /// </summary>
        public void Close()
        {
        }

        public void CloseForce()
        {
        }
    }
}
