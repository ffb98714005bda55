/*
 * Validates and writes a file source for a Create Query draft. Validate only checks that the file
 * exists and that its type parses. Write then resolves the object to read, which is a sheet for
 * Excel and the file's own name otherwise. It stores that object in query.SQLConnectionInfo, with
 * the file path as the database name.
 */
using System;
using System.IO;
using SQLServer2MongoDb.Base.Enum;
using SQLServer2MongoDb.Models;
using SQLServer2MongoDb.ViewModels;

namespace ObdeNix.CrossSync.AI.Apply.Adapters
{
    public sealed class FileSourceAdapter : ICreateQuerySourceAdapter
    {
        public void Validate(CreateQueryDraft draft)
        {
            if (draft == null) throw new ArgumentNullException("draft");
            // File.Exists returns false for a null path, so a draft without a path ends here with
            // FileNotFoundException.
            if (!File.Exists(draft.SourceFilePath))
                throw new FileNotFoundException("The source file no longer exists.", draft.SourceFilePath);
            CreateQueryFileTypes.Parse(draft.SourceType, true);
        }

        public void Write(QueryViewModel query, CreateQueryDraft draft)
        {
            if (query == null) throw new ArgumentNullException("query");
            if (draft == null) throw new ArgumentNullException("draft");

            var sourceType = CreateQueryFileTypes.Parse(draft.SourceType, true);
            query.SQLConnectionInfo.ServerType = (int)sourceType;
            query.SQLConnectionInfo.DatabaseName = draft.SourceFilePath;

            // The Excel sheet is checked only here, so a draft without a sheet passes Validate and
            // then fails in Write.
            var sourceObject = GetSourceObject(draft, sourceType);
            if (sourceType == ServerTypeEnum.Excel)
            {
                // Adds a trailing "$" unless one is present: "Sheet1" becomes "Sheet1$", and
                // "Sheet1$" stays as it is.
                var naturalName = sourceObject.EndsWith("$", StringComparison.Ordinal)
                    ? sourceObject : sourceObject + "$";

                query.SQLConnectionInfo.TableName =
                    SQLTableAndViewModel.MakeTable(Path.GetFileNameWithoutExtension(draft.SourceFilePath), naturalName, false).Name;
                query.SQLConnectionInfo.NaturalTableName = naturalName;
            }
            else
            {
                query.SQLConnectionInfo.TableName = sourceObject;
                query.SQLConnectionInfo.NaturalTableName = sourceObject;
            }

            query.SQLConnectionInfo.IsTable = true;
            query.SQLConnectionInfo.IsForceConnected = true;
            query.SQLConnectionInfo.NoFileHeader = false;
        }

        static string GetSourceObject(CreateQueryDraft draft, ServerTypeEnum sourceType)
        {
            if (sourceType == ServerTypeEnum.Excel)
            {
                if (string.IsNullOrWhiteSpace(draft.SourceSheet))
                    throw new InvalidOperationException("The Excel source sheet is missing.");
                return draft.SourceSheet;
            }

            // Non-Excel sources use the file name with its extension, so a path ending in
            // "orders.csv" gives "orders.csv".
            return Path.GetFileName(draft.SourceFilePath);
        }
    }
}
