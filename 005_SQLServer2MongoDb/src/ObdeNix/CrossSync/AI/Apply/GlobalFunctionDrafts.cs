/*
 * Turns a Global Function group change proposed by a code model into a draft that waits for
 * confirmation. GlobalFunctionDraftService picks the target group from the open editor or from the
 * question, and builds a request holding the other groups' signatures and the target's current
 * code. It then parses the reply into a GlobalFunctionDraft after name and clash checks, and
 * BuildPreview renders that draft as text. NormalizeOperation maps route operations to Create,
 * Update or Delete.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ObdeNix.CrossSync.AI.Chat;
using ObdeNix.CrossSync.AI.Context;
using ObdeNix.CrossSync.AI.Contracts;
using ObdeNix.CrossSync.AI.Providers;
using SQLServer2MongoDb.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ObdeNix.CrossSync.AI.Apply
{
    /// <summary>
    /// A Global Function change awaiting confirmation. Operation is Create, Update or Delete;
    /// the Original values are what the preview compares against.
    /// </summary>
    public sealed class GlobalFunctionDraft
    {
        public string Operation { get; set; }
        /// <summary>
        /// Id of the group being changed; ParseAndValidate leaves it null when there is no target.
        /// </summary>
        public string TargetFunctionId { get; set; }
        /// <summary>
        /// The name and code before the change, both null when there is no target.
        /// </summary>
        public string OriginalName { get; set; }
        public string OriginalCode { get; set; }
        public string Name { get; set; }
        public string Code { get; set; }
        /// <summary>
        /// Read only by BuildPreview, and only for a delete.
        /// </summary>
        public List<string> UsageLocations { get; set; }
        /// <summary>
        /// This is an exact, case-sensitive compare; any other value, including null, is shown as
        /// an update by BuildPreview.
        /// </summary>
        public bool IsCreate { get { return Operation == "Create"; } }
        public bool IsDelete { get { return Operation == "Delete"; } }

        public string BuildPreview()
        {
            var sb = new StringBuilder();
            // The first line reads, for example, "Update Global Function: DateHelpers".
            sb.AppendLine((IsCreate ? "Create" : IsDelete ? "Delete" : "Update") + " Global Function: " + Name);
            // The comparison is ordinal, so a change of case alone shows as a rename; a create has
            // no old name to compare.
            if (!IsCreate && !string.Equals(OriginalName, Name, StringComparison.Ordinal)) sb.AppendLine("Name: " + OriginalName + " -> " + Name);
            // Create and update show the whole new code rather than a diff; delete shows no code.
            if (!IsDelete)
            {
                sb.AppendLine("```csharp");
                sb.AppendLine(Code);
                sb.AppendLine("```");
            }
            // A delete lists every place that still calls one of the group's functions, since
            // those scripts stop compiling once it is gone.
            if (IsDelete && UsageLocations != null && UsageLocations.Count > 0)
            {
                sb.AppendLine("Still referenced by:");
                foreach (var location in UsageLocations) sb.AppendLine("- " + location);
            }
            // TrimEnd drops the trailing newline that the last AppendLine leaves.
            return sb.ToString().TrimEnd();
        }
    }

    public static class GlobalFunctionDraftService
    {
        /// <summary>
        /// Create and Add create, Delete deletes, and every other route operation (Edit, Configure,
        /// Optimize) updates an existing group.
        /// </summary>
        public static string NormalizeOperation(string operation)
        {
            // For example, "add" returns Create, "edit" returns Update, and null returns Update.
            if (string.Equals(operation, "Create", StringComparison.OrdinalIgnoreCase) || string.Equals(operation, "Add", StringComparison.OrdinalIgnoreCase)) return "Create";
            if (string.Equals(operation, "Delete", StringComparison.OrdinalIgnoreCase)) return "Delete";
            return "Update";
        }

        /// <summary>
        /// An editor open on an existing group names it; otherwise the groups whose name or one of
        /// whose function names the question mentions, ignoring case.
        /// </summary>
        public static List<GlobalFunctionModel> FindCandidates(List<GlobalFunctionModel> functions, AssistantContextInfo context, string question)
        {
            // Null groups are dropped before any matching.
            var all = (functions ?? new List<GlobalFunctionModel>()).Where(x => x != null).ToList();
            var editor = context == null ? null : context.GlobalFunctionEditorTarget;
            // With an existing group open, only that id is returned (an empty list if no group has
            // it) and the question is ignored; a new-function editor falls through to text
            // matching.
            if (editor != null && editor.IsAvailable && !editor.IsNewFunction)
                return all.Where(x => string.Equals(x.Id, editor.CurrentFunctionId, StringComparison.OrdinalIgnoreCase)).ToList();
            var text = question ?? "";
            // This is a plain substring match, so a function named Pad matches a question that
            // says padding, and several groups may be returned.
            return all.Where(x => (!string.IsNullOrWhiteSpace(x.Name) && text.IndexOf(x.Name, StringComparison.OrdinalIgnoreCase) >= 0)
                || (x.Functions ?? new List<string>()).Any(name => !string.IsNullOrWhiteSpace(name) && text.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0)).ToList();
        }

        /// <summary>
        /// Other groups' signatures are listed so the model avoids their names; ParseAndValidate
        /// enforces this on the reply.
        /// </summary>
        public static List<AiChatRequestMessage> BuildRequest(string question, AssistantQuestionRoute route, AssistantContextInfo context, List<GlobalFunctionModel> functions, GlobalFunctionModel target)
        {
            var editor = context == null ? null : context.GlobalFunctionEditorTarget;
            // An editor open on the target holds the newest, possibly unsaved, code.
            var currentCode = target == null ? null
                : editor != null && editor.IsAvailable && !editor.IsNewFunction && string.Equals(editor.CurrentFunctionId, target.Id, StringComparison.OrdinalIgnoreCase) ? editor.CurrentCode : target.Code;
            var user = new StringBuilder();
            user.AppendLine("Request: " + question);
            user.AppendLine("Existing Global Function signatures (do not reuse these names for new functions):");
            // The target is excluded by reference, because its full code is sent below instead of
            // its signatures.
            foreach (var function in (functions ?? new List<GlobalFunctionModel>()).Where(x => x != null && x != target))
                foreach (var signature in function.DisplayFunctions ?? new List<string>()) user.AppendLine("- " + function.Name + ": " + signature);
            if (target != null)
            {
                user.AppendLine("Current Global Function group: " + target.Name);
                user.AppendLine(currentCode ?? "");
            }
            // The system prompt changes only in whether the group is new or being changed, plus
            // the route-specific examples from AssistantCodeExampleCatalog.
            return new List<AiChatRequestMessage>
            {
                new AiChatRequestMessage { Role = "system", Content =
                    "You write Global Functions for ObdeNix CrossSync. Return exactly one JSON object without markdown: {\"Name\":string,\"Code\":string}. " +
                    "Name is the group name; Code holds complete C# method declarations with return type and name, which converters, checks and Triggers call as GlobalFunction.Name(...). " +
                    (target == null ? "Create a new group. " : "Change the current group as requested and keep every function that the request does not touch. ") +
                    "The runtime uses CSharpCodeProvider CompilerVersion v4.0 and .NET Framework 4.0/C# 4. Do not use interpolation, null-conditional access, expression-bodied members, nameof, async/await or newer syntax.\n" +
                    AssistantCodeExampleCatalog.Select(route, context) },
                new AiChatRequestMessage { Role = "user", Content = user.ToString() }
            };
        }

        /// <summary>
        /// The code must declare at least one function, and no function name may also belong to
        /// another group, because GlobalFunction.Name(...) is resolved by name alone.
        /// </summary>
        public static GlobalFunctionDraft ParseAndValidate(string content, string operation, GlobalFunctionModel target, List<GlobalFunctionModel> functions)
        {
            if (string.IsNullOrWhiteSpace(content)) throw new InvalidOperationException("The code model returned an empty Global Function draft.");
            // As with converters, only the text from the first '{' to the last '}' is parsed, and
            // parse errors become InvalidOperationException.
            int start = content.IndexOf('{');
            int end = content.LastIndexOf('}');
            if (start < 0 || end <= start) throw new InvalidOperationException("The code model returned invalid Global Function JSON.");
            JObject model;
            try { model = JObject.Parse(content.Substring(start, end - start + 1)); }
            catch (JsonException ex) { throw new InvalidOperationException("The code model returned invalid Global Function JSON: " + ex.Message); }
            var name = ((string)model["Name"] ?? "").Trim();
            // An empty Name in the reply keeps the target's name on an update; on a create it
            // fails the check below.
            if (name.Length == 0 && target != null) name = target.Name;
            var code = ((string)model["Code"] ?? "").Trim();
            if (name.Length == 0) throw new InvalidOperationException("The Global Function name is required.");
            if (code.Length == 0) throw new InvalidOperationException("The code model did not return Global Function code.");
            var parsed = new GlobalFunctionModel { Name = name, Code = code };
            // Functions is checked after UpdateFunctions runs on the parsed code, and a group that
            // declares no function is rejected.
            parsed.UpdateFunctions();
            if (parsed.Functions.Count == 0) throw new InvalidOperationException("The Global Function code declares no function.");
            // Every group except the target (matched by id, ignoring case) is checked; for a
            // create, every group is checked.
            foreach (var other in (functions ?? new List<GlobalFunctionModel>()).Where(x => x != null && (target == null || !string.Equals(x.Id, target.Id, StringComparison.OrdinalIgnoreCase))))
            {
                // Group names clash ignoring case, so Dates against dates is rejected.
                if (string.Equals(other.Name, name, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("A Global Function group with this name already exists: " + name);
                // List.Contains is case-sensitive, unlike the group-name check, and the first
                // clash found stops the parse.
                var clash = parsed.Functions.FirstOrDefault(x => (other.Functions ?? new List<string>()).Contains(x));
                if (clash != null) throw new InvalidOperationException("The function " + clash + " already exists in Global Function group " + other.Name + ".");
            }
            // Operation is Create only for the exact string "Create"; anything else, Delete
            // included, becomes Update, so pass NormalizeOperation's result. OriginalCode is the
            // saved code of the target, not the editor code sent in the request.
            return new GlobalFunctionDraft
            {
                Operation = operation == "Create" ? "Create" : "Update",
                TargetFunctionId = target == null ? null : target.Id,
                OriginalName = target == null ? null : target.Name,
                OriginalCode = target == null ? null : target.Code,
                Name = name,
                Code = code
            };
        }
    }
}
