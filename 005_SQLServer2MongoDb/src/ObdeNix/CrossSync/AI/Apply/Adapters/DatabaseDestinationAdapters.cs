/*
 * Validates and writes SQL Server and MySQL destinations for a Create Query draft through one
 * shared helper. Each adapter passes its type name and a label to SqlDestinationWriter.Validate,
 * and passes its ServerTypeEnum to Write, which copies the draft's destination fields into
 * query.MongoDBConnectionInfo. Write does not repeat Validate's checks, so blank fields are copied
 * as they are.
 */
using System;
using SQLServer2MongoDb.Base.Enum;
using SQLServer2MongoDb.ViewModels;

namespace ObdeNix.CrossSync.AI.Apply.Adapters
{
    static class SqlDestinationWriter
    {
        internal static void Validate(CreateQueryDraft draft, string expectedType, string label)
        {
            if (draft == null) throw new ArgumentNullException("draft");
            // The type check comes first, so a draft for another destination fails with
            // NotSupportedException before any field is looked at. After that, the first blank
            // field among server, database and table is the one reported.
            if (!string.Equals(draft.DestinationType, expectedType, StringComparison.OrdinalIgnoreCase))
                throw new NotSupportedException("This adapter supports a " + label + " destination only.");
            if (string.IsNullOrWhiteSpace(draft.DestinationConnection))
                throw new InvalidOperationException("The destination server is missing.");
            if (string.IsNullOrWhiteSpace(draft.DestinationDatabase))
                throw new InvalidOperationException("The destination database is missing.");
            if (string.IsNullOrWhiteSpace(draft.DestinationObject))
                throw new InvalidOperationException("The destination table is missing.");
        }

        internal static void Write(QueryViewModel query, CreateQueryDraft draft, ServerTypeEnum serverType)
        {
            if (query == null) throw new ArgumentNullException("query");
            if (draft == null) throw new ArgumentNullException("draft");

            query.MongoDBConnectionInfo.ServerType = (int)serverType;
            query.MongoDBConnectionInfo.ConnectionString = draft.DestinationConnection;
            query.MongoDBConnectionInfo.DatabaseName = draft.DestinationDatabase;
            query.MongoDBConnectionInfo.CollectionName = draft.DestinationObject;
            query.MongoDBConnectionInfo.ExportLocation = 0;
            // A null user name or password becomes an empty string. The local userName also drives
            // the authentication choice below.
            var userName = draft.DestinationUser ?? "";
            query.MongoDBConnectionInfo.UserName = userName;
            query.MongoDBConnectionInfo.PassWord = draft.DestinationPassword ?? "";
            // Only SQL Server gets Authentication: 0 with a blank user name and 1 otherwise, so ""
            // gives 0 and "sa" gives 1. MySQL leaves the field as the query already had it.
            if (serverType == ServerTypeEnum.SQLServer)
                query.MongoDBConnectionInfo.Authentication = string.IsNullOrWhiteSpace(userName) ? 0 : 1;
        }
    }

    public sealed class SqlServerDestinationAdapter : ICreateQueryDestinationAdapter
    {
        const string TypeName = "SQLServer";
        public void Validate(CreateQueryDraft draft)
        {
            SqlDestinationWriter.Validate(draft, TypeName, "SQL Server");
        }
        public void Write(QueryViewModel query, CreateQueryDraft draft)
        {
            SqlDestinationWriter.Write(query, draft, ServerTypeEnum.SQLServer);
        }
    }

    public sealed class MySqlDestinationAdapter : ICreateQueryDestinationAdapter
    {
        const string TypeName = "MySQL";
        public void Validate(CreateQueryDraft draft)
        {
            // The type name doubles as the label, so errors read "a MySQL destination only".
            SqlDestinationWriter.Validate(draft, TypeName, TypeName);
        }
        public void Write(QueryViewModel query, CreateQueryDraft draft)
        {
            SqlDestinationWriter.Write(query, draft, ServerTypeEnum.MySQL);
        }
    }
}
