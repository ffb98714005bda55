/*
 * Wraps one MongoDB collection with a typed handle and a BsonDocument handle, both opened under
 * the same collection name, and turns dictionaries of field/value pairs or JSON text into driver
 * filters, projections, pipelines and update definitions. Read helpers walk the dictionary in its
 * enumeration order and fold each entry into one filter; key prefixes select comparison operators,
 * whole-day or time-of-day ranges, or OR instead of AND joining. Two read entry points can race
 * the query against a task that polls an external service's IsRunning flag. Writes cover single
 * inserts, id-based updates, an unordered batch insert and a per-row upsert bulk write that logs
 * its failures through the query view model.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MongoDB.Driver;
using System.Linq.Expressions;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using SQLServer2MongoDb.Services;
using SQLServer2MongoDb.ViewModels;
using SQLServer2MongoDb.Util;

namespace SQLServer2MongoDb.Database
{
    /// <summary>
    /// Read and write calls on this class block until the driver call returns, except
    /// InsertMultiple, which returns to its caller at its first await.
    /// </summary>
    public class MongoDbCollection<T>
    {
        /// <summary>
        /// Typed handle that the filtering, update and delete methods use, supplied by the caller.
        /// </summary>
        public IMongoCollection<T> collection { get; private set; }
        /// <summary>
        /// Untyped handle used by InsertMultiple and SaveMultiple, so rows built as BsonDocument
        /// can be written whatever T is.
        /// </summary>
        public IMongoCollection<BsonDocument> collectionBson { get; private set; }
        public MongoDb db { get; private set; }

        public MongoDbCollection(MongoDb db, IMongoCollection<T> collection, string collectionName)
        {
            this.db = db;
            this.collection = collection;
            // The BsonDocument handle is fetched by collectionName. It reaches the same data as
            // the typed handle only if the caller passes the name that handle was opened with.
            this.collectionBson = db.db.GetCollection<BsonDocument>(collectionName);
        }

        /// <summary>
        /// -1 is the "not set" value for both arguments, and each of the four combinations gets its
        /// own query. For example, offset 20 with limit 10 skips 20 documents and returns the next
        /// 10, while offset -1 with limit 10 returns the first 10.
        /// </summary>
        public List<T> GetAll(int offset = -1, int limit = -1)
        {
            if (offset != -1 && limit != -1)
            {
                return collection.Find(_ => true).Skip(offset).Limit(limit).ToList();
            }
            if (offset != -1 && limit == -1)
            {
                return collection.Find(_ => true).Skip(offset).ToList();
            }
            if (offset == -1 && limit != -1)
            {
                return collection.Find(_ => true).Limit(limit).ToList();
            }
            return collection.Find(_ => true).ToList();
        }

        /// <summary>
        /// Combines every entry as field == value with AND. The dictionary's first entry seeds the
        /// filter and each later entry is ANDed on. An empty dictionary returns null, not an empty
        /// list.
        /// </summary>
        public List<T> Find(Dictionary<string, object> queryFilter)
        {
            var filter = Builders<T>.Filter;
            KeyValuePair<string, object> kv = new KeyValuePair<string, object>("", "");
            foreach (var kvp in queryFilter)
            {
                kv = kvp;
                break;
            }
            // No filter
            if (kv.Key == "")
            {
                return null;
            }
            var filterDefinition = filter.Eq(kv.Key, kv.Value);
            // The seed entry is found again in this loop and skipped by key, so it is not ANDed on
            // a second time.
            foreach (var kvp in queryFilter)
            {
                if (kvp.Key == kv.Key)
                {
                    continue;
                }
                filterDefinition = filterDefinition & filter.Eq(kvp.Key, kvp.Value);
            }
            return collection.FindSync(filterDefinition).ToList();
        }

        /// <summary>
        /// Builds an inclusion projection from selectFields and a filter from queryFilter. Keys may
        /// start with _lt__3, _gt__3 or _ne__3, which are six characters long, or with _lte__3 or
        /// _gte__3, which are seven. The prefix is cut off before the operator is applied, so
        /// "_gte__3price" becomes Gte("price", value). Keys without a prefix become Eq, and all
        /// parts are ANDed in dictionary order.
        /// </summary>
        private List<T> HandlerFind(Dictionary<string, object> queryFilter, List<string> selectFields) 
        {
            var projectionJson = "{";
            foreach (var selectField in selectFields)
            {
                // Each field is written as 'name': 1 followed by a comma, so ["name","age"] gives
                // "{'name': 1, 'age': 1, ". The next line trims the trailing comma and space, and
                // the closing brace is added below.
                projectionJson = projectionJson + $"'{selectField}': 1, ";
            }
            // With no selected fields the lone "{" is kept, so the projection is empty.
            if (selectFields.Count > 0) projectionJson = projectionJson.Substring(0, projectionJson.Length - 2);
            FindOptions<T> options = new FindOptions<T>();
            // The JSON string is converted implicitly to a projection definition, so a field name
            // containing quotes or braces changes the JSON that is parsed.
            options.Projection = projectionJson + "}";
            // An empty filter dictionary skips filter building and returns every document, still
            // with the projection applied.
            if (queryFilter.Count > 0)
            {
                var filter = Builders<T>.Filter;
                KeyValuePair<string, object> kv = new KeyValuePair<string, object>("", "");
                foreach (var kvp in queryFilter)
                {
                    kv = kvp;
                    break;
                }
                FilterDefinition<T> filterDefinition = null;
                // The prefix tests run in this order. "_lt__3" is not a prefix of "_lte__3", so
                // keys of the longer form still reach their own branch.
                if (kv.Key.StartsWith("_lt__3"))
                {
                    filterDefinition = filter.Lt(kv.Key.Substring(6), kv.Value); 
                }
                else if (kv.Key.StartsWith("_gt__3"))
                {
                    filterDefinition = filter.Gt(kv.Key.Substring(6), kv.Value);
                }
                else if (kv.Key.StartsWith("_lte__3"))
                {
                    filterDefinition = filter.Lte(kv.Key.Substring(7), kv.Value);
                }
                else if (kv.Key.StartsWith("_gte__3"))
                {
                    filterDefinition = filter.Gte(kv.Key.Substring(7), kv.Value);
                }
                else if (kv.Key.StartsWith("_ne__3"))
                {
                    filterDefinition = filter.Ne(kv.Key.Substring(6), kv.Value);
                }
                else 
                {
                    filterDefinition = filter.Eq(kv.Key, kv.Value);
                }
                // Later entries repeat the prefix tests of the first entry. Only the entry whose
                // key equals the seed key is skipped.
                foreach (var kvp in queryFilter)
                {
                    if (kvp.Key == kv.Key)
                    {
                        continue;
                    }
                    if (kvp.Key.StartsWith("_lt__3"))
                    {
                        filterDefinition = filterDefinition & filter.Lt(kvp.Key.Substring(6), kvp.Value);
                    }
                    else if (kvp.Key.StartsWith("_gt__3"))
                    {
                        filterDefinition = filterDefinition & filter.Gt(kvp.Key.Substring(6), kvp.Value);
                    }
                    else if (kvp.Key.StartsWith("_lte__3"))
                    {
                        filterDefinition = filterDefinition & filter.Lte(kvp.Key.Substring(7), kvp.Value);
                    }
                    else if (kvp.Key.StartsWith("_gte__3"))
                    {
                        filterDefinition = filterDefinition & filter.Gte(kvp.Key.Substring(7), kvp.Value);
                    }
                    else if (kvp.Key.StartsWith("_ne__3"))
                    {
                        filterDefinition = filterDefinition & filter.Ne(kvp.Key.Substring(6), kvp.Value);
                    }
                    else
                    {
                        filterDefinition = filterDefinition & filter.Eq(kvp.Key, kvp.Value);
                    }
                }
                // FindSync runs the query synchronously, and ToList reads the whole cursor into
                // memory.
                return collection.FindSync(filterDefinition, options).ToList();
            }
            else 
            {
                return collection.FindSync(_ => true, options).ToList();
            }
        }

        /// <summary>
        /// Tìm sử dụng Select Fields để select nhiều fields
        /// </summary>
        public List<T> Find(QueryServiceInfomation queryService, Dictionary<string, object> queryFilter, List<string> selectFields)
        {
            // With no service to watch, the query runs directly on the calling thread, and no
            // polling task is started.
            if (queryService == null)
            {
                return HandlerFind(queryFilter, selectFields);
            }
            // The token tells the polling task to stop once the query has finished first.
            var cts = new System.Threading.CancellationTokenSource();
            var t1 = Task.Run(() =>
            {
                return HandlerFind(queryFilter, selectFields);
            });
            var t2 = Task.Run(() => 
            {
                return HandleQueryServiceRunning(queryService, cts.Token);
            });
            // Blocks the caller until either the query or the poller completes. If the service
            // stops running first, the poller's task wins and the query keeps running in the
            // background with its result dropped.
            var firstDone = Task.WhenAny(t1, t2).Result;
            // Cancelling only after the query wins stops the poller from sleeping on until the
            // service's IsRunning flag clears.
            if (firstDone == t1)
            {
                cts.Cancel();
            }
            // The caller gets the query's rows, or the poller's empty list if the poller finished
            // first. An exception thrown by the winning task comes out here as an
            // AggregateException.
            return firstDone.Result;
        }

        /// <summary>
        /// Plain equality on a single field, returning the first match or default(T) when nothing
        /// matches.
        /// </summary>
        public T FindOne(string key, object value)
        {
            var filterDefinition = Builders<T>.Filter.Eq(key, value);
            return collection.FindSync(filterDefinition).FirstOrDefault();
        }

        /// <summary>
        /// Returns whichever document the server yields first for an empty filter, with no sort
        /// applied, or default(T) for an empty collection.
        /// </summary>
        public T FindOne()
        {
            return collection.FindSync(e => true).FirstOrDefault();
        }

        /// <summary>
        /// Builds the same prefix-driven filter as FindAll and returns only the first match. An
        /// empty dictionary returns default(T).
        /// </summary>
        public T FindOne(Dictionary<string, object> queryFilter)
        {
            var filter = Builders<T>.Filter;
            KeyValuePair<string, object> kv = new KeyValuePair<string, object>("", "");
            foreach (var kvp in queryFilter)
            {
                kv = kvp;
                break;
            }
            // No filter
            if (kv.Key == "")
            {
                return default(T);
            }
            FilterDefinition<T> filterDefinition = null;
            string firstKeyName = kv.Key;
            // A first key starting with cv__14_ and holding a DateTime becomes a whole-day range
            // on the field after the seven-character prefix. If the value is not a DateTime, the
            // full key, prefix included, is compared with Eq.
            if (kv.Key.StartsWith("cv__14_") && kv.Value != null && kv.Value is DateTime)
            {
                // Date drops the time part, and the upper bound is the next midnight minus one
                // second. A value at 14:20 therefore matches from 00:00:00 to 23:59:59 of that
                // same day.
                filterDefinition = filter.Gte(kv.Key.Substring(7), ((DateTime)kv.Value).Date);
                filterDefinition = filterDefinition & filter.Lte(kv.Key.Substring(7), ((DateTime)kv.Value).Date.AddDays(1).AddSeconds(-1));
                firstKeyName = kv.Key.Substring(7);
            }
            else if (kv.Key.StartsWith("cv__15_") && kv.Value != null && kv.Value is DateTime)
            {
                // For cv__15_ the value's TimeOfDay is the lower bound and 23:59:59 the upper
                // bound. A value at 08:30 matches field times from 08:30:00 through 23:59:59.
                filterDefinition = filter.Gte(kv.Key.Substring(7), ((DateTime)kv.Value).TimeOfDay);
                filterDefinition = filterDefinition & filter.Lte(kv.Key.Substring(7), new TimeSpan(23, 59, 59));
                firstKeyName = kv.Key.Substring(7);
            }
            else
            {
                filterDefinition = filter.Eq(kv.Key, kv.Value);
            }
            // Each key loses a cv__14_ or cv__15_ prefix first, then an or__12_ prefix. A combined
            // key therefore has to be written as "cv__14_or__12_field", in that order.
            foreach (var kvp in queryFilter)
            {
                string tmpKey = kvp.Key;
                bool isCurrentView = tmpKey.Contains("cv__14_");
                bool isCurrentViewTime = tmpKey.Contains("cv__15_");
                if (isCurrentView)
                {
                    tmpKey = tmpKey.Substring(7);
                }
                if (isCurrentViewTime)
                {
                    tmpKey = tmpKey.Substring(7);
                }
                string kKey = tmpKey.StartsWith("or__12_") ? tmpKey.Substring(7) : tmpKey;
                // Any later key whose stripped name equals the first key's field is skipped, not
                // only the first entry itself. So a field can appear in the filter just once.
                if (kKey == firstKeyName)
                {
                    continue;
                }
                if (isCurrentView && kvp.Value != null && kvp.Value is DateTime)
                {
                    // Operators group left to right in dictionary order. Here the result is (all
                    // earlier tests) OR (lower bound AND upper bound). Reordering the entries
                    // changes which documents match.
                    if (tmpKey.StartsWith("or__12_"))
                    {
                        filterDefinition = filterDefinition | (filter.Gte(kKey, ((DateTime)kvp.Value).Date) & filter.Lte(kKey, ((DateTime)kvp.Value).Date.AddDays(1).AddSeconds(-1)));
                    }
                    else 
                    {
                        filterDefinition = filterDefinition & filter.Gte(kKey, ((DateTime)kvp.Value).Date);
                        filterDefinition = filterDefinition & filter.Lte(kKey, ((DateTime)kvp.Value).Date.AddDays(1).AddSeconds(-1));
                    }
                }
                else if (isCurrentViewTime && kvp.Value != null && kvp.Value is DateTime)
                {
                    if (tmpKey.StartsWith("or__12_"))
                    {
                        // Unlike the date-range case, the upper bound here is ANDed onto the whole
                        // accumulated filter. It therefore also limits every earlier OR
                        // alternative.
                        filterDefinition = filterDefinition | filter.Gte(kKey, ((DateTime)kvp.Value).TimeOfDay);
                        filterDefinition = filterDefinition & filter.Lte(kKey, new TimeSpan(23, 59, 59));
                    }
                    else 
                    {
                        filterDefinition = filterDefinition & filter.Gte(kKey, ((DateTime)kvp.Value).TimeOfDay);
                        filterDefinition = filterDefinition & filter.Lte(kKey, new TimeSpan(23, 59, 59));
                    }
                }
                else if (tmpKey.StartsWith("or__12_"))
                {
                    // A bare or__12_ key adds an equality test as an alternative to everything
                    // built so far, not just to the previous entry.
                    filterDefinition = filterDefinition | filter.Eq(kKey, kvp.Value);
                }
                else
                {
                    filterDefinition = filterDefinition & filter.Eq(kKey, kvp.Value);
                }
            }
            return collection.FindSync(filterDefinition).FirstOrDefault();
        }
        /// <summary>
        /// Same filter building as FindOne(Dictionary), but it returns every match. An empty
        /// dictionary gives null rather than an empty list.
        /// </summary>
        public List<T> FindAll(Dictionary<string, object> queryFilter)
        {
            var filter = Builders<T>.Filter;
            KeyValuePair<string, object> kv = new KeyValuePair<string, object>("", "");
            foreach (var kvp in queryFilter)
            {
                kv = kvp;
                break;
            }
            // No filter
            if (kv.Key == "")
            {
                return null;
            }
            FilterDefinition<T> filterDefinition = null;
            string firstKeyName = kv.Key;
            if (kv.Key.StartsWith("cv__14_") && kv.Value != null && kv.Value is DateTime)
            {
                firstKeyName = kv.Key.Substring(7);
                filterDefinition = filter.Gte(kv.Key.Substring(7), ((DateTime)kv.Value).Date);
                filterDefinition = filterDefinition & filter.Lte(kv.Key.Substring(7), ((DateTime)kv.Value).Date.AddDays(1).AddSeconds(-1));
            }
            else if (kv.Key.StartsWith("cv__15_") && kv.Value != null && kv.Value is DateTime)
            {
                firstKeyName = kv.Key.Substring(7);
                filterDefinition = filter.Gte(kv.Key.Substring(7), ((DateTime)kv.Value).TimeOfDay);
                filterDefinition = filterDefinition & filter.Lte(kv.Key.Substring(7), new TimeSpan(23, 59, 59));
            }
            else
            {
                filterDefinition = filter.Eq(kv.Key, kv.Value);
            }
            foreach (var kvp in queryFilter)
            {
                string tmpKey = kvp.Key;
                bool isCurrentView = tmpKey.Contains("cv__14_");
                bool isCurrentViewTime = tmpKey.Contains("cv__15_");
                if (isCurrentView)
                {
                    tmpKey = tmpKey.Substring(7);
                }
                if (isCurrentViewTime)
                {
                    tmpKey = tmpKey.Substring(7);
                }
                string kKey = tmpKey.StartsWith("or__12_") ? tmpKey.Substring(7) : tmpKey;
                if (kKey == firstKeyName)
                {
                    continue;
                }
                if (isCurrentView && kvp.Value != null && kvp.Value is DateTime)
                {
                    if (tmpKey.StartsWith("or__12_"))
                    {
                        filterDefinition = filterDefinition | (filter.Gte(kKey, ((DateTime)kvp.Value).Date) & filter.Lte(kKey, ((DateTime)kvp.Value).Date.AddDays(1).AddSeconds(-1)));
                    }
                    else
                    {
                        filterDefinition = filterDefinition & filter.Gte(kKey, ((DateTime)kvp.Value).Date);
                        filterDefinition = filterDefinition & filter.Lte(kKey, ((DateTime)kvp.Value).Date.AddDays(1).AddSeconds(-1));
                    }
                }
                else if (isCurrentViewTime && kvp.Value != null && kvp.Value is DateTime)
                {
                    if (tmpKey.StartsWith("or__12_"))
                    {
                        filterDefinition = filterDefinition | filter.Gte(kKey, ((DateTime)kvp.Value).TimeOfDay);
                        filterDefinition = filterDefinition & filter.Lte(kKey, new TimeSpan(23, 59, 59));
                    }
                    else
                    {
                        filterDefinition = filterDefinition & filter.Gte(kKey, ((DateTime)kvp.Value).TimeOfDay);
                        filterDefinition = filterDefinition & filter.Lte(kKey, new TimeSpan(23, 59, 59));
                    }
                }
                else if (tmpKey.StartsWith("or__12_"))
                {
                    filterDefinition = filterDefinition | filter.Eq(kKey, kvp.Value);
                }
                else
                {
                    filterDefinition = filterDefinition & filter.Eq(kKey, kvp.Value);
                }
            }
            return collection.FindSync(filterDefinition).ToList();
        }

        /// <summary>
        /// Every entry is an equality test, and the tests are joined with OR, so a document
        /// matching any one pair qualifies. Only the first such document is returned, and an empty
        /// dictionary gives default(T).
        /// </summary>
        public T FindOrOne(Dictionary<string, object> queryFilter)
        {
            var filter = Builders<T>.Filter;
            KeyValuePair<string, object> kv = new KeyValuePair<string, object>("", "");
            foreach (var kvp in queryFilter)
            {
                kv = kvp;
                break;
            }
            // No filter
            if (kv.Key == "")
            {
                return default(T);
            }
            var filterDefinition = filter.Eq(kv.Key, kv.Value);
            foreach (var kvp in queryFilter)
            {
                if (kvp.Key == kv.Key)
                {
                    continue;
                }
                filterDefinition = filterDefinition | filter.Eq(kvp.Key, kvp.Value);
            }
            return collection.FindSync(filterDefinition).FirstOrDefault();
        }

        /// <summary>
        /// Writes the document through the typed handle. Any server error, such as a duplicate key,
        /// is thrown to the caller.
        /// </summary>
        public void InsertOne(T document)
        {
            collection.InsertOne(document);
        }

        /// <summary>
        /// Updates only when the passed object is a BsonDocument at runtime. For any other T the
        /// method returns null without touching the database.
        /// </summary>
        public UpdateResult UpdateOne(ObjectId id, T document)
        {
            if (document is BsonDocument)
            {
                var filter = Builders<T>.Filter.Eq("_id", id);
                UpdateDefinition<T> updateDefinition = null;
                foreach (var kvp in document as BsonDocument)
                {
                    // _id, created_at and __v are never overwritten. Every other top-level element
                    // becomes a $set on the document whose _id equals id.
                    if (kvp.Name == "_id" || kvp.Name == "created_at" || kvp.Name == "__v")
                    {
                        continue;
                    }
                    if (updateDefinition == null)
                    {
                        updateDefinition = Builders<T>.Update.Set(kvp.Name, kvp.Value);
                    }
                    else 
                    {
                        updateDefinition = updateDefinition.Set(kvp.Name, kvp.Value);
                    }
                }
                // The filter matches on _id, so at most one document changes. The returned
                // UpdateResult reports the matched and modified counts.
                return collection.UpdateOne(filter, updateDefinition);
            }
            return null;

        }

        /// <summary>
        /// Same field selection as UpdateOne, but the filter is an _id $in over idList, and every
        /// matching document receives the same $set values.
        /// </summary>
        public UpdateResult UpdateMulti(List<ObjectId> idList, T document)
        {
            if (document is BsonDocument)
            {
                var filter = Builders<T>.Filter.In("_id", idList);
                UpdateDefinition<T> updateDefinition = null;
                foreach (var kvp in document as BsonDocument)
                {
                    if (kvp.Name == "_id" || kvp.Name == "created_at" || kvp.Name == "__v")
                    {
                        continue;
                    }
                    if (updateDefinition == null)
                    {
                        updateDefinition = Builders<T>.Update.Set(kvp.Name, kvp.Value);
                    }
                    else
                    {
                        updateDefinition = updateDefinition.Set(kvp.Name, kvp.Value);
                    }
                }
                return collection.UpdateMany(filter, updateDefinition);
            }
            return null;
        }

        /// <summary>
        /// Deletes at most one document by _id. DeletedCount in the result is 0 when the id is
        /// absent.
        /// </summary>
        public DeleteResult DeleteOne(ObjectId id)
        {
            var filter = Builders<T>.Filter.Eq("_id", id);
            return collection.DeleteOne(filter);
        }

        /// <summary>
        /// The method is async void, so the caller cannot await it or see its exceptions. Failures
        /// are only reported through query.AddLog.
        /// </summary>
        public async void InsertMultiple(List<BsonDocument> batch, QueryViewModel query)
        {
            try
            {
                // An empty batch returns before any call to the server is made.
                if (batch.Count == 0)
                {
                    return;
                }
                // Because the insert is unordered, the server keeps inserting the remaining
                // documents after one fails, for example on a duplicate _id. The failure still
                // ends in the catch block below.
                await collectionBson.InsertManyAsync(batch, new InsertManyOptions { IsOrdered = false });
            }
            catch (Exception ex)
            {
                // When an inner exception exists, only its message is logged and the outer one is
                // dropped.
                if (ex.InnerException != null)
                {
                    query.AddLog(LogItem.Error(ex.InnerException.Message));
                    return;
                }
                query.AddLog(LogItem.Error(ex.Message));
            }
        }

        /// <summary>
        /// Each tuple pairs a row's settings with the filter dictionary that locates its target
        /// document. Rows that fail validation are marked on their RowInfo and left out of the
        /// write. All remaining rows go to the server as upserts in a single BulkWrite at the end.
        /// </summary>
        public void SaveMultiple(List<Tuple<QueryServiceInfomation.RowInfo, Dictionary<string, object>>> rows, QueryViewModel query)
        {
            // This list collects one upsert model for each row that passes validation. It is sent
            // in one call after the loop.
            List<UpdateOneModel<BsonDocument>> bulkUpdateList = new List<UpdateOneModel<BsonDocument>>();
            foreach(var rowItem in rows)
            {
                var queryFilter = rowItem.Item2;

                var filter = Builders<BsonDocument>.Filter;
                KeyValuePair<string, object> kv = new KeyValuePair<string, object>("", "");
                foreach (var kvp in queryFilter)
                {
                    kv = kvp;
                    break;
                }
                // No filter
                if (kv.Key == "")
                {
                    // An empty filter dictionary marks only this row as failed. The loop then
                    // moves on to the next row.
                    rowItem.Item1.IsError = true;
                    rowItem.Item1.ErrorMsg = "Key name is empty";
                    continue;
                }
                FilterDefinition<BsonDocument> filterDefinition = null;
                string firstKeyName = kv.Key;
                // Filter construction repeats FindAll's prefix rules exactly. A change to the key
                // grammar must be made in both places to keep reads and upserts matching the same
                // documents.
                if (kv.Key.StartsWith("cv__14_") && kv.Value != null && kv.Value is DateTime)
                {
                    filterDefinition = filter.Gte(kv.Key.Substring(7), ((DateTime)kv.Value).Date);
                    filterDefinition = filterDefinition & filter.Lte(kv.Key.Substring(7), ((DateTime)kv.Value).Date.AddDays(1).AddSeconds(-1));
                    firstKeyName = kv.Key.Substring(7);
                }
                else if (kv.Key.StartsWith("cv__15_") && kv.Value != null && kv.Value is DateTime)
                {
                    filterDefinition = filter.Gte(kv.Key.Substring(7), ((DateTime)kv.Value).TimeOfDay);
                    filterDefinition = filterDefinition & filter.Lte(kv.Key.Substring(7), new TimeSpan(23, 59, 59));
                    firstKeyName = kv.Key.Substring(7);
                }
                else
                {
                    filterDefinition = filter.Eq(kv.Key, kv.Value);
                }
                foreach (var kvp in queryFilter)
                {
                    string tmpKey = kvp.Key;
                    bool isCurrentView = tmpKey.Contains("cv__14_");
                    bool isCurrentViewTime = tmpKey.Contains("cv__15_");
                    if (isCurrentView)
                    {
                        tmpKey = tmpKey.Substring(7);
                    }
                    if (isCurrentViewTime)
                    {
                        tmpKey = tmpKey.Substring(7);
                    }
                    string kKey = tmpKey.StartsWith("or__12_") ? tmpKey.Substring(7) : tmpKey;
                    if (kKey == firstKeyName)
                    {
                        continue;
                    }
                    if (isCurrentView && kvp.Value != null && kvp.Value is DateTime)
                    {
                        if (tmpKey.StartsWith("or__12_"))
                        {
                            filterDefinition = filterDefinition | (filter.Gte(kKey, ((DateTime)kvp.Value).Date) & filter.Lte(kKey, ((DateTime)kvp.Value).Date.AddDays(1).AddSeconds(-1)));
                        }
                        else 
                        {
                            filterDefinition = filterDefinition & filter.Gte(kKey, ((DateTime)kvp.Value).Date);
                            filterDefinition = filterDefinition & filter.Lte(kKey, ((DateTime)kvp.Value).Date.AddDays(1).AddSeconds(-1));
                        }
                    }
                    else if (isCurrentViewTime && kvp.Value != null && kvp.Value is DateTime)
                    {
                        if (tmpKey.StartsWith("or__12_"))
                        {
                            filterDefinition = filterDefinition | filter.Gte(kKey, ((DateTime)kvp.Value).TimeOfDay);
                            filterDefinition = filterDefinition & filter.Lte(kKey, new TimeSpan(23, 59, 59));
                        }
                        else 
                        {
                            filterDefinition = filterDefinition & filter.Gte(kKey, ((DateTime)kvp.Value).TimeOfDay);
                            filterDefinition = filterDefinition & filter.Lte(kKey, new TimeSpan(23, 59, 59));
                        }
                    }
                    else if (tmpKey.StartsWith("or__12_"))
                    {
                        filterDefinition = filterDefinition | filter.Eq(kKey, kvp.Value);
                    }
                    else
                    {
                        filterDefinition = filterDefinition & filter.Eq(kKey, kvp.Value);
                    }
                }

                // From here the row's ColumnDatas decide which fields are written. updatedFields
                // records each field name already handled, so no field is given two operators.
                var rule = rowItem.Item1;

                var updateDefinationBuilder = Builders<BsonDocument>.Update;
                List<UpdateDefinition<BsonDocument>> updateDefinationList = new List<UpdateDefinition<BsonDocument>>();
                List<string> updatedFields = new List<string>();
                // Update fields use $set, so they apply both when an existing document matches and
                // when the upsert inserts a new one.
                if (rule.HasUpdateField)
                {
                    foreach (var item in rule.ColumnDatas)
                    { 
                        if (item.D.IsChecked && item.D.IsUpdateChecked && item.D.SelectedFieldItemText != "_id")
                        {
                            if (item.MongoDataValue != null || item.OldMongoDataValue != null)
                            {                                
                                // In update-if-null mode a field is written only when its old
                                // value is null and the new value is non-null with a non-empty
                                // string form. Otherwise an existing value is kept.
                                if (item.D.IsUpdateIfNullChecked)
                                {
                                    if (item.OldMongoDataValue == null && item.MongoDataValue != null && item.MongoDataValue.ToString() != "")
                                    {
                                        updateDefinationList.Add(updateDefinationBuilder.Set(item.D.SelectedFieldItemText, BsonValue.Create(item.MongoDataValue)));
                                        updatedFields.Add(item.D.SelectedFieldItemText);
                                    }
                                }
                                else
                                {
                                    // Outside that mode the new value is written even when it is
                                    // null, as long as either the old or the new value is
                                    // non-null.
                                    updateDefinationList.Add(updateDefinationBuilder.Set(item.D.SelectedFieldItemText, BsonValue.Create(item.MongoDataValue)));
                                    updatedFields.Add(item.D.SelectedFieldItemText);
                                }
                            }
                        }
                    }
                    // The deleted-flag field from the query's data-integrity settings is reset to
                    // false, unless a column already sets it.
                    if (rule.IsNeedUpdateDelted && !updatedFields.Contains(query.Query.DataIntegrity.DeletedField))
                    {
                        updateDefinationList.Add(updateDefinationBuilder.Set(query.Query.DataIntegrity.DeletedField, false));
                        updatedFields.Add(query.Query.DataIntegrity.DeletedField);
                    }
                    // updated_at is stamped only when at least one field is actually being set and
                    // timestamps are enabled.
                    if (updatedFields.Count > 0 && query.InsertAndUpdateInfo.EnableTimestamp && !updatedFields.Contains("updated_at"))
                    {
                        updatedFields.Add("updated_at");
                        updateDefinationList.Add(updateDefinationBuilder.Set("updated_at", DateTime.UtcNow));
                    }
                }
                // Insert fields use $setOnInsert, so they take effect only when the upsert creates
                // a new document.
                if (rule.HasInsertField)
                {
                    foreach (var item in rule.ColumnDatas)
                    {
                        if (item.D.IsChecked && item.D.IsInsertChecked)
                        {
                            // The first required insert field with a null value marks the row as
                            // failed, and the break stops checking the other columns.
                            if (item.D.IsInsertNotNullChecked && item.MongoDataValue == null)
                            {
                                rule.IsError = true;
                                rule.ErrorMsg = "Field " + item.D.SelectedFieldItemText + " is required";
                                break;
                            }
                            else
                            {
                                // Skipping fields that are already in updatedFields matters
                                // because MongoDB rejects an update that names the same path in
                                // both $set and $setOnInsert.
                                if (!updatedFields.Contains(item.D.SelectedFieldItemText))
                                {
                                    updateDefinationList.Add(updateDefinationBuilder.SetOnInsert(item.D.SelectedFieldItemText, BsonValue.Create(item.MongoDataValue)));
                                    updatedFields.Add(item.D.SelectedFieldItemText);
                                }
                            }
                        }
                    }
                    // A row that failed the required-field check gets no upsert model, and
                    // processing moves to the next row.
                    if (rule.IsError)
                    {
                        continue;
                    }
                    // created_at is set only on insert, so an existing document keeps its creation
                    // time. updated_at is set on insert here only if the update section above has
                    // not already added it.
                    if (updatedFields.Count > 0 && query.InsertAndUpdateInfo.EnableTimestamp)
                    {
                        if (!updatedFields.Contains("created_at"))
                        {
                            updateDefinationList.Add(updateDefinationBuilder.SetOnInsert("created_at", DateTime.UtcNow));
                            updatedFields.Add("created_at");
                        }
                        if (!updatedFields.Contains("updated_at"))
                        {
                            updateDefinationList.Add(updateDefinationBuilder.SetOnInsert("updated_at", DateTime.UtcNow));
                            updatedFields.Add("updated_at");
                        }
                    }
                }
                // A row that ends with no field to write is marked "No data to save" and is left
                // out of the bulk write.
                if (updatedFields.Count == 0)
                {
                    rule.IsError = true;
                    rule.ErrorMsg = "No data to save";
                }
                if (!rule.IsError)
                {
                    // IsUpsert makes the server insert a new document when the filter matches
                    // none. When several documents match, only one is updated.
                    UpdateOneModel<BsonDocument> updateOneModel = new UpdateOneModel<BsonDocument>(filterDefinition,
                            updateDefinationBuilder.Combine(updateDefinationList)) { IsUpsert = true };
                    bulkUpdateList.Add(updateOneModel);
                }
            }
            // BulkWrite is called without options, so it runs ordered and the server stops at the
            // first failing row. Exceptions are logged instead of thrown.
            try
            {
                collectionBson.BulkWrite(bulkUpdateList);
            }
            catch(Exception ex)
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
        /// Returns either a List&lt;BsonDocument&gt; pipeline or one BsonDocument filter. isAggrate
        /// tells the caller which of the two it got.
        /// </summary>
        private object ConvertJsonToBsonDocument(string json, string sortKey, out bool isAggrate)
        {
            isAggrate = false;
            // The check is a plain substring search. One of these stage names anywhere in the
            // text, even inside a quoted value, makes the input be treated as a pipeline.
            if (json.Contains("$match")
                || json.Contains("$lookup")
                || json.Contains("$unwind")
                || json.Contains("$addFields")
                || json.Contains("$project")
                || json.Contains("$group"))
            {
                isAggrate = true;
                var pipelines = new List<BsonDocument>();
                // When the input is an array, each element that is a document becomes one stage,
                // and all other elements are skipped. A single object becomes a one-stage
                // pipeline.
                if (json.StartsWith("["))
                {
                    var bsonArray = BsonSerializer.Deserialize<BsonArray>(json);
                    foreach (var item in bsonArray)
                    {
                        if (item.IsBsonDocument)
                        {
                            pipelines.Add(item.AsBsonDocument);
                        }
                    }
                }
                else
                {
                    pipelines.Add(BsonDocument.Parse(json));
                }
                // An ascending $sort is added only when the text has no $sort of its own. sortKey
                // "name" appends {$sort: {name: 1}} after the user's stages.
                if (sortKey != null && !json.Contains("$sort"))
                {
                    pipelines.Add(BsonDocument.Parse("{$sort: {" + sortKey + ": 1}}"));
                }
                return pipelines;
            }
            else
            {
                // For filters, an array of documents is merged into one document. Each element is
                // cast to BsonDocument, so a non-document element throws.
                if (json.StartsWith("["))
                {
                    using (var reader = new MongoDB.Bson.IO.JsonReader(json))
                    {
                        var bsonArray = BsonSerializer.Deserialize<BsonArray>(reader);
                        var bsonDocument = new BsonDocument();
                        foreach (BsonDocument item in bsonArray)
                        {
                            // Merge without the overwrite flag keeps the first value of a repeated
                            // name, so [{a:1},{a:2,b:3}] becomes {a:1,b:3}.
                            bsonDocument = bsonDocument.Merge(item);
                        }
                        return bsonDocument;
                    }
                }
                else
                {
                    return BsonDocument.Parse(json);
                }
            }
        }

        /// <summary>
        /// Blank json returns the whole collection, sorted ascending by sortKey if one is given.
        /// Otherwise the text is parsed and run as either an aggregation or a find.
        /// </summary>
        private List<T> HandleFindAll(string json, string sortKey = null)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                if (sortKey != null)
                {
                    SortDefinition<T> sortKeyDefinition = Builders<T>.Sort.Ascending(sortKey);
                    var findOpts = new FindOptions<T>() { Sort = sortKeyDefinition };
                    return collection.FindSync(new BsonDocument(), findOpts).ToList();
                }
                return collection.FindSync(new BsonDocument()).ToList();
            }
            bool isAggrate = false;
            // Parse errors in the JSON come straight from the BSON reader and are not caught here.
            object filterObj = ConvertJsonToBsonDocument(json, sortKey, out isAggrate);
            if (isAggrate)
            {
                var pp = filterObj as List<BsonDocument>;
                // AllowDiskUse lets pipeline stages such as $group or $sort spill to disk instead
                // of failing at the server's memory limit for a stage.
                var options = new AggregateOptions { AllowDiskUse = true };
                return collection.Aggregate<T>(pp, options).ToList();
            }
            else
            {
                var filterDefinition = (filterObj as BsonDocument);
                if (sortKey != null)
                {
                    SortDefinition<T> sortKeyDefinition = Builders<T>.Sort.Ascending(sortKey);
                    var findOpts = new FindOptions<T>() { Sort = sortKeyDefinition };
                    return collection.FindSync(filterDefinition, findOpts).ToList();
                }
                return collection.FindSync(filterDefinition).ToList();
            }
        }

        /// <summary>
        /// Same race as Find(queryService, ...): the query runs against the polling task, and if
        /// the watched service stops running first, an empty list is returned.
        /// </summary>
        public List<T> FindAll(QueryServiceInfomation queryService, string json, string sortKey = null)
        {
            if (queryService == null)
            {
                return HandleFindAll(json, sortKey);
            }
            var cts = new System.Threading.CancellationTokenSource();
            var t1 = Task.Run(() =>
            {
                return HandleFindAll(json, sortKey);
            });
            var t2 = Task.Run(() =>
            {
                return HandleQueryServiceRunning(queryService, cts.Token);
            });
            // The caller's thread blocks here until one of the two tasks finishes.
            var firstDone = Task.WhenAny(t1, t2).Result;
            if (firstDone == t1)
            {
                cts.Cancel();
            }
            return firstDone.Result;
        }

        /// <summary>
        /// Returns an empty list in all cases. Its only job is to finish when the token is
        /// cancelled or when IsRunning turns false.
        /// </summary>
        private List<T> HandleQueryServiceRunning(QueryServiceInfomation queryService, System.Threading.CancellationToken token)
        {
            do
            {
                // The sleep comes before both checks, so this takes at least 100 ms. After that,
                // IsRunning is checked roughly every 100 ms.
                System.Threading.Thread.Sleep(100);
                if (token.IsCancellationRequested)
                {
                    return new List<T>();
                }
            } while (queryService.IsRunning);
            // Reached when IsRunning reads false after a sleep. The empty list then wins the race
            // in the caller.
            return new List<T>();
        }
    }
}
