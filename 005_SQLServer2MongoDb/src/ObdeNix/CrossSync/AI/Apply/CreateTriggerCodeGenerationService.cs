/*
 * Builds chat prompts that ask a language model to write, repair or optimize the body of a
 * CSharpScript Trigger, then turns the model's reply into a compiled, checked body. BuildRequest
 * assembles a system message of rules that vary by trigger time and requested capabilities, plus a
 * user message that carries the draft, the per-item data contract, the trigger API context and
 * code examples; the repair and optimization builders append to those two messages.
 * ParseAndValidate cuts the JSON object out of the reply, reads ContentLines or Content, strips
 * any Handle wrapper, rejects minified or console-logging bodies and compiles the result. The
 * overloads that take a draft and target also check per-item mapping access and that dst_ writes
 * are returned. FindDiagnosticCandidates and ResolveTriggerId work out which existing trigger a
 * diagnostic refers to.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ObdeNix.CrossSync.AI.Context;
using ObdeNix.CrossSync.AI.Contracts;
using ObdeNix.CrossSync.AI.Chat;
using ObdeNix.CrossSync.AI.Providers;
using static ObdeNix.CrossSync.Models.TriggerModel;
using SQLServer2MongoDb.Base.Enum;
using SQLServer2MongoDb.ViewModels;
using SQLServer2MongoDb.Util;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Text;

namespace ObdeNix.CrossSync.AI.Apply
{
    /// <summary>
    /// Holds no fields and only static methods, so no state is shared between calls and they can
    /// run in any order.
    /// </summary>
    public static class CreateTriggerCodeGenerationService
    {
        /// <summary>
        /// Always returns two messages: the system rules at index 0 and the user payload at index
        /// 1. BuildRepairRequest and BuildOptimizationRequest append to those positions. A null
        /// draft throws; a null route or context is tolerated.
        /// </summary>
        public static List<AiChatRequestMessage> BuildRequest(CreateTriggerDraft draft, AssistantQuestionRoute route, AssistantContextInfo context)
        {
            if (draft == null) throw new ArgumentNullException("draft");

            // The caller's capabilities are copied into a new list, so adding "Variables" below
            // leaves route.CodeCapabilities unchanged. Intent, Module and Operation are fixed to
            // trigger creation whatever the caller's route said.
            AssistantQuestionRoute codeRoute = new AssistantQuestionRoute
            {
                Intent = "GenerateCode",
                Module = "Trigger",
                Operation = "Create",
                CodeCapabilities = route == null ? new List<string>() : new List<string>(route.CodeCapabilities ?? new List<string>())
            };
            bool isPerItem = IsPerItem(draft.TriggerTime);
            // MongoDB guidance is only added for per-item times (EachItem or BeforeEachItem); a
            // batch-level MongoDB request gets none of it.
            bool isPerItemMongo = isPerItem && codeRoute.CodeCapabilities.Any(x => string.Equals(x, "MongoDB", StringComparison.OrdinalIgnoreCase));
            // The per-item MongoDB rules require a QueryVars cache, so Variables is added here,
            // once, before examples and API context are chosen from codeRoute. The
            // case-insensitive check prevents a duplicate entry.
            if (isPerItemMongo && !codeRoute.CodeCapabilities.Any(x => string.Equals(x, "Variables", StringComparison.OrdinalIgnoreCase)))
                codeRoute.CodeCapabilities.Add("Variables");
            // Only Query is carried over from the caller's context; module, type and time are
            // fixed to the trigger editor, CSharpScript and the draft's time.
            AssistantContextInfo triggerContext = new AssistantContextInfo
            {
                Query = context == null ? null : context.Query,
                Module = "Trigger editor",
                TriggerType = "CSharpScript",
                TriggerTime = draft.TriggerTime
            };
            string examples = AssistantCodeExampleCatalog.Select(codeRoute, triggerContext);
            string triggerApi = AssistantContextBuilder.Build(triggerContext, codeRoute, draft.Requirements);
            // Yields an empty string for non-per-item times, which leaves a blank line in the user
            // message.
            string perItemContract = BuildPerItemRuntimeContract(context == null ? null : context.Query, draft.TriggerTime);
            // Reads the caller's route rather than codeRoute; the only difference between them is
            // the possible Variables entry, so the answer is the same.
            bool requiresApplicationLogging = RequiresApplicationLogging(route);

            // The system text is fixed rules plus up to four optional sections (per-item return
            // rule, BeforeSyncing memory note, mandatory logging, per-item MongoDB caching). For
            // example, EachItem with MongoDB and Logging capabilities gets three of them.
            // BeforeSyncing is not per-item, so it never gets the per-item or MongoDB sections.
            return new List<AiChatRequestMessage>
            {
                new AiChatRequestMessage { Role = "system", Content =
                    "You generate CSharpScript Trigger code for ObdeNix CrossSync. Return exactly one JSON object without markdown: " +
                    "{\"ContentLines\":string[]}. Each array item must contain exactly one physical source line, preserve readable indentation, " +
                    "and never minify multiple statements onto one line. " +
                    "ContentLines must contain only the body of public object Handle(dynamic data), without the method declaration or braces. " +
                    "The runtime uses CSharpCodeProvider CompilerVersion v4.0 and .NET Framework 4.0/C# 4. " +
                    "The implementation planner has already selected or the user has explicitly confirmed Trigger. Do not " +
                    "redesign this draft as a Converter, checker or Global Function. Use QueryVars for Query-scoped caches, GlobalVars only for " +
                    "intentional cross-Query state, and reuse an exact available GlobalFunction signature when supplied. Do not use interpolation, null-conditional access, " +
                    "expression-bodied members, nameof, async/await or newer syntax. Implement only the requested behavior. Preserve application-owned types and APIs exactly as shown in relevant examples. For application or Query logging, use " +
                    "LogInfo(string) only; Console, Debug and Trace do not write to the CrossSync Query log. Every execution path must return an object. After side-effect-only work such as LogInfo, return null. " +
                    (isPerItem ?
                    "This is a per-item Trigger, so \"side-effect-only\" does NOT include changing the row: if the code " +
                    "assigns any data.dst_* member, every path that made that change must end with \"return data;\". " +
                    "Returning null there discards the change silently -- CrossSync only writes the row back when the " +
                    "Trigger returns the data object. " : "") +
                    (string.Equals(draft.TriggerTime, "BeforeSyncing", StringComparison.OrdinalIgnoreCase) ? " BeforeSyncing code that reads or changes data.items prevents Memory Optimization. Touch data.items only when the accepted requirement truly needs whole-batch access and cannot be implemented per item." : "") +
                    (requiresApplicationLogging ? " This request requires application logging: call LogInfo at least once and never substitute a console API." : "") +
                    (isPerItemMongo ?
                    " A per-item MongoDB Trigger must cache one strongly typed IMongoCollection<BsonDocument> in QueryVars and reuse it. " +
                    "Only create MongoClient, database and collection when QueryVars has no cached collection. Use a stable cache key that identifies the connection string, database and collection " +
                    "so different MongoDB lookups cannot reuse the wrong collection. Before calling MongoDB extension methods, " +
                    "copy every dynamic data value to an explicit CLR type and build an explicit FilterDefinition<BsonDocument>; never pass " +
                    "data.src_*, data.dst_* or another dynamic expression directly to Find, Aggregate, UpdateOne or DeleteMany. " +
                    "Return the same data object after assigning any changed data.dst_* members so CrossSync applies the values to the current row." : "")}, 
                new AiChatRequestMessage { Role = "user", Content =
                    "Owner Query: " + draft.TargetQueryName + "\nTrigger time: " + draft.TriggerTime +
                    "\nRequirements: " + draft.Requirements +
                    "\n" + perItemContract +
                    "\n" + triggerApi +
                    "\n" + examples }
            };
        }

        /// <summary>
        /// The base request is built first and then extended. Callers that index request[0] and
        /// request[1] depend on BuildRequest's fixed two-message shape.
        /// </summary>
        public static List<AiChatRequestMessage> BuildRepairRequest(CreateTriggerDraft draft, AssistantQuestionRoute route, AssistantContextInfo context, string diagnosisContext)
        {
            List<AiChatRequestMessage> request = BuildRequest(draft, route, context);
            request[0].Content += " Repair the supplied current Trigger body. Preserve all behavior that is not required to correct the reported fault. Do not create a new Trigger or change its signature, time, type, enabled state, order or StopIfError setting.";
            // A null current body is treated as empty. The match is case-sensitive, so only the
            // exact spelling LogInfo adds the preservation instruction.
            if ((draft.CSharpContent ?? "").IndexOf("LogInfo", StringComparison.Ordinal) >= 0)
                request[0].Content += " The current Trigger writes to the CrossSync Query log; preserve its LogInfo call.";
            // The diagnosis is placed before the current body so the model reads the fault before
            // the code it must change.
            request[1].Content += "\nReported fault and requested repair:\n" + diagnosisContext + "\nCurrent Trigger body:\n" + draft.CSharpContent;
            return request;
        }

        /// <summary>
        /// Mirrors BuildRepairRequest but adds no conditional LogInfo clause, because the appended
        /// system text already requires every LogInfo call to be kept.
        /// </summary>
        public static List<AiChatRequestMessage> BuildOptimizationRequest(CreateTriggerDraft draft, AssistantQuestionRoute route, AssistantContextInfo context, string optimizationRequest)
        {
            List<AiChatRequestMessage> request = BuildRequest(draft, route, context);
            request[0].Content += " Optimize the exact current Trigger body for execution efficiency and clarity only when safe. Preserve its externally observable behavior, return values, null and fallback handling, side effects, exception behavior, LogInfo calls and application-owned signature. Do not redesign business rules or replace the body with a generic sample. If no safe improvement exists, return the current body unchanged.";
            request[1].Content += "\nOptimization request:\n" + optimizationRequest + "\nExact current Trigger body:\n" + draft.CSharpContent;
            return request;
        }

        /// <summary>
        /// Same as the two-argument overload with no logging requirement.
        /// </summary>
        public static string ParseAndValidate(string content)
        {
            return ParseAndValidate(content, false);
        }

        /// <summary>
        /// Parses a raw model reply into a compiled Trigger body. Errors are raised as
        /// InvalidOperationException with a readable message.
        /// </summary>
        public static string ParseAndValidate(string content, bool requiresApplicationLogging)
        {
            if (string.IsNullOrWhiteSpace(content)) throw new InvalidOperationException("The code model returned an empty Trigger draft.");

            // Taking the text from the first '{' to the last '}' tolerates prose or code fences
            // around the JSON. For example, ```json {"ContentLines":["return null;"]} ``` reduces
            // to the object alone.
            int start = content.IndexOf('{');
            int end = content.LastIndexOf('}');
            if (start < 0 || end <= start) throw new InvalidOperationException("The code model returned invalid Trigger JSON.");

            JObject model;
            try
            {
                model = JObject.Parse(content.Substring(start, end - start + 1));
            }
            catch (JsonException ex)
            {
                // JSON parse failures are rewrapped so callers only need to catch
                // InvalidOperationException.
                throw new InvalidOperationException("The code model returned invalid Trigger JSON: " + ex.Message);
            }
            // ContentLines are joined with newlines before the formatting check. Any reply with
            // two or more lines therefore passes that check, and only a single-line body can be
            // rejected as minified.
            string body = NormalizeBody(ReadModelBody(model));
            if (string.IsNullOrWhiteSpace(body))
                throw new InvalidOperationException("The code model did not return a Trigger body.");
            ValidateModelFormatting(body);
            return ValidateBody(body, requiresApplicationLogging);
        }

        /// <summary>
        /// The base parse, normalize and compile checks run first, so the per-item checks see the
        /// final body, including any appended "return null;".
        /// </summary>
        public static string ParseAndValidate(string content, bool requiresApplicationLogging, CreateTriggerDraft draft, QueryViewModel target)
        {
            string body = ParseAndValidate(content, requiresApplicationLogging);
            ValidatePerItemMappingAccess(body, draft, target);
            ValidatePerItemWriteIsReturned(body, draft);
            return body;
        }

        /// <summary>
        /// Same as the parse path, but for a body that is not wrapped in JSON, with no logging
        /// requirement.
        /// </summary>
        public static string NormalizeAndValidateBody(string body)
        {
            return NormalizeAndValidateBody(body, false);
        }

        public static string NormalizeAndValidateBody(string body, bool requiresApplicationLogging)
        {
            return ValidateBody(NormalizeBody(body), requiresApplicationLogging);
        }

        /// <summary>
        /// Applies the same per-item checks as the four-argument ParseAndValidate, in the same
        /// order.
        /// </summary>
        public static string NormalizeAndValidateBody(string body, bool requiresApplicationLogging, CreateTriggerDraft draft, QueryViewModel target)
        {
            string normalized = NormalizeAndValidateBody(body, requiresApplicationLogging);
            ValidatePerItemMappingAccess(normalized, draft, target);
            ValidatePerItemWriteIsReturned(normalized, draft);
            return normalized;
        }

        /// <summary>
        /// Returns "" for non-per-item times. Without mapping info it returns only the general
        /// rules. Only the first 200 non-null mappings are listed, at most two lines each. Example:
        /// source "Order Id" is not a valid identifier, so it is listed as
        /// ((System.Collections.Generic.IDictionary&lt;string, object&gt;)data)["src_Order Id"],
        /// while destination "Name" is listed as data.dst_Name.
        /// </summary>
        public static string BuildPerItemRuntimeContract(QueryViewModel target, string triggerTime)
        {
            if (!IsPerItem(triggerTime)) return "";
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("PER-ITEM TRIGGER DATA CONTRACT (application-owned):");
            sb.AppendLine("data is a flat ExpandoObject. It does not expose unprefixed Mapping fields.");
            sb.AppendLine("Read a source value with data.src_<source field>. Read the converted/destination value with data.dst_<destination field>.");
            sb.AppendLine("Choose src_ or dst_ deliberately because the two values can differ. Never use data.<field> for a Mapping field.");
            sb.AppendLine("For a key that is not a valid C# identifier, cast data to System.Collections.Generic.IDictionary<string, object> and index the full prefixed key.");
            if (target == null || target.MappingInfo == null || target.MappingInfo.MappingColumnInfos == null) return sb.ToString();
            sb.AppendLine("Available Mapping keys:");
            foreach (var mapping in target.MappingInfo.MappingColumnInfos.Where(x => x != null).Take(200))
            {
                string source = mapping.SQLColumnName;
                string destination = mapping.SelectedFieldItemText;
                if (!string.IsNullOrWhiteSpace(source)) sb.AppendLine("- source '" + source + "' => " + AccessExpression("src_" + source));
                if (!string.IsNullOrWhiteSpace(destination)) sb.AppendLine("- destination '" + destination + "' => " + AccessExpression("dst_" + destination));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Always returns zero or one trigger: each branch returns either a single-element list or
        /// an empty one. Candidates are tried in priority order: the open editor's trigger, a
        /// trigger named by the context target or the text, a trigger using a missing member, and
        /// finally the only trigger if exactly one exists.
        /// </summary>
        public static List<TriggerInfoModel> FindDiagnosticCandidates(QueryViewModel target, AssistantContextInfo context, string diagnosticText)
        {
            List<TriggerInfoModel> all = target == null || target.Query == null || target.Query.Trigger == null || target.Query.Trigger.Triggers == null ?
                new List<TriggerInfoModel>() : target.Query.Trigger.Triggers.Where(IsCSharpTrigger).ToList();
            IAssistantTriggerCollectionTarget triggerCollection = context == null ? null : context.TriggerCollectionTarget;
            // When the trigger collection target is available, its current list replaces the
            // Query's list entirely.
            if (triggerCollection != null && triggerCollection.IsAvailable && triggerCollection.CurrentTriggers != null)
                all = triggerCollection.CurrentTriggers.Where(IsCSharpTrigger).ToList();
            IAssistantTriggerEditorTarget editor = context == null ? null : context.TriggerEditorTarget;
            // An available editor holding a C# trigger wins outright, whatever the diagnostic text
            // says.
            if (editor != null && editor.IsAvailable && IsCSharpTrigger(editor.CurrentTrigger))
                return new List<TriggerInfoModel> { editor.CurrentTrigger };

            string text = diagnosticText ?? "";
            string targetName = context == null ? null : context.Target;
            // && binds tighter than ||, so a trigger is kept if its Name or TriggerName equals the
            // context target, or if its TriggerName appears anywhere in the text. Substring
            // matching means a trigger named "Sync" also matches text mentioning "SyncOrders".
            List<TriggerInfoModel> mentioned = all.Where(x => !string.IsNullOrWhiteSpace(targetName) && TriggerNameEquals(x, targetName) ||
                (!string.IsNullOrWhiteSpace(x.TriggerName) && text.IndexOf(x.TriggerName, StringComparison.OrdinalIgnoreCase) >= 0)).ToList();
            // Two or more mentioned triggers count as ambiguous and fall through to the
            // member-based match.
            if (mentioned.Count == 1) return mentioned;

            // Targets the compiler message for a missing member. For example, text containing does
            // not contain a definition for 'Total' captures Total.
            Match missing = Regex.Match(text, @"does not contain a definition for\s+['\""](?<name>[^'\""]+)['\""]", RegexOptions.IgnoreCase);
            if (missing.Success)
            {
                string member = missing.Groups["name"].Value;
                // A trigger counts as referencing the member if its script contains data.Total,
                // ["Total"] or ['Total'].
                List<TriggerInfoModel> referenced = all.Where(x => ContainsMemberAccess(x.TriggerCSharpScript.Content, member)).ToList();
                if (referenced.Count == 1) return referenced;
            }
            return all.Count == 1 ? all : new List<TriggerInfoModel>();
        }

        /// <summary>
        /// The editor's own id is used only when it holds this exact instance (reference equality,
        /// not name). Otherwise the trigger's Id is used, and a null trigger gives Guid.Empty.
        /// </summary>
        public static Guid ResolveTriggerId(QueryViewModel target, AssistantContextInfo context, TriggerInfoModel trigger)
        {
            if (context != null && context.TriggerEditorTarget != null && context.TriggerEditorTarget.IsAvailable &&
                ReferenceEquals(context.TriggerEditorTarget.CurrentTrigger, trigger))
                return context.TriggerEditorTarget.CurrentTriggerId;
            return trigger == null ? Guid.Empty : trigger.Id;
        }

        public static bool RequiresApplicationLogging(AssistantQuestionRoute route)
        {
            // A null route or null capability list yields false. The match on "Logging" ignores
            // case.
            return route != null && (route.CodeCapabilities ?? new List<string>()).Any(x => string.Equals(x, "Logging", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Checks run in order: console sinks, then the logging contract, then compilation. The
        /// first two throw before any compile cost is paid.
        /// </summary>
        private static string ValidateBody(string value, bool requiresApplicationLogging)
        {
            if (string.IsNullOrWhiteSpace(value)) throw new InvalidOperationException("The code model did not return a Trigger body.");
            ValidateUnsupportedLogSinks(value);
            if (requiresApplicationLogging) ValidateApplicationLogContract(value);
            string compileError = CSharpScriptEngine.ValidateTriggerCode(value);
            // A body whose only fault is a missing return gets "return null;" appended on a new
            // line and is compiled once more. For example, LogInfo("x"); becomes LogInfo("x");
            // followed by return null;. Any error that remains after that retry throws.
            if (IsMissingReturnError(compileError))
            {
                value = value.TrimEnd() + Environment.NewLine + "return null;";
                compileError = CSharpScriptEngine.ValidateTriggerCode(value);
            }
            if (!string.IsNullOrWhiteSpace(compileError))
                throw new InvalidOperationException("The Trigger is not compatible with CompilerVersion v4.0: " + compileError);
            return value;
        }

        private static void ValidatePerItemMappingAccess(string body, CreateTriggerDraft draft, QueryViewModel target)
        {
            // Runs only for per-item times with mapping info available; every other case passes
            // silently.
            if (draft == null || !IsPerItem(draft.TriggerTime) || target == null || target.MappingInfo == null || target.MappingInfo.MappingColumnInfos == null) return;
            // Names are compared case-sensitively, matching how data.<name> appears in the body.
            HashSet<string> sourceNames = new HashSet<string>(target.MappingInfo.MappingColumnInfos.Where(x => x != null && !string.IsNullOrWhiteSpace(x.SQLColumnName)).Select(x => x.SQLColumnName), StringComparer.Ordinal);
            HashSet<string> destinationNames = new HashSet<string>(target.MappingInfo.MappingColumnInfos.Where(x => x != null && !string.IsNullOrWhiteSpace(x.SelectedFieldItemText)).Select(x => x.SelectedFieldItemText), StringComparer.Ordinal);
            foreach (Match match in Regex.Matches(body ?? "", @"\bdata\.(?<name>[A-Za-z_][A-Za-z0-9_]*)"))
            {
                string member = match.Groups["name"].Value;
                // Prefixed members are always allowed. Unprefixed names that are not mapping
                // fields, such as data.items, also pass.
                if (member.StartsWith("src_", StringComparison.Ordinal) || member.StartsWith("dst_", StringComparison.Ordinal)) continue;
                bool source = sourceNames.Contains(member);
                bool destination = destinationNames.Contains(member);
                if (source || destination)
                {
                    // Example: a mapping with source "Total" only, with data.Total in the body,
                    // produces a suggestion of data.src_Total. A name that is both a source and a
                    // destination field gets both options.
                    string expected = source && destination ? "data.src_" + member + " or data.dst_" + member : source ? "data.src_" + member : "data.dst_" + member;
                    throw new InvalidOperationException("Per-item Trigger data has no unprefixed Mapping member 'data." + member + "'. Use " + expected + " according to whether the source or destination value is required.");
                }
            }
        }

        private static void ValidatePerItemWriteIsReturned(string body, CreateTriggerDraft draft)
        {
            // Applies only to per-item times; batch triggers may assign freely.
            if (string.IsNullOrWhiteSpace(body) || draft == null || !IsPerItem(draft.TriggerTime))
                return;
            if (!AssignsDestinationMember(body))
                return;
            // The check is textual: a single "return data" anywhere satisfies it, whichever branch
            // made the assignment.
            if (ReturnsDataObject(body))
                return;
            throw new InvalidOperationException("This Trigger assigns a data.dst_* member but does not return the data object, so CrossSync would discard the change. End every path that changed the row with 'return data;'.");
        }

        // Finds whether the body assigns a destination (converted) member, e.g. "data.dst_name = ". A read such
        // as "item.l90 = (string)data.dst_name;" is not followed by '=' after the member name, so it is ignored.
        private static bool AssignsDestinationMember(string body)
        {
            const string marker = "data.dst_";
            // Each search resumes after the previous marker, so every data.dst_ occurrence is
            // examined.
            for (int index = body.IndexOf(marker, StringComparison.Ordinal); index >= 0; index = body.IndexOf(marker, index + marker.Length, StringComparison.Ordinal))
            {
                int cursor = index + marker.Length;
                // Skips the rest of the member name, such as name in data.dst_name.
                while (cursor < body.Length && (Char.IsLetterOrDigit(body[cursor]) || body[cursor] == '_'))
                    cursor++;
                // Only spaces are skipped. A tab or line break before the operator means the
                // assignment is not detected.
                while (cursor < body.Length && body[cursor] == ' ')
                    cursor++;
                // A lone '=' counts as an assignment, but "==" is a comparison. So data.dst_x == 1
                // is ignored, while data.dst_x = 1 returns true.
                if (cursor < body.Length && body[cursor] == '=' && !(cursor + 1 < body.Length && body[cursor + 1] == '='))
                    return true;
                // "+=" also counts as a write. No other compound operator is matched.
                if (cursor > 0 && cursor < body.Length && body[cursor] == '+' && cursor + 1 < body.Length && body[cursor + 1] == '=')
                    return true;
            }
            return false;
        }

        // True when the body contains at least one "return data" statement, optionally after a parenthesized
        // cast such as "return (object)data;".
        private static bool ReturnsDataObject(string body)
        {
            // Examines every occurrence of "return", including ones inside identifiers or strings,
            // and relies on the checks below to reject them.
            for (int index = body.IndexOf("return", StringComparison.Ordinal); index >= 0; index = body.IndexOf("return", index + "return".Length, StringComparison.Ordinal))
            {
                int cursor = index + "return".Length;
                while (cursor < body.Length && body[cursor] == ' ')
                    cursor++;
                // Skips a parenthesized cast up to its first ')'. For example, return
                // (object)data; continues with the cursor at "data".
                if (cursor < body.Length && body[cursor] == '(')
                {
                    int closeParen = body.IndexOf(')', cursor);
                    if (closeParen > 0)
                        cursor = closeParen + 1;
                    while (cursor < body.Length && body[cursor] == ' ')
                        cursor++;
                }
                if (String.CompareOrdinal(body, cursor, "data", 0, 4) == 0)
                {
                    int afterTarget = cursor + 4;
                    // Requires a non-identifier character (or the end of the body) after "data".
                    // So return data; is accepted and return dataRow; is not.
                    if (afterTarget >= body.Length || (!Char.IsLetterOrDigit(body[afterTarget]) && body[afterTarget] != '_'))
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Any case-sensitive occurrence satisfies this check, including one inside a comment or a
        /// string literal.
        /// </summary>
        private static void ValidateApplicationLogContract(string body)
        {
            if (body.IndexOf("LogInfo", StringComparison.Ordinal) < 0)
                throw new InvalidOperationException("The Trigger must write the CrossSync Query log with LogInfo(string).");
        }

        private static void ValidateUnsupportedLogSinks(string body)
        {
            // A case-insensitive substring test, so a string literal or an identifier ending in
            // Debug. is also rejected.
            if (body.IndexOf("Console.", StringComparison.OrdinalIgnoreCase) >= 0 || body.IndexOf("Debug.", StringComparison.OrdinalIgnoreCase) >= 0 || body.IndexOf("Trace.", StringComparison.OrdinalIgnoreCase) >= 0)
                throw new InvalidOperationException("Console, Debug and Trace cannot replace LogInfo for CrossSync Query logging.");
        }

        private static bool IsMissingReturnError(string compileError)
        {
            // Recognized only by the compiler's message text, checked case-insensitively.
            return !string.IsNullOrWhiteSpace(compileError) && compileError.IndexOf("not all code paths return a value", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Accepts either a bare body or a full method. Only text that starts with "public object
        /// Handle" is unwrapped, taking everything between the first '{' and the last '}'. For
        /// example, public object Handle(dynamic data) { return null; } becomes return null;.
        /// </summary>
        private static string NormalizeBody(string body)
        {
            string value = (body ?? "").Trim();
            if (!value.StartsWith("public object Handle", StringComparison.Ordinal)) return value;

            int open = value.IndexOf('{');
            int close = value.LastIndexOf('}');
            if (open < 0 || close <= open) throw new InvalidOperationException("The Trigger method wrapper is invalid.");
            return value.Substring(open + 1, close - open - 1).Trim();
        }

        /// <summary>
        /// ContentLines takes precedence. Every item must be a JSON string, so a null item throws.
        /// Otherwise the Content string is used, which may be null; the caller treats a null result
        /// as an empty body.
        /// </summary>
        private static string ReadModelBody(JObject value)
        {
            JToken contentLines = value["ContentLines"];
            if (contentLines != null)
            {
                JArray lines = contentLines as JArray;
                if (lines == null || lines.Any(x => x.Type != JTokenType.String))
                    throw new InvalidOperationException("The code model returned invalid Trigger ContentLines.");
                return string.Join(Environment.NewLine, lines.Select(x => x.Value<string>()));
            }

            return value.Value<string>("Content");
        }

        private static void ValidateModelFormatting(string body)
        {
            // Bodies with any line break pass. Only a single line longer than 180 characters with
            // at least two semicolons is rejected, such as a 200-character line holding several
            // statements. A short one-liner like int a = 1; return a; passes.
            if (body.IndexOf('\r') >= 0 || body.IndexOf('\n') >= 0) return;
            if (body.Length > 180 && body.Count(x => x == ';') >= 2)
                throw new InvalidOperationException("The code model returned a minified Trigger body without source line breaks.");
        }

        private static bool IsPerItem(string triggerTime)
        {
            // EachItem and BeforeEachItem are the per-item times, compared case-insensitively
            // against the enum names. A null time is not per-item.
            return string.Equals(triggerTime, TriggerTimeEnum.EachItem.ToString(), StringComparison.OrdinalIgnoreCase) ||
                string.Equals(triggerTime, TriggerTimeEnum.BeforeEachItem.ToString(), StringComparison.OrdinalIgnoreCase);
        }
        private static bool IsCSharpTrigger(TriggerInfoModel trigger)
        {
            // Requires a non-null script object, which FindDiagnosticCandidates depends on when it
            // reads TriggerCSharpScript.Content.
            return trigger != null && trigger.TriggerType == TriggerTypeEnum.CSharpScript && trigger.TriggerCSharpScript != null;
        }
        private static bool TriggerNameEquals(TriggerInfoModel trigger, string value)
        {
            // Either Name or TriggerName may match, ignoring case.
            return trigger != null && (string.Equals(trigger.Name, value, StringComparison.OrdinalIgnoreCase) || string.Equals(trigger.TriggerName, value, StringComparison.OrdinalIgnoreCase));
        }
        private static bool ContainsMemberAccess(string body, string member)
        {
            if (string.IsNullOrWhiteSpace(body) || string.IsNullOrWhiteSpace(member)) return false;
            // The trailing \b keeps data.Total from matching data.TotalAmount. The two indexer
            // forms catch dictionary-style access with double or single quotes.
            return Regex.IsMatch(body, @"\bdata\." + Regex.Escape(member) + @"\b") ||
                body.IndexOf("[\"" + member + "\"]", StringComparison.Ordinal) >= 0 ||
                body.IndexOf("['" + member + "']", StringComparison.Ordinal) >= 0;
        }
        private static string AccessExpression(string key)
        {
            // Keys that are valid identifiers use member syntax. Any other key uses the
            // IDictionary indexer.
            if (Regex.IsMatch(key, "^[A-Za-z_][A-Za-z0-9_]*$"))
                return "data." + key;
            // Backslashes are escaped before quotes; the reverse order would double the
            // backslashes just added for quotes. Example: src_a"b becomes ["src_a\"b"].
            return "((System.Collections.Generic.IDictionary<string, object>)data)[\"" + key.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"]";
        }
    }
}
