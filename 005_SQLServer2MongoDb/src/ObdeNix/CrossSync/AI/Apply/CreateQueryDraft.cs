/*
 * Turns a finished Create Query conversation into a flat draft of source, destination, column and
 * converter settings, then runs a two-step preview-and-confirm flow before anything is saved.
 * Preview resolves the source and destination adapters, checks the converter drafts, and returns a
 * change set that carries the draft's SHA-256 fingerprint and a text preview. Apply writes only
 * when the decision is Confirm, the change set still requires confirmation, the converters pass
 * again, and the draft's fingerprint equals the one taken at preview time. The gateway then
 * creates the query and its id is returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using ObdeNix.CrossSync.AI.Chat;
using ObdeNix.CrossSync.AI.Contracts;
using ObdeNix.CrossSync.AI.Discovery;

namespace ObdeNix.CrossSync.AI.Apply
{
    public sealed class CreateQueryDraft
    {
        public string QueryType { get; set; }
        public string QueryName { get; set; }
        public string SourceType { get; set; }
        public string SourceFilePath { get; set; }
        public string SourceSheet { get; set; }
        public List<string> Columns { get; set; }
        public string DestinationType { get; set; }
        public string DestinationDirectory { get; set; }
        public string DestinationFileName { get; set; }
        public string DestinationConnection { get; set; }
        public string DestinationDatabase { get; set; }
        public string DestinationObject { get; set; }
        public string KeyFields { get; set; }
        public string DestinationUser { get; set; }
        public string DestinationPassword { get; set; }
        public string SourceConnection { get; set; }
        public string SourceDatabase { get; set; }
        public string SourceObject { get; set; }
        public string SourceServiceName { get; set; }
        public string SourceUser { get; set; }
        public string SourcePassword { get; set; }
        public List<SchemaColumnInfo> DestinationFields { get; set; }
        public string MappingRequirements { get; set; }
        public List<ConverterCodeDraft> ConverterDrafts { get; set; }

        public CreateQueryDraft()
        {
            // QueryType starts as "Main" and the lists start empty, so the string.Join calls over
            // Columns in Fingerprint and BuildPreview have a list to join unless a caller later
            // assigns null.
            QueryType = "Main"; Columns = new List<string>(); DestinationFields = new List<SchemaColumnInfo>();
            ConverterDrafts = new List<ConverterCodeDraft>();
        }

        /// <summary>
        /// Throws for a null or incomplete state. Each property is read from the fact with the same
        /// key, except Columns, which is parsed below. DestinationFields and ConverterDrafts are
        /// not filled from the state and stay as the empty lists made by the constructor.
        /// </summary>
        public static CreateQueryDraft FromState(CreateQueryConversationState state)
        {
            if (state == null || !state.IsComplete) throw new InvalidOperationException("The Create Query draft is incomplete.");
            var draft = new CreateQueryDraft
            {
                QueryName = state.GetFact("QueryName"),
                SourceType = state.GetFact("SourceType"),
                SourceFilePath = state.GetFact("SourceFilePath"),
                SourceSheet = state.GetFact("SourceSheet"),
                DestinationType = state.GetFact("DestinationType"),
                DestinationDirectory = state.GetFact("DestinationDirectory"),
                DestinationFileName = state.GetFact("DestinationFileName"),
                DestinationConnection = state.GetFact("DestinationConnection"),
                DestinationDatabase = state.GetFact("DestinationDatabase"),
                DestinationObject = state.GetFact("DestinationObject"),
                KeyFields = state.GetFact("KeyFields"),
                DestinationUser = state.GetFact("DestinationUser"),
                DestinationPassword = state.GetFact("DestinationPassword"),
                SourceConnection = state.GetFact("SourceConnection"),
                SourceDatabase = state.GetFact("SourceDatabase"),
                SourceObject = state.GetFact("SourceObject"),
                SourceServiceName = state.GetFact("SourceServiceName"),
                SourceUser = state.GetFact("SourceUser"),
                SourcePassword = state.GetFact("SourcePassword"),
                MappingRequirements = state.GetFact("MappingRequirements")
            };
            // The Columns fact is a comma-separated list. For example, " Id, Name,,  ,Total "
            // gives Id, Name, Total: the split drops the empty segment, the Trim check drops the
            // blank one, and each kept name is trimmed.
            string columns = state.GetFact("Columns");
            if (!string.IsNullOrWhiteSpace(columns))
                foreach (string c in columns.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                    if (c.Trim().Length > 0) draft.Columns.Add(c.Trim());
            return draft;
        }

        /// <summary>
        /// Joins every setting with '|' in a fixed order and hashes the result with SHA-256 into
        /// Base64. The joined settings include the credentials, each destination field as
        /// Name:DataType, and each converter's FingerprintValue. Changing any one of them gives a
        /// different string, and Apply relies on this to reject a draft edited after preview.
        /// </summary>
        public string Fingerprint()
        {
            var converterFingerprint = new StringBuilder();
            // A null converter still adds a '|' with an empty value, so both the number of
            // converters and their order change the hash.
            foreach (ConverterCodeDraft converter in ConverterDrafts ?? new List<ConverterCodeDraft>())
                converterFingerprint.Append('|').Append(converter == null ? "" : converter.FingerprintValue());
            string value = string.Join("|",
                new[] { QueryType, QueryName, SourceType, SourceFilePath, SourceSheet,
                        string.Join(",", Columns), DestinationType, DestinationDirectory, DestinationFileName,
                        DestinationConnection, DestinationDatabase, DestinationObject, KeyFields, DestinationUser,
                        DestinationPassword,
                        SourceConnection, SourceDatabase, SourceObject, SourceServiceName, SourceUser, SourcePassword,
                        string.Join(",", (DestinationFields ?? new List<SchemaColumnInfo>())
                            .Select(x => x == null ? "" : x.Name + ":" + x.DataType.ToString())),
                        MappingRequirements, converterFingerprint.ToString() });
            // A SHA-256 hash is 32 bytes, so the Base64 result is always 44 characters long.
            using (SHA256 sha = SHA256.Create())
                return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(value ?? "")));
        }

        /// <summary>
        /// Builds the text shown before confirmation. Only the file name part of SourceFilePath is
        /// shown, and the sheet is added only when set. Each converter appears as a csharp block,
        /// with its Header followed by its Content inside braces.
        /// </summary>
        public string BuildPreview()
        {
            var sb = new StringBuilder();
            sb.AppendLine("Create Main Query: " + QueryName);
            // For example, the path C:\data\orders.xlsx with sheet Q1 and type Excel gives
            // "Source: Excel / orders.xlsx / Q1".
            sb.AppendLine("Source: " + SourceType + " / " + System.IO.Path.GetFileName(SourceFilePath) +
                          (string.IsNullOrWhiteSpace(SourceSheet) ? "" : " / " + SourceSheet));
            // A blank DestinationConnection picks the file-style line (file name and directory).
            // Otherwise the line shows the database and object.
            if (string.IsNullOrWhiteSpace(DestinationConnection))
                sb.AppendLine("Destination: " + DestinationType + " / " + DestinationFileName + " / " +
                              DestinationDirectory);
            else
                sb.AppendLine("Destination: " + DestinationType + " / " + DestinationDatabase + " / " +
                              DestinationObject);
            sb.AppendLine("Columns: " + string.Join(", ", Columns));
            if (!string.IsNullOrWhiteSpace(KeyFields)) sb.AppendLine("Key fields: " + KeyFields);
            if (!string.IsNullOrWhiteSpace(MappingRequirements)) sb.AppendLine("Mapping: " + MappingRequirements);
            foreach (ConverterCodeDraft converter in ConverterDrafts ?? new List<ConverterCodeDraft>())
            {
                sb.AppendLine("Converter field: " + converter.FieldName);
                sb.AppendLine("```csharp");
                sb.AppendLine(converter.Header);
                sb.AppendLine("{");
                sb.AppendLine(converter.Content);
                sb.AppendLine("}");
                sb.AppendLine("```");
            }
            sb.Append("The Query will be saved but will not be run or tested.");
            return sb.ToString();
        }
    }

    /// <summary>
    /// On a declined decision only Mutated=false and Message are set. QueryId is filled only when
    /// the gateway has created a query.
    /// </summary>
    public sealed class CreateQueryApplyResult
    {
        public bool Mutated { get; set; }
        public string QueryId { get; set; }
        public string Message { get; set; }
    }

    public sealed class CreateQueryApplyCoordinator
    {
        /// <summary>
        /// The gateway is the only member here that creates anything. The constructor rejects null,
        /// so Apply can call it without a check.
        /// </summary>
        private readonly ICreateQueryMutationGateway _gateway;
        public CreateQueryApplyCoordinator(ICreateQueryMutationGateway gateway)
        {
            if (gateway == null) throw new ArgumentNullException("gateway");
            _gateway = gateway;
        }

        public AssistantChangeSet Preview(CreateQueryConversationState state)
        {
            // FromState throws for an incomplete state before any adapter or converter check runs.
            return Preview(CreateQueryDraft.FromState(state));
        }

        public AssistantChangeSet Preview(CreateQueryDraft draft)
        {
            if (draft == null) throw new ArgumentNullException("draft");
            // The return values are not used. The change set is built only if both calls and
            // ValidateConverters return normally.
            Adapters.CreateQueryAdapterRegistry.ResolveSource(draft.SourceType);
            Adapters.CreateQueryAdapterRegistry.ResolveDestination(draft.DestinationType);
            ValidateConverters(draft);
            // RequiresConfirmation is set to true here, and Apply refuses any change set without
            // it. TargetId "new" marks a query that does not exist yet.
            return new AssistantChangeSet
            {
                TargetKind = "Query", TargetId = "new",
                TargetFingerprint = draft.Fingerprint(), Preview = draft.BuildPreview(), RequiresConfirmation = true
            };
        }

        public CreateQueryApplyResult Apply(CreateQueryConversationState state, AssistantChangeSet changeSet,
            CreateQueryApplyDecision decision)
        {
            // The decision is checked before FromState, so a declined apply returns a message even
            // when the state is incomplete.
            if (decision != CreateQueryApplyDecision.Confirm)
                return new CreateQueryApplyResult { Mutated = false, Message = "No changes were applied." };
            return Apply(CreateQueryDraft.FromState(state), changeSet, decision);
        }

        public CreateQueryApplyResult Apply(CreateQueryDraft draft, AssistantChangeSet changeSet,
            CreateQueryApplyDecision decision)
        {
            if (decision != CreateQueryApplyDecision.Confirm)
                return new CreateQueryApplyResult { Mutated = false, Message = "No changes were applied." };
            // The order of checks is: declined decision, then a missing or unconfirmable change
            // set, then a null draft, then converter rules, then the fingerprint. The gateway is
            // reached only after all of them pass.
            if (changeSet == null || !changeSet.RequiresConfirmation)
                throw new InvalidOperationException("A confirmed Create Query preview is required.");
            if (draft == null) throw new ArgumentNullException("draft");
            ValidateConverters(draft);
            // An ordinal comparison of the Base64 hashes. Any edit to a fingerprinted field
            // between Preview and Apply makes the two differ and stops the create.
            if (!string.Equals(changeSet.TargetFingerprint, draft.Fingerprint(), StringComparison.Ordinal))
                throw new InvalidOperationException(
                    "The Create Query draft changed after preview. Review it again before applying.");
            string id = _gateway.CreateMainQuery(draft);
            return new CreateQueryApplyResult
            {
                Mutated = true, QueryId = id,
                Message = "Query '" + draft.QueryName + "' was created. It was not run or tested."
            };
        }

        /// <summary>
        /// Each converter must name a field in Columns, compared case-insensitively, and each field
        /// may have only one converter. For example, with Columns [Id, Name], converters for "name"
        /// and then "NAME" pass the first check, but the second fails as a duplicate. A null entry
        /// fails as an unknown field. Each converter that passes is then handed to
        /// ConverterCodeGenerationService.Validate.
        /// </summary>
        private static void ValidateConverters(CreateQueryDraft draft)
        {
            var columns = new HashSet<string>(draft.Columns ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (ConverterCodeDraft converter in draft.ConverterDrafts ?? new List<ConverterCodeDraft>())
            {
                if (converter == null || !columns.Contains(converter.FieldName))
                    throw new InvalidOperationException("A converter targets an unknown source field.");
                if (!seen.Add(converter.FieldName))
                    throw new InvalidOperationException("A source field has more than one converter draft.");
                ConverterCodeGenerationService.Validate(converter);
            }
        }
    }
}
