/*
 * Chooses which application state an assistant question should see, then renders that state as a
 * plain-text block for a model prompt. ResolveForRoute runs an ordered chain of checks on the
 * route's intent and module, the current context and the pinned flag, and falls back to
 * AssistantContextRegistry lookups for an open query setting view, a module view or the selected
 * query. Build writes a header, the editor snapshot and global function lists, then query details,
 * mappings, a targeted converter and triggers, and passes the text through AiRedactor.
 * TryBuildLocalInspectionResponse returns a converter's code as a fenced C# block straight from
 * the context. Global.LayoutViewModel query tabs and GeneralSetting global functions are read here
 * but never written.
 */
using SQLServer2MongoDb.Base;
using SQLServer2MongoDb.Base.Enum;
using SQLServer2MongoDb.Models;
using SQLServer2MongoDb.ViewModels;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace ObdeNix.CrossSync.AI.Chat
{
    /// <summary>
    /// Stateless helpers. Every member is static, and the only object mutated is a context created
    /// inside ResolveForRoute.
    /// </summary>
    public static class AssistantContextBuilder
    {
        /// <summary>
        /// The checks run in a fixed order and the first match wins, so moving a check changes
        /// which context a question sees. CreateQuery beats everything. An explicit query name
        /// beats the pinned flag. Pinned beats module routing. Editors and mutations come next,
        /// then Query, registry module, query-required and the final fallbacks.
        /// </summary>
        public static global::ObdeNix.CrossSync.AI.Context.AssistantContextInfo ResolveForRoute(global::ObdeNix.CrossSync.AI.Contracts.AssistantQuestionRoute route, global::ObdeNix.CrossSync.AI.Context.AssistantContextInfo current, bool pinned)
        {
            // A query creation request always gets an empty draft context, even when a context is
            // pinned or a query is open.
            if (route != null && route.Intent == "CreateQuery")
                return new global::ObdeNix.CrossSync.AI.Context.AssistantContextInfo { Module = "New Query draft" };

            // Null when the route, the layout or the name is missing, or when no open tab's query
            // name matches ignoring case.
            var explicitQuery = ResolveNamedQuery(route == null ? null : route.ExplicitQueryName);
            // Converts the route module code to the registry label. For example "Converter"
            // becomes "Converter function", while "Application", "Query" and unknown codes give
            // null.
            var explicitModule = GetRegistryModule(route == null ? null : route.Module);
            // Keeps the open converter code editor when it edits the same query id that was named
            // explicitly and its module label contains the registry label, ignoring case. Without
            // this check the unsaved editor snapshot would be replaced by the saved query.
            if (explicitQuery != null && explicitModule != null && current != null && current.CodeEditorTarget != null && current.Query != null && current.Query.Query != null
                && explicitQuery.Query != null && explicitQuery.Query.Query != null && current.Query.Query.Id == explicitQuery.Query.Query.Id
                && !string.IsNullOrWhiteSpace(current.Module) && current.Module.IndexOf(explicitModule, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return current;
            }
            if (explicitQuery != null)
            {
                // The second argument is true only for Converter routes. The result is null when
                // no setting view for that id is open.
                var opened = global::ObdeNix.CrossSync.AI.Context.AssistantContextRegistry.ResolveOpenQuerySetting(explicitQuery.Query.Query.Id, route != null && route.Module == "Converter");
                // Edit intents prefer the live query setting window, so changes apply to what the
                // user has open.
                if (IsSupportedUiMutation(route) && opened != null) return opened;
                if (explicitModule == null) return explicitQuery;
                var moduleContext = global::ObdeNix.CrossSync.AI.Context.AssistantContextRegistry.ResolveByModule(explicitModule);
                // The module view is used only when it shows the very same tab object as the named
                // query (a reference check, not an id check).
                if (moduleContext != null && ReferenceEquals(moduleContext.Query, explicitQuery.Query)) return moduleContext;
                // This relabels only the new object from ResolveNamedQuery, so no shared context
                // is changed.
                explicitQuery.Module = explicitModule;
                return explicitQuery;
            }
            // The pin is honoured only after the explicit-name checks, so naming a query in the
            // question overrides it.
            if (pinned && current != null) return current;
            // Keeps any open editor (converter, trigger, trigger script, global function or
            // function collection) whose module label contains the requested module label.
            if (explicitModule != null && current != null && (current.CodeEditorTarget != null || current.TriggerEditorTarget != null || current.TriggerScriptEditorTarget != null || current.GlobalFunctionEditorTarget != null || current.GlobalFunctionCollectionTarget != null) && !string.IsNullOrWhiteSpace(current.Module) && current.Module.IndexOf(explicitModule, StringComparison.OrdinalIgnoreCase) >= 0)
                return current;
            // An edit with no named query falls back to the setting window of the query already in
            // context, if one is open.
            if (IsSupportedUiMutation(route) && current != null && current.Query != null && current.Query.Query != null)
            {
                var opened = global::ObdeNix.CrossSync.AI.Context.AssistantContextRegistry.ResolveOpenQuerySetting(current.Query.Query.Id, route != null && route.Module == "Converter");
                if (opened != null) return opened;
            }

            // A current query is reused under the label "Query", except when it came from
            // "Selected query". In that case the registry's selected query is fetched again
            // instead.
            if (route != null && route.Module == "Query")
            {
                if (current != null && current.Query != null && current.Module != "Selected query")
                    return new global::ObdeNix.CrossSync.AI.Context.AssistantContextInfo { Query = current.Query, Module = "Query" };
                return global::ObdeNix.CrossSync.AI.Context.AssistantContextRegistry.ResolveSelectedQuery();
            }

            if (explicitModule != null)
            {
                // An open registry view for the module wins over the current context.
                var opened = global::ObdeNix.CrossSync.AI.Context.AssistantContextRegistry.ResolveByModule(explicitModule);
                if (opened != null) return opened;
                if (current != null && !string.IsNullOrWhiteSpace(current.Module) && current.Module.IndexOf(explicitModule, StringComparison.OrdinalIgnoreCase) >= 0)
                    return current;
                // Modules that need a query keep the current query or borrow the selected one, so
                // Build can still print query details.
                if (route != null && route.RequiresQueryContext)
                {
                    if (current != null && current.Query != null) return current;
                    var selected = global::ObdeNix.CrossSync.AI.Context.AssistantContextRegistry.ResolveSelectedQuery();
                    if (selected != null && selected.Query != null) return selected;
                }

                // A context holding only the module label, so Build prints just the header and any
                // route-driven sections.
                return new global::ObdeNix.CrossSync.AI.Context.AssistantContextInfo { Module = explicitModule };
            }
            if (route != null && route.RequiresQueryContext)
            {
                // Same rule as the Query branch: a context labelled "Selected query" is
                // re-resolved from the registry.
                if (current != null && current.Query != null && current.Module != "Selected query") return current;
                return global::ObdeNix.CrossSync.AI.Context.AssistantContextRegistry.ResolveSelectedQuery();
            }
            if (route == null && current != null && !string.IsNullOrWhiteSpace(current.EditorContext))
                return current;

            // Final fallback: the current context if any, otherwise a bare "Application" context.
            if (current != null) return current;
            return new global::ObdeNix.CrossSync.AI.Context.AssistantContextInfo { Module = "Application" };
        }

        /// <summary>
        /// Resolves a query name from the question to an open tab. When names repeat, the first
        /// matching tab in QueryTabs order wins.
        /// </summary>
        private static global::ObdeNix.CrossSync.AI.Context.AssistantContextInfo ResolveNamedQuery(string queryName)
        {
            if (Global.LayoutViewModel == null || string.IsNullOrWhiteSpace(queryName)) return null;
            var query = Global.LayoutViewModel.QueryTabs.FirstOrDefault(x => x.Query != null && string.Equals(x.Query.Name, queryName, StringComparison.OrdinalIgnoreCase));
            return query == null ? null : new global::ObdeNix.CrossSync.AI.Context.AssistantContextInfo { Query = query, Module = "Explicit query" };
        }

        /// <summary>
        /// The labels returned here are matched by substring against current.Module and passed to
        /// ResolveByModule, so they must stay aligned with the registry's labels. "Application" and
        /// "Query" return null because ResolveForRoute handles them on separate paths.
        /// </summary>
        private static string GetRegistryModule(string module)
        {
            if (string.IsNullOrWhiteSpace(module) || module == "Application" || module == "Query") return null;
            switch (module)
            {
                case "Trigger": return "Trigger";
                case "SyncedFiles": return "Synced files";
                case "MongoScript": return "Mongo execute script";
                case "QueryErrorLog": return "Query error log";
                case "GlobalFunction": return "Global function";
                case "CheckInsert": return "Check insert function";
                case "CheckUpdate": return "Check update function";
                case "Converter": return "Converter function";
                case "DataIntegrity": return "Data integrity";
                case "Mapping": return "Mapping";
                case "InsertUpdate": return "InsertAndUpdate";
                case "QuerySetting": return "Query setting";
                default: return null;
            }
        }

        /// <summary>
        /// True only for the ModifyQuery or ManageMapping intents paired with one of seven modules.
        /// For example, ManageMapping with Mapping gives true, while Inspect with Mapping gives
        /// false.
        /// </summary>
        private static bool IsSupportedUiMutation(global::ObdeNix.CrossSync.AI.Contracts.AssistantQuestionRoute route)
        {
            if (route == null || (route.Intent != "ModifyQuery" && route.Intent != "ManageMapping")) return false;
            return route.Module == "Query" || route.Module == "QuerySetting" || route.Module == "Mapping" || route.Module == "InsertUpdate" || route.Module == "Converter" || route.Module == "Trigger" || route.Module == "GlobalFunction";
        }


        /// <summary>Formats app state only. Turn-specific contracts must be supplied by callers.</summary>
        public static string Build(global::ObdeNix.CrossSync.AI.Context.AssistantContextInfo context)
        {
            // With no route and no question, every route-gated section is skipped: the global
            // function list, the targeted function and the targeted converter. The trigger-only
            // shortcut is not taken either.
            return Build(context, null, null);
        }

        /// <summary>
        /// Builds the text in a fixed order: header, editor snapshot, function lists, query
        /// identity, then either the trigger-only exit or the source, schedule, insert/update,
        /// integrity, destination, mappings, converter and triggers.
        /// </summary>
        public static string Build(global::ObdeNix.CrossSync.AI.Context.AssistantContextInfo context, global::ObdeNix.CrossSync.AI.Contracts.AssistantQuestionRoute route, string question)
        {
            var result = new StringBuilder();
            result.AppendLine("ACTIVE APP CONTEXT (read-only snapshot):");
            // A null context is labelled "Application", matching the final fallback in
            // ResolveForRoute.
            result.AppendLine("Module: " + (context == null ? "Application" : context.Module));
            if (context != null && !string.IsNullOrWhiteSpace(context.Target)) result.AppendLine("Target: " + context.Target);
            if (context != null && !string.IsNullOrWhiteSpace(context.TriggerType)) result.AppendLine("Trigger type: " + context.TriggerType);
            if (context != null && !string.IsNullOrWhiteSpace(context.TriggerTime)) result.AppendLine("Trigger time: " + context.TriggerTime);
            if (context != null && !string.IsNullOrWhiteSpace(context.DestinationDataType)) result.AppendLine("Destination data type: " + context.DestinationDataType);
            if (context != null && context.IsCustomColumn.HasValue) result.AppendLine("Custom column: " + context.IsCustomColumn.Value.ToString());
            // These sections come before the query check, so they appear even when the context has
            // no query.
            AppendEditorContext(result, context);
            AppendAvailableGlobalFunctions(result, route);
            AppendTargetedGlobalFunction(result, context, route, question);
            var query = context == null ? null : context.Query;
            // Without a query only the header is returned; like the query sections below, it
            // passes through AiRedactor.
            if (query == null || query.Query == null) return AiRedactor.Redact(result.ToString());
            result.AppendLine("Query name: " + query.Query.Name);
            result.AppendLine("Query type: " + query.Query.QueryType.ToString());
            result.AppendLine("Group: " + (query.Query.GroupName ?? query.Query.GroupId ?? ""));
            result.AppendLine("Run after query/group id: " + query.Query.RunAfterQueryId.ToString());
            result.AppendLine("Running: " + query.IsSyncing.ToString());
            result.AppendLine("Status: " + query.QueryStatusText);
            // Adding or creating a trigger needs only the existing trigger list. Source, schedule
            // and mapping details are left out to keep the prompt short.
            if (route != null && route.Intent == "ModifyQuery" && route.Module == "Trigger" && (route.Operation == "Add" || route.Operation == "Create"))
            {
                AppendTriggers(result, query);
                return AiRedactor.Redact(result.ToString());
            }
            if (query.SQLConnectionInfo != null)
            {
                // ServerType is stored as a number and cast to ServerTypeEnum for its name.
                var sourceType = (ServerTypeEnum)query.SQLConnectionInfo.ServerType;
                result.AppendLine("Source type: " + sourceType.ToString());
                result.AppendLine("Source database/file: " + query.SQLConnectionInfo.DatabaseName);
                // For Excel, CSV and JSON sources the database name is a path, so its file name is
                // also printed.
                if (IsFileType(sourceType) && !string.IsNullOrWhiteSpace(query.SQLConnectionInfo.DatabaseName))
                    result.AppendLine("Source file name: " + Path.GetFileName(query.SQLConnectionInfo.DatabaseName));
                result.AppendLine("Source limited data: " + query.SQLConnectionInfo.LimitedData.ToString());
                // Excel lists a sheet, API lists no table, and every other type lists a table.
                // NaturalTableName is preferred over TableName.
                if (sourceType == ServerTypeEnum.Excel)
                    result.AppendLine("Source sheet: " + (query.SQLConnectionInfo.NaturalTableName ?? query.SQLConnectionInfo.TableName ?? ""));
                else if (sourceType != ServerTypeEnum.API)
                    result.AppendLine("Source table/object: " + (query.SQLConnectionInfo.NaturalTableName ?? query.SQLConnectionInfo.TableName ?? ""));
            }
            if (query.Query.Schedule != null)
            {
                // All schedule parts go on one line, for example "Schedule: enabled=True;
                // frequency=Weekly; weeklyDays=...; occurrence=...".
                var schedule = new StringBuilder("Schedule: enabled=" + query.Query.Schedule.Enable);
                AppendActiveScheduleFrequency(schedule, query.Query.Schedule);
                AppendActiveScheduleOccurrence(schedule, query.Query.Schedule);
                result.AppendLine(schedule.ToString());
                result.AppendLine("Next scheduled run (authoritative): " + FormatNextScheduledRun(query));
            }
            if (query.InsertAndUpdateInfo != null)
            {
                // Only whether a custom WHERE exists is printed, never its text.
                result.AppendLine("Insert/update: syncThreads=" + query.InsertAndUpdateInfo.SyncThread + "; batchSize=" + query.InsertAndUpdateInfo.NumDataSave + "; memoryOptimization=" + query.InsertAndUpdateInfo.EnableMemoryOptimization + "; hasCustomWhere=" + (!string.IsNullOrWhiteSpace(query.InsertAndUpdateInfo.CustomWhereQuery)));
                result.AppendLine("Key fields: " + FormatKeyFields(query));
            }
            if (query.Query.DataIntegrity != null) result.AppendLine("Data integrity: enabled=" + query.Query.DataIntegrity.Enable + "; addField=" + query.Query.DataIntegrity.AddFieldToCollection + "; deleteDocument=" + query.Query.DataIntegrity.DeleteDocument + "; deletedField=" + query.Query.DataIntegrity.DeletedField);
            if (query.MongoDBConnectionInfo != null)
            {
                result.AppendLine("Destination type: " + ((ServerTypeEnum)query.MongoDBConnectionInfo.ServerType).ToString());
                result.AppendLine("Destination database: " + query.MongoDBConnectionInfo.DatabaseName);
                result.AppendLine("Destination collection: " + query.MongoDBConnectionInfo.CollectionName);
            }
            if (query.MappingInfo != null && query.MappingInfo.MappingColumnInfos != null)
            {
                // The count is the full total, but only 30 rows are listed. For example, 45
                // mappings print "first 30 of 45" followed by 30 lines.
                result.AppendLine("Mappings (first 30 of " + query.MappingInfo.MappingColumnInfos.Count + "):");
                foreach (var mapping in query.MappingInfo.MappingColumnInfos.Take(30))
                    result.AppendLine("- " + mapping.SQLColumnName + " -> " + mapping.SelectedFieldItemText + " (" + mapping.SelectedFieldDataTypeName + ", synchronized=" + mapping.IsChecked + ", insert=" + mapping.IsInsertChecked + ", update=" + mapping.IsUpdateChecked + ", converterCode=" + (HasConverterCode(mapping) ? "present" : "none") + ")");
            }
            // Converter code is written after the mapping list, so the model sees the field in the
            // list before its body.
            AppendTargetedConverter(result, query, context, route, question);
            AppendTriggers(result, query);
            return AiRedactor.Redact(result.ToString());
        }

        /// <summary>
        /// Adds only the fields of the active frequency type. Any other type prints just its name.
        /// </summary>
        internal static void AppendActiveScheduleFrequency(StringBuilder result, QueryScheduleModel schedule)
        {
            result.Append("; frequency=" + schedule.FrequencyType);
            switch (schedule.FrequencyType)
            {
                case FrequencyTypeEnum.Dialy:
                    result.Append("; everyDays=" + schedule.FrequencyDailyEveryDays);
                    break;
                case FrequencyTypeEnum.Weekly:
                    result.Append("; weeklyDays=" + global::ObdeNix.CrossSync.AI.Apply.ModifyQueryApplyCoordinator.FormatWeeklyDays(schedule.FrequencyWeeklyDays));
                    break;
                case FrequencyTypeEnum.Monthly:
                    result.Append("; monthlyMonths=" + FormatMonthlyMonths(schedule.FrequencyMonthlyDays) +
                        "; monthlyYears=" + FormatSelectedValues(schedule.FrequencyMonthlySelectedYears) +
                        "; monthlyDays=" + FormatSelectedValues(schedule.FrequencyMonthlySelectedDays));
                    break;
            }
        }

        internal static void AppendActiveScheduleOccurrence(StringBuilder result, QueryScheduleModel schedule)
        {
            result.Append("; occurrence=" + schedule.OccursFrequencyType);
            // A once-at schedule prints one time. Any other occurrence type prints the interval
            // and its start and end times.
            if (schedule.OccursFrequencyType == OccursFrequencyTypeEnum.OccursOnceAt)
                result.Append("; onceAt=" + FormatScheduleTime(schedule.OccursOnceAt));
            else
                result.Append("; everyMinutes=" + schedule.OccursEveryMinute +
                    "; startingAt=" + FormatScheduleTime(schedule.OccursEveryStartingTime) +
                    "; endingAt=" + FormatScheduleTime(schedule.OccursEveryEndingTime));
        }

        private static string FormatScheduleTime(DateTime? value)
        {
            // Uses a 24-hour format. A missing time prints "[Not set]" rather than an empty value.
            return value.HasValue ? value.Value.ToString("HH:mm:ss") : "[Not set]";
        }

        /// <summary>
        /// Treats the value as bit flags. Each enum member whose bits are all set in the value is
        /// listed. When none match, "[None]" is returned.
        /// </summary>
        private static string FormatMonthlyMonths(int value)
        {
            var months = new List<string>();
            foreach (FrequencyMonthlyEnum month in Enum.GetValues(typeof(FrequencyMonthlyEnum)))
                if ((value & (int)month) == (int)month) months.Add(month.ToString());
            return months.Count == 0 ? "[None]" : string.Join(", ", months);
        }

        private static string FormatSelectedValues(IEnumerable<int> values)
        {
            // A null or empty selection prints "[All]".
            return values == null || !values.Any() ? "[All]" : string.Join(", ", values);
        }

        private static string FormatNextScheduledRun(QueryViewModel query)
        {
            // A disabled schedule is reported first, whatever NextProcessTime holds. A blank or
            // "[NONE]" time prints "[Not available]".
            if (!query.Query.Schedule.Enable) return "[None: schedule disabled]";
            if (!string.IsNullOrWhiteSpace(query.NextProcessTime) && query.NextProcessTime != "[NONE]") return query.NextProcessTime;
            return "[Not available]";
        }


        private static void AppendAvailableGlobalFunctions(StringBuilder result, global::ObdeNix.CrossSync.AI.Contracts.AssistantQuestionRoute route)
        {
            // Listed only for code-related intents and only when global functions are configured.
            if (route == null || (route.Intent != "GenerateCode" && route.Intent != "ExplainCode" && route.Intent != "ManageMapping" && route.Intent != "ModifyQuery" && route.Intent != "OptimizeQuery") || SQLServer2MongoDb.Settings.GeneralSetting.Instance.SettingData.GlobalFunctions == null) return;
            // For each group, DisplayFunctions is used when it is non-empty, otherwise Functions.
            // Blanks are dropped, duplicate names are removed, and the list is capped at 50.
            var names = SQLServer2MongoDb.Settings.GeneralSetting.Instance.SettingData.GlobalFunctions.Where(x => x != null).SelectMany(x => x.DisplayFunctions != null && x.DisplayFunctions.Count > 0 ? x.DisplayFunctions : (x.Functions ?? new System.Collections.Generic.List<string>())).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct().Take(50).ToList();
            if (names.Count == 0) return;
            result.AppendLine("AVAILABLE GLOBAL FUNCTIONS (signatures only; reuse an exact name when suitable):");
            foreach (var name in names) result.AppendLine("- GlobalFunction." + name);
        }

        private static void AppendTargetedGlobalFunction(StringBuilder result, global::ObdeNix.CrossSync.AI.Context.AssistantContextInfo context, global::ObdeNix.CrossSync.AI.Contracts.AssistantQuestionRoute route, string question)
        {
            // Skipped when a global function editor is open, since that context carries its own
            // snapshot.
            if (route == null || route.Module != "GlobalFunction" || (context != null && context.GlobalFunctionEditorTarget != null)) return;
            if (route.Intent != "Inspect" && route.Intent != "ExplainCode" && route.Intent != "OptimizeQuery") return;
            // Prefers the collection editor's current unsaved functions when that target is
            // available, otherwise the saved settings.
            var functions = context != null && context.GlobalFunctionCollectionTarget != null && context.GlobalFunctionCollectionTarget.IsAvailable ? context.GlobalFunctionCollectionTarget.CurrentFunctions : SQLServer2MongoDb.Settings.GeneralSetting.Instance.SettingData.GlobalFunctions;
            var text = question ?? string.Empty;
            // A group matches when its name or any of its function names appears in the question,
            // ignoring case.
            var matches = (functions ?? Enumerable.Empty<SQLServer2MongoDb.Models.GlobalFunctionModel>()).Where(x => x != null && ((!string.IsNullOrWhiteSpace(x.Name) && text.IndexOf(x.Name, StringComparison.OrdinalIgnoreCase) >= 0) || ((x.Functions ?? new System.Collections.Generic.List<string>()).Any(name => !string.IsNullOrWhiteSpace(name) && text.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0)))).ToList();
            // Exactly one group must match. For example, a question naming functions from two
            // groups adds nothing.
            if (matches.Count != 1) return;
            result.AppendLine("TARGETED CURRENT GLOBAL FUNCTION (exact read-only snapshot):");
            result.AppendLine("Group: " + matches[0].Name);
            // The code is cut to 10000 characters.
            result.AppendLine(LimitText(matches[0].Code, 10000));
        }

        private static void AppendTriggers(StringBuilder result, QueryViewModel query)
        {
            // Does nothing when there is no trigger list. An empty list still prints the
            // "Triggers:" heading.
            if (query.Query.Trigger == null || query.Query.Trigger.Triggers == null) return;
            result.AppendLine("Triggers:");
            foreach (var trigger in query.Query.Trigger.Triggers)
                result.AppendLine("- " + trigger.Name + "; type=" + trigger.TriggerType + "; time=" + trigger.TriggerTimeName + "; enabled=" + trigger.IsEnable + "; stopIfError=" + trigger.StopIfError);
        }

        private static void AppendTargetedConverter(StringBuilder result, QueryViewModel query, global::ObdeNix.CrossSync.AI.Context.AssistantContextInfo context, global::ObdeNix.CrossSync.AI.Contracts.AssistantQuestionRoute route, string question)
        {
            // Runs for Converter routes, and for Inspect routes on Mapping.
            if (route == null || (route.Module != "Converter" && !(route.Intent == "Inspect" && route.Module == "Mapping"))) return;
            if (route.Intent != "Inspect" && route.Intent != "ExplainCode" && route.Intent != "OptimizeQuery") return;
            // When the converter editor is open, AppendEditorContext has already written its
            // unsaved code.
            if (context != null && context.CodeEditorTarget != null) return;
            var candidates = global::ObdeNix.CrossSync.AI.Apply.ModifyQueryDraftService.FindConverterCandidates(query, context, question, false);
            // Only one unambiguous candidate is shown. Zero or several candidates add nothing.
            if (candidates.Count != 1) return;
            var mapping = candidates[0];
            result.AppendLine("TARGETED CURRENT CONVERTER (exact read-only Query snapshot):");
            result.AppendLine("Field: " + GetMappingIdentity(mapping));
            result.AppendLine("Destination data type: " + mapping.SelectedFieldDataTypeName);
            result.AppendLine("Header:");
            result.AppendLine(LimitText(mapping.ConverterFunction.Header, 1000));
            result.AppendLine("Content:");
            result.AppendLine(LimitText(mapping.ConverterFunction.Content, 8000));
        }

        internal static string TryBuildLocalInspectionResponse(global::ObdeNix.CrossSync.AI.Context.AssistantContextInfo context, global::ObdeNix.CrossSync.AI.Contracts.AssistantQuestionRoute route, string question)
        {
            // Only converter inspection can be answered locally. Any other route returns null.
            if (route == null || route.Intent != "Inspect" || route.Module != "Converter") return null;
            string header = null;
            string content = null;
            // The open editor's unsaved code takes priority over the saved mapping.
            if (context != null && context.CodeEditorTarget != null)
            {
                header = context.CodeEditorTarget.RequiredHeader;
                content = context.CodeEditorTarget.CurrentContent;
            }
            else if (context != null && context.Query != null && context.Query.Query != null)
            {
                var candidates = global::ObdeNix.CrossSync.AI.Apply.ModifyQueryDraftService.FindConverterCandidates(context.Query, context, question, false);
                // Requires one candidate with both a header and a body.
                if (candidates.Count != 1 || !HasConverterCode(candidates[0])) return null;
                header = candidates[0].ConverterFunction.Header;
                content = candidates[0].ConverterFunction.Content;
            }
            if (string.IsNullOrWhiteSpace(header) || string.IsNullOrWhiteSpace(content)) return null;
            // Returns the header and the body wrapped in braces inside a csharp fence. This text
            // is not truncated or passed through AiRedactor.
            var response = new StringBuilder();
            response.AppendLine("```csharp");
            response.AppendLine(header.Trim());
            response.AppendLine("{");
            response.AppendLine(content.Trim());
            response.AppendLine("}");
            response.Append("```");
            return response.ToString();
        }

        private static void AppendEditorContext(StringBuilder result, global::ObdeNix.CrossSync.AI.Context.AssistantContextInfo context)
        {
            if (context == null) return;
            // Without a converter editor, any prepared EditorContext text is written as it is.
            // With a converter editor, that text is not written.
            if (context.CodeEditorTarget == null)
            {
                if (!string.IsNullOrWhiteSpace(context.EditorContext)) result.AppendLine(context.EditorContext);
                return;
            }
            result.AppendLine("ACTIVE CONVERTER EDITOR (authoritative unsaved UI snapshot):");
            result.AppendLine("Required signature:");
            // The signature is cut to 1000 characters and the body to 8000.
            result.AppendLine(LimitText(context.CodeEditorTarget.RequiredHeader, 1000));
            result.AppendLine("Current body:");
            result.AppendLine(LimitText(context.CodeEditorTarget.CurrentContent, 8000));
        }

        private static bool HasConverterCode(MappingColumnInfo mapping)
        {
            // A converter counts as present only when both its header and its content are
            // non-blank.
            return mapping != null && mapping.ConverterFunction != null && !string.IsNullOrWhiteSpace(mapping.ConverterFunction.Header) && !string.IsNullOrWhiteSpace(mapping.ConverterFunction.Content);
        }

        private static string GetMappingIdentity(MappingColumnInfo mapping)
        {
            // A custom column has no source column, so only the destination field text identifies
            // it.
            return mapping.IsCustomColumn ? mapping.SelectedFieldItemText : mapping.SQLColumnName + " -> " + mapping.SelectedFieldItemText;
        }

        /// <summary>
        /// These are the source types whose DatabaseName is treated as a file path.
        /// </summary>
        private static bool IsFileType(ServerTypeEnum serverType)
        {
            return serverType == ServerTypeEnum.Excel || serverType == ServerTypeEnum.CSV || serverType == ServerTypeEnum.JSON;
        }

        /// <summary>
        /// Joins the key columns with AND or OR and skips null or blank items. An item's ExData
        /// value of 1 puts OR before it, and any other value puts AND. The first item's ExData is
        /// ignored. For example, A, B with ExData 1 and C with ExData 0 give "A OR B AND C".
        /// </summary>
        private static string FormatKeyFields(QueryViewModel query)
        {
            if (query.InsertAndUpdateInfo == null || query.InsertAndUpdateInfo.KeyColumnSelecteds == null || query.InsertAndUpdateInfo.KeyColumnSelecteds.Count == 0) return "[None]";
            var result = new StringBuilder();
            for (var index = 0; index < query.InsertAndUpdateInfo.KeyColumnSelecteds.Count; index++)
            {
                var item = query.InsertAndUpdateInfo.KeyColumnSelecteds[index];
                if (item == null || string.IsNullOrWhiteSpace(item.Text)) continue;
                int operatorValue;
                var isOr = index > 0 && item.ExData != null && int.TryParse(item.ExData.ToString(), out operatorValue) && operatorValue == 1;
                if (result.Length > 0) result.Append(isOr ? " OR " : " AND ");
                result.Append(item.Text);
            }
            return result.Length == 0 ? "[None]" : result.ToString();
        }


        private static string LimitText(string value, int maxLength)
        {
            // Null becomes an empty string, and longer text keeps its first maxLength characters.
            // For example, 12000 characters limited to 10000 keep the first 10000.
            return string.IsNullOrEmpty(value) || value.Length <= maxLength ? value ?? string.Empty : value.Substring(0, maxLength);
        }
    }
}
