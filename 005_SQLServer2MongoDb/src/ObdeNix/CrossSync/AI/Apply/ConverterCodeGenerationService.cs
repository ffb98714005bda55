/*
 * Builds the chat messages that ask a code model for converter methods for a new Query's source
 * fields, then parses and checks the model's JSON reply. BuildRequest gives the model each column
 * with the exact header and the rowData access expression that the application owns.
 * ParseAllAndValidate maps each returned converter to a known column, requires its header to match
 * CreateQueryHeader and passes it through Validate, which enforces the body rules the system
 * prompt also states.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ObdeNix.CrossSync.AI.Discovery;
using ObdeNix.CrossSync.AI.Providers;
using SQLServer2MongoDb.Base.Enum;
using SQLServer2MongoDb.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace ObdeNix.CrossSync.AI.Apply
{
    /// <summary>
    /// Asks the model for the converters a new Query's mapping requirements call for, and checks
    /// every converter draft before it is previewed or saved.
    /// </summary>
    public static class ConverterCodeGenerationService
    {
        /// <summary>
        /// A new Query reads every source column as a nullable string, so each header takes a
        /// string value and returns the destination field's type (String when it is unknown).
        /// </summary>
        private static readonly Regex CreateQueryHeader = new Regex(@"^public [A-Za-z0-9_<>\[\]?]+ Convert\(string value, SQLServerRowData rowData\)$", RegexOptions.Compiled);

        /// <summary>
        /// Returns a system message with the reply format and C# 4 limits, and a user message with
        /// one line per source column.
        /// </summary>
        public static List<AiChatRequestMessage> BuildRequest(CreateQueryDraft draft)
        {
            if (draft == null) throw new ArgumentNullException("draft");
            var fields = new StringBuilder();
            // A null column list gives an empty field list, so the model is sent no fields.
            foreach (var column in draft.Columns ?? new List<string>())
            {
                // The destination lookup ignores case and skips null entries; when no destination
                // matches, the header's return type falls back to String.
                var destination = (draft.DestinationFields ?? new List<SchemaColumnInfo>()).FirstOrDefault(x => x != null && string.Equals(x.Name, column, StringComparison.OrdinalIgnoreCase));
                var type = destination == null ? FieldDataType.String : destination.DataType;
                // For a column order_id the access is rowData.order_id, while a column Order No
                // gets the IDictionary cast form with the name quoted and escaped.
                fields.AppendLine("- field=" + column + "; header=public " + ConvertFieldValueViewModel.GetMongoReturnTypeName(type) + " Convert(string value, SQLServerRowData rowData); rowDataAccess=" + ConverterRowDataAccessPolicy.BuildAccessExpression(column));
            }
            // The rules in this prompt are the ones that ParseAllAndValidate and Validate check
            // afterwards.
            return new List<AiChatRequestMessage>
            {
                new AiChatRequestMessage { Role = "system", Content =
                    "You write converter methods for a new ObdeNix CrossSync Query. Return exactly one JSON object without markdown: " +
                    "{\"Converters\":[{\"FieldName\":string,\"Header\":string,\"Content\":string}]}. " +
                    "Add a converter only for a source field whose value the mapping requirements transform; return an empty array when none needs one. " +
                    "FieldName is the exact source field, Header is copied unchanged from the field list, and Content is only the C# method body. " +
                    "The runtime uses CSharpCodeProvider CompilerVersion v4.0 and .NET Framework 4.0/C# 4. Do not use interpolation, null-conditional access, expression-bodied members, nameof or newer syntax. " +
                    "Inside a method named Convert, qualify framework conversion calls as System.Convert.ToX. " +
                    "SQLServerRowData is a dynamic ExpandoObject: read other fields with the rowDataAccess given, never rowData[\"field\"]." },
                new AiChatRequestMessage { Role = "user", Content =
                    "Query: " + draft.QueryName + "\nMapping requirements: " + draft.MappingRequirements + "\nSource fields:\n" + fields }
            };
        }

        /// <summary>
        /// Reads every converter of the reply. A field that is not a source column, or a second
        /// converter for the same column, rejects the whole reply.
        /// </summary>
        public static List<ConverterCodeDraft> ParseAllAndValidate(string content, IList<string> columns)
        {
            if (string.IsNullOrWhiteSpace(content)) throw new InvalidOperationException("The code model returned an empty converter draft.");
            // Only the text from the first '{' to the last '}' is parsed, so prose or a code fence
            // around the object is dropped.
            int start = content.IndexOf('{');
            int end = content.LastIndexOf('}');
            if (start < 0 || end <= start) throw new InvalidOperationException("The code model returned invalid converter JSON.");
            JObject model;
            // A parse error is rethrown as InvalidOperationException, the same type the other
            // checks throw.
            try { model = JObject.Parse(content.Substring(start, end - start + 1)); }
            catch (JsonException ex) { throw new InvalidOperationException("The code model returned invalid converter JSON: " + ex.Message); }
            var converters = model["Converters"] as JArray;
            // A missing or non-array Converters value is rejected; an empty array returns an empty
            // list.
            if (converters == null) throw new InvalidOperationException("The code model returned no Converters list.");
            var result = new List<ConverterCodeDraft>();
            foreach (var item in converters)
            {
                // The match ignores case, and the column's own spelling is stored, so orderid from
                // the model becomes OrderId; a null columns list rejects any converter.
                var field = (columns ?? new List<string>()).FirstOrDefault(x => string.Equals(x, (string)item["FieldName"], StringComparison.OrdinalIgnoreCase));
                if (field == null) throw new InvalidOperationException("A converter targets an unknown source field: " + (string)item["FieldName"]);
                // The check uses the stored column spelling, so two case variants of one name
                // count as a duplicate.
                if (result.Any(x => x.FieldName == field)) throw new InvalidOperationException("A source field has more than one converter draft: " + field);
                // Kind is set by the application, not the model; the header and body are trimmed
                // before they are checked.
                var draft = new ConverterCodeDraft { Kind = "CSharp", FieldName = field, Header = ((string)item["Header"] ?? "").Trim(), Content = ((string)item["Content"] ?? "").Trim() };
                // The header must have the exact shape public <type> Convert(string value,
                // SQLServerRowData rowData); the return type is matched only as a type-like token.
                if (!CreateQueryHeader.IsMatch(draft.Header)) throw new InvalidOperationException("The converter signature for " + field + " is not the one supplied.");
                // Any Validate failure throws, which rejects the whole reply rather than only this
                // converter.
                Validate(draft);
                result.Add(draft);
            }
            return result;
        }

        /// <summary>
        /// Checks the rules the prompts state: a C# body (not a whole method) under an
        /// application header, no direct rowData indexer and no unqualified Convert.ToX.
        /// </summary>
        public static void Validate(ConverterCodeDraft draft)
        {
            if (draft == null) throw new InvalidOperationException("The converter draft is missing.");
            if (string.IsNullOrWhiteSpace(draft.FieldName)) throw new InvalidOperationException("The converter target field is missing.");
            // An empty Kind is accepted, and any Kind other than CSharp (compared ignoring case)
            // is rejected.
            if (!string.IsNullOrWhiteSpace(draft.Kind) && !string.Equals(draft.Kind, "CSharp", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Only CSharp converters are supported: " + draft.FieldName);
            // This only requires " Convert(" somewhere in the header, which is looser than the
            // CreateQueryHeader check in ParseAllAndValidate.
            if (string.IsNullOrWhiteSpace(draft.Header) || draft.Header.IndexOf(" Convert(", StringComparison.Ordinal) < 0) throw new InvalidOperationException("The converter signature is missing for: " + draft.FieldName);
            if (string.IsNullOrWhiteSpace(draft.Content)) throw new InvalidOperationException("The converter body is empty for: " + draft.FieldName);
            // Without Multiline, ^ anchors at the start of the body, and \s* skips leading blank
            // lines, so only a body that opens with a public ... Convert( declaration is rejected.
            if (Regex.IsMatch(draft.Content, @"^\s*public\s+[^\r\n]*\bConvert\s*\(")) throw new InvalidOperationException("The converter body must not repeat the method declaration: " + draft.FieldName);
            // rowData ["x"] is rejected, but myrowData[ and obj.rowData[ are not, because of the
            // lookbehind.
            if (ConverterRowDataAccessPolicy.ContainsDirectIndexer(draft.Content)) throw new InvalidOperationException("The converter indexes rowData directly, which fails at run time: " + draft.FieldName);
            // A preceding dot passes the lookbehind, so System.Convert.ToInt32 is allowed and a
            // bare Convert.ToInt32 is rejected. Inside a method named Convert, a bare Convert
            // would bind to the method itself.
            if (Regex.IsMatch(draft.Content, @"(?<![\w.])Convert\.To")) throw new InvalidOperationException("The converter calls Convert.ToX unqualified; use System.Convert.ToX: " + draft.FieldName);
        }
    }
}
