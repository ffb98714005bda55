/*
 * Builds chat request messages that ask a language model for a typed JSON change draft against one
 * existing Query, and turns the model's reply back into a checked ModifyQueryDraft. BuildRequest
 * puts a fixed system message, holding the JSON schema and rules, in front of a user message that
 * describes the Query's current settings, selected mappings and any diagnosis, editor or
 * conversation text. The converter-optimization route gets its own narrower prompt instead. The
 * Find* methods choose which mappings' converters are shown, using the editor focus and field
 * names found in free text. ParseAndValidate takes the route and expected converter as parameters
 * and runs the matching checks before ModifyQueryApplyCoordinator validates the draft. The class
 * has no fields, so all state travels through parameters.
 */
using ObdeNix.CrossSync.AI.Chat;
using ObdeNix.CrossSync.AI.Contracts;
using ObdeNix.CrossSync.AI.Providers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SQLServer2MongoDb.Base.Enum;
using SQLServer2MongoDb.Models;
using SQLServer2MongoDb.Util;
using SQLServer2MongoDb.ViewModels;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace ObdeNix.CrossSync.AI.Apply
{
    public static class ModifyQueryDraftService
    {
        /// <summary>
        /// Convenience overloads forward to the full BuildRequest with the missing contexts set to
        /// null; a null context leaves out the diagnosis, stored-converter and continuation
        /// sections of the user message.
        /// </summary>
        public static List<AiChatRequestMessage> BuildRequest(
            string question,
            SQLServer2MongoDb.ViewModels.QueryViewModel target,
            AssistantQuestionRoute route)
        {
            return BuildRequest(question, target, route, null, null, null);
        }

        public static List<AiChatRequestMessage> BuildRequest(
            string question,
            SQLServer2MongoDb.ViewModels.QueryViewModel target,
            AssistantQuestionRoute route,
            ObdeNix.CrossSync.AI.Context.AssistantContextInfo assistantContext)
        {
            return BuildRequest(question, target, route, assistantContext, null, null);
        }

        public static List<AiChatRequestMessage> BuildRequest(
            string question,
            SQLServer2MongoDb.ViewModels.QueryViewModel target,
            AssistantQuestionRoute route,
            ObdeNix.CrossSync.AI.Context.AssistantContextInfo assistantContext,
            string diagnosisContext,
            IEnumerable<MappingColumnInfo> relevantConverters)
        {
            return BuildRequest(
                question,
                target,
                route,
                assistantContext,
                diagnosisContext,
                relevantConverters,
                null);
        }

        /// <summary>
        /// Always returns exactly two messages: a system message with schema and rules, and a user
        /// message with live Query context followed by the request. Which context sections appear
        /// depends on route.Module and route.Intent. A null route is treated as a general Query
        /// request and gets the broadest context, except the routed schedule-interval line.
        /// </summary>
        public static List<AiChatRequestMessage> BuildRequest(
            string question,
            SQLServer2MongoDb.ViewModels.QueryViewModel target,
            AssistantQuestionRoute route,
            ObdeNix.CrossSync.AI.Context.AssistantContextInfo assistantContext,
            string diagnosisContext,
            IEnumerable<MappingColumnInfo> relevantConverters,
            string continuationContext)
        {
            // The check runs before the optimization branch, so it guards both prompt paths.
            if (target == null || target.Query == null)
            {
                throw new InvalidOperationException("The target Query is unavailable.");
            }

            // The optimization route uses its own prompt and a one-field schema, so none of the
            // Query settings below are sent for it.
            if (IsConverterOptimizationRoute(route))
            {
                return BuildConverterOptimizationRequest(
                    question,
                    assistantContext,
                    relevantConverters);
            }

            // The system text is fixed apart from the route-dependent code example appended after
            // it. Enum strings it lists, such as Dialy, the Encoding names and the Delimiter
            // names, are the same strings produced by the Get*Name helpers further down, so the
            // current values and the allowed answers line up.
            var system = new StringBuilder();
            system.AppendLine("You create a typed mutation draft for one existing ObdeNix CrossSync Query. Return JSON only, without markdown.");
            system.AppendLine("The application applies changes only after its own Preview and Apply button. Never say that a change was applied, saved, run or tested.");
            system.AppendLine("Supported changes in this version are the explicitly listed Query Information, Source, Destination, Mapping and Insert & Update settings, plus Schedule, performance, source filter and custom/computed Mapping columns.");
            system.AppendLine("The implementation planner has already selected this CrossSync surface. Do not replace a Converter with a Trigger or redesign the accepted implementation. A Converter must compute only its destination value; use a custom-column Converter for a newly derived field. Use the exact current editor signature when supplied.");
            system.AppendLine("For code running in Converter or Check Insert/Update, reuse injected Collection and MongoDb when they represent the requested current MongoDB target. Use QueryVars to cache a different external MongoDB client/collection for this Query, and GlobalVars only for intentionally shared cross-Query state. Reuse an AVAILABLE GLOBAL FUNCTION exact signature when it already provides the required reusable logic.");
            // The property names in this schema are the ones ParseAndValidate reads from
            // ModifyQueryGenerationResponse (InformationChange, ScheduleChange, MappingChanges and
            // so on), so a rename must be made in both places.
            system.AppendLine("Return {\"InformationChange\":{\"Name\":string|null,\"RunAfterTargetId\":guid|null,\"RunAfterFailurePolicy\":\"AlwaysRunning|GetSyncDataError|SyncError|AllError\"|null,\"WriteLogMode\":\"Disable|All|Error|InfoError|SuccessError|InfoSuccessError\"|null},\"ScheduleChange\":{\"Enable\":bool|null,\"FrequencyType\":\"Dialy|Weekly|Monthly|Custom\"|null,\"FrequencyDailyEveryDays\":int|null,\"FrequencyWeeklyDays\":string[]|null,\"OccursFrequencyType\":\"OccursOnceAt|OccursEvery\"|null,\"OccursOnceAt\":\"yyyy-MM-ddTHH:mm:ss\"|null,\"OccursEveryMinute\":int|null,\"OccursEveryStartingTime\":\"yyyy-MM-ddTHH:mm:ss\"|null,\"OccursEveryEndingTime\":\"yyyy-MM-ddTHH:mm:ss\"|null},\"PerformanceChange\":{\"SyncThread\":int|null,\"NumDataSave\":int|null,\"EnableMemoryOptimization\":bool|null},\"SourceSettingsChange\":{\"AllowQuote\":bool|null,\"AutoFindColumn\":bool|null,\"UseOleDB\":bool|null,\"FastRead\":bool|null,\"SortFileBy\":\"Name|CreationTime|ModifierTime\"|null,\"EndRowIndex\":int|null,\"IsFolderSync\":bool|null,\"SyncFolderLevel\":int|null,\"EqualsFileName\":bool|null,\"EnableFilterFileName\":bool|null,\"FilterName\":string|null,\"LimitedData\":int|null},\"DestinationSettingsChange\":{\"ExportLocation\":\"Local|API|FTP\"|null,\"RemoteAddress\":string|null,\"RemoteUserName\":string|null,\"RemotePassword\":string|null,\"OutputFolder\":string|null,\"FileName\":string|null,\"FileExtension\":string|null,\"Encoding\":\"UTF8|UTF16|Unicode|ShiftJIS|UTF8WithoutBOM\"|null,\"Delimiter\":\"Comma|Tab|Semicolon|Pipe\"|null,\"NewLine\":\"CRLF|LF\"|null,\"Quotes\":bool|null,\"ExportHeader\":bool|null,\"FastExport\":bool|null,\"ExcelTemplate\":string|null,\"Sheet\":string|null,\"StartRowIndex\":int|null,\"ExportFormat\":string|null},\"SourceFilterChange\":{\"CustomWhereQuery\":string},\"MappingChanges\":[{\"FieldName\":string,\"NewSourceFieldName\":string|null,\"NewDestinationFieldName\":string|null,\"IsChecked\":bool|null,\"IsInsertChecked\":bool|null,\"IsInsertNotNullChecked\":bool|null,\"IsUpdateChecked\":bool|null,\"IsUpdateIfNullChecked\":bool|null,\"DestinationDataType\":string|null,\"RemoveConverter\":bool|null,\"ConverterDraft\":{\"Kind\":\"CSharp\",\"Content\":string}|null}],\"MappingBulkChange\":{\"Scope\":\"All\",\"IsInsertChecked\":bool|null,\"IsInsertNotNullChecked\":bool|null,\"IsUpdateChecked\":bool|null,\"IsUpdateIfNullChecked\":bool|null},\"InsertUpdateChange\":{\"OrderColumnName\":string|null,\"KeyFields\":[{\"FieldName\":string,\"Operator\":\"AND|OR\"}]|null},\"CustomColumnChanges\":[{\"DestinationFieldName\":string,\"DestinationDataType\":string,\"SourceFields\":string[],\"ConverterDraft\":{\"Kind\":\"CSharp\",\"Content\":string}}],\"UnsupportedReason\":string|null}.");
            system.AppendLine("Omit unchanged sections and properties. Never invent a field. Use FrequencyType 'Dialy' for a daily schedule because that is the application enum name.");
            system.AppendLine("For a Weekly schedule, return every requested weekday in FrequencyWeeklyDays using the English enum values. For OccursEvery, OccursEveryMinute is mandatory and must come from an explicit user answer; never copy the current/default interval when the user is defining a time window without stating the repeat interval. Return both OccursEveryStartingTime and OccursEveryEndingTime when the user supplies a time range.");
            system.AppendLine("QueryType is read-only and must never be returned or changed. InformationChange.Name renames the Query. RunAfterTargetId must be one exact candidate id supplied in context, or the all-zero Guid to clear it. A non-empty Run after target disables Schedule. RunAfterFailurePolicy is the Don't run when choice. WriteLogMode is the Write log to file choice.");
            system.AppendLine("SourceSettingsChange is a strict source-type whitelist. Excel allows AllowQuote, AutoFindColumn, UseOleDB, SortFileBy, EndRowIndex and folder-sync settings. CSV allows AllowQuote, FastRead, SortFileBy, EndRowIndex and folder-sync settings. JSON allows SortFileBy, EndRowIndex and folder-sync settings. SQLServer, Oracle and MySQL allow only LimitedData. MongoDB allows none. Folder-sync settings are IsFolderSync, SyncFolderLevel, EqualsFileName, EnableFilterFileName and FilterName. Never change StartRowIndex or any other source property because it can invalidate Mapping.");
            system.AppendLine("DestinationSettingsChange is allowed only for CSV, Excel and JSON destinations. It may change every setting supplied for that destination in Current Destination Settings, but never ServerType. CSV-only fields are Delimiter, NewLine, Quotes and FastExport. Excel-only fields are ExcelTemplate, Sheet and StartRowIndex. JSON-only field is ExportFormat. ExportHeader is available for CSV and Excel. Include ExportLocation=API or FTP when changing its remote address/account. Return RemotePassword only when the user explicitly supplies a replacement password; the current password is never supplied.");
            system.AppendLine("For PerformanceChange, SyncThread is 1..100, NumDataSave is 1..100000 and only applies to a MongoDB destination, and EnableMemoryOptimization is Boolean. CSV, Excel and JSON destinations always synchronize on one thread. Fast Export does not use SyncThread or Memory Optimization.");
            system.AppendLine("Use SourceFilterChange only for a MongoDB, SQLServer, MySQL or Oracle source. For SQLServer, MySQL and Oracle, return one complete WHERE clause beginning with WHERE, for example WHERE id = 1. Do not return a full SELECT statement, comments, statement separators or data-changing commands.");
            system.AppendLine("For a MongoDB source, prefer a BSON/JSON filter object for ordinary filtering, for example {\"model\":\"VF3\"}. Return an aggregation array only when the user explicitly requests aggregation or the operation requires pipeline stages; include a runtime-recognized stage such as $match. Never use $out or $merge. Use an empty CustomWhereQuery string only when the user asks to clear the filter.");
            system.AppendLine("Memory Optimization processes rows incrementally and disables the Num sync thread control in Query Setting. Do not describe enabling Memory Optimization and increasing SyncThread as two simultaneous independent speed improvements. Prefer only settings that are effective for the supplied source, destination and Fast Export state.");
            system.AppendLine("When the user requests a value transformation, ConverterDraft.Content is required and contains only the C# method body. The application supplies the exact Header.");
            system.AppendLine("When the user asks to remove, delete or clear the converter of an existing Mapping field, return RemoveConverter=true for that field and omit ConverterDraft. Use it only for a field whose supplied converterCode is not none; the destination value then comes straight from the source field.");
            system.AppendLine("Use MappingChanges only for an existing mapping. Use CustomColumnChanges when the user asks to add a new destination/computed column. For a custom column, SourceFields contains only existing source fields read through rowData and the application supplies the exact header public <returnType> Convert(SQLServerRowData rowData), with no value parameter.");
            system.AppendLine("For an existing column, IsChecked=false excludes it from synchronization without deleting its Mapping definition; IsChecked=true includes it. A synchronization-selection-only change needs only FieldName and IsChecked. Do not return DestinationDataType or ConverterDraft unless the user also requested those changes.");
            system.AppendLine("DestinationDataType changes the destination data type of an existing Mapping column, which is the Destination Data Type shown beside the destination field. A data-type-only change needs only FieldName and DestinationDataType, and needs no ConverterDraft. Use one exact name: Int32, Int64, String, ObjectId, Decimal, Decimal128, Double, Binary, Boolean, Date, DateTime, Timestamp, Object or Auto. A request to change the type of a destination, output or right-hand column is this change, not a UI instruction and not an unsupported mutation.");
            system.AppendLine("For an existing column, IsInsertChecked controls Insert, IsInsertNotNullChecked controls Insert Not Null, IsUpdateChecked controls Update, and IsUpdateIfNullChecked controls Update If Null. Enabling Insert Not Null also requires IsInsertChecked=true. Enabling Update If Null also requires IsUpdateChecked=true. Return only the requested states plus those required parent states.");
            system.AppendLine("Use MappingBulkChange only when the user explicitly requests the same Insert, Insert Not Null, Update or Update If Null state for all/every synchronized columns. Set Scope to All and return only the requested Boolean states; the application expands it locally. Do not enumerate field names and never use a wildcard FieldName. MappingBulkChange affects only synchronized columns shown on the Insert & Update page. Use MappingChanges for one or more specifically named fields.");
            system.AppendLine("NewSourceFieldName and NewDestinationFieldName rename an existing Mapping field only when its supplied permission is true. FieldName always identifies the current Mapping before rename. Never infer permission from source/destination type.");
            system.AppendLine("InsertUpdateChange.OrderColumnName uses an exact source field name, or [NONE] to clear it. File sources support only [NONE]. KeyFields replaces the complete Key field list and uses exact synchronized destination field names; return an empty array only when the user asks to clear all Key fields. The first Key field Operator is AND; each later field may be AND or OR.");
            system.AppendLine("Converter code must use CSharpCodeProvider CompilerVersion v4.0 and be compatible with .NET Framework 4.0/C# 4. Do not use interpolation, null-conditional access, expression-bodied members, nameof or newer syntax.");
            system.AppendLine("Inside a method named Convert, qualify framework conversion calls as System.Convert.ToDateTime, System.Convert.ToDouble and similar. Unqualified Convert.ToX binds to the current method and does not compile.");
            system.AppendLine("SQLServerRowData is replaced by dynamic at compile time and its runtime value is an ExpandoObject. For a normal C# identifier, access the source field with rowData.<fieldName>, for example rowData.api_send_time. Never use rowData[\"field\"] because ExpandoObject has no direct indexer and that code fails at runtime.");
            system.AppendLine("For a source field containing spaces, punctuation, a C# keyword or other special characters, cast rowData to IDictionary<string, object> before indexing. Use the exact rowDataAccess supplied for each Existing Mapping below.");
            system.AppendLine("Honor an explicit null/fallback requirement. Otherwise use a type-correct default: null for String/reference types, 0 for numeric types, false for Boolean, and default(T) for other value types. Never return null from a non-nullable return type.");
            system.AppendLine("For a numeric destination type such as Double, return a numeric value. Never append a percent sign or call ToString merely to display a percentage.");
            system.AppendLine("When a Relevant Current Converter is supplied, repair that existing converter through MappingChanges. Use its exact field and destination data type, preserve its application-owned Header, and return only a corrected Content body. Preserve behavior unrelated to the diagnosed fault. Never replace it with a generic sample, a different return type, a static method, or instructions for manual editing.");
            system.AppendLine("When Relevant preceding conversation is supplied for a confirmed continuation, implement the most recent assistant recommendation accepted by the user's latest message. Apply it to the authoritative live editor content and preserve all other behavior.");
            system.AppendLine("Set UnsupportedReason only when the requested mutation is outside the typed schema and source/destination whitelist above. Do not return instructions for manually changing the UI. Write UnsupportedReason in the language of the user request and state plainly what this version cannot change.");

            // AssistantCodeExampleCatalog can return nothing for a route; only a non-blank example
            // is appended.
            var codeExample = AssistantCodeExampleCatalog.Select(route, assistantContext);
            if (!string.IsNullOrWhiteSpace(codeExample))
            {
                system.AppendLine(codeExample);
            }

            // Identity and current Query Information come first so the model can compare requested
            // values with present ones and omit unchanged sections.
            var context = new StringBuilder();
            context.AppendLine("Resolved Query id: " + target.Query.Id);
            context.AppendLine("Resolved Query name: " + target.Query.Name);
            context.AppendLine("Query type (read-only): " + target.Query.QueryType);
            context.AppendLine(
                "Current Query Information: runAfterTargetId=" +
                target.Query.RunAfterQueryId +
                "; runAfterFailurePolicy=" +
                GetRunAfterFailurePolicyName(target.Query.RunAfterQueryCase) +
                "; writeLogMode=" +
                GetWriteLogModeName(target.Query.WriteLogIdx));
            // Run-after candidates are listed for Query and QuerySetting routes and when no route
            // is given; the helper further limits them to Main queries.
            if (route == null || (route.Module == "Query" || route.Module == "QuerySetting"))
            {
                AppendRunAfterCandidates(context, target);
            }

            string scheduleInterval;
            // Unlike the candidate list, this line needs a non-null route. It tells the model
            // whether the user actually stated a repeat interval. Example: CollectedInformation
            // holding ScheduleInterval 15 gives "Explicit schedule repeat interval from routing:
            // 15"; without that key the line ends in [Not supplied].
            if (route != null
                && (route.Module == "Query" || route.Module == "QuerySetting"))
            {
                context.AppendLine(
                    "Explicit schedule repeat interval from routing: " +
                    (route.CollectedInformation != null &&
                     route.CollectedInformation.TryGetValue("ScheduleInterval", out scheduleInterval)
                        ? scheduleInterval
                        : "[Not supplied]"));
            }
            // ServerType is stored as a number and cast to ServerTypeEnum so the enum name is
            // printed; these type names are what the source and destination whitelists in the
            // system text refer to.
            context.AppendLine("Source type: " + ((ServerTypeEnum)target.SQLConnectionInfo.ServerType));
            context.AppendLine("Destination type: " + ((ServerTypeEnum)target.MongoDBConnectionInfo.ServerType));
            // Gives the model today's date from the machine's local clock as a reference for the
            // yyyy-MM-ddTHH:mm:ss schedule fields.
            context.AppendLine("Current local date: " + DateTime.Today.ToString("yyyy-MM-dd"));
            // Three route classes drive the sections below: mapping-related routes (ManageMapping
            // intent or Mapping, Converter or InsertUpdate module), the Insert & Update route, and
            // general routes (QuerySetting or no route). A route with module Query and another
            // intent is in none of them, so it gets schedule, performance and run-after context
            // but no settings or mapping list.
            var isInsertUpdateRoute = route != null && route.Module == "InsertUpdate";
            var mappingRelatedRoute = route != null &&
                (route.Intent == "ManageMapping" ||
                    route.Module == "Mapping" ||
                    route.Module == "Converter" ||
                    isInsertUpdateRoute);
            var queryGeneralRoute = route == null || route.Module == "QuerySetting";
            // Schedule and performance lines are left out for mapping-related routes.
            if (!mappingRelatedRoute)
            {
                var schedule = new StringBuilder(
                    "Current Schedule: enabled=" +
                    target.Query.Schedule.Enable);
                AssistantContextBuilder.AppendActiveScheduleFrequency(schedule, target.Query.Schedule);
                AssistantContextBuilder.AppendActiveScheduleOccurrence(schedule, target.Query.Schedule);
                context.AppendLine(schedule.ToString());

                // destinationType and fastExport are repeated on this line because the system
                // rules make NumDataSave, SyncThread and Memory Optimization depend on them.
                context.AppendLine(
                    "Current Performance: syncThread=" + target.InsertAndUpdateInfo.SyncThread +
                    "; numDataSave=" + target.InsertAndUpdateInfo.NumDataSave +
                    "; memoryOptimization=" + target.InsertAndUpdateInfo.EnableMemoryOptimization +
                    "; destinationType=" + ((ServerTypeEnum)target.MongoDBConnectionInfo.ServerType) +
                    "; fastExport=" + target.MongoDBConnectionInfo.FastExport);
            }
            // The Custom Where Query and the order and key settings go to both general and Insert
            // & Update routes; source and destination settings go only to general ones. An empty
            // or whitespace filter is printed as [None].
            if (queryGeneralRoute || isInsertUpdateRoute)
            {
                context.AppendLine("Current Custom Where Query: " + (
                    string.IsNullOrWhiteSpace(target.InsertAndUpdateInfo.CustomWhereQuery)
                        ? "[None]"
                        : target.InsertAndUpdateInfo.CustomWhereQuery));
                AppendInsertUpdateSettings(context, target);
                if (queryGeneralRoute)
                {
                    AppendSourceSettings(context, target);
                    AppendDestinationSettings(context, target);
                }
            }

            // SelectRelevantMappings narrows the list to fields named in the question or to a
            // single focused field; otherwise it returns every non-null mapping.
            var relevantMappings = SelectRelevantMappings(target, assistantContext, question);
            var totalMappings = target.MappingInfo == null ||
                target.MappingInfo.MappingColumnInfos == null
                    ? 0
                    : target.MappingInfo.MappingColumnInfos.Count;
            // When the Insert & Update route keeps every mapping (no field was singled out) and
            // there are at least two, the per-field list is replaced by one summary line, in line
            // with the MappingBulkChange rule against enumerating field names. Example: 5
            // mappings, 4 synchronized, 3 of those with Insert, give count=4 and insertEnabled=3.
            var bulkInsertUpdateCandidate = isInsertUpdateRoute &&
                relevantMappings.Count == totalMappings &&
                totalMappings > 1;
            if (bulkInsertUpdateCandidate)
            {
                var synchronizedCandidates = relevantMappings.Where(x => x.IsChecked).ToList();
                context.AppendLine(
                    "Bulk Insert & Update candidate: all synchronized columns; count=" +
                    synchronizedCandidates.Count +
                    "; insertEnabled=" +
                    synchronizedCandidates.Count(x => x.IsInsertChecked) +
                    "; insertNotNullEnabled=" +
                    synchronizedCandidates.Count(x => x.IsInsertNotNullChecked) +
                    "; updateEnabled=" +
                    synchronizedCandidates.Count(x => x.IsUpdateChecked) +
                    "; updateIfNullEnabled=" +
                    synchronizedCandidates.Count(x => x.IsUpdateIfNullChecked));
            }
            // The per-field list goes to mapping-related and general routes, but never together
            // with the bulk summary; the heading tells the model whether one field was singled
            // out.
            var includeMappingList = !bulkInsertUpdateCandidate &&
                (mappingRelatedRoute || route == null || route.Module == "QuerySetting");
            if (includeMappingList)
            {
                context.AppendLine(relevantMappings.Count == 1
                    ? "Relevant Existing Mapping:"
                    : "Available Existing Mappings:");
            }
            if (includeMappingList)
            {
                foreach (var mapping in relevantMappings)
                {
                // Each line carries what the rename and access rules need: allowSourceRename is
                // false for every custom column, allowDestinationRename is the Query-wide
                // MappingInfo flag, and the rowDataAccess expression from
                // ConverterRowDataAccessPolicy is omitted for custom columns.
                context.AppendLine(
                    "- field=" + mapping.SQLColumnName +
                    "; destinationField=" + mapping.SelectedFieldItemText +
                    "; sourceType=" + mapping.SQLColumnDataType +
                    "; destinationType=" + mapping.SelectedFieldDataTypeName +
                    "; synchronized=" + mapping.IsChecked +
                    "; insert=" + mapping.IsInsertChecked +
                    "; insertNotNull=" + mapping.IsInsertNotNullChecked +
                    "; update=" + mapping.IsUpdateChecked +
                    "; updateIfNull=" + mapping.IsUpdateIfNullChecked +
                    "; custom=" + mapping.IsCustomColumn +
                    "; allowSourceRename=" + (!mapping.IsCustomColumn && mapping.AllowChangeSQLColumnName) +
                    "; allowDestinationRename=" + target.MappingInfo.AllowEditMongoDBFieldName +
                    (mapping.IsCustomColumn ? "" : "; rowDataAccess=" + ConverterRowDataAccessPolicy.BuildAccessExpression(mapping.SQLColumnName)));
                }
            }
            // Diagnosis text is cut by LimitText to its last 5000 characters.
            if (!string.IsNullOrWhiteSpace(diagnosisContext))
            {
                context.AppendLine("Active diagnosis to repair:");
                context.AppendLine(LimitText(diagnosisContext, 5000));
            }
            // An open converter editor's unsaved content is sent as the authoritative version,
            // with header and content capped at their last 1000 and 8000 characters.
            if (assistantContext != null && assistantContext.CodeEditorTarget != null)
            {
                context.AppendLine("Open Converter Editor (authoritative live context):");
                context.AppendLine("Target field: " + assistantContext.Target);
                context.AppendLine("Required Header (application-owned, do not return or change):");
                context.AppendLine(LimitText(assistantContext.CodeEditorTarget.RequiredHeader, 1000));
                context.AppendLine("Current unsaved Content:");
                context.AppendLine(LimitText(assistantContext.CodeEditorTarget.CurrentContent, 8000));
            }
            // With the editor open no stored converter is sent, so the model sees only one version
            // of the code. Otherwise the caller's converters are kept when they have a
            // ConverterFunction, and Distinct removes repeated entries. The conditional operator
            // binds looser than the method chain, so the filter applies only to the
            // relevant-converters branch.
            var editableConverters = assistantContext != null && assistantContext.CodeEditorTarget != null
                ? new List<MappingColumnInfo>()
                : (relevantConverters ?? new List<MappingColumnInfo>())
                .Where(x => x != null && x.ConverterFunction != null)
                .Distinct()
                .ToList();
            if (editableConverters.Count > 0)
            {
                context.AppendLine("Relevant Current Converter selected from the Query configuration:");
                foreach (var converter in editableConverters)
                {
                    // Custom columns are named by their destination field and others by their
                    // source column, the same rule ParseAndValidate uses when it fills
                    // ConverterDraft.FieldName.
                    context.AppendLine("- field=" + (converter.IsCustomColumn
                        ? converter.SelectedFieldItemText
                        : converter.SQLColumnName) +
                        "; destinationField=" + converter.SelectedFieldItemText +
                        "; destinationType=" + converter.SelectedFieldDataTypeName +
                        "; custom=" + converter.IsCustomColumn);
                    context.AppendLine("Current Header (application-owned, do not return or change):");
                    context.AppendLine(LimitText(converter.ConverterFunction.Header, 1000));
                    context.AppendLine("Current Content to repair:");
                    context.AppendLine(LimitText(converter.ConverterFunction.Content, 8000));
                }
            }
            // Continuation text is capped to its last 6000 characters.
            if (!string.IsNullOrWhiteSpace(continuationContext))
            {
                context.AppendLine("Relevant preceding conversation for this confirmed continuation:");
                context.AppendLine(LimitText(continuationContext, 6000));
            }
            // The user message ends with the raw question and the route module, which defaults to
            // Query for a null route; concatenating the StringBuilder calls its ToString.
            return new List<AiChatRequestMessage> {
                new AiChatRequestMessage { Role = "system", Content = system.ToString() },
                new AiChatRequestMessage { Role = "user", Content = context + "\nRequested change:\n" + question + "\nValidated route module: " + (route == null ? "Query" : route.Module) }
            };
        }

        /// <summary>
        /// All three route values must match with case-sensitive equality; BuildRequest and
        /// ParseAndValidate both call this, so the prompt that is built and the checks that are
        /// applied follow the same decision.
        /// </summary>
        internal static bool IsConverterOptimizationRoute(AssistantQuestionRoute route)
        {
            return route != null &&
                route.Intent == "ManageMapping" &&
                route.Module == "Converter" &&
                route.Operation == "Optimize";
        }

        /// <summary>
        /// Builds the prompt for rewriting one converter body while keeping its behavior, and
        /// returns it as a system and a user message.
        /// </summary>
        private static List<AiChatRequestMessage> BuildConverterOptimizationRequest(
            string question,
            ObdeNix.CrossSync.AI.Context.AssistantContextInfo assistantContext,
            IEnumerable<MappingColumnInfo> relevantConverters)
        {
            // Unlike the general path, entries without a ConverterFunction are kept here, because
            // an open editor can supply the code; whether code exists is checked after selection.
            var editableConverters = (relevantConverters ?? new List<MappingColumnInfo>())
                .Where(x => x != null)
                .Distinct()
                .ToList();
            // Candidates must already be narrowed to one field, for example by
            // FindConverterOptimizationCandidates; zero or several candidates throw instead of one
            // being picked.
            if (editableConverters.Count != 1)
            {
                throw new InvalidOperationException("Exactly one existing converter is required for optimization.");
            }

            var converter = editableConverters[0];
            string header;
            string content;
            // Open-editor code takes precedence over the stored ConverterFunction, so unsaved
            // edits are what gets optimized.
            if (assistantContext != null && assistantContext.CodeEditorTarget != null)
            {
                header = assistantContext.CodeEditorTarget.RequiredHeader;
                content = assistantContext.CodeEditorTarget.CurrentContent;
            }
            else
            {
                header = converter.ConverterFunction == null ? null : converter.ConverterFunction.Header;
                content = converter.ConverterFunction == null ? null : converter.ConverterFunction.Content;
            }
            // A blank header or content from either source throws, so no prompt is built around
            // missing code.
            if (string.IsNullOrWhiteSpace(header) || string.IsNullOrWhiteSpace(content))
            {
                throw new InvalidOperationException("The selected field does not have converter code to optimize.");
            }

            // Custom columns are identified by destination field;
            // ValidateConverterOptimizationResponse later accepts the returned FieldName through
            // MatchesField, which compares against both names.
            var mappingName = converter.IsCustomColumn
                ? converter.SelectedFieldItemText
                : converter.SQLColumnName;
            var system = new StringBuilder();
            system.AppendLine("You optimize one existing ObdeNix CrossSync field converter. Return JSON only, without markdown.");
            // The schema is cut down to one MappingChanges entry;
            // ValidateConverterOptimizationResponse rejects any other section or property.
            system.AppendLine("Return exactly {\"MappingChanges\":[{\"FieldName\":string,\"ConverterDraft\":{\"Kind\":\"CSharp\",\"Content\":string}}]}. Do not return any other Query, Mapping, data type or setting change.");
            system.AppendLine("Optimize the supplied converter for execution efficiency and clarity only when safe. Preserve externally observable behavior for every input, including return values, null/fallback handling, side effects and exception behavior. Do not redesign its business rules or replace it with a generic sample.");
            system.AppendLine("Preserve the exact application-owned method Header. Return only the optimized method body in Content. Do not include the Header, braces around the whole method, markdown or explanations in Content.");
            system.AppendLine("The runtime uses CSharpCodeProvider CompilerVersion v4.0 and .NET Framework 4.0/C# 4. Do not use interpolation, null-conditional access, expression-bodied members, nameof, async/await or newer syntax.");
            system.AppendLine("Inside a method named Convert, qualify framework conversion calls as System.Convert.ToDateTime, System.Convert.ToDouble and similar. Unqualified Convert.ToX binds to the current method and does not compile.");
            system.AppendLine("SQLServerRowData is a dynamic ExpandoObject. For a normal C# identifier use rowData.fieldName, never rowData[\"fieldName\"]. For spaces or special characters, cast rowData to IDictionary<string, object> before indexing.");
            // This prompt allows the content to come back unchanged; ParseAndValidate turns an
            // identical body into ConverterOptimizationNoChangeException.
            system.AppendLine("Prefer removing repeated parsing, conversion, allocation or lookup work in the hot path when doing so preserves behavior. Do not make a style-only rewrite. If there is no safe improvement, return the current Content unchanged.");

            var context = new StringBuilder();
            context.AppendLine("Target field: " + mappingName);
            context.AppendLine("Source data type: " + converter.SQLColumnDataType);
            context.AppendLine("Destination field: " + converter.SelectedFieldItemText);
            context.AppendLine("Destination data type: " + converter.SelectedFieldDataTypeName);
            // The access expression is sent only for non-custom columns, as in the general mapping
            // list.
            if (!converter.IsCustomColumn)
            {
                context.AppendLine("Required rowData access: " + ConverterRowDataAccessPolicy.BuildAccessExpression(converter.SQLColumnName));
            }
            context.AppendLine("Exact Header (application-owned, do not return or change):");
            context.AppendLine(LimitText(header, 1000));
            context.AppendLine("Current Content to optimize:");
            context.AppendLine(LimitText(content, 8000));
            context.AppendLine("Optimization request:");
            // A null question becomes empty text; unlike the general prompt, this user message
            // carries no route line.
            context.AppendLine(question ?? "");

            return new List<AiChatRequestMessage>
            {
                new AiChatRequestMessage { Role = "system", Content = system.ToString() },
                new AiChatRequestMessage { Role = "user", Content = context.ToString() }
            };
        }

        /// <summary>
        /// Default lookup for diagnosis-driven repair: the same ranking as the four-argument
        /// overload, with its direct-indexer fallback turned on.
        /// </summary>
        public static List<MappingColumnInfo> FindConverterCandidates(
            QueryViewModel target,
            ObdeNix.CrossSync.AI.Context.AssistantContextInfo assistantContext,
            string diagnosisContext)
        {
            return FindConverterCandidates(target, assistantContext, diagnosisContext, true);
        }

        /// <summary>
        /// Tries, in order, the editor's focused field, destination names found in the request,
        /// then source names. These steps consider every mapping, including ones without converter
        /// code, so a field can be chosen before it has a converter. The last step passes the
        /// request as diagnosis text to FindConverterCandidates without its indexer fallback.
        /// </summary>
        public static List<MappingColumnInfo> FindEditableConverterCandidates(
            QueryViewModel target,
            ObdeNix.CrossSync.AI.Context.AssistantContextInfo assistantContext,
            string request)
        {
            // A Query without mapping information gives an empty list rather than null.
            var mappings = target == null || target.MappingInfo == null
                ? null
                : target.MappingInfo.MappingColumnInfos;
            if (mappings == null)
            {
                return new List<MappingColumnInfo>();
            }

            var focusedTarget = assistantContext == null ? null : assistantContext.Target;
            var focused = mappings.Where(x => MatchesField(x, focusedTarget)).ToList();
            if (focused.Count > 0)
            {
                return focused;
            }

            // Destination names are tried before source names; ContainsFieldReference makes each
            // match case-insensitive and, for normalized names of six or more characters, tolerant
            // of spacing and punctuation.
            var named = mappings.Where(x =>
                x != null && ContainsFieldReference(request, x.SelectedFieldItemText)).ToList();
            if (named.Count > 0)
            {
                return named;
            }

            var sourceNamed = mappings.Where(x =>
                x != null && !x.IsCustomColumn &&
                ContainsFieldReference(request, x.SQLColumnName)).ToList();
            return sourceNamed.Count > 0
                ? sourceNamed
                : FindConverterCandidates(target, assistantContext, request, false);
        }

        /// <summary>
        /// With the editor open, only mappings matching the focused field are returned, whether or
        /// not their stored ConverterFunction has code, since the editor supplies it. Otherwise
        /// only mappings with both header and content qualify, tried by destination name, then
        /// source name, then focus.
        /// </summary>
        public static List<MappingColumnInfo> FindConverterOptimizationCandidates(
            QueryViewModel target,
            ObdeNix.CrossSync.AI.Context.AssistantContextInfo assistantContext,
            string request)
        {
            var mappings = target == null || target.MappingInfo == null
                ? null
                : target.MappingInfo.MappingColumnInfos;
            if (mappings == null)
            {
                return new List<MappingColumnInfo>();
            }
            var focusedTarget = assistantContext == null ? null : assistantContext.Target;
            if (assistantContext != null && assistantContext.CodeEditorTarget != null)
            {
                return mappings.Where(x => MatchesField(x, focusedTarget)).ToList();
            }
            var converters = mappings.Where(x =>
                x != null && x.ConverterFunction != null &&
                !string.IsNullOrWhiteSpace(x.ConverterFunction.Header) &&
                !string.IsNullOrWhiteSpace(x.ConverterFunction.Content)).ToList();
            var named = converters.Where(x =>
                ContainsFieldReference(request, x.SelectedFieldItemText)).ToList();
            if (named.Count > 0)
            {
                return named;
            }
            var sourceNamed = converters.Where(x => !x.IsCustomColumn &&
                ContainsFieldReference(request, x.SQLColumnName)).ToList();
            return sourceNamed.Count > 0
                ? sourceNamed
                : converters.Where(x => MatchesField(x, focusedTarget)).ToList();
        }

        /// <summary>
        /// Ranks stored converters for a repair: the focused field, then fields whose destination
        /// name appears in the diagnosis text, then source names. When none match and
        /// includeDiagnosticFallback is false the result is empty; when it is true, converters for
        /// which ConverterRowDataAccessPolicy.ContainsDirectIndexer returns true are preferred,
        /// else every converter is returned.
        /// </summary>
        public static List<MappingColumnInfo> FindConverterCandidates(
            QueryViewModel target,
            ObdeNix.CrossSync.AI.Context.AssistantContextInfo assistantContext,
            string diagnosisContext,
            bool includeDiagnosticFallback)
        {
            var mappings = target == null || target.MappingInfo == null
                ? null
                : target.MappingInfo.MappingColumnInfos;
            var converters = mappings == null
                ? new List<MappingColumnInfo>()
                : mappings.Where(x => x != null &&
                    x.ConverterFunction != null &&
                    !string.IsNullOrWhiteSpace(x.ConverterFunction.Header) &&
                    !string.IsNullOrWhiteSpace(x.ConverterFunction.Content)).ToList();
            // Only mappings with both a header and content count; an empty set returns at once.
            if (converters.Count == 0)
            {
                return converters;
            }

            var focusedTarget = assistantContext == null ? null : assistantContext.Target;
            var focused = converters.Where(x => MatchesField(x, focusedTarget)).ToList();
            if (focused.Count > 0)
            {
                return focused;
            }

            var diagnosedDestinations = converters.Where(x =>
                ContainsFieldReference(diagnosisContext, x.SelectedFieldItemText)).ToList();
            if (diagnosedDestinations.Count > 0)
            {
                return diagnosedDestinations;
            }
            var diagnosedSources = converters.Where(x =>
                !x.IsCustomColumn && ContainsFieldReference(diagnosisContext, x.SQLColumnName)).ToList();
            if (diagnosedSources.Count > 0)
            {
                return diagnosedSources;
            }
            if (!includeDiagnosticFallback)
            {
                return new List<MappingColumnInfo>();
            }

            // Example: three converters, none named and one flagged by ContainsDirectIndexer,
            // return that one; if none is flagged, all three are returned.
            var lowLevelIndexers = converters.Where(x =>
                ConverterRowDataAccessPolicy.ContainsDirectIndexer(x.ConverterFunction.Content)).ToList();
            return lowLevelIndexers.Count > 0 ? lowLevelIndexers : converters;
        }

        /// <summary>
        /// Trimmed, case-insensitive equality against either the source column or the destination
        /// field; a null mapping or blank name never matches. Example: " OrderDate " matches a
        /// mapping whose destination field is orderdate.
        /// </summary>
        private static bool MatchesField(MappingColumnInfo mapping, string fieldName)
        {
            if (mapping == null || string.IsNullOrWhiteSpace(fieldName))
            {
                return false;
            }
            return string.Equals(mapping.SQLColumnName, fieldName.Trim(), StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(mapping.SelectedFieldItemText, fieldName.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Free-text test of whether a field is mentioned, in three tiers: a case-insensitive
        /// substring for names of three or more characters, a whole-word match, and finally a match
        /// of the normalized forms when the normalized name has at least six characters. Example:
        /// order_date normalizes to orderdate and is found in "fix the Order Date converter", which
        /// normalizes to fixtheorderdateconverter.
        /// </summary>
        private static bool ContainsFieldReference(string text, string fieldName)
        {
            if (string.IsNullOrWhiteSpace(text) || string.IsNullOrWhiteSpace(fieldName))
            {
                return false;
            }
            var value = fieldName.Trim();
            // The length floor keeps one- and two-character names from matching inside unrelated
            // words; those names still match through the boundary check.
            if (value.Length >= 3 &&
                text.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }
            if (ContainsExactFieldReference(text, value))
            {
                return true;
            }
            // The six-character floor applies because the whole text is also stripped of spaces
            // and punctuation, which makes short normalized names match too easily.
            var candidate = NormalizeIdentifier(value);
            return candidate.Length >= 6 &&
                NormalizeIdentifier(text).Contains(candidate);
        }

        /// <summary>
        /// Scans each case-insensitive occurrence and accepts the first one bounded on both sides
        /// by a non-identifier character or the text edge. Example: field id in "valid id" is
        /// rejected at position 3, preceded by l, and accepted at position 6.
        /// </summary>
        private static bool ContainsExactFieldReference(string text, string field)
        {
            for (var position = 0; position < text.Length;)
            {
                var found = text.IndexOf(field, position, StringComparison.OrdinalIgnoreCase);
                if (found < 0)
                {
                    return false;
                }
                var end = found + field.Length;
                var boundaryBefore = found == 0 || !IsIdentifierCharacter(text[found - 1]);
                var boundaryAfter = end == text.Length || !IsIdentifierCharacter(text[end]);
                if (boundaryBefore && boundaryAfter)
                {
                    return true;
                }
                // Advancing by one rather than by the field length also finds overlapping
                // occurrences.
                position = found + 1;
            }
            return false;
        }

        private static bool IsIdentifierCharacter(char value)
        {
            return char.IsLetterOrDigit(value) || value == '_';
        }

        /// <summary>
        /// Decomposes to FormD, drops non-spacing marks so accented letters lose their accents,
        /// keeps only letters and digits, and lower-cases them invariantly; null gives an empty
        /// string. Example: "Café_Total 1" becomes cafetotal1.
        /// </summary>
        private static string NormalizeIdentifier(string value)
        {
            var builder = new StringBuilder();
            foreach (var character in (value ?? "").Normalize(System.Text.NormalizationForm.FormD))
            {
                if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(character) !=
                    System.Globalization.UnicodeCategory.NonSpacingMark &&
                    char.IsLetterOrDigit(character))
                {
                    builder.Append(char.ToLowerInvariant(character));
                }
            }
            return builder.ToString();
        }

        /// <summary>
        /// Writes nothing unless the Query type is Main.
        /// </summary>
        private static void AppendRunAfterCandidates(
            StringBuilder context,
            QueryViewModel target)
        {
            if (target.Query.QueryType != QueryTypeEnum.Main)
            {
                return;
            }
            // Written before the layout check, so this entry is present even when no other
            // candidates are listed.
            context.AppendLine("Run after candidates: 00000000-0000-0000-0000-000000000000=[NONE]");
            // The candidate list comes from target.Query.MainQueries, but only when the global
            // LayoutViewModel exists.
            if (SQLServer2MongoDb.Base.Global.LayoutViewModel == null)
            {
                return;
            }
            foreach (var query in target.Query.MainQueries.Where(x => x.Value != Guid.Empty))
            {
                context.AppendLine("- " + query.Value + "=" + query.Text);
            }
        }

        /// <summary>
        /// Writes only the source properties the system rules let the model change for this source
        /// type. Excel and CSV print their own flags and then share the file block with JSON;
        /// SQLServer, Oracle and MySQL print LimitedData; every other type gets an explicit line
        /// saying there is nothing to change.
        /// </summary>
        private static void AppendSourceSettings(
            StringBuilder context,
            SQLServer2MongoDb.ViewModels.QueryViewModel target)
        {
            var source = target.SQLConnectionInfo;
            var type = (ServerTypeEnum)source.ServerType;
            context.AppendLine("Current Source Settings (only these listed properties are mutable):");
            if (type == ServerTypeEnum.Excel)
            {
                context.AppendLine(
                    "- AllowQuote=" + source.AllowQuote +
                    "; AutoFindColumn=" + source.AutoFindColumn +
                    "; UseOleDB=" + source.UseOleDB);
            }
            if (type == ServerTypeEnum.CSV)
            {
                context.AppendLine(
                    "- AllowQuote=" + source.AllowQuote +
                    "; FastRead=" + source.FastRead);
            }
            if (type == ServerTypeEnum.Excel || type == ServerTypeEnum.CSV || type == ServerTypeEnum.JSON)
            {
                context.AppendLine(
                    "- SortFileBy=" + GetSortFileByName(source.SortFileBy) +
                    "; EndRowIndex=" + source.EndRowIndex +
                    "; IsFolderSync=" + source.IsFolderSync +
                    "; SyncFolderLevel=" + source.SyncFolderLevel);
                context.AppendLine(
                    "- EqualsFileName=" + source.EqualsFileName +
                    "; EnableFilterFileName=" + source.EnableFilterFileName +
                    "; FilterName=" + source.FilterName);
            }
            else if (type == ServerTypeEnum.SQLServer ||
                     type == ServerTypeEnum.Oracle ||
                     type == ServerTypeEnum.MySQL)
            {
                context.AppendLine("- LimitedData=" + source.LimitedData);
            }
            else
            {
                context.AppendLine("- [No mutable source settings for this source type]");
            }
        }

        /// <summary>
        /// Writes settings only for CSV, Excel and JSON destinations. Several values come from
        /// connection properties with other names: OutputFolder is ConnectionString, FileName is
        /// UserName, FileExtension is CollectionName, Sheet is DatabaseName, RemoteAddress is
        /// APIAddress and RemoteUserName is FTPUserName, so these labels must stay in line with the
        /// DestinationSettingsChange schema.
        /// </summary>
        private static void AppendDestinationSettings(
            StringBuilder context,
            QueryViewModel target)
        {
            var destination = target.MongoDBConnectionInfo;
            var type = (ServerTypeEnum)destination.ServerType;
            context.AppendLine("Current Destination Settings (only listed properties are mutable):");
            if (type != ServerTypeEnum.CSV && type != ServerTypeEnum.Excel && type != ServerTypeEnum.JSON)
            {
                context.AppendLine("- [No mutable destination settings for this destination type]");
                return;
            }
            // Only whether a password is set is sent, as RemotePasswordConfigured; the stored
            // password text does not enter the prompt.
            context.AppendLine(
                "- ExportLocation=" + GetExportLocationName(destination.ExportLocation) +
                "; RemoteAddress=" + destination.APIAddress +
                "; RemoteUserName=" + destination.FTPUserName +
                "; RemotePasswordConfigured=" + !string.IsNullOrEmpty(destination.FTPPassWord));
            context.AppendLine(
                "- OutputFolder=" + destination.ConnectionString +
                "; FileName=" + destination.UserName +
                "; FileExtension=" + destination.CollectionName +
                "; Encoding=" + GetFileEncodingName(destination.FileEncoding));
            if (type == ServerTypeEnum.CSV)
            {
                context.AppendLine(
                    "- Delimiter=" + GetDelimiterName(destination.Delimiter) +
                    "; NewLine=" + GetNewLineName(destination.ExportNewLine) +
                    "; Quotes=" + destination.Quotes +
                    "; ExportHeader=" + destination.ExportHeader +
                    "; FastExport=" + destination.FastExport);
            }
            else if (type == ServerTypeEnum.Excel)
            {
                context.AppendLine(
                    "- ExcelTemplate=" + destination.ExcelTemplate +
                    "; Sheet=" + destination.DatabaseName +
                    "; StartRowIndex=" + destination.StartRowIndex +
                    "; ExportHeader=" + destination.ExportHeader);
            }
            else
            {
                // JSON is the only type left here; its ExportFormat is capped to its last 2000
                // characters.
                context.AppendLine("- ExportFormat=" + LimitText(destination.ExportFormat, 2000));
            }
        }

        /// <summary>
        /// Describes the order column and the key list in the same AND/OR form the
        /// InsertUpdateChange schema uses.
        /// </summary>
        private static void AppendInsertUpdateSettings(
            StringBuilder context,
            QueryViewModel target)
        {
            var order = target.InsertAndUpdateInfo.OrderColumnSelected == null
                ? "[NONE]"
                : target.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName;
            context.AppendLine("Current Insert & Update Settings: orderColumn=" + order);
            var keyFields = new List<string>();
            var keys = target.InsertAndUpdateInfo.KeyColumnSelecteds ?? new List<ComboboxItem<Guid>>();
            for (var index = 0; index < keys.Count; index++)
            {
                var key = keys[index];
                // The first key is always AND; later keys are OR when ExData parses to a non-zero
                // integer and AND otherwise, with 0 passed to ParseInt as its default. Example:
                // keys A, B with ExData 1 and C with ExData 0 give "AND A, OR B, AND C".
                var boolean = index == 0 || Util.ParseInt(key.ExData, 0) == 0
                    ? "AND"
                    : "OR";
                keyFields.Add(boolean + " " + key.Text);
            }
            context.AppendLine("- KeyFields=" + (keyFields.Count == 0
                ? "[None]"
                : string.Join(", ", keyFields)));
        }

        /// <summary>
        /// Maps stored numbers to the schema's enum names; any value outside 1 to 3 reads as
        /// AlwaysRunning.
        /// </summary>
        private static string GetRunAfterFailurePolicyName(short value)
        {
            switch (value)
            {
                case 1: return "GetSyncDataError";
                case 2: return "SyncError";
                case 3: return "AllError";
                default: return "AlwaysRunning";
            }
        }

        /// <summary>
        /// Values outside 1 to 5 read as Disable.
        /// </summary>
        private static string GetWriteLogModeName(short value)
        {
            switch (value)
            {
                case 1: return "All";
                case 2: return "Error";
                case 3: return "InfoError";
                case 4: return "SuccessError";
                case 5: return "InfoSuccessError";
                default: return "Disable";
            }
        }

        /// <summary>
        /// Any value other than 1 or 2, including negatives, reads as Name.
        /// </summary>
        private static string GetSortFileByName(int value)
        {
            return value == 1
                ? "CreationTime"
                : value == 2
                    ? "ModifierTime"
                    : "Name";
        }

        /// <summary>
        /// Any value other than 1 or 2 reads as Local.
        /// </summary>
        private static string GetExportLocationName(int value)
        {
            return value == 1
                ? "API"
                : value == 2
                    ? "FTP"
                    : "Local";
        }

        /// <summary>
        /// Values outside 1 to 4 read as UTF8.
        /// </summary>
        private static string GetFileEncodingName(int value)
        {
            switch (value)
            {
                case 1: return "UTF16";
                case 2: return "Unicode";
                case 3: return "ShiftJIS";
                case 4: return "UTF8WithoutBOM";
                default: return "UTF8";
            }
        }

        /// <summary>
        /// Values outside 1 to 3 read as Comma.
        /// </summary>
        private static string GetDelimiterName(int value)
        {
            switch (value)
            {
                case 1: return "Tab";
                case 2: return "Semicolon";
                case 3: return "Pipe";
                default: return "Comma";
            }
        }

        /// <summary>
        /// Only 1 is LF; every other value is CRLF.
        /// </summary>
        private static string GetNewLineName(int value)
        {
            return value == 1
                ? "LF"
                : "CRLF";
        }

        /// <summary>
        /// Keeps the trailing maximumLength characters of an oversized value, so the end of long
        /// text survives and its beginning is dropped; null becomes empty. Example: a
        /// 9000-character body with limit 8000 loses its first 1000 characters.
        /// </summary>
        private static string LimitText(string value, int maximumLength)
        {
            if (string.IsNullOrEmpty(value) || value.Length <= maximumLength)
            {
                return value ?? "";
            }
            return value.Substring(value.Length - maximumLength);
        }

        /// <summary>
        /// The short overloads pass a null route and no expected converter, so no optimization or
        /// code-editor checks run and the schedule rule relies on the model's OccursEveryMinute.
        /// </summary>
        public static ModifyQueryDraft ParseAndValidate(string content, SQLServer2MongoDb.ViewModels.QueryViewModel target)
        {
            return ParseAndValidate(content, target, null, null, null);
        }

        public static ModifyQueryDraft ParseAndValidate(
            string content,
            SQLServer2MongoDb.ViewModels.QueryViewModel target,
            AssistantQuestionRoute route)
        {
            return ParseAndValidate(content, target, route, null, null);
        }

        /// <summary>
        /// Works in a fixed order: parse and deserialize, stop on UnsupportedReason, check the
        /// optimization shape, demand a schedule interval when needed, fill in application-owned
        /// converter fields, reject an unchanged optimization, then hand the draft to
        /// ModifyQueryApplyCoordinator. Every failure is an exception, and the draft is returned
        /// only when all steps pass.
        /// </summary>
        public static ModifyQueryDraft ParseAndValidate(
            string content,
            SQLServer2MongoDb.ViewModels.QueryViewModel target,
            AssistantQuestionRoute route,
            MappingColumnInfo expectedConverter,
            string expectedConverterContent)
        {
            if (target == null || target.Query == null)
            {
                throw new InvalidOperationException("The target Query is unavailable.");
            }
            var jobject = ParseObject(content);
            ModifyQueryGenerationResponse response;
            // Deserialization errors are rethrown as InvalidOperationException carrying the
            // Json.NET message, like the other invalid-output failures.
            try { response = jobject.ToObject<ModifyQueryGenerationResponse>(); }
            catch (JsonException ex) { throw new InvalidOperationException("The model returned an invalid Modify Query draft: " + ex.Message); }
            if (response == null) { throw new InvalidOperationException("The model returned an empty Modify Query draft."); }
            // The model's trimmed reason becomes the NotSupportedException message, so it reaches
            // the caller in the language the prompt asked for.
            if (!string.IsNullOrWhiteSpace(response.UnsupportedReason)) { throw new NotSupportedException(response.UnsupportedReason.Trim()); }
            // This shape check runs on the raw response, before the DestinationDataType fill-in
            // below, which would otherwise make a valid optimization reply look like a data-type
            // change.
            if (IsConverterOptimizationRoute(route))
            {
                ValidateConverterOptimizationResponse(response, expectedConverter);
            }

            // Raised before any draft is built; the exception names the missing item
            // ScheduleInterval.
            if (RequiresScheduleInterval(response.ScheduleChange, route))
            {
                throw new ModifyQueryClarificationRequiredException("ScheduleInterval");
            }

            // A valid routed interval overwrites whatever OccursEveryMinute the model returned.
            ApplyExplicitScheduleInterval(response.ScheduleChange, route);

            // Null change lists become empty lists, so the loops below and the coordinator can
            // iterate without null checks.
            var draft = new ModifyQueryDraft {
                TargetQueryId = target.Query.Id,
                TargetQueryName = target.Query.Name,
                InformationChange = response.InformationChange,
                ScheduleChange = response.ScheduleChange,
                PerformanceChange = response.PerformanceChange,
                SourceSettingsChange = response.SourceSettingsChange,
                DestinationSettingsChange = response.DestinationSettingsChange,
                SourceFilterChange = response.SourceFilterChange,
                InsertUpdateChange = response.InsertUpdateChange,
                MappingBulkChange = response.MappingBulkChange,
                MappingChanges = response.MappingChanges ?? new List<ModifyQueryMappingDraft>(),
                CustomColumnChanges = response.CustomColumnChanges ?? new List<ModifyQueryCustomColumnDraft>()
            };
            foreach (var mappingChange in draft.MappingChanges)
            {
                // ModifyQueryApplyCoordinator.ResolveMapping finds the current mapping for
                // FieldName; its custom flag, names and data type feed the steps below.
                var mapping = ModifyQueryApplyCoordinator.ResolveMapping(target, mappingChange);
                if (mappingChange.ConverterDraft != null)
                {
                    // A converter draft without a data type takes the mapping's current
                    // destination type, so the header is built for the type the field already has.
                    if (string.IsNullOrWhiteSpace(mappingChange.DestinationDataType))
                    {
                        if (mapping.SelectedFieldDataTypeItem == null)
                        {
                            throw new InvalidOperationException("The current destination data type is unavailable.");
                        }
                        mappingChange.DestinationDataType = mapping.SelectedFieldDataTypeItem.MongoFieldDataType.ToString();
                    }
                    var fallbackType = ModifyQueryApplyCoordinator.ParseDataType(mappingChange.DestinationDataType);
                    // Kind, FieldName and Header are overwritten whatever the model sent: the
                    // header is application-owned and built from the mapping and type, and the
                    // field name follows the rule that custom columns go by destination name.
                    mappingChange.ConverterDraft.Kind = "CSharp";
                    mappingChange.ConverterDraft.FieldName = mapping.IsCustomColumn
                        ? mapping.SelectedFieldItemText
                        : mapping.SQLColumnName;
                    mappingChange.ConverterDraft.Header =
                        ModifyQueryApplyCoordinator.BuildConverterHeader(mapping, fallbackType);
                }
            }
            // Null custom-column entries are skipped; each converter gets a custom header from the
            // parsed data type and the new destination field as its FieldName.
            foreach (var customColumn in draft.CustomColumnChanges)
            {
                if (customColumn == null) { continue; }
                var customDataType = ModifyQueryApplyCoordinator.ParseDataType(
                    customColumn.DestinationDataType);
                if (customColumn.ConverterDraft != null)
                {
                    customColumn.ConverterDraft.Kind = "CSharp";
                    customColumn.ConverterDraft.FieldName = customColumn.DestinationFieldName;
                    customColumn.ConverterDraft.Header =
                        ModifyQueryApplyCoordinator.BuildCustomConverterHeader(customDataType);
                }
            }
            var converterOptimization = IsConverterOptimizationRoute(route);
            if (converterOptimization)
            {
                // Index 0 and its ConverterDraft exist because
                // ValidateConverterOptimizationResponse required exactly one change carrying a
                // draft. The comparison is ordinal, so any difference, even whitespace, counts as
                // a change.
                var returnedContent = draft.MappingChanges[0].ConverterDraft.Content ?? "";
                var unchangedContent = expectedConverterContent ?? "";
                if (string.Equals(returnedContent, unchangedContent, StringComparison.Ordinal))
                {
                    throw new ConverterOptimizationNoChangeException();
                }
            }
            // For a converter edited on the Converter route, the code-editor check gets a header
            // rebuilt from the expected converter's current data type and the content the edit
            // started from. Every other case uses the general Validate, whose last argument is
            // false only for optimization.
            if (!converterOptimization &&
                expectedConverter != null &&
                route != null &&
                route.Module == "Converter")
            {
                ModifyQueryApplyCoordinator.ValidateCodeEditorDraft(
                    target,
                    draft,
                    expectedConverter,
                    ModifyQueryApplyCoordinator.BuildConverterHeader(
                        expectedConverter,
                        ModifyQueryApplyCoordinator.GetCurrentDataType(expectedConverter)),
                    expectedConverterContent);
            }
            else
            {
                ModifyQueryApplyCoordinator.Validate(target, draft, !converterOptimization);
            }
            return draft;
        }

        /// <summary>
        /// Enforces the optimization contract: no section besides MappingChanges, exactly one
        /// change carrying a converter draft and no other property, and a FieldName that names the
        /// expected converter by source or destination name.
        /// </summary>
        private static void ValidateConverterOptimizationResponse(
            ModifyQueryGenerationResponse response,
            MappingColumnInfo expectedConverter)
        {
            if (expectedConverter == null)
            {
                throw new InvalidOperationException("The converter optimization target is unavailable.");
            }
            if (response.InformationChange != null ||
                response.ScheduleChange != null ||
                response.PerformanceChange != null ||
                response.SourceSettingsChange != null ||
                response.DestinationSettingsChange != null ||
                response.SourceFilterChange != null ||
                response.InsertUpdateChange != null ||
                response.MappingBulkChange != null ||
                (response.CustomColumnChanges != null && response.CustomColumnChanges.Count != 0) ||
                response.MappingChanges == null ||
                response.MappingChanges.Count != 1)
            {
                throw new InvalidOperationException(
                    "Converter optimization may return only one converter code change.");
            }
            var change = response.MappingChanges[0];
            if (change == null ||
                change.ConverterDraft == null ||
                change.NewSourceFieldName != null ||
                change.NewDestinationFieldName != null ||
                change.IsChecked.HasValue ||
                change.IsInsertChecked.HasValue ||
                change.IsInsertNotNullChecked.HasValue ||
                change.IsUpdateChecked.HasValue ||
                change.IsUpdateIfNullChecked.HasValue ||
                !string.IsNullOrWhiteSpace(change.DestinationDataType))
            {
                throw new InvalidOperationException(
                    "Converter optimization may not change Mapping settings or data types.");
            }
            if (!MatchesField(expectedConverter, change.FieldName))
            {
                throw new InvalidOperationException(
                    "The optimized converter does not target the selected field.");
            }
        }

        /// <summary>
        /// True when a schedule draft uses OccursEvery, either by type or by giving a start or end
        /// time, without a usable interval. With no route the model's OccursEveryMinute is enough;
        /// with a route only a positive integer in CollectedInformation under ScheduleInterval
        /// counts, whatever the model returned. Example: OccursEvery with minute 30 and no
        /// ScheduleInterval requires clarification; ScheduleInterval "15" passes.
        /// </summary>
        private static bool RequiresScheduleInterval(
            ModifyQueryScheduleDraft schedule,
            AssistantQuestionRoute route)
        {
            if (schedule == null ||
                (!string.Equals(
                    schedule.OccursFrequencyType,
                    "OccursEvery",
                    StringComparison.OrdinalIgnoreCase) &&
                !schedule.OccursEveryStartingTime.HasValue &&
                !schedule.OccursEveryEndingTime.HasValue))
            {
                return false;
            }
            if (route == null)
            {
                return !schedule.OccursEveryMinute.HasValue;
            }
            string value;
            return route.CollectedInformation == null ||
                !route.CollectedInformation.TryGetValue("ScheduleInterval", out value) ||
                !IsPositiveInteger(value);
        }

        /// <summary>
        /// Applies to any non-null schedule draft, not only OccursEvery ones; non-numeric, zero or
        /// negative values leave the draft unchanged.
        /// </summary>
        private static void ApplyExplicitScheduleInterval(
            ModifyQueryScheduleDraft schedule,
            AssistantQuestionRoute route)
        {
            if (schedule == null || route == null || route.CollectedInformation == null)
            {
                return;
            }
            string value;
            int minutes;
            if (route.CollectedInformation.TryGetValue("ScheduleInterval", out value) &&
                int.TryParse(
                    value,
                    System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out minutes) &&
                minutes > 0)
            {
                schedule.OccursEveryMinute = minutes;
            }
        }

        /// <summary>
        /// NumberStyles.Integer accepts a leading sign and surrounding whitespace; the parsed value
        /// must still be above zero.
        /// </summary>
        private static bool IsPositiveInteger(string value)
        {
            int result;
            return int.TryParse(value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out result) && result > 0;
        }

        /// <summary>
        /// Chooses the mappings shown to the model. With one or no mapping it returns them as they
        /// are; otherwise fields named in the question win, then a single focused field, and
        /// failing both every mapping. Here the question is checked before the focus, the reverse
        /// of FindConverterCandidates, and several focus matches fall back to all mappings.
        /// </summary>
        private static List<SQLServer2MongoDb.Models.MappingColumnInfo> SelectRelevantMappings(
            SQLServer2MongoDb.ViewModels.QueryViewModel target,
            ObdeNix.CrossSync.AI.Context.AssistantContextInfo assistantContext,
            string question)
        {
            var mappings = target == null || target.MappingInfo == null || target.MappingInfo.MappingColumnInfos == null
                ? new List<SQLServer2MongoDb.Models.MappingColumnInfo>()
                : target.MappingInfo.MappingColumnInfos.Where(x => x != null).ToList();
            if (mappings.Count <= 1)
            {
                return mappings;
            }

            var named = mappings.Where(x =>
                ContainsFieldReference(question, x.SQLColumnName) ||
                ContainsFieldReference(question, x.SelectedFieldItemText)).ToList();
            if (named.Count > 0)
            {
                return named;
            }

            var focusedTarget = assistantContext == null ? null : assistantContext.Target;
            var focused = mappings.Where(x => MatchesField(x, focusedTarget)).ToList();
            return focused.Count == 1 ? focused : mappings;
        }

        /// <summary>
        /// Takes the text from the first opening brace to the last closing brace, so surrounding
        /// prose or markdown fences are ignored, then parses it as one object. Example: a reply
        /// wrapped as ```json {...} ``` yields the inner object; text with no closing brace after
        /// the first opening one is rejected.
        /// </summary>
        private static Newtonsoft.Json.Linq.JObject ParseObject(string content)
        {
            if (string.IsNullOrWhiteSpace(content)) { throw new InvalidOperationException("The model returned an empty Modify Query draft."); }
            var start = content.IndexOf('{');
            var end = content.LastIndexOf('}');
            if (start < 0 || end <= start) { throw new InvalidOperationException("The model returned invalid Modify Query JSON."); }
            try { return Newtonsoft.Json.Linq.JObject.Parse(content.Substring(start, end - start + 1)); }
            catch (JsonException ex) { throw new InvalidOperationException("The model returned invalid Modify Query JSON: " + ex.Message); }
        }
    }
}
