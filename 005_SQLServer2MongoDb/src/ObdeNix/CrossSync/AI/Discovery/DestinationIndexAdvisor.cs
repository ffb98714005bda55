/*
 * Holds the outcome of checking whether a destination already has an index for the configured key
 * fields, and turns it into a text block for a model prompt. BuildPromptEvidence writes one line
 * each for type, object, key lookup and status. It adds the matched index and the detail only when
 * they are not blank, and ends with a single response rule picked by Status.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ObdeNix.CrossSync.AI.Discovery
{
    /// <summary>
    /// JoinOperator is the word written before this field's name when several key fields are
    /// joined; it is ignored on the first field.
    /// </summary>
    public class DestinationKeyFieldInfo
    {
        public string Name { get; set; }
        public string JoinOperator { get; set; }
    }

    public class DestinationIndexDefinition
    {
        public string Name { get; set; }
        public List<string> KeyFields { get; set; } = new List<string>();
        public bool IsUnique { get; set; }
    }

    public class DestinationIndexInspectionResult
    {
        public List<DestinationKeyFieldInfo> KeyFields { get; set; } = new List<DestinationKeyFieldInfo>();
        public DestinationIndexCoverageStatus Status { get; set; }
        public string DestinationType { get; set; }
        public string ObjectName { get; set; }
        public string MatchedIndexName { get; set; }
        public string Detail { get; set; }

        /// <summary>
        /// A null type or object is shown as Unknown, so each header line is always written.
        /// </summary>
        public string BuildPromptEvidence()
        {
            var builder = new StringBuilder();
            builder.AppendLine("READ-ONLY DESTINATION INDEX INSPECTION (trusted local metadata):");
            builder.AppendLine("Destination type: " + (DestinationType ?? "Unknown"));
            builder.AppendLine("Destination object: " + (ObjectName ?? "Unknown"));
            builder.AppendLine("Key lookup: " + FormatKeyFields(KeyFields));
            builder.AppendLine("Index coverage: " + Status);
            if (!string.IsNullOrWhiteSpace(MatchedIndexName)) builder.AppendLine("Matching index: " + MatchedIndexName);
            if (!string.IsNullOrWhiteSpace(Detail)) builder.AppendLine("Finding: " + Detail);

            // Present, Missing and Unknown each get their own rule; any other Status value falls
            // through to the not-applicable rule.
            if (Status == DestinationIndexCoverageStatus.Present)
                builder.AppendLine("Response rule: The configured Key field lookup is already covered. Do not recommend another Key field index.");
            else if (Status == DestinationIndexCoverageStatus.Missing)
                builder.AppendLine("Response rule: Add a concise recommendation to create an index matching the Key field lookup and include a database-specific example command for manual review. Do not claim an index was created, and do not execute any database command. A normal non-unique index is the safe default; mention unique only as an optional choice after duplicate data has been checked.");
            else if (Status == DestinationIndexCoverageStatus.Unknown)
                builder.AppendLine("Response rule: State that index coverage could not be verified. Do not claim that an index is missing.");
            else
                builder.AppendLine("Response rule: Key field index advice is not applicable to this Query. Do not recommend a database index.");
            return builder.ToString();
        }

        /// <summary>
        /// Fields A, B with JoinOperator AND and C with OR give "A AND B OR C"; a null or empty
        /// list gives "[None]".
        /// </summary>
        private static string FormatKeyFields(IEnumerable<DestinationKeyFieldInfo> fields)
        {
            var values = (fields ?? Enumerable.Empty<DestinationKeyFieldInfo>()).ToList();
            if (values.Count == 0) return "[None]";
            // Starting the builder with the first name keeps a separator off the front of the
            // result.
            var builder = new StringBuilder(values[0].Name);
            for (var index = 1; index < values.Count; index++)
                builder.Append(" ").Append(values[index].JoinOperator).Append(" ").Append(values[index].Name);
            return builder.ToString();
        }
    }
}
