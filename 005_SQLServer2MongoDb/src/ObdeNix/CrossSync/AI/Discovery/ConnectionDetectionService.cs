/*
 * Finds connection strings in free text and returns them in the order they appear, each with a
 * guess at the source type. Find runs two patterns over the same text. One matches URIs with a
 * known scheme, and the other matches key/value strings starting at server= or data source=. It
 * merges the matches by position, trims trailing dots and commas, and labels each value through
 * GetHint. Key/value matches begin with server or data source, so GetHint gives them a null hint.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace ObdeNix.CrossSync.AI.Discovery
{
    public sealed class DetectedConnection
    {
        public string Value { get; set; }
        public string SourceTypeHint { get; set; }
    }

    public static class ConnectionDetectionService
    {
        private static readonly Regex UriConnection = new Regex(@"(?i)\b(mongodb\+srv|mongodb|mysql|sqlserver|oracle|https?)://[^\s""'<>]+", RegexOptions.Compiled);
        /// <summary>
        /// Stops at the last semicolon on the line, so any text after it is dropped:
        /// "Server=a;Database=b;User=c" yields "Server=a;Database=b;".
        /// </summary>
        private static readonly Regex KeyValueConnection = new Regex(@"(?i)\b(?:server|data\s+source)\s*=[^\r\n]*?;(?:[^\r\n;]*;)*", RegexOptions.Compiled);
        public static List<DetectedConnection> Find(string text)
        {
            var result = new List<DetectedConnection>();
            if (string.IsNullOrWhiteSpace(text)) return result;
            var matches = new List<Match>();
            foreach (Match match in UriConnection.Matches(text)) matches.Add(match);
            foreach (Match match in KeyValueConnection.Matches(text)) matches.Add(match);
            matches.Sort((left, right) => left.Index.CompareTo(right.Index));
            foreach (Match match in matches)
            {
                var value = match.Value.TrimEnd('.', ',');
                if (value.Length == 0) continue;
                result.Add(new DetectedConnection { Value = value, SourceTypeHint = GetHint(value) });
            }
            return result;
        }

        private static string GetHint(string value)
        {
            if (value.StartsWith("mongodb", StringComparison.OrdinalIgnoreCase)) return "MongoDB";
            if (value.StartsWith("mysql", StringComparison.OrdinalIgnoreCase)) return "MySQL";
            if (value.StartsWith("sqlserver", StringComparison.OrdinalIgnoreCase)) return "SQLServer";
            if (value.StartsWith("oracle", StringComparison.OrdinalIgnoreCase)) return "Oracle";
            if (value.StartsWith("http", StringComparison.OrdinalIgnoreCase)) return "API";
            return null;
        }
    }
}
