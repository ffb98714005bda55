/*
 * Maps a datasource type name to a factory for its Create Query source or destination adapter, and
 * builds a new adapter on each resolve. Both maps are filled once, when the class is first used.
 * Every file type name from CreateQueryFileTypes shares the one file adapter, and each database
 * name gets its own adapter. Lookups ignore case, so "mongodb" finds the MongoDB entry.
 */
using System;
using System.Collections.Generic;

namespace ObdeNix.CrossSync.AI.Apply.Adapters
{
    public static class CreateQueryAdapterRegistry
    {
        static readonly Dictionary<string, Func<ICreateQuerySourceAdapter>> SourceAdapters = BuildSourceAdapters();
        static readonly Dictionary<string, Func<ICreateQueryDestinationAdapter>> DestinationAdapters = BuildDestinationAdapters();

        static Dictionary<string, Func<ICreateQuerySourceAdapter>> BuildSourceAdapters()
        {
            var result = new Dictionary<string, Func<ICreateQuerySourceAdapter>>(StringComparer.OrdinalIgnoreCase);

            // Add throws on a duplicate key, so a file type name equal to one of the database
            // names below would make the type initializer fail.
            foreach (var fileType in CreateQueryFileTypes.SupportedFileTypes)
                result.Add(fileType, () => new FileSourceAdapter());

            result.Add("MongoDB", () => new MongoSourceAdapter());
            result.Add("SQLServer", () => new SqlServerSourceAdapter());
            // Oracle is registered as a source only. The destination map has no Oracle entry, so
            // ResolveDestination("Oracle") throws.
            result.Add("Oracle", () => new OracleSourceAdapter());
            result.Add("MySQL", () => new MySqlSourceAdapter());

            return result;
        }

        static Dictionary<string, Func<ICreateQueryDestinationAdapter>> BuildDestinationAdapters()
        {
            var result = new Dictionary<string, Func<ICreateQueryDestinationAdapter>>(StringComparer.OrdinalIgnoreCase);

            foreach (var fileType in CreateQueryFileTypes.SupportedFileTypes)
                result.Add(fileType, () => new FileDestinationAdapter());

            result.Add("MongoDB", () => new MongoDestinationAdapter());
            result.Add("SQLServer", () => new SqlServerDestinationAdapter());
            result.Add("MySQL", () => new MySqlDestinationAdapter());

            return result;
        }

        public static ICreateQuerySourceAdapter ResolveSource(string type)
        {
            Func<ICreateQuerySourceAdapter> factory;
            // Null is tested first because TryGetValue throws on a null key. Null and unknown
            // names both end in the same exception.
            if (type != null && SourceAdapters.TryGetValue(type, out factory))
                return factory();

            throw new UnsupportedCreateQueryDatasourceException();
        }

        public static ICreateQueryDestinationAdapter ResolveDestination(string type)
        {
            Func<ICreateQueryDestinationAdapter> factory;
            if (type != null && DestinationAdapters.TryGetValue(type, out factory))
                return factory();

            throw new UnsupportedCreateQueryDatasourceException();
        }
    }
}
