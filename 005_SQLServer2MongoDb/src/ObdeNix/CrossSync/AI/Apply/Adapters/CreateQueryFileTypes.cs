/*
 * Recognizes the file formats Create Query can read or write and turns their names into
 * ServerTypeEnum values, ignoring case. Excel, XLS and XLSX all give Excel, so three formats are
 * reached through five names.
 */
using System;
using System.Collections.Generic;
using SQLServer2MongoDb.Base.Enum;

namespace ObdeNix.CrossSync.AI.Apply.Adapters
{
    public static class CreateQueryFileTypes
    {
        static readonly Dictionary<string, ServerTypeEnum> SupportedTypes =
            new Dictionary<string, ServerTypeEnum>(StringComparer.OrdinalIgnoreCase)
            {
                { "Excel", ServerTypeEnum.Excel },
                { "XLS", ServerTypeEnum.Excel },
                { "XLSX", ServerTypeEnum.Excel },
                { "CSV", ServerTypeEnum.CSV },
                { "JSON", ServerTypeEnum.JSON }
            };

        public static bool IsFileType(string value)
        {
            return value != null && SupportedTypes.ContainsKey(value);
        }

        public static IEnumerable<string> SupportedFileTypes
        {
            // Returns the dictionary's key collection, which the adapter registry enumerates to
            // register one file adapter per name.
            get { return SupportedTypes.Keys; }
        }

        public static ServerTypeEnum Parse(string value, bool source)
        {
            ServerTypeEnum result;
            // Null or unknown names throw. The source flag only picks "sources" or "destinations"
            // for the message.
            if (value != null && SupportedTypes.TryGetValue(value, out result))
                return result;

            throw new NotSupportedException("AI Apply currently supports file " + (source ? "sources" : "destinations") + " only.");
        }
    }
}
