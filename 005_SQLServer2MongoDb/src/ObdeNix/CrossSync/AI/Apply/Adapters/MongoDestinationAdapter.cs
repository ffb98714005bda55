/*
 * Validates and writes a MongoDB destination for a Create Query draft. Validate requires the type
 * to be MongoDB, ignoring case, and requires non-blank connection, database and collection values;
 * it reports the first one that is missing. Write copies those values into
 * query.MongoDBConnectionInfo.
 */
using System;
using SQLServer2MongoDb.ViewModels;

namespace ObdeNix.CrossSync.AI.Apply.Adapters
{
    public sealed class MongoDestinationAdapter : ICreateQueryDestinationAdapter
    {
        const string MongoTypeName = "MongoDB";

        public void Validate(CreateQueryDraft draft)
        {
            if (draft == null) throw new ArgumentNullException("draft");
            if (!string.Equals(draft.DestinationType, MongoTypeName, StringComparison.OrdinalIgnoreCase))
                throw new NotSupportedException("This adapter supports a MongoDB destination only.");
            if (string.IsNullOrWhiteSpace(draft.DestinationConnection))
                throw new InvalidOperationException("The destination connection is missing.");
            if (string.IsNullOrWhiteSpace(draft.DestinationDatabase))
                throw new InvalidOperationException("The destination database is missing.");
            if (string.IsNullOrWhiteSpace(draft.DestinationObject))
                throw new InvalidOperationException("The destination collection is missing.");
        }

        public void Write(QueryViewModel query, CreateQueryDraft draft)
        {
            if (query == null) throw new ArgumentNullException("query");
            if (draft == null) throw new ArgumentNullException("draft");

            query.MongoDBConnectionInfo.ServerType = (int)SQLServer2MongoDb.Base.Enum.ServerTypeEnum.MongoDB;
            query.MongoDBConnectionInfo.ConnectionString = draft.DestinationConnection;
            query.MongoDBConnectionInfo.DatabaseName = draft.DestinationDatabase;
            query.MongoDBConnectionInfo.CollectionName = draft.DestinationObject;
            query.MongoDBConnectionInfo.ExportLocation = 0;
            // The password is cleared, but UserName and Authentication are not touched, unlike the
            // SQL destinations, so they keep whatever values the query already holds. Write does
            // not re-run Validate's checks.
            query.MongoDBConnectionInfo.PassWord = string.Empty;
        }
    }
}
