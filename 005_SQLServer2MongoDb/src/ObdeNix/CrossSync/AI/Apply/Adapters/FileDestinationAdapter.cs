/*
 * Validates and writes a CSV, Excel or JSON file destination for a Create Query draft. Write
 * stores the target folder, the base file name and a wildcard extension pattern in
 * query.MongoDBConnectionInfo.
 */
using System;
using System.IO;
using SQLServer2MongoDb.Base.Enum;
using SQLServer2MongoDb.ViewModels;

namespace ObdeNix.CrossSync.AI.Apply.Adapters
{
    public sealed class FileDestinationAdapter : ICreateQueryDestinationAdapter
    {
        public void Validate(CreateQueryDraft draft)
        {
            if (draft == null) throw new ArgumentNullException("draft");
            // Directory.Exists returns false for a null or empty path, so a missing directory
            // value also fails here.
            if (!Directory.Exists(draft.DestinationDirectory))
                throw new DirectoryNotFoundException("The destination directory no longer exists: " + draft.DestinationDirectory);
            CreateQueryFileTypes.Parse(draft.DestinationType, false);
        }

        public void Write(QueryViewModel query, CreateQueryDraft draft)
        {
            if (query == null) throw new ArgumentNullException("query");
            if (draft == null) throw new ArgumentNullException("draft");

            var serverType = CreateQueryFileTypes.Parse(draft.DestinationType, false);
            query.MongoDBConnectionInfo.ServerType = (int)serverType;
            query.MongoDBConnectionInfo.ExportLocation = 0;
            query.MongoDBConnectionInfo.ConnectionString = draft.DestinationDirectory;
            // The base name comes from DestinationFileName with its extension dropped, so
            // "orders.json" gives "orders". The format comes from DestinationType instead.
            query.MongoDBConnectionInfo.UserName = Path.GetFileNameWithoutExtension(draft.DestinationFileName);
            // This gives a pattern such as "*.csv". XLS and XLSX both parse to Excel, so both
            // produce "*.xlsx".
            query.MongoDBConnectionInfo.CollectionName = "*" + GetFileExtension(serverType);
        }

        static string GetFileExtension(ServerTypeEnum type)
        {
            if (type == ServerTypeEnum.CSV) return ".csv";
            if (type == ServerTypeEnum.Excel) return ".xlsx";
            if (type == ServerTypeEnum.JSON) return ".json";
            throw new NotSupportedException("Unsupported destination file type.");
        }
    }
}
