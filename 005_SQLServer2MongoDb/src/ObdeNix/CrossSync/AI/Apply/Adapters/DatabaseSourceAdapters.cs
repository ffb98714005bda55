/*
 * Validates and writes database sources for a Create Query draft; the MongoDB, SQL Server, Oracle
 * and MySQL adapters all delegate to DatabaseSourceWriter. Each adapter names its expected source
 * type, an error label, and whether a service name is required. Only Oracle requires one. Write
 * copies the draft's source fields into query.SQLConnectionInfo and marks the source as a table,
 * whatever the server type.
 */
using System;
using SQLServer2MongoDb.Base.Enum;
using SQLServer2MongoDb.ViewModels;

namespace ObdeNix.CrossSync.AI.Apply.Adapters
{
    static class DatabaseSourceWriter
    {
        internal static void Validate(CreateQueryDraft draft, string expectedType, string label, bool needsServiceName)
        {
            if (draft == null) throw new ArgumentNullException("draft");
            // Checks run in a fixed order: type, connection, database, object, then service name.
            // The first failure is thrown, so a draft with the wrong type is rejected before its
            // fields are looked at.
            if (!string.Equals(draft.SourceType, expectedType, StringComparison.OrdinalIgnoreCase))
                throw new NotSupportedException("This adapter supports a " + label + " source only.");
            if (string.IsNullOrWhiteSpace(draft.SourceConnection))
                throw new InvalidOperationException("The source connection is missing.");
            if (string.IsNullOrWhiteSpace(draft.SourceDatabase))
                throw new InvalidOperationException("The source database is missing.");
            if (string.IsNullOrWhiteSpace(draft.SourceObject))
                throw new InvalidOperationException("The source table is missing.");
            if (needsServiceName && string.IsNullOrWhiteSpace(draft.SourceServiceName))
                throw new InvalidOperationException("The Oracle service name is missing.");
        }

        internal static void Write(QueryViewModel query, CreateQueryDraft draft, ServerTypeEnum serverType)
        {
            if (query == null) throw new ArgumentNullException("query");
            if (draft == null) throw new ArgumentNullException("draft");

            query.SQLConnectionInfo.ServerType = (int)serverType;
            query.SQLConnectionInfo.ServerName = draft.SourceConnection;
            query.SQLConnectionInfo.DatabaseName = draft.SourceDatabase;
            query.SQLConnectionInfo.TableName = draft.SourceObject;
            // The source object is used unchanged as both the table name and the natural table
            // name; the file source adapter derives these differently.
            query.SQLConnectionInfo.NaturalTableName = draft.SourceObject;
            // The service name is written for every server type, as an empty string when the draft
            // has none.
            query.SQLConnectionInfo.ServiceName = draft.SourceServiceName ?? "";
            query.SQLConnectionInfo.UserName = draft.SourceUser ?? "";
            query.SQLConnectionInfo.PassWord = draft.SourcePassword ?? "";
            query.SQLConnectionInfo.IsTable = true;
            query.SQLConnectionInfo.IsForceConnected = true;
            // EnableAccount reads the draft's own SourceUser, not the coalesced value. A null,
            // empty or whitespace-only user name gives false. Any other name gives true, even when
            // the password is blank.
            query.SQLConnectionInfo.EnableAccount = !string.IsNullOrWhiteSpace(draft.SourceUser);
        }
    }

    public sealed class MongoSourceAdapter : ICreateQuerySourceAdapter
    {
        public void Validate(CreateQueryDraft draft)
        {
            DatabaseSourceWriter.Validate(draft, "MongoDB", "MongoDB", false);
        }
        public void Write(QueryViewModel query, CreateQueryDraft draft)
        {
            DatabaseSourceWriter.Write(query, draft, ServerTypeEnum.MongoDB);
        }
    }

    public sealed class SqlServerSourceAdapter : ICreateQuerySourceAdapter
    {
        public void Validate(CreateQueryDraft draft)
        {
            DatabaseSourceWriter.Validate(draft, "SQLServer", "SQL Server", false);
        }
        public void Write(QueryViewModel query, CreateQueryDraft draft)
        {
            DatabaseSourceWriter.Write(query, draft, ServerTypeEnum.SQLServer);
        }
    }

    public sealed class OracleSourceAdapter : ICreateQuerySourceAdapter
    {
        public void Validate(CreateQueryDraft draft)
        {
            // Passing true here makes a blank SourceServiceName an error for Oracle alone.
            DatabaseSourceWriter.Validate(draft, "Oracle", "Oracle", true);
        }
        public void Write(QueryViewModel query, CreateQueryDraft draft)
        {
            DatabaseSourceWriter.Write(query, draft, ServerTypeEnum.Oracle);
        }
    }

    public sealed class MySqlSourceAdapter : ICreateQuerySourceAdapter
    {
        public void Validate(CreateQueryDraft draft)
        {
            DatabaseSourceWriter.Validate(draft, "MySQL", "MySQL", false);
        }
        public void Write(QueryViewModel query, CreateQueryDraft draft)
        {
            DatabaseSourceWriter.Write(query, draft, ServerTypeEnum.MySQL);
        }
    }
}
