/*
 * Builds a list of destination connections from existing queries, shows that list as numbered
 * lines, and maps a user's reply back to one entry. ListDestinations groups queries by server
 * type, connection string and database, and counts how many queries use each destination. Render
 * and Match must receive the same list in the same order, because Match reads a numeric reply as a
 * position in the text that Render produced. Labels are used both for display and for matching
 * replies that are not numbers.
 */
using System;
using System.Collections.Generic;
using System.Text;
using ObdeNix.CrossSync.AI.Chat;
using SQLServer2MongoDb.Base.Enum;
using SQLServer2MongoDb.ViewModels;

namespace ObdeNix.CrossSync.AI.Discovery {
    public class CreateQueryConnectionOption {
        public int ServerType { get; set; }
        public string TypeName { get; set; }
        public string Label { get; set; }
        public string ConnectionString { get; set; }
        public string DatabaseName { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public int UsedByQueryCount { get; set; }
    }

    public static class CreateQueryConnectionCatalog {
        /// <summary>
        /// An unknown or blank destinationType turns filtering off, so every type is listed.
        /// Queries that share a server type, connection string and database, compared
        /// case-insensitively, become one option whose UsedByQueryCount is raised. The first query
        /// seen supplies the user name and password.
        /// </summary>
        public static List<CreateQueryConnectionOption> ListDestinations(IEnumerable<QueryViewModel> queries, string destinationType) {
            List<CreateQueryConnectionOption> options = new List<CreateQueryConnectionOption>();
            if (queries == null) return options;
            int serverType;
            // When this is false, serverType stays 0 and is never compared.
            bool filterByType = TryResolveServerType(destinationType, out serverType);
            foreach (QueryViewModel query in queries) {
                if (query == null || query.MongoDBConnectionInfo == null) continue;
                int currentServerType = query.MongoDBConnectionInfo.ServerType;
                if (filterByType && currentServerType != serverType) continue;
                string connectionString = query.MongoDBConnectionInfo.ConnectionString;
                string databaseName = query.MongoDBConnectionInfo.DatabaseName;
                // A query without a connection string or database is skipped entirely, so it adds
                // nothing to any count.
                if (string.IsNullOrWhiteSpace(connectionString) || string.IsNullOrWhiteSpace(databaseName)) continue;
                CreateQueryConnectionOption existing = Find(options, currentServerType, connectionString, databaseName);
                if (existing != null) { existing.UsedByQueryCount++; continue; }
                // A number with no matching enum member turns into its digit string, for example
                // "7", and that string becomes the type name.
                string typeName = ((ServerTypeEnum)currentServerType).ToString();
                options.Add(new CreateQueryConnectionOption {
                    ServerType = currentServerType,
                    TypeName = typeName,
                    Label = BuildLabel(typeName, connectionString, databaseName),
                    ConnectionString = connectionString,
                    DatabaseName = databaseName,
                    UserName = query.MongoDBConnectionInfo.UserName,
                    Password = query.MongoDBConnectionInfo.PassWord,
                    UsedByQueryCount = 1
                });
            }
            // Most used first, then by label ignoring case. Example: counts 1, 3 and 1 with labels
            // "b" and "A" on the 1s give the order 3, then "A", then "b".
            options.Sort((left, right) => {
                int byUse = right.UsedByQueryCount.CompareTo(left.UsedByQueryCount);
                return byUse == 0 ? string.Compare(left.Label, right.Label, StringComparison.OrdinalIgnoreCase) : byUse;
            });
            return options;
        }

        /// <summary>
        /// Returns null, not an empty string, when there is nothing to list. Otherwise it writes
        /// lines such as "1. label", separated by newlines, with no newline at the end.
        /// </summary>
        public static string Render(IList<CreateQueryConnectionOption> options) {
            if (options == null || options.Count == 0) return null;
            StringBuilder result = new StringBuilder();
            for (int index = 0; index < options.Count; index++) {
                // A newline goes before every entry except the first.
                if (result.Length > 0) result.AppendLine();
                result.Append(index + 1).Append(". ").Append(options[index].Label);
            }
            return result.ToString();
        }

        /// <summary>
        /// A reply that parses as an integer is treated only as a position: with 3 options, "2"
        /// gives options[1], while "0" or "4" give null with no fallback to label search. Any other
        /// text must appear, ignoring case, inside exactly one label. If no label contains it, or
        /// more than one does, the result is null.
        /// </summary>
        public static CreateQueryConnectionOption Match(IList<CreateQueryConnectionOption> options, string reply) {
            if (options == null || options.Count == 0 || string.IsNullOrWhiteSpace(reply)) return null;
            string text = reply.Trim();
            int ordinal;
            // The reply is trimmed first, so " 2 " counts as 2. A signed value such as "-1" also
            // parses, then falls outside the range and gives null.
            if (int.TryParse(text, out ordinal)) return ordinal >= 1 && ordinal <= options.Count ? options[ordinal - 1] : null;
            CreateQueryConnectionOption match = null;
            foreach (CreateQueryConnectionOption option in options) {
                if (option == null || string.IsNullOrWhiteSpace(option.Label) || option.Label.IndexOf(text, StringComparison.OrdinalIgnoreCase) < 0) continue;
                // A second label containing the text makes the reply ambiguous, so the search
                // stops and returns null.
                if (match != null) return null;
                match = option;
            }
            return match;
        }

        /// <summary>
        /// Linear scan using the same key the caller deduplicates on: exact server type plus
        /// case-insensitive connection string and database name.
        /// </summary>
        private static CreateQueryConnectionOption Find(IList<CreateQueryConnectionOption> options, int serverType, string connection, string database) {
            foreach (CreateQueryConnectionOption option in options) {
                if (option.ServerType == serverType && string.Equals(option.ConnectionString, connection, StringComparison.OrdinalIgnoreCase) && string.Equals(option.DatabaseName, database, StringComparison.OrdinalIgnoreCase)) return option;
            }
            return null;
        }

        /// <summary>
        /// Parts are joined with " · ". The connection text goes through AiRedactor.Redact. Because
        /// Match searches the label, a reply can name the type or the database.
        /// </summary>
        private static string BuildLabel(string typeName, string connection, string database) {
            return typeName + " · " + database + " · " + AiRedactor.Redact(connection);
        }

        /// <summary>
        /// Compares the trimmed text, ignoring case, against each ServerTypeEnum member name.
        /// Numeric text such as "1" matches no name and returns false.
        /// </summary>
        private static bool TryResolveServerType(string destinationType, out int serverType) {
            serverType = 0;
            if (string.IsNullOrWhiteSpace(destinationType)) return false;
            foreach (ServerTypeEnum value in Enum.GetValues(typeof(ServerTypeEnum))) {
                if (!string.Equals(value.ToString(), destinationType.Trim(), StringComparison.OrdinalIgnoreCase)) continue;
                serverType = (int)value;
                return true;
            }
            return false;
        }
    }
}
