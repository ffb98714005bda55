/*
 * Wraps one MongoDB collection of untyped BsonDocument records with the reads, writes and filter
 * building used to move rows into MongoDB. Filters arrive as dictionaries whose keys can carry
 * marker prefixes that pick a comparison, a whole-day or time-of-day range, or an OR join, and
 * each builder folds the entries into one driver filter seeded by the first entry enumerated. Raw
 * JSON text is sorted into either an aggregation pipeline or a find filter, and a read that fails
 * on text decoding is rerun over raw BSON, dropping documents that cannot be converted. Long reads
 * can be run alongside a watcher that polls a query service, so a service that stops running ends
 * the wait with an empty list. Batch inserts and bulk upserts write failures to the query view
 * model's log instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using MongoDB.Bson;
using MongoDB.Bson.IO;
using MongoDB.Bson.Serialization;
using MongoDB.Bson.Serialization.IdGenerators;
using MongoDB.Bson.Serialization.Options;
using MongoDB.Driver;
using SQLServer2MongoDb.ViewModels;
using SQLServer2MongoDb.Services;
using SQLServer2MongoDb.Util;

namespace SQLServer2MongoDb.Database
{
    /// <summary>
    /// Each instance holds one collection handle and its owning MongoDb object, both set once in
    /// the constructor; queries and writes go through that single handle.
    /// </summary>
    public class MongoDbCollection
    {
        public IMongoCollection<BsonDocument> collection { get; private set; }
        public MongoDb db { get; private set; }
        public MongoDbCollection(MongoDb db, IMongoCollection<BsonDocument> collection, string collectionName)
        {
            this.db = db;
            this.collection = collection;
        }
        /// <summary>
        /// A value of -1 for offset or limit means "not given", so the four branches cover each
        /// combination; for example offset 20 and limit 10 skips the first 20 matches and returns
        /// at most the next 10. The match-everything lambda filter applies no condition.
        /// </summary>
        public List<BsonDocument> GetAll (int offset = -1, int limit = -1)
        {
            if(offset != -1 && limit != -1)
            {
                return collection.Find(_ => true).Skip(offset).Limit(limit).ToList();
            }
            if(offset != -1 && limit == -1)
            {
                return collection.Find(_ => true).Skip(offset).ToList();
            }
            if(offset == -1 && limit != -1)
            {
                return collection.Find(_ => true).Limit(limit).ToList();
            }
            return collection.Find(_ => true).ToList();
        }

        /// <summary>
        /// Builds an AND of equality tests, one per dictionary entry, by taking the first
        /// enumerated entry as the seed filter and then adding the rest. An empty dictionary leaves
        /// the placeholder pair in place, so the method returns null rather than an empty list.
        /// </summary>
        public List<BsonDocument> Find( Dictionary<string, object> queryFilter)
        {
            var builder = Builders<BsonDocument>.Filter;
            var curr_filter = new KeyValuePair<string, object>("", "");
            foreach (KeyValuePair<string, object> kvPair in queryFilter)
            {
                curr_filter = kvPair;
                break;
            }
            if (curr_filter.Key == "") { 
                return null;
            }
            var filter = builder.Eq(curr_filter.Key, curr_filter.Value);
            foreach (KeyValuePair<string, object> kvPair in queryFilter)
            {
                // The seed entry is already in the filter; skipping it by key avoids adding the
                // same test twice. Dictionary keys are unique, so exactly one entry is skipped.
                if (kvPair.Key == curr_filter.Key)
                {
                    continue;
                }
                filter &= builder.Eq(kvPair.Key, kvPair.Value);
            }
            return collection.FindSync(filter).ToList();
        }

        /// <summary>
        /// Runs a find that returns only the listed fields and ANDs together one test per filter
        /// entry. A key's prefix picks the operator and is cut off to give the field name:
        /// "_lt__3", "_gt__3" and "_ne__3" are six characters long and "_lte__3" and "_gte__3"
        /// seven, so "_gte__3age" with value 18 becomes age &gt;= 18. Keys without a prefix become
        /// equality tests.
        /// </summary>
        private List<BsonDocument> HandlerFind(Dictionary<string, object> queryFilter, List<string>selectFields)
        {
            var projectionString = "{";
            foreach (var item in selectFields)
            {
                // Each field is included with value 1; for fields "name" and "age" the text grows
                // to "{'name': 1, 'age': 1, " before the trailing separator is trimmed.
                projectionString += string.Format("'{0}': 1, ", item);
            }
            // Removes the trailing ", ". With no selected fields the lone "{" is kept, so the
            // projection is empty.
            if (selectFields.Count > 0) projectionString = projectionString.Substring(0, projectionString.Length - 2);
            // The projection is passed as JSON text and parsed by the driver into the projection
            // document.
            var fieldOption = new FindOptions<BsonDocument>()
            {
                Projection = projectionString + "}"
            };
            // With no filter entries the find matches every document but still applies the
            // projection.
            if (queryFilter.Count > 0)
            {
                var builder = Builders<BsonDocument>.Filter;
                var curr_filter = new KeyValuePair<string, object>("", "");
                foreach (KeyValuePair<string, object> kvPair in queryFilter)
                {
                    curr_filter = kvPair;
                    break;
                }
                FilterDefinition<BsonDocument> filter;
                // The shorter "_lt__3" test cannot catch "_lte__3" keys because their fourth
                // characters differ, and the same holds for "_gt__3" and "_gte__3", so the order
                // of these checks does not change the result.
                if (curr_filter.Key.StartsWith("_lt__3"))
                {
                    filter = builder.Lt(curr_filter.Key.Substring(6), curr_filter.Value);
                } else if (curr_filter.Key.StartsWith("_gt__3"))
                {
                    filter = builder.Gt(curr_filter.Key.Substring(6), curr_filter.Value);
                }
                else if (curr_filter.Key.StartsWith("_lte__3"))
                {
                    filter = builder.Lte(curr_filter.Key.Substring(7), curr_filter.Value);
                }
                else if (curr_filter.Key.StartsWith("_gte__3"))
                {
                    filter = builder.Gte(curr_filter.Key.Substring(7), curr_filter.Value);
                }
                else if (curr_filter.Key.StartsWith("_ne__3"))
                {
                    filter = builder.Ne(curr_filter.Key.Substring(6), curr_filter.Value);
                }
                else {
                    filter = builder.Eq(curr_filter.Key, curr_filter.Value);
                }

                // Same prefix handling as for the seed, applied to every remaining entry and
                // joined with AND.
                foreach (KeyValuePair<string, object> kvPair in queryFilter)
                {
                    if (kvPair.Key == curr_filter.Key)
                    {
                        continue;
                    }
                    if (kvPair.Key.StartsWith("_lt__3"))
                    {
                        filter &= builder.Lt(kvPair.Key.Substring(6), kvPair.Value);
                    }
                    else if (kvPair.Key.StartsWith("_gt__3"))
                    {
                        filter &= builder.Gt(kvPair.Key.Substring(6), kvPair.Value);
                    }
                    else if (kvPair.Key.StartsWith("_lte__3"))
                    {
                        filter &= builder.Lte(kvPair.Key.Substring(7), kvPair.Value);
                    }
                    else if (kvPair.Key.StartsWith("_gte__3"))
                    {
                        filter &= builder.Gte(kvPair.Key.Substring(7), kvPair.Value);
                    }
                    else if (kvPair.Key.StartsWith("_ne__3"))
                    {
                        filter &= builder.Ne(kvPair.Key.Substring(6), kvPair.Value);
                    }
                    else {
                        filter &= builder.Eq(kvPair.Key, kvPair.Value);
                    }
                }
                return collection.FindSync(filter, fieldOption).ToList();
            } else {
                return collection.FindSync(_ => true, fieldOption).ToList();
            }
        }

        /// <summary>
        /// With no query service the find runs directly on the calling thread. Otherwise the find
        /// and a watcher that polls the service run as two thread-pool tasks, and the caller blocks
        /// until either one finishes.
        /// </summary>
        public List<BsonDocument> Find( QueryServiceInfomation queryService,  Dictionary<string, object> queryFilter,List<string> selectFields)
        {
            if(queryService == null)
            {
                return HandlerFind(queryFilter, selectFields);
            }
            var cts = new CancellationTokenSource();

            var fetchTask = Task.Run(() =>
            {
                return HandlerFind(queryFilter, selectFields);
            });

            var runningTask = Task.Run(() =>
            {
                return HandleQueryServiceRunning(queryService, cts.Token);
            });
            // WhenAny yields whichever task completed first. If the fetch wins, the watcher is
            // cancelled and stops at its next 100 ms check; if the watcher wins because the
            // service stopped running, its empty list is returned and the fetch keeps running with
            // its result unused.
            var result = Task.WhenAny<List<BsonDocument>>(fetchTask, runningTask).Result;
            if(result == fetchTask)
            {
                cts.Cancel();
            }
            // Result rethrows a failure of the winning task wrapped in an AggregateException.
            return result.Result;
            
        }

        /// <summary>
        /// FirstOrDefault returns null when no document matches.
        /// </summary>
        public BsonDocument FindOne(string key, object value)
        {
            var filter = Builders<BsonDocument>.Filter.Eq(key, value);
            var documents = collection.FindSync(filter).FirstOrDefault();
            return documents;
        }

        /// <summary>
        /// Returns the first document the server yields with no filter and no sort, or null when
        /// the collection is empty.
        /// </summary>
        public BsonDocument FindOne()
        {
            var documents = collection.FindSync(_ => true).FirstOrDefault();
            return documents;
        }

        /// <summary>
        /// Builds a filter from marker-prefixed keys and returns the first match or null. "cv__14_"
        /// on a DateTime value matches the whole day of that value, "cv__15_" matches times of day
        /// from the value's time up to 23:59:59, and "or__12_" joins an entry with OR instead of
        /// AND; other entries are equality tests. Each operator is folded onto the filter built so
        /// far, left to right, with no grouping beyond that order.
        /// </summary>
        public BsonDocument FindOne(Dictionary<string, object> queryFilter)
        {
            var builder = Builders<BsonDocument>.Filter;
            var curr_filter = new KeyValuePair<string, object>("", "");
            foreach (KeyValuePair<string, object> kvPair in queryFilter)
            {
                curr_filter = kvPair;
                break;
            }
            if (curr_filter.Key == "")
            {
                return null;
            }
            FilterDefinition<BsonDocument> filter = null;
            string curr_filter_key = curr_filter.Key;
            // A day range runs from midnight of the value's date to one second before the next
            // midnight, so a value at 14:30 gives midnight to 23:59:59 of that same day. The
            // marker is removed by cutting the first seven characters, so it must lead the key.
            if (curr_filter.Key.StartsWith("cv__14_") && curr_filter.Value != null && curr_filter.Value is DateTime)
            {
                filter = builder.Gte(curr_filter.Key.Substring(7), ((DateTime)curr_filter.Value).Date);
                filter = filter & builder.Lte(curr_filter.Key.Substring(7), ((DateTime)curr_filter.Value).Date.AddDays(1).AddSeconds(-1));
                // The seed's bare field name is remembered so the loop below can skip entries on
                // that field.
                curr_filter_key = curr_filter.Key.Substring(7);
            }
            else if (curr_filter.Key.StartsWith("cv__15_") && curr_filter.Value != null && curr_filter.Value is DateTime)
            {
                // The time range compares the stored field with TimeSpan values, so a value at
                // 14:30 matches field times from 14:30:00 to 23:59:59.
                filter = builder.Gte(curr_filter.Key.Substring(7), ((DateTime)curr_filter.Value).TimeOfDay);
                filter &= builder.Lte(curr_filter.Key.Substring(7), new TimeSpan(23, 59, 59));
                curr_filter_key = curr_filter.Key.Substring(7);
            }
            else
            {
                // Without a DateTime value a "cv__" key is not stripped and is compared for
                // equality exactly as written.
                filter = builder.Eq(curr_filter.Key, curr_filter.Value);
            }
            // Markers combine in the order date or time marker first, then "or__12_"; for example
            // "cv__14_or__12_shipped" becomes originalKey "or__12_shipped" and key "shipped".
            foreach (KeyValuePair<string, object> kvPair in queryFilter)
            {
                string originalKey = kvPair.Key;
                bool is_cvd = originalKey.Contains("cv__14_");
                bool is_cvt = originalKey.Contains("cv__15_");

                if (is_cvd) originalKey = originalKey.Substring(7);
                if (is_cvt) originalKey = originalKey.Substring(7);

                string key = originalKey.StartsWith("or__12_") ? originalKey.Substring(7) : originalKey;

                // An entry that resolves to the same field name as the seed is skipped, so a
                // second condition on that field is not added.
                if (key == curr_filter_key) continue;

                // When a marked entry's value is not a DateTime it falls through to the equality
                // branches below, using the name with the marker already stripped.
                if (is_cvd && kvPair.Value != null && kvPair.Value is DateTime)
                {
                    if (originalKey.StartsWith("or__12_"))
                    {
                        // An "or__12_" day range is added as previous OR (lower bound AND upper
                        // bound), so the upper bound applies only to this alternative.
                        filter = filter | (builder.Gte(key, ((DateTime)kvPair.Value).Date)
                            & builder.Lte(key, ((DateTime)kvPair.Value).Date.AddDays(1).AddSeconds(-1)));
                    }
                    else
                    {
                        // Without the OR marker both day bounds are ANDed onto the filter built so
                        // far.
                        filter = filter & builder.Gte(key, ((DateTime)kvPair.Value).Date);
                        filter = filter & builder.Lte(key, ((DateTime)kvPair.Value).Date.AddDays(1).AddSeconds(-1));
                    }
                }
                else if (is_cvt && kvPair.Value != null && kvPair.Value is DateTime)
                {
                    if (originalKey.StartsWith("or__12_"))
                    {
                        // Here the lower bound is ORed onto the filter so far and the upper bound
                        // is then ANDed onto the whole result, giving (previous OR field >= time)
                        // AND field <= 23:59:59.
                        filter = filter | builder.Gte(key, ((DateTime)kvPair.Value).TimeOfDay);
                        filter &= builder.Lte(key, new TimeSpan(23, 59, 59));
                    }
                    else
                    {
                        filter = filter & builder.Gte(key, ((DateTime)kvPair.Value).TimeOfDay);
                        filter &= builder.Lte(key, new TimeSpan(23, 59, 59));
                    }
                }
                else if (originalKey.StartsWith("or__12_"))
                {
                    // A plain "or__12_" entry ORs an equality test onto everything built so far;
                    // with entries a=1, then or__12_b=2, then c=3 the result is ((a=1 OR b=2) AND
                    // c=3).
                    filter |= builder.Eq(key, kvPair.Value);
                }
                else
                {
                    filter &= builder.Eq(key, kvPair.Value);
                }
            }
            var documents = collection.FindSync(filter).FirstOrDefault();
            return documents;
        }

        /// <summary>
        /// Uses the same marker rules and left-to-right folding as FindOne(Dictionary) but returns
        /// every match; an empty dictionary gives null.
        /// </summary>
        public List<BsonDocument> FindAll(Dictionary<string, object> queryFilter)
        {
            var builder = Builders<BsonDocument>.Filter;
            var curr_filter = new KeyValuePair<string, object>("", "");
            foreach (KeyValuePair<string, object> kvPair in queryFilter)
            {
                curr_filter = kvPair;
                break;
            }
            if (curr_filter.Key == "")
            {
                return null;
            }
            FilterDefinition<BsonDocument> filter = null;
            string curr_filter_key = curr_filter.Key;
            if (curr_filter.Key.StartsWith("cv__14_") && curr_filter.Value != null && curr_filter.Value is DateTime)
            {
                curr_filter_key = curr_filter.Key.Substring(7);
                filter = builder.Gte(curr_filter.Key.Substring(7), ((DateTime)curr_filter.Value).Date);
                filter = filter & builder.Lte(curr_filter.Key.Substring(7), ((DateTime)curr_filter.Value).Date.AddDays(1).AddSeconds(-1));
            }
            else if (curr_filter.Key.StartsWith("cv__15_") && curr_filter.Value != null && curr_filter.Value is DateTime)
            {
                curr_filter_key = curr_filter.Key.Substring(7);
                filter = builder.Gte(curr_filter.Key.Substring(7), ((DateTime)curr_filter.Value).TimeOfDay);
                filter &= builder.Lte(curr_filter.Key.Substring(7), new TimeSpan(23, 59, 59));
            }
            else
            {
                filter = builder.Eq(curr_filter.Key, curr_filter.Value);
            }
            foreach (KeyValuePair<string, object> kvPair in queryFilter)
            {
                string originalKey = kvPair.Key;
                bool is_cvd = originalKey.Contains("cv__14_");
                bool is_cvt = originalKey.Contains("cv__15_");

                if (is_cvd) originalKey = originalKey.Substring(7);
                if (is_cvt) originalKey = originalKey.Substring(7);

                string key = originalKey.StartsWith("or__12_") ? originalKey.Substring(7) : originalKey;

                if (key == curr_filter_key) continue;

                if (is_cvd && kvPair.Value != null && kvPair.Value is DateTime)
                {
                    if (originalKey.StartsWith("or__12_"))
                    {
                        filter = filter | (builder.Gte(key, ((DateTime)kvPair.Value).Date)
                            & builder.Lte(key, ((DateTime)kvPair.Value).Date.AddDays(1).AddSeconds(-1)));
                    }
                    else
                    {
                        filter = filter & builder.Gte(key, ((DateTime)kvPair.Value).Date);
                        filter = filter & builder.Lte(key, ((DateTime)kvPair.Value).Date.AddDays(1).AddSeconds(-1));
                    }
                }
                else if (is_cvt && kvPair.Value != null && kvPair.Value is DateTime)
                {
                    if (originalKey.StartsWith("or__12_"))
                    {
                        filter = filter | builder.Gte(key, ((DateTime)kvPair.Value).TimeOfDay);
                        filter &= builder.Lte(key, new TimeSpan(23, 59, 59));
                    }
                    else
                    {
                        filter = filter & builder.Gte(key, ((DateTime)kvPair.Value).TimeOfDay);
                        filter &= builder.Lte(key, new TimeSpan(23, 59, 59));
                    }
                }
                else if (originalKey.StartsWith("or__12_"))
                {
                    filter |= builder.Eq(key, kvPair.Value);
                }
                else
                {
                    filter &= builder.Eq(key, kvPair.Value);
                }
            }
            // All matching documents are read into memory in one list.
            return collection.FindSync(filter).ToList();
        }

        /// <summary>
        /// Joins one equality test per entry with OR, seeded by the first entry, and returns the
        /// first document matching any of them; an empty dictionary gives null. Keys are used as
        /// written, with no marker handling.
        /// </summary>
        public BsonDocument FindOrOne(Dictionary<string, object> queryFilter)
        {
            var builder = Builders<BsonDocument>.Filter;
            var curr_filter = new KeyValuePair<string, object>("", "");
            foreach (KeyValuePair<string, object> kvPair in queryFilter)
            {
                curr_filter = kvPair;
                break;
            }
            if (curr_filter.Key == "")
            {
                return null;
            }
            FilterDefinition<BsonDocument> filter = builder.Eq(curr_filter.Key, curr_filter.Value);
            foreach (KeyValuePair<string, object> kvPair in queryFilter)
            {
                if (kvPair.Key == curr_filter.Key)
                {
                    continue;
                }
                filter |= builder.Eq(kvPair.Key, kvPair.Value);
            }
            var documents = collection.FindSync(filter).FirstOrDefault();
            return documents;
        }



        /// <summary>
        /// Inserts the document as given; the driver adds an _id to the document when it has none.
        /// </summary>
        public void InsertOne(BsonDocument document)
        {
            collection.InsertOne(document);
        }

        /// <summary>
        /// Turns each top-level element of the document into a $set on the document with this _id,
        /// leaving out _id, created_at and __v so those stored values are kept. A null document
        /// returns null without touching the database.
        /// </summary>
        public UpdateResult UpdateOne(ObjectId id, BsonDocument document)
        {
            if (document != null)
            {
                var filter = Builders<BsonDocument>.Filter.Eq("_id", id);
                UpdateDefinition<BsonDocument> update = null;
                foreach (BsonElement el in document)
                {
                    if (el.Name != "_id" && el.Name != "created_at" && el.Name != "__v")
                    {
                        if (update == null)
                        {
                            // The first field starts the update from the builder; later fields
                            // chain further Set calls onto it.
                            update = Builders<BsonDocument>.Update.Set(el.Name, el.Value);
                        }
                        else
                        {
                            update = update.Set(el.Name, el.Value);
                        }
                    }
                }
                return collection.UpdateOne(filter, update);
            }
            return null;
        }

        /// <summary>
        /// Same $set construction as UpdateOne, applied with UpdateMany to every document whose _id
        /// is in the list; an empty list matches nothing.
        /// </summary>
        public UpdateResult UpdateMulti(List<ObjectId> idList, BsonDocument document)
        {
            if (document != null)
            {
                var filter = Builders<BsonDocument>.Filter.In("_id", idList);
                UpdateDefinition<BsonDocument> update = null;
                foreach (BsonElement el in document)
                {
                    if (el.Name != "_id" && el.Name != "created_at" && el.Name != "__v")
                    {
                        if (update == null)
                        {
                            update = Builders<BsonDocument>.Update.Set(el.Name, el.Value);
                        }
                        else
                        {
                            update = update.Set(el.Name, el.Value);
                        }
                    }
                }
                return collection.UpdateMany(filter, update);
            }
            return null;
        }

        public DeleteResult DeleteOne(ObjectId id)
        {
            var filter = Builders<BsonDocument>.Filter.Eq("_id", id);
            return collection.DeleteOne(filter);
        }

        /// <summary>
        /// Inserts a batch unordered, so the server still attempts the remaining documents after
        /// one fails, for example on a duplicate _id. Failures are logged to the query, preferring
        /// the inner exception's message, and are not rethrown.
        /// </summary>
        public void InsertMultipleSync(List<BsonDocument> batch, QueryViewModel query)
        {
            try
            {
                // An empty batch returns before any call to the server.
                if (batch.Count == 0) return;

                collection.InsertMany(batch, new InsertManyOptions { IsOrdered = false });
                // After a successful insert each document is emptied in place, so any list the
                // caller still holds now contains empty documents; after a failure this loop is
                // not reached and the documents are not cleared.
                foreach (var doc in batch)
                {
                    doc.Clear();
                }
            }
            catch (Exception ex)
            {
                if(ex.InnerException != null)
                {
                    query.AddLog(LogItem.Error(ex.InnerException.Message));
                } else
                {
                    query.AddLog(LogItem.Error(ex.Message));
                }
            }
        }

        /// <summary>
        /// Builds one update model for a row: the filter comes from queryFilter with the same
        /// marker rules as FindOne(Dictionary), and the update is assembled from the row's column
        /// settings. Problems are reported by setting IsError and ErrorMsg on rowInfo and returning
        /// null, so callers check for null before adding the model to a bulk write.
        /// </summary>
        public UpdateOneModel<BsonDocument> CreateUpdateOnModel(QueryServiceInfomation.RowInfo rowInfo,Dictionary<string, object> queryFilter, QueryViewModel query)
        {
            var builder = Builders<BsonDocument>.Filter;
            var curr_filter = new KeyValuePair<string, object>("", "");
            foreach (KeyValuePair<string, object> kvPair in queryFilter)
            {
                curr_filter = kvPair;
                break;
            }
            // An empty filter dictionary marks the row as an error instead of producing a
            // filterless update.
            if (curr_filter.Key == "")
            {
                rowInfo.IsError = true;
                rowInfo.ErrorMsg = "Key name is empty";
                return null;
            }
            FilterDefinition<BsonDocument> filter = null;
            string curr_filter_key = curr_filter.Key;
            if (curr_filter.Key.StartsWith("cv__14_") && curr_filter.Value != null && curr_filter.Value is DateTime)
            {
                filter = builder.Gte(curr_filter.Key.Substring(7), ((DateTime)curr_filter.Value).Date);
                filter = filter & builder.Lte(curr_filter.Key.Substring(7), ((DateTime)curr_filter.Value).Date.AddDays(1).AddSeconds(-1));
                curr_filter_key = curr_filter.Key.Substring(7);
            }
            else if (curr_filter.Key.StartsWith("cv__15_") && curr_filter.Value != null && curr_filter.Value is DateTime)
            {
                filter = builder.Gte(curr_filter.Key.Substring(7), ((DateTime)curr_filter.Value).TimeOfDay);
                filter &= builder.Lte(curr_filter.Key.Substring(7), new TimeSpan(23, 59, 59));
                curr_filter_key = curr_filter.Key.Substring(7);
            }
            else
            {
                filter = builder.Eq(curr_filter.Key, curr_filter.Value);
            }
            foreach (KeyValuePair<string, object> kvPair in queryFilter)
            {
                string originalKey = kvPair.Key;
                bool is_cvd = originalKey.Contains("cv__14_");
                bool is_cvt = originalKey.Contains("cv__15_");

                if (is_cvd) originalKey = originalKey.Substring(7);
                if (is_cvt) originalKey = originalKey.Substring(7);

                string key = originalKey.StartsWith("or__12_") ? originalKey.Substring(7) : originalKey;

                if (key == curr_filter_key) continue;

                if (is_cvd && kvPair.Value != null && kvPair.Value is DateTime)
                {
                    if (originalKey.StartsWith("or__12_"))
                    {
                        filter = filter | (builder.Gte(key, ((DateTime)kvPair.Value).Date)
                            & builder.Lte(key, ((DateTime)kvPair.Value).Date.AddDays(1).AddSeconds(-1)));
                    }
                    else
                    {
                        filter = filter & builder.Gte(key, ((DateTime)kvPair.Value).Date);
                        filter = filter & builder.Lte(key, ((DateTime)kvPair.Value).Date.AddDays(1).AddSeconds(-1));
                    }
                }
                else if (is_cvt && kvPair.Value != null && kvPair.Value is DateTime)
                {
                    if (originalKey.StartsWith("or__12_"))
                    {
                        filter = filter | builder.Gte(key, ((DateTime)kvPair.Value).TimeOfDay);
                        filter &= builder.Lte(key, new TimeSpan(23, 59, 59));
                    }
                    else
                    {
                        filter = filter & builder.Gte(key, ((DateTime)kvPair.Value).TimeOfDay);
                        filter &= builder.Lte(key, new TimeSpan(23, 59, 59));
                    }
                }
                else if (originalKey.StartsWith("or__12_"))
                {
                    filter |= builder.Eq(key, kvPair.Value);
                }
                else
                {
                    filter &= builder.Eq(key, kvPair.Value);
                }
            }
            // updateDefsName tracks every field already given an operator, so a field gets either
            // $set or $setOnInsert, never both; MongoDB rejects an update that names the same path
            // under two operators.
            var update = Builders<BsonDocument>.Update;
            var updateDefs = new List<UpdateDefinition<BsonDocument>>();
            var updateDefsName = new List<string>();
            if (rowInfo.HasUpdateField)
            {
                foreach (var colObj in rowInfo.ColumnDatas)
                {
                    // Only columns that are selected, marked for update and not mapped to _id take
                    // part, and a column is skipped when both its new and old values are null.
                    if (colObj.D.IsChecked && colObj.D.IsUpdateChecked && colObj.D.SelectedFieldItemText != "_id")
                    {
                        if (colObj.MongoDataValue != null || colObj.OldMongoDataValue != null)
                        {
                            // In update-if-null mode a field is written only when the stored value
                            // was null and the new one is non-null with non-empty text, so an
                            // existing value is not overwritten.
                            if (colObj.D.IsUpdateIfNullChecked)
                            {
                                if (colObj.OldMongoDataValue == null && colObj.MongoDataValue != null && colObj.MongoDataValue.ToString() != "")
                                {
                                    updateDefs.Add(update.Set(colObj.D.SelectedFieldItemText, BsonValue.Create(colObj.MongoDataValue)));
                                    updateDefsName.Add(colObj.D.SelectedFieldItemText);
                                }
                            }
                            else
                            {
                                // Without that mode the new value is set as is, which writes a
                                // null over a non-null stored value when the new value is null.
                                updateDefs.Add(update.Set(colObj.D.SelectedFieldItemText, BsonValue.Create(colObj.MongoDataValue)));
                                updateDefsName.Add(colObj.D.SelectedFieldItemText);
                            }
                        }
                    }
                }
                // When the row asks for it, the configured deleted flag is set back to false
                // unless a column already sets that field.
                if (rowInfo.IsNeedUpdateDelted && updateDefsName.Contains(query.Query.DataIntegrity.DeletedField) == false)
                {
                    updateDefs.Add(update.Set(query.Query.DataIntegrity.DeletedField, false));
                    updateDefsName.Add(query.Query.DataIntegrity.DeletedField);
                }
                // updated_at gets the current UTC time only when at least one field is being set
                // and timestamps are enabled, so a row with nothing to change gets no lone
                // timestamp.
                if (updateDefsName.Count > 0 && (query.InsertAndUpdateInfo.EnableTimestamp == true && updateDefsName.Contains("updated_at") == false))
                {
                    updateDefsName.Add("updated_at");
                    updateDefs.Add(update.Set("updated_at", DateTime.UtcNow));
                }
            }
            // Insert columns use $setOnInsert, which only takes effect when the upsert creates a
            // new document; a field already given a $set is left to that operator.
            if (rowInfo.HasInsertField)
            {
                foreach (var colObj in rowInfo.ColumnDatas)
                {
                    if (colObj.D.IsChecked && colObj.D.IsInsertChecked)
                    {
                        // A required insert column with a null value stops the scan and marks the
                        // row as failed.
                        if (colObj.D.IsInsertNotNullChecked && colObj.MongoDataValue == null)
                        {
                            rowInfo.IsError = true;
                            rowInfo.ErrorMsg = "Field " + colObj.D.SelectedFieldItemText + " is required";
                            break;
                        }
                        else if (!updateDefsName.Contains(colObj.D.SelectedFieldItemText))
                        {
                            updateDefs.Add(update.SetOnInsert(colObj.D.SelectedFieldItemText, BsonValue.Create(colObj.MongoDataValue)));
                            updateDefsName.Add(colObj.D.SelectedFieldItemText);
                        }
                    }
                }
                if (rowInfo.IsError)
                {
                    return null;
                }
                else if (updateDefsName.Count > 0 && query.InsertAndUpdateInfo.EnableTimestamp)
                {
                    if (updateDefsName.Contains("created_at") == false)
                    {
                        updateDefs.Add(update.SetOnInsert("created_at", DateTime.UtcNow));
                        updateDefsName.Add("created_at");
                    }
                    if (updateDefsName.Contains("updated_at") == false)
                    {
                        updateDefs.Add(update.SetOnInsert("updated_at", DateTime.UtcNow));
                        updateDefsName.Add("updated_at");
                    }
                }
            }
            // A row that produced no operator at all is marked as an error.
            if (updateDefsName.Count == 0)
            {
                rowInfo.IsError = true;
                rowInfo.ErrorMsg = "No data to save";
            }
            if (rowInfo.IsError)
            {
                return null;
            }
            // Upsert is enabled only for rows with insert fields, so a row with only update fields
            // changes the first existing match and never creates a document.
            return new UpdateOneModel<BsonDocument>(filter, update.Combine(updateDefs))
            {
                IsUpsert = rowInfo.HasInsertField
            };
        }

        /// <summary>
        /// Sends all prepared models in one bulk write with default options; an exception is logged
        /// to the query, preferring the inner message, and not rethrown, so the log is the only
        /// sign of failure to the caller.
        /// </summary>
        public void SaveMultiple(List<UpdateOneModel<BsonDocument>> ops,QueryViewModel query)
        {
            try
            {
                collection.BulkWrite(ops);
            } catch (Exception ex)
            {
                if (ex.InnerException != null)
                {
                    query.AddLog(LogItem.Error(ex.InnerException.Message));
                }
                else
                {
                    query.AddLog(LogItem.Error(ex.Message));
                }
            }
        }


        /// <summary>
        /// Decides from the text whether the JSON is an aggregation pipeline or a find filter and
        /// returns a List&lt;BsonDocument&gt; or a BsonDocument to match, with isAggrate telling
        /// the caller which cast to use.
        /// </summary>
        private object ConvertJsonToBsonDocument(string json, string sortKey, out bool isAggrate)
        {

            isAggrate = false;
            // 1. Check if it's an Aggregation (contains known aggregation operators)            
            if (json.Contains("$match") || json.Contains("$limit") || json.Contains("$lookup") ||
                json.Contains("$unwind") || json.Contains("$addFields") || json.Contains("$project") || json.Contains("$group"))
            {
                // The test is a plain substring search of the whole text, so any of these operator
                // names anywhere, even inside a value, selects the pipeline path.
                isAggrate = true;
                var pipeline = new List<BsonDocument>();
                // A JSON array is read as a list of stages and any element that is not a document
                // is left out; a single object becomes a one-stage pipeline.
                if (json.StartsWith("["))
                {
                    var bsonArray = BsonSerializer.Deserialize<BsonArray>(json);
                    foreach (var stage in bsonArray)
                    {
                        if (stage.IsBsonDocument)
                        {
                            pipeline.Add(stage.AsBsonDocument);
                        }
                    }
                }
                else
                {
                    pipeline.Add(BsonDocument.Parse(json));
                }
                // An ascending $sort on sortKey is appended as the last stage unless the text
                // already contains "$sort".
                if (sortKey != null && !json.Contains("$sort"))
                {
                    pipeline.Add(new BsonDocument("$sort", new BsonDocument(sortKey, 1)));
                }
                    return pipeline;
            }

            // 2. Check if it's our new wrapped FindAll format (Array containing multiple conditions)
            if (json.StartsWith("["))
            {
                // Array elements are merged into one filter document; Merge keeps a name already
                // present, so [{a:1},{a:2,b:3}] becomes {a:1,b:3} and the distinct conditions are
                // in effect ANDed.
                using (var bsonReader = new JsonReader(json))
                {
                    var bsonArray = BsonSerializer.Deserialize<BsonArray>(bsonReader);
                    BsonDocument combined = new BsonDocument();
                    foreach (BsonDocument item in bsonArray)
                    {
                        combined = combined.Merge(item);
                    }
                    return combined;
                }
            }

            // 3. Fallback to standard single filter document
            return BsonDocument.Parse(json);
        }

        /// <summary>
        /// Runs a JSON-defined query: blank text returns the whole collection, a pipeline is run
        /// with disk use allowed, and a filter is run as a find, each sorted ascending on sortKey
        /// when one is given.
        /// </summary>
        private List<BsonDocument> HandleFindAll(string json, string sortKey = null)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(json))
                {
                    if(sortKey != null)
                    {
                        var sort = Builders<BsonDocument>.Sort.Ascending(sortKey);
                        return collection.FindSync(new BsonDocument(), new FindOptions<BsonDocument> { Sort = sort }).ToList();
                    }
                    return collection.FindSync(new BsonDocument()).ToList();
                }

                object processed = ConvertJsonToBsonDocument(json, sortKey, out bool isAggrate);

                if (isAggrate)
                {
                    // AllowDiskUse lets memory-heavy stages such as $group or $sort spill to
                    // temporary files on the server instead of failing at the memory limit.
                    return collection.Aggregate((PipelineDefinition<BsonDocument, BsonDocument>)(processed as List<BsonDocument>), new AggregateOptions { AllowDiskUse = true }).ToList();
                }
                else
                {
                    FilterDefinition<BsonDocument> filter = (BsonDocument)processed;
                    if(sortKey != null)
                    {
                        var sort = Builders<BsonDocument>.Sort.Ascending(sortKey);
                        return collection.FindSync(filter, new FindOptions<BsonDocument> { Sort = sort }).ToList();
                    }
                    else
                    {
                        return collection.FindSync(filter).ToList();
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors whose text mentions Unicode or UTF8 rerun the whole query through the raw
                // reader; every other error is rethrown unchanged.
                if (ex.ToString().Contains("Unicode") || ex.ToString().Contains("UTF8"))
                {
                    return HandleFindAllSafe(json, sortKey);
                }
                throw;
            }
        }

        /// <summary>
        /// Reads the documents through a raw BSON collection, skipping documents that cannot be converted
        /// </summary>
        private List<BsonDocument> HandleFindAllSafe(string json, string sortKey = null)
        {
            // The same query runs against RawBsonDocument, which defers decoding, and each
            // document is converted by writing it to JSON and parsing it back; a document that
            // fails that round trip is written to the console and left out, so the list can be
            // shorter than the number of matches.
            var results = new List<BsonDocument>();
            
            // Get raw BSON collection
            var rawCollection = collection.Database.GetCollection<RawBsonDocument>(collection.CollectionNamespace.CollectionName);
            
            object processed = null;
            bool isAggrate = false;
            
            // Blank text leaves processed null and isAggrate false, so the find path below matches
            // every document.
            if (!string.IsNullOrWhiteSpace(json))
            {
                processed = ConvertJsonToBsonDocument(json, sortKey, out isAggrate);
            }
            
            if (isAggrate)
            {
                // Each stage is copied into a new BsonDocument before building the raw-typed
                // pipeline.
                var pipeline = PipelineDefinition<RawBsonDocument, RawBsonDocument>.Create(
                    (processed as List<BsonDocument>).Select(stage => new BsonDocument(stage)));                
                var aggregateOptions = new AggregateOptions { AllowDiskUse = true };
                
                using (var cursor = rawCollection.Aggregate(pipeline, aggregateOptions))
                {
                    while (cursor.MoveNext())
                    {
                        foreach (var rawDoc in cursor.Current)
                        {
                            try
                            {
                                results.Add(BsonDocument.Parse(rawDoc.ToJson()));
                            }
                            catch
                            {
                                // Skip only truly malformed documents
                                System.Console.WriteLine("Skip corrupted document");
                            }
                        }
                    }
                }
            }
            else
            {
                // The filter starts as an empty document, which matches everything, and is
                // replaced by the parsed filter when there is one.
                FilterDefinition<RawBsonDocument> filter = new BsonDocument();
                if (processed != null)
                {
                    filter = (BsonDocument)processed;
                }                
                var findOptions = new FindOptions<RawBsonDocument>();
                if (sortKey != null)
                {
                    findOptions.Sort = Builders<RawBsonDocument>.Sort.Ascending(sortKey);
                }
                
                // Batches are read one at a time from the cursor, which is disposed when the loop
                // ends.
                using (var cursor = rawCollection.FindSync(filter, findOptions))
                {
                    while (cursor.MoveNext())
                    {
                        foreach (var rawDoc in cursor.Current)
                        {
                            try
                            {
                                results.Add(BsonDocument.Parse(rawDoc.ToJson()));
                            }
                            catch
                            {
                                // Skip only truly malformed documents
                                System.Console.WriteLine("Skip corrupted document: " + rawDoc["_id"]?.ToString());
                            }
                        }
                    }
                }
            }
            
            // All surviving documents are held in memory and returned together.
            return results;
        }

        /// <summary>
        /// Same pattern as the filtered Find: with a service, the JSON query and the service
        /// watcher run side by side and whichever finishes first supplies the result; without one
        /// the query runs directly. The calling thread blocks until then.
        /// </summary>
        public List<BsonDocument> FindAll(QueryServiceInfomation queryService, string json, string sortKey = null)
        {

            if (queryService == null)
            {
                return HandleFindAll(json, sortKey);
            }
            var cts = new CancellationTokenSource();

            var fetchTask = Task.Run(() =>
            {
                return HandleFindAll(json,sortKey);
            });

            var runningTask = Task.Run(() =>
            {
                return HandleQueryServiceRunning(queryService,cts.Token);
            });
            var result = Task.WhenAny<List<BsonDocument>>(fetchTask, runningTask).Result;
            if (result == fetchTask)
            {
                cts.Cancel();
            }
            return result.Result;
        }

        /// <summary>
        /// Polls every 100 ms, checking for cancellation after each sleep, until the service's
        /// IsRunning is no longer true. Both exits return a new empty list, so when this task
        /// finishes first the caller gets no documents. The first check comes only after the first
        /// sleep, so even an already stopped service takes about 100 ms to end the wait.
        /// </summary>
        private List<BsonDocument> HandleQueryServiceRunning(QueryServiceInfomation queryService, CancellationToken token)
        {
            do
            {
                Thread.Sleep(100);
                if (token.IsCancellationRequested)
                {
                    return new List<BsonDocument>();
                }
            } while (queryService.IsRunning == true);
            return new List<BsonDocument>();
        }
    }
}
