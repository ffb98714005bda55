/*
 * Decides whether a query's destination table or collection has an index whose leading fields
 * cover the query's Key fields. InspectAsync checks the configuration, then runs one metadata
 * reader for MongoDB, SQL Server or MySQL under an 8-second timeout linked to the caller's token.
 * Each reader collects index definitions and passes them to Evaluate, which applies the coverage
 * rules and returns a status with a detail message. Missing configuration, driver errors and
 * timeouts become NotApplicable or Unknown results instead of exceptions. Only cancellation by the
 * caller propagates. The SQL Server and MySQL readers are synchronous and run through Task.Run.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MongoDB.Bson;
using MongoDB.Driver;
using MySql.Data.MySqlClient;
using SQLServer2MongoDb.Base.Enum;
using SQLServer2MongoDb.Database;
using SQLServer2MongoDb.Util;
using SQLServer2MongoDb.ViewModels;

namespace ObdeNix.CrossSync.AI.Discovery {
    public static class DestinationIndexInspectionService {
        /// <summary>
        /// The linked cancellation source and all three MongoDB client timeouts use this window, so
        /// a slow server cannot stall the check past it.
        /// </summary>
        private static readonly TimeSpan InspectionTimeout = TimeSpan.FromSeconds(8);

        /// <summary>
        /// The checks run in a fixed order, and the first that fails decides the status. No Key
        /// fields gives NotApplicable even for an unsupported type. An unsupported type gives
        /// NotApplicable. A missing object name, connection string or database gives Unknown.
        /// </summary>
        public static async Task<DestinationIndexInspectionResult> InspectAsync(QueryViewModel query, CancellationToken cancellationToken) {
            if (query == null || query.MongoDBConnectionInfo == null) {
                return Unknown("Unknown", null, new List<DestinationKeyFieldInfo>(),
                    "The destination configuration is unavailable.");
            }

            ServerTypeEnum serverType = (ServerTypeEnum)query.MongoDBConnectionInfo.ServerType;
            string typeName = serverType.ToString();
            string objectName = query.MongoDBConnectionInfo.CollectionName;
            // Key fields come from the query's insert and update settings, not from the
            // destination itself.
            List<DestinationKeyFieldInfo> keyFields = GetKeyFields(query);
            if (keyFields.Count == 0) {
                return NotApplicable(typeName, objectName, keyFields,
                    "No Key field is configured, so CrossSync does not perform a Key field lookup.");
            }
            // Any other server type has no metadata reader here and is reported as not applicable
            // rather than as a failure.
            if (serverType != ServerTypeEnum.MongoDB && serverType != ServerTypeEnum.SQLServer && serverType != ServerTypeEnum.MySQL) {
                return NotApplicable(typeName, objectName, keyFields,
                    "The configured destination does not expose a supported database index metadata adapter.");
            }
            if (string.IsNullOrWhiteSpace(objectName)) {
                return Unknown(typeName, objectName, keyFields, "The destination table or collection is not configured.");
            }
            if (string.IsNullOrWhiteSpace(query.MongoDBConnectionInfo.ConnectionString)
                || string.IsNullOrWhiteSpace(query.MongoDBConnectionInfo.DatabaseName)) {
                return Unknown(typeName, objectName, keyFields,
                    "The destination connection or database is not configured for a metadata check.");
            }

            // The linked source cancels when either the caller's token fires or the 8-second timer
            // expires, and the readers see only this combined token.
            using (CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken)) {
                timeout.CancelAfter(InspectionTimeout);
                try {
                    switch (serverType) {
                        case ServerTypeEnum.MongoDB:
                            return await InspectMongoDbAsync(query, keyFields, timeout.Token);
                        case ServerTypeEnum.SQLServer:
                            // If the token is already cancelled, Task.Run does not start the work
                            // and throws OperationCanceledException, which the handler below
                            // catches.
                            return await Task.Run(() => InspectSqlServer(query, keyFields, timeout.Token), timeout.Token);
                        case ServerTypeEnum.MySQL:
                            return await Task.Run(() => InspectMySql(query, keyFields, timeout.Token), timeout.Token);
                    }
                }
                catch (OperationCanceledException) {
                    // Both the caller and the timer cancel the same token, so the caller's own
                    // token is checked to tell them apart. Only cancellation by the caller is
                    // rethrown; otherwise the cause was the 8-second timer.
                    if (cancellationToken.IsCancellationRequested) {
                        throw;
                    }
                    return Unknown(typeName, objectName, keyFields, "The metadata check timed out.");
                }
                catch (MongoException) {
                    return Unknown(typeName, objectName, keyFields,
                        "MongoDB index metadata could not be read because the connection or metadata permission was unavailable.");
                }
                catch (SqlException) {
                    return Unknown(typeName, objectName, keyFields,
                        "SQL Server index metadata could not be read because the connection or metadata permission was unavailable.");
                }
                catch (MySqlException) {
                    return Unknown(typeName, objectName, keyFields,
                        "MySQL index metadata could not be read because the connection or metadata permission was unavailable.");
                }
                catch (TimeoutException) {
                    return Unknown(typeName, objectName, keyFields, "The metadata check timed out.");
                }
                catch (InvalidOperationException) {
                    return Unknown(typeName, objectName, keyFields,
                        "The destination metadata request could not be completed with the current configuration.");
                }
                catch (ArgumentException) {
                    return Unknown(typeName, objectName, keyFields,
                        "The destination connection configuration is not valid for a metadata check.");
                }
            }
            // Reached only if the switch matches no case. Every listed case returns or throws, so
            // the earlier type check keeps this line out of normal flow.
            return Unknown(typeName, objectName, keyFields, "The destination type is not supported.");
        }

        /// <summary>
        /// Null or blank Key fields and indexes with no key fields are dropped first. If any Key
        /// field after the first has the OR operator, each distinct key must be the first field of
        /// some index. Otherwise the distinct keys must equal the set of the first N fields of one
        /// index, in any order. Example: for keys A AND B, an index (B, A, C) is Present because
        /// its first two fields are {B, A}, while (A, C, B) gives Missing. Uniqueness plays no
        /// part.
        /// </summary>
        public static DestinationIndexInspectionResult Evaluate(string destinationType, string objectName,
                IList<DestinationKeyFieldInfo> keyFields, IList<DestinationIndexDefinition> indexes, bool caseSensitive) {
            List<DestinationKeyFieldInfo> keys = (keyFields ?? new List<DestinationKeyFieldInfo>())
                .Where(x => x != null && !string.IsNullOrWhiteSpace(x.Name)).ToList();
            if (keys.Count == 0) {
                return NotApplicable(destinationType, objectName, keys, "No Key field is configured.");
            }

            List<DestinationIndexDefinition> available = (indexes ?? new List<DestinationIndexDefinition>())
                .Where(x => x != null && x.KeyFields != null && x.KeyFields.Count > 0).ToList();
            StringComparer comparer = caseSensitive ? StringComparer.Ordinal : StringComparer.OrdinalIgnoreCase;
            // Skip(1) ignores the first field's operator. One OR anywhere puts every key in OR
            // mode, so "A AND B OR C" needs A, B and C each to lead some index.
            if (keys.Skip(1).Any(x => string.Equals(x.JoinOperator, "OR", StringComparison.OrdinalIgnoreCase))) {
                List<string> missing = keys.Select(x => x.Name).Distinct(comparer).Where(field =>
                    !available.Any(index => comparer.Equals(index.KeyFields[0], field))).ToList();
                if (missing.Count == 0) {
                    DestinationIndexInspectionResult orResult = CreateResult(DestinationIndexCoverageStatus.Present,
                        destinationType, objectName, keys, "Each OR lookup branch has a usable leading index.");
                    // Reports every index that starts with any Key field, not just one, as a
                    // distinct, comma-separated list of names.
                    orResult.MatchedIndexName = string.Join(", ", available.Where(index =>
                        keys.Any(key => comparer.Equals(index.KeyFields[0], key.Name))).Select(index => index.Name)
                        .Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(comparer));
                    return orResult;
                }
                return CreateResult(DestinationIndexCoverageStatus.Missing, destinationType, objectName, keys,
                    "No usable leading index was found for OR branch field(s): "
                    + string.Join(", ", missing) + ".");
            }
            // Repeated key names count once, so keys A and A need only an index that starts with
            // A.
            List<string> required = keys.Select(x => x.Name).Distinct(comparer).ToList();
            // Takes the first qualifying index in the order the reader returned them.
            DestinationIndexDefinition match = available.FirstOrDefault(index =>
                index.KeyFields.Count >= required.Count && new HashSet<string>(index.KeyFields.Take(required.Count),
                    comparer).SetEquals(required));
            if (match != null) {
                DestinationIndexInspectionResult result = CreateResult(DestinationIndexCoverageStatus.Present,
                    destinationType, objectName, keys, "A usable leading index covers the complete Key field lookup.");
                result.MatchedIndexName = match.Name;
                return result;
            }
            return CreateResult(DestinationIndexCoverageStatus.Missing, destinationType, objectName, keys,
                required.Count == 1
                    ? "No index starts with the configured Key field."
                    : "No compound index has all configured AND Key fields as its leading fields.");
        }

        private static async Task<DestinationIndexInspectionResult> InspectMongoDbAsync(QueryViewModel query,
                List<DestinationKeyFieldInfo> keyFields, CancellationToken cancellationToken) {
            // Fills the username, password and database placeholders. When the user name and
            // password are empty, "//[username]:[password]@" becomes "//:@", and the last Replace
            // shrinks it to "//" so no empty credential section remains.
            string connectionString = query.MongoDBConnectionInfo.ConnectionString
                .Replace("[username]", query.MongoDBConnectionInfo.UserName ?? "")
                .Replace("[password]", query.MongoDBConnectionInfo.PassWord ?? "")
                .Replace("[dbname]", query.MongoDBConnectionInfo.DatabaseName ?? "")
                .Replace("//:@", "//");
            MongoClientSettings settings = MongoClientSettings.FromConnectionString(connectionString);
            settings.ServerSelectionTimeout = InspectionTimeout;
            settings.ConnectTimeout = InspectionTimeout;
            settings.SocketTimeout = InspectionTimeout;
            IMongoCollection<BsonDocument> collection = new MongoClient(settings)
                .GetDatabase(query.MongoDBConnectionInfo.DatabaseName)
                .GetCollection<BsonDocument>(query.MongoDBConnectionInfo.CollectionName);

            List<DestinationIndexDefinition> indexes = new List<DestinationIndexDefinition>();
            // The cursor returns index documents in batches, and the inner loop walks each batch.
            using (IAsyncCursor<BsonDocument> cursor = await collection.Indexes.ListAsync(cancellationToken)) {
                while (await cursor.MoveNextAsync(cancellationToken)) {
                    foreach (BsonDocument index in cursor.Current) {
                        BsonValue keyValue;
                        // Skips indexes that IsUsableMongoIndex rejects and any document with no
                        // key subdocument.
                        if (!IsUsableMongoIndex(index) || !index.TryGetValue("key", out keyValue) || !keyValue.IsBsonDocument) {
                            continue;
                        }
                        DestinationIndexDefinition item = new DestinationIndexDefinition();
                        BsonValue name;
                        if (index.TryGetValue("name", out name) && name.IsString) item.Name = name.AsString;
                        BsonValue unique;
                        item.IsUnique = index.TryGetValue("unique", out unique) && unique.IsBoolean && unique.AsBoolean;
                        // Field names are taken in key order and the direction or type values are
                        // ignored, so hashed or text key fields are recorded like ascending ones.
                        foreach (BsonElement element in keyValue.AsBsonDocument.Elements) {
                            item.KeyFields.Add(element.Name);
                        }
                        if (item.KeyFields.Count > 0) indexes.Add(item);
                    }
                }
            }
            // MongoDB field names are case-sensitive, so the comparison is exact.
            return Evaluate("MongoDB", query.MongoDBConnectionInfo.CollectionName, keyFields, indexes, true);
        }

        /// <summary>
        /// A hidden index or any partial index is rejected. An index with no collation, or whose
        /// collation is not a document, is accepted. A collation document is accepted only when its
        /// locale is "simple".
        /// </summary>
        private static bool IsUsableMongoIndex(BsonDocument document) {
            BsonValue hidden;
            if (document.TryGetValue("hidden", out hidden) && hidden.IsBoolean && hidden.AsBoolean) return false;
            if (document.Contains("partialFilterExpression")) return false;
            BsonValue collation;
            if (!document.TryGetValue("collation", out collation) || !collation.IsBsonDocument) return true;
            BsonValue locale;
            return collation.AsBsonDocument.TryGetValue("locale", out locale)
                && locale.IsString
                && string.Equals(locale.AsString, "simple", StringComparison.OrdinalIgnoreCase);
        }

        private static DestinationIndexInspectionResult InspectSqlServer(QueryViewModel query,
                List<DestinationKeyFieldInfo> keyFields, CancellationToken cancellationToken) {
            SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder(
                SQLServerHelper.GetSqlConnectionString(query.MongoDBConnectionInfo));
            // The 5-second connect and command limits sit inside the 8-second window. Open and
            // ExecuteReader do not take the token, so these limits are what bound them.
            builder.ConnectTimeout = 5;
            Dictionary<string, DestinationIndexDefinition> byName = new Dictionary<string, DestinationIndexDefinition>(
                StringComparer.OrdinalIgnoreCase);
            bool found = false;
            using (SqlConnection connection = new SqlConnection(builder.ConnectionString)) {
                connection.Open();
                // The token is checked only between blocking calls and per row. It cannot
                // interrupt a call that is already running.
                cancellationToken.ThrowIfCancellationRequested();
                // The query starts from sys.objects with LEFT JOINs, so a table without usable
                // indexes still returns one row with NULL index columns. That row marks the table
                // as found. Heaps, disabled, hypothetical and filtered indexes are excluded, as
                // are included columns. OBJECT_ID accepts a schema-qualified name such as
                // "dbo.Orders", and o.type='U' limits matches to user tables.
                string sql = @"SELECT o.name, i.name, i.is_unique, ic.key_ordinal, c.name
FROM sys.objects o
LEFT JOIN sys.indexes i ON i.object_id=o.object_id AND i.type>0 AND i.is_disabled=0 AND i.is_hypothetical=0 AND i.has_filter=0
LEFT JOIN sys.index_columns ic ON ic.object_id=i.object_id AND ic.index_id=i.index_id AND ic.is_included_column=0 AND ic.key_ordinal>0
LEFT JOIN sys.columns c ON c.object_id=ic.object_id AND c.column_id=ic.column_id
WHERE o.object_id=OBJECT_ID(@objectName) AND o.type='U'
ORDER BY i.name, ic.key_ordinal";
                using (SqlCommand command = new SqlCommand(sql, connection)) {
                    command.CommandTimeout = 5;
                    // The object name is sent as a parameter and resolved on the server by
                    // OBJECT_ID.
                    command.Parameters.Add("@objectName", System.Data.SqlDbType.NVarChar, 776).Value = query.MongoDBConnectionInfo.CollectionName;
                    using (SqlDataReader reader = command.ExecuteReader()) {
                        while (reader.Read()) {
                            cancellationToken.ThrowIfCancellationRequested();
                            found = true;
                            // Rows with a NULL index name or column name still set found, which
                            // separates "table exists, no index" from "no table".
                            if (reader.IsDBNull(1) || reader.IsDBNull(4)) continue;
                            string name = reader.GetString(1);
                            DestinationIndexDefinition item;
                            // Rows arrive ordered by index name and then key ordinal, so each
                            // index collects its columns in key order. The dictionary ignores
                            // case, so index names that differ only in case are merged.
                            if (!byName.TryGetValue(name, out item)) {
                                item = new DestinationIndexDefinition { Name = name, IsUnique = !reader.IsDBNull(2) && reader.GetBoolean(2) };
                                byName.Add(name, item);
                            }
                            item.KeyFields.Add(reader.GetString(4));
                        }
                    }
                }
            }
            // No rows at all means OBJECT_ID found no user table by that name.
            if (!found) {
                return Unknown("SQLServer", query.MongoDBConnectionInfo.CollectionName, keyFields,
                    "The destination table could not be resolved for metadata inspection.");
            }
            // SQL Server column names are compared ignoring case.
            return Evaluate("SQLServer", query.MongoDBConnectionInfo.CollectionName, keyFields, byName.Values.ToList(), false);
        }

        private static DestinationIndexInspectionResult InspectMySql(QueryViewModel query,
                List<DestinationKeyFieldInfo> keyFields, CancellationToken cancellationToken) {
            MySqlConnectionStringBuilder builder = new MySqlConnectionStringBuilder(
                MySQLHelper.GetSqlConnectionString(query.MongoDBConnectionInfo));
            builder.ConnectionTimeout = 5;
            builder.DefaultCommandTimeout = 5;
            string database = query.MongoDBConnectionInfo.DatabaseName;
            // A qualified name such as "sales.orders" replaces the configured database with
            // "sales" for this lookup only.
            string tableName = NormalizeMySqlTableName(query.MongoDBConnectionInfo.CollectionName, ref database);
            Dictionary<string, DestinationIndexDefinition> byName = new Dictionary<string, DestinationIndexDefinition>(
                StringComparer.OrdinalIgnoreCase);
            bool found = false;
            using (MySqlConnection connection = new MySqlConnection(builder.ConnectionString)) {
                connection.Open();
                cancellationToken.ThrowIfCancellationRequested();
                // The LEFT JOIN from TABLES gives one row with NULL index columns for a table with
                // no indexes, so found still means the table exists.
                string sql = @"SELECT t.TABLE_NAME, s.INDEX_NAME, s.NON_UNIQUE, s.SEQ_IN_INDEX, s.COLUMN_NAME
FROM INFORMATION_SCHEMA.TABLES t
LEFT JOIN INFORMATION_SCHEMA.STATISTICS s ON s.TABLE_SCHEMA=t.TABLE_SCHEMA AND s.TABLE_NAME=t.TABLE_NAME
WHERE t.TABLE_SCHEMA=@databaseName AND t.TABLE_NAME=@tableName
ORDER BY s.INDEX_NAME, s.SEQ_IN_INDEX";
                using (MySqlCommand command = new MySqlCommand(sql, connection)) {
                    command.CommandTimeout = 5;
                    command.Parameters.AddWithValue("@databaseName", database);
                    command.Parameters.AddWithValue("@tableName", tableName);
                    using (MySqlDataReader reader = command.ExecuteReader()) {
                        while (reader.Read()) {
                            cancellationToken.ThrowIfCancellationRequested();
                            found = true;
                            if (reader.IsDBNull(1) || reader.IsDBNull(4)) continue;
                            string name = reader.GetString(1);
                            DestinationIndexDefinition item;
                            if (!byName.TryGetValue(name, out item)) {
                                item = new DestinationIndexDefinition {
                                    Name = name,
                                    IsUnique = !reader.IsDBNull(2) && Convert.ToInt32(reader.GetValue(2)) == 0
                                };
                                byName.Add(name, item);
                            }
                            item.KeyFields.Add(reader.GetString(4));
                        }
                    }
                }
            }
            if (!found) {
                return Unknown("MySQL", query.MongoDBConnectionInfo.CollectionName, keyFields,
                    "The destination table could not be resolved for metadata inspection.");
            }
            return Evaluate("MySQL", query.MongoDBConnectionInfo.CollectionName, keyFields, byName.Values.ToList(), false);
        }

        /// <summary>
        /// Removes backticks, then splits at the last dot. Example: "`sales`.`orders`" becomes
        /// "sales.orders", so the database is "sales" and the table is "orders". A name with a
        /// leading or trailing dot, such as ".orders" or "sales.", is not split. "a.b.c" gives
        /// database "a.b" and table "c".
        /// </summary>
        private static string NormalizeMySqlTableName(string objectName, ref string databaseName) {
            string result = (objectName ?? "").Trim().Replace("`", "");
            int separator = result.LastIndexOf('.');
            if (separator > 0 && separator < result.Length - 1) {
                databaseName = result.Substring(0, separator);
                result = result.Substring(separator + 1);
            }
            return result;
        }

        /// <summary>
        /// Items with a null or blank Text are skipped. A later item is OR only when its ExData
        /// parses as the integer 1. The index &gt; 0 test uses the position in the source list, so
        /// if the first item is skipped, the next one can still be OR. Every other item becomes
        /// AND.
        /// </summary>
        private static List<DestinationKeyFieldInfo> GetKeyFields(QueryViewModel query) {
            List<DestinationKeyFieldInfo> result = new List<DestinationKeyFieldInfo>();
            if (query.InsertAndUpdateInfo == null || query.InsertAndUpdateInfo.KeyColumnSelecteds == null) return result;
            for (int index = 0; index < query.InsertAndUpdateInfo.KeyColumnSelecteds.Count; index++) {
                ComboboxItem<Guid> item = query.InsertAndUpdateInfo.KeyColumnSelecteds[index];
                if (item == null || string.IsNullOrWhiteSpace(item.Text)) continue;
                int selection;
                bool isOr = index > 0 && item.ExData != null && int.TryParse(item.ExData.ToString(), out selection) && selection == 1;
                result.Add(new DestinationKeyFieldInfo { Name = item.Text, JoinOperator = isOr ? "OR" : "AND" });
            }
            return result;
        }

        private static DestinationIndexInspectionResult NotApplicable(string destinationType, string objectName,
                List<DestinationKeyFieldInfo> keyFields, string detail) {
            return CreateResult(DestinationIndexCoverageStatus.NotApplicable, destinationType, objectName, keyFields, detail);
        }

        private static DestinationIndexInspectionResult Unknown(string destinationType, string objectName,
                List<DestinationKeyFieldInfo> keyFields, string detail) {
            return CreateResult(DestinationIndexCoverageStatus.Unknown, destinationType, objectName, keyFields, detail);
        }

        /// <summary>
        /// Copies the key fields into a new list, and a null input becomes an empty list, so
        /// KeyFields on a result is never null.
        /// </summary>
        private static DestinationIndexInspectionResult CreateResult(DestinationIndexCoverageStatus status, string destinationType,
                string objectName, IEnumerable<DestinationKeyFieldInfo> keyFields, string detail) {
            return new DestinationIndexInspectionResult {
                Status = status,
                DestinationType = destinationType,
                ObjectName = objectName,
                KeyFields = (keyFields ?? Enumerable.Empty<DestinationKeyFieldInfo>()).ToList(),
                Detail = detail
            };
        }
    }
}
