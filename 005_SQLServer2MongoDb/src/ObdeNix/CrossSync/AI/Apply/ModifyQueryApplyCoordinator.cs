/*
 * Checks, previews and applies an assistant-proposed set of changes to one Query setting (a
 * QueryViewModel), and guards each apply with a confirmation token. Preview validates the draft,
 * renders a readable "current -> proposed" text and returns an AssistantChangeSet. That change set
 * carries a SHA-256 fingerprint of the draft plus the current values the draft touches. Apply,
 * ApplyInMemory and ApplyToCodeEditor do nothing unless the decision is Confirm and a freshly
 * computed fingerprint still equals the stored one. Validation also normalizes the draft in place
 * (trimmed names, canonical field names, file extensions, "[NONE]" and "AND" tokens), and the
 * fingerprint serializes that normalized draft, so each rewrite must give the same result when run
 * twice. Apply works on a deep clone and hands both versions to the injected gateway,
 * ApplyInMemory mutates the passed target, and ApplyToCodeEditor writes only converter code into
 * an open editor.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using ObdeNix.CrossSync.AI.Contracts;
using ObdeNix.CrossSync.AI.Context;
using SQLServer2MongoDb.Base;
using SQLServer2MongoDb.Base.Enum;
using SQLServer2MongoDb.Models;
using SQLServer2MongoDb.Util;
using SQLServer2MongoDb.ViewModels;

namespace ObdeNix.CrossSync.AI.Apply
{
  /// <summary>
  /// Every validation, preview, fingerprint and mutation helper is static; the only instance state
  /// is the gateway, and only Apply uses it.
  /// </summary>
  public sealed class ModifyQueryApplyCoordinator
  {
    /// <summary>
    /// Used only by Apply; the in-memory and code-editor paths never persist anything.
    /// </summary>
    private readonly IModifyQueryMutationGateway _gateway;
    /// <summary>
    /// A null gateway is rejected here rather than at the first Apply.
    /// </summary>
    public ModifyQueryApplyCoordinator(IModifyQueryMutationGateway gateway) { if (gateway == null) throw new ArgumentNullException("gateway"); _gateway = gateway; }
    /// <summary>
    /// Passing a null editor selects full validation, including the rule that the draft must
    /// actually change the current Query.
    /// </summary>
    public AssistantChangeSet Preview(QueryViewModel target, ModifyQueryDraft draft) { return Preview(target, draft, null); }
    /// <summary>
    /// With an editor, ValidateCodeEditorDraft checks the draft against the editor's header and
    /// live content instead of Validate, and the preview shows the editor text as the current
    /// converter. Validation runs before Fingerprint because it rewrites draft fields that the
    /// fingerprint serializes. TargetId is the draft's query id, which both validation paths have
    /// already checked against target.Query.Id.
    /// </summary>
    public AssistantChangeSet Preview(QueryViewModel target, ModifyQueryDraft draft, IAssistantCodeEditorTarget editor) { if (editor == null) Validate(target, draft); else ValidateCodeEditorDraft(target, draft, null, editor.RequiredHeader, editor.CurrentContent); return new AssistantChangeSet { TargetKind = "Query", TargetId = draft.TargetQueryId.ToString(), TargetFingerprint = Fingerprint(target, draft), Preview = BuildPreview(target, draft, editor), RequiresConfirmation = true }; }
    /// <summary>
    /// Saving path: re-validates, rechecks the fingerprint, applies the draft to a deep copy and
    /// passes the original and the copy to the gateway, together with a flag that tells whether
    /// schedule-related state changed.
    /// </summary>
    public CreateQueryApplyResult Apply(QueryViewModel target, ModifyQueryDraft draft, AssistantChangeSet changeSet, CreateQueryApplyDecision decision)
    {
      // Any decision other than Confirm returns an unmutated result before any validation runs, so
      // a declined preview never throws.
      if (decision != CreateQueryApplyDecision.Confirm) return new CreateQueryApplyResult { Mutated = false, Message = "No changes were applied." };
      // Throws when the change set is missing or unconfirmed, when the draft no longer validates,
      // or when the fingerprint no longer matches, for example after the Query was edited between
      // preview and apply.
      ValidateConfirmedPreview(target, draft, changeSet);
      // All mutations go to this copy, so target still holds the pre-change values when both
      // objects reach the gateway.
      QueryViewModel updated = SQLServer2MongoDb.Util.Util.DeepClone(target);
      // ApplyDraft returns true when the draft has a ScheduleChange or sets a new Run after
      // target.
      bool scheduleChanged = ApplyDraft(updated, draft);
      _gateway.Persist(target, updated, scheduleChanged);
      // The name is read from the updated copy, so a rename in the same draft shows the new name.
      return new CreateQueryApplyResult { Mutated = true, QueryId = draft.TargetQueryId.ToString(), Message = "Query '" + updated.Query.Name + "' was updated. It was not run or tested." };
    }
    /// <summary>
    /// Runs the same confirmation and fingerprint checks as Apply, but ApplyDraft writes straight
    /// into the caller's target and nothing is persisted. The schedule flag that ApplyDraft returns
    /// is discarded.
    /// </summary>
    public CreateQueryApplyResult ApplyInMemory(QueryViewModel target, ModifyQueryDraft draft, AssistantChangeSet changeSet, CreateQueryApplyDecision decision) { if (decision != CreateQueryApplyDecision.Confirm) return new CreateQueryApplyResult { Mutated = false, Message = "No changes were applied." }; ValidateConfirmedPreview(target, draft, changeSet); ApplyDraft(target, draft); return new CreateQueryApplyResult { Mutated = true, QueryId = draft.TargetQueryId.ToString(), Message = "The open Query Setting was updated in memory and was not saved." }; }
    /// <summary>
    /// The checks run in a fixed order: declined decision, editor presence, draft shape against the
    /// editor's live content, change set and fingerprint, and finally that the editor still holds
    /// expectedEditorContent. The last check is needed because the fingerprint covers the saved
    /// mapping converter but not unsaved editor text, so text typed after preview would otherwise
    /// be overwritten. Only the editor content changes; the Query and its mappings are left as they
    /// are.
    /// </summary>
    public CreateQueryApplyResult ApplyToCodeEditor(QueryViewModel target, ModifyQueryDraft draft, AssistantChangeSet changeSet, IAssistantCodeEditorTarget editor, string expectedEditorContent, CreateQueryApplyDecision decision) { if (decision != CreateQueryApplyDecision.Confirm) return new CreateQueryApplyResult { Mutated = false, Message = "No changes were applied." }; if (editor == null) throw new ArgumentNullException("editor"); ValidateCodeEditorDraft(target, draft, null, editor.RequiredHeader, editor.CurrentContent); if (changeSet == null || !changeSet.RequiresConfirmation) throw new InvalidOperationException("A confirmed Modify Query preview is required."); if (!string.Equals(changeSet.TargetFingerprint, Fingerprint(target, draft), StringComparison.Ordinal)) throw new InvalidOperationException("The Query changed after preview. Review the changes again before applying."); ModifyQueryMappingDraft change = draft.MappingChanges[0]; if (!string.Equals(editor.CurrentContent ?? "", expectedEditorContent ?? "", StringComparison.Ordinal)) throw new InvalidOperationException("The converter editor changed after preview. Review the changes again before applying."); editor.ApplyContent(change.ConverterDraft.Content); return new CreateQueryApplyResult { Mutated = true, QueryId = draft.TargetQueryId.ToString(), Message = "Converter code was inserted into the open editor and was not saved." }; }
    /// <summary>
    /// Order matters: the change-set check comes first, then full validation with the no-op rule,
    /// then the fingerprint. A draft that no longer changes anything therefore fails with that
    /// message and not with a fingerprint mismatch.
    /// </summary>
    public static void ValidateConfirmedPreview(QueryViewModel target, ModifyQueryDraft draft, AssistantChangeSet changeSet) { if (changeSet == null || !changeSet.RequiresConfirmation) throw new InvalidOperationException("A confirmed Modify Query preview is required."); Validate(target, draft); if (!string.Equals(changeSet.TargetFingerprint, Fingerprint(target, draft), StringComparison.Ordinal)) throw new InvalidOperationException("The Query changed after preview. Review the changes again before applying."); }
    /// <summary>
    /// The default form requires that the draft differs from the current Query.
    /// </summary>
    internal static void Validate(QueryViewModel target, ModifyQueryDraft draft) { Validate(target, draft, true); }
    /// <summary>
    /// Runs in phases: target and id checks, a check that at least one section is present,
    /// per-section validators (each returns at once when its section is null), per-field mapping
    /// checks, cross-field checks over all mappings, and finally the no-op check. Several steps
    /// rewrite the draft (trimmed names, canonical field names, implied flags), so later steps, the
    /// preview and the fingerprint all see normalized values.
    /// </summary>
    internal static void Validate(QueryViewModel target, ModifyQueryDraft draft, bool requireActualChange)
    {
      // The target must exist and its id must equal the draft's, so a draft cannot land on a Query
      // other than the one it names.
      if (target == null || target.Query == null) throw new InvalidOperationException("The target Query is unavailable.");
      if (draft == null) throw new ArgumentNullException("draft");
      if (target.Query.Id != draft.TargetQueryId) throw new InvalidOperationException("The Modify Query target does not match the resolved Query.");
      // Null and empty lists both count as absent, so a draft whose only content is an empty
      // MappingChanges list is rejected here.
      if (draft.InformationChange == null && draft.ScheduleChange == null && draft.PerformanceChange == null && draft.SourceSettingsChange == null && draft.DestinationSettingsChange == null && draft.SourceFilterChange == null && draft.InsertUpdateChange == null && draft.MappingBulkChange == null && (draft.MappingChanges == null || draft.MappingChanges.Count == 0) && (draft.CustomColumnChanges == null || draft.CustomColumnChanges.Count == 0)) throw new InvalidOperationException("The Modify Query draft does not contain a supported change.");
      // Schedule and Run after are also checked together, because enabling a schedule is refused
      // while a run-after target is set, whether that target comes from the draft or from the
      // current Query.
      ValidateInformation(target, draft.InformationChange); ValidateSchedule(draft.ScheduleChange); ValidateScheduleAndRunAfter(target, draft.InformationChange, draft.ScheduleChange); ValidatePerformance(target, draft.PerformanceChange); ValidateSourceSettings(target, draft.SourceSettingsChange); ValidateDestinationSettings(target, draft.DestinationSettingsChange); ValidateSourceFilter(target, draft.SourceFilterChange);
      // Each field is keyed by its resolved identity rather than by the text in the draft.
      // "Amount" and "amount", or a field's source name and its destination name, therefore count
      // as one field, and a second change to it is refused.
      HashSet<string> targetFields = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      foreach (ModifyQueryMappingDraft change in draft.MappingChanges ?? new List<ModifyQueryMappingDraft>())
      {
        // ResolveMapping also rewrites change.FieldName to the canonical name, which keeps the
        // fingerprint the same however the field was spelled.
        MappingColumnInfo mapping = ResolveMapping(target, change);
        // A custom column has no real source column, so it is identified by its destination text;
        // every other mapping is identified by its SQL column name.
        string destination = mapping.IsCustomColumn ? mapping.SelectedFieldItemText : mapping.SQLColumnName;
        if (!targetFields.Add(destination)) throw new InvalidOperationException("The Modify Query draft contains duplicate changes for field: " + destination);
        bool requestedType = !string.IsNullOrWhiteSpace(change.DestinationDataType);
        bool requestedName = change.NewSourceFieldName != null || change.NewDestinationFieldName != null;
        bool requestedInsertUpdate = change.IsInsertChecked != null || change.IsInsertNotNullChecked != null || change.IsUpdateChecked != null || change.IsUpdateIfNullChecked != null;
        // Each mapping change must request something; RemoveConverter is a plain bool, so false
        // counts as no request.
        if (change.IsChecked == null && !requestedName && !requestedInsertUpdate && !requestedType && !change.RemoveConverter && change.ConverterDraft == null) throw new InvalidOperationException("The Mapping draft does not contain a change for field: " + destination);
        if (change.RemoveConverter && change.ConverterDraft != null) throw new InvalidOperationException("A Mapping change cannot remove and set a converter at the same time for field: " + destination);
        ValidateMappingRename(target, mapping, change);
        // A "not null" flag needs its base flag, so an explicit false base combined with a true
        // "not null" flag is contradictory and refused.
        if (change.IsInsertNotNullChecked == true && change.IsInsertChecked == false) throw new InvalidOperationException("Insert must be enabled when Insert Not Null is enabled for field: " + destination);
        if (change.IsUpdateIfNullChecked == true && change.IsUpdateChecked == false) throw new InvalidOperationException("Update must be enabled when Update If Null is enabled for field: " + destination);
        // When the base flag is left out, turning on the "not null" variant turns the base on:
        // IsInsertNotNullChecked true with IsInsertChecked null becomes IsInsertChecked true. The
        // rewrite is made in the draft itself, so the preview and HasActualChange see it.
        if (change.IsInsertNotNullChecked == true && change.IsInsertChecked == null) change.IsInsertChecked = true;
        if (change.IsUpdateIfNullChecked == true && change.IsUpdateChecked == null) change.IsUpdateChecked = true;
        // The converter header depends on the destination type. A converter drafted together with
        // a type change must target the new type; one drafted without a type change must target
        // the current type.
        FieldDataType targetType = requestedType ? ParseDataType(change.DestinationDataType) : GetCurrentDataType(mapping);
        // Skipped when the mapping carries no list of allowed types.
        if (requestedType && mapping.MongoDbFieldDataTypes != null && !mapping.MongoDbFieldDataTypes.Any(x => x.MongoFieldDataType == targetType)) throw new InvalidOperationException("The destination data type is not supported for this Query: " + targetType);
        if (change.ConverterDraft != null)
        {
          // The converter draft is bound to the resolved field name before it is validated,
          // overwriting whatever FieldName it carried.
          change.ConverterDraft.FieldName = destination;
          ConverterCodeGenerationService.Validate(change.ConverterDraft);
          string requiredHeader = BuildConverterHeader(mapping, targetType);
          if (!string.Equals(change.ConverterDraft.Header, requiredHeader, StringComparison.Ordinal)) throw new InvalidOperationException("The converter signature must be: " + requiredHeader);
        }
      }
      // These checks run only after every mapping change has been resolved and normalized, because
      // they look at the final set of names and flags across all mappings at once.
      ValidateMappingRenameSet(target, draft.MappingChanges);
      ValidateInsertUpdate(target, draft.InsertUpdateChange, draft.MappingChanges);
      ValidateMappingBulk(target, draft.MappingBulkChange, draft.MappingChanges);
      ValidateCustomColumns(target, draft.CustomColumnChanges);
      // Runs last, so a malformed draft reports its specific error before the generic "does not
      // change" message.
      if (requireActualChange && !HasActualChange(target, draft)) throw new InvalidOperationException("The Modify Query draft does not change the current Query.");
    }
    /// <summary>
    /// Editor-path validation applies the full draft rules without the no-op check, because a
    /// converter edit is judged against the live editor text rather than the saved converter. The
    /// draft must then be exactly one mapping change that carries only converter code, aimed at the
    /// editor's field and matching its header.
    /// </summary>
    internal static void ValidateCodeEditorDraft(QueryViewModel target, ModifyQueryDraft draft, MappingColumnInfo expectedMapping, string requiredHeader, string currentContent)
    {
      Validate(target, draft, false);
      if (draft.InformationChange != null || draft.ScheduleChange != null || draft.PerformanceChange != null || draft.SourceSettingsChange != null || draft.DestinationSettingsChange != null || draft.SourceFilterChange != null || draft.InsertUpdateChange != null || draft.MappingBulkChange != null || (draft.CustomColumnChanges != null && draft.CustomColumnChanges.Count > 0) || draft.MappingChanges == null || draft.MappingChanges.Count != 1) throw new InvalidOperationException("The open code editor can apply only one converter change.");
      ModifyQueryMappingDraft change = draft.MappingChanges[0];
      // Removing a converter throws NotSupportedException, a different exception type from the
      // other rejections here, with a message that points the user to Query Setting.
      if (change.RemoveConverter) throw new NotSupportedException("Removing a converter is a Mapping change and cannot be applied from the open converter editor. Close the converter editor, then ask again.");
      MappingColumnInfo mapping = ResolveMapping(target, change);
      // Compares object identity. Preview and ApplyToCodeEditor both pass null, which skips this
      // check.
      if (expectedMapping != null && !ReferenceEquals(mapping, expectedMapping)) throw new InvalidOperationException("The generated converter does not target the open editor field.");
      if (change.ConverterDraft == null || change.NewSourceFieldName != null || change.NewDestinationFieldName != null || change.IsChecked != null || change.IsInsertChecked != null || change.IsInsertNotNullChecked != null || change.IsUpdateChecked != null || change.IsUpdateIfNullChecked != null) throw new InvalidOperationException("The open code editor can apply only converter code.");
      // A data type is tolerated only when it parses to the mapping's current type, for example
      // when the draft restates the current type; any real type change must go through Query
      // Setting.
      if (!string.IsNullOrWhiteSpace(change.DestinationDataType) && ParseDataType(change.DestinationDataType) != GetCurrentDataType(mapping)) throw new InvalidOperationException("A destination data type change must be applied in Query Setting.");
      if (!string.Equals(change.ConverterDraft.Header, requiredHeader, StringComparison.Ordinal)) throw new InvalidOperationException("The generated converter signature does not match the open editor.");
      // Content is compared ordinally after null is mapped to empty. A draft identical to the
      // editor text, whitespace included, is a no-op and is rejected.
      if (string.Equals(change.ConverterDraft.Content ?? "", currentContent ?? "", StringComparison.Ordinal)) throw new InvalidOperationException("The Modify Query draft does not change the current converter editor.");
    }
    /// <summary>
    /// Each new custom column needs a unique trimmed destination name, a supported type, existing
    /// non-custom source fields without repeats, and a CSharp converter whose header takes only
    /// rowData. Validate calls this for every draft, so a target without a mapping list fails here
    /// even when no custom column is requested.
    /// </summary>
    private static void ValidateCustomColumns(QueryViewModel target, IEnumerable<ModifyQueryCustomColumnDraft> changes)
    {
      List<MappingColumnInfo> mappings = target.MappingInfo == null ? null : target.MappingInfo.MappingColumnInfos;
      if (mappings == null) throw new InvalidOperationException("The target Query has no mappings.");
      // Seeded with every current destination name and extended with each accepted new name. A new
      // column therefore clashes with existing fields and with earlier new columns in the same
      // draft, ignoring case.
      HashSet<string> targetNames = new HashSet<string>(mappings.Where(x => !string.IsNullOrWhiteSpace(x.SelectedFieldItemText)).Select(x => x.SelectedFieldItemText), StringComparer.OrdinalIgnoreCase);
      // Holds current names only: a source renamed in the same draft is still known here by its
      // old name.
      HashSet<string> sourceNames = new HashSet<string>(mappings.Where(x => !x.IsCustomColumn && !string.IsNullOrWhiteSpace(x.SQLColumnName)).Select(x => x.SQLColumnName), StringComparer.OrdinalIgnoreCase);
      foreach (ModifyQueryCustomColumnDraft change in changes ?? new List<ModifyQueryCustomColumnDraft>())
      {
        if (change == null || string.IsNullOrWhiteSpace(change.DestinationFieldName)) throw new InvalidOperationException("A custom-column destination field name is required.");
        change.DestinationFieldName = change.DestinationFieldName.Trim();
        if (!targetNames.Add(change.DestinationFieldName)) throw new InvalidOperationException("The destination field already exists: " + change.DestinationFieldName);
        FieldDataType targetType = ParseDataType(change.DestinationDataType);
        // The first mapping that has a type list stands in for the whole Query; when no mapping
        // has one, any type that parses is accepted.
        MappingColumnInfo template = mappings.FirstOrDefault(x => x.MongoDbFieldDataTypes != null);
        if (template != null && !template.MongoDbFieldDataTypes.Any(x => x.MongoFieldDataType == targetType)) throw new InvalidOperationException("The destination data type is not supported for this Query: " + targetType);
        HashSet<string> inputSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Each source name is trimmed for the lookups, but the trimmed value is not written back
        // to SourceFields; blank names and names already seen in this column are refused.
        foreach (string raw in change.SourceFields ?? new List<string>())
        { string source = (raw ?? "").Trim(); if (source.Length == 0 || !sourceNames.Contains(source)) throw new InvalidOperationException("The custom-column source field does not exist: " + raw); if (!inputSet.Add(source)) throw new InvalidOperationException("The custom-column source field is duplicated: " + source); }
        // A converter is required, and the header built below takes only rowData, so the code
        // computes the column value from the row.
        if (change.ConverterDraft == null) throw new InvalidOperationException("A custom-column converter is required for: " + change.DestinationFieldName);
        if (!string.Equals(change.ConverterDraft.Kind, "CSharp", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("A custom-column converter must use CSharp code.");
        change.ConverterDraft.FieldName = change.DestinationFieldName;
        ConverterCodeGenerationService.Validate(change.ConverterDraft);
        // Custom converters have the form "public <return type> Convert(SQLServerRowData
        // rowData)", with no value parameter.
        string requiredHeader = BuildCustomConverterHeader(targetType);
        if (!string.Equals(change.ConverterDraft.Header, requiredHeader, StringComparison.Ordinal)) throw new InvalidOperationException("The custom-column converter signature must be: " + requiredHeader);
      }
    }
    /// <summary>
    /// A schedule draft must set at least one field; blank frequency or occurrence strings parse to
    /// defaults (Dialy, OccursOnceAt) rather than failing. Occurs Every needs an interval: a start
    /// or end time, or an explicit OccursEvery, without OccursEveryMinute is refused. Start and end
    /// are compared by time of day only, so 09:00 to 08:00 fails while equal times pass.
    /// </summary>
    private static void ValidateSchedule(ModifyQueryScheduleDraft schedule) { if (schedule == null) return; if (schedule.Enable == null && string.IsNullOrWhiteSpace(schedule.FrequencyType) && schedule.FrequencyDailyEveryDays == null && string.IsNullOrWhiteSpace(schedule.OccursFrequencyType) && schedule.FrequencyWeeklyDays == null && schedule.OccursOnceAt == null && schedule.OccursEveryMinute == null && schedule.OccursEveryStartingTime == null && schedule.OccursEveryEndingTime == null) throw new InvalidOperationException("The Schedule draft does not contain a change."); ParseFrequency(schedule.FrequencyType); ParseOccurrence(schedule.OccursFrequencyType); if (schedule.FrequencyDailyEveryDays != null && schedule.FrequencyDailyEveryDays.Value < 1) throw new InvalidOperationException("Schedule FrequencyDailyEveryDays must be at least 1."); if (schedule.FrequencyWeeklyDays != null) ParseWeeklyDays(schedule.FrequencyWeeklyDays); if (schedule.OccursEveryMinute != null && schedule.OccursEveryMinute.Value < 1) throw new InvalidOperationException("Schedule OccursEveryMinute must be at least 1."); if ((schedule.OccursEveryStartingTime != null || schedule.OccursEveryEndingTime != null || ParseOccurrence(schedule.OccursFrequencyType) == OccursFrequencyTypeEnum.OccursEvery) && schedule.OccursEveryMinute == null) throw new InvalidOperationException("Schedule repeat interval is required for Occurs Every."); if (schedule.OccursEveryStartingTime != null && schedule.OccursEveryEndingTime != null && schedule.OccursEveryStartingTime.Value.TimeOfDay > schedule.OccursEveryEndingTime.Value.TimeOfDay) throw new InvalidOperationException("Schedule Starting at must not be later than Ending at."); }
    /// <summary>
    /// Limits are SyncThread 1-100 and NumDataSave 1-100000. NumDataSave is accepted only for a
    /// MongoDB destination, and more than one thread is refused for CSV, Excel or JSON. While
    /// FastExport is on in the current destination, SyncThread above 1 or turning Memory
    /// Optimization on is refused; setting SyncThread to 1 or turning optimization off still
    /// passes.
    /// </summary>
    private static void ValidatePerformance(QueryViewModel target, ModifyQueryPerformanceDraft performance) { if (performance == null) return; if (performance.SyncThread == null && performance.NumDataSave == null && performance.EnableMemoryOptimization == null) throw new InvalidOperationException("The Performance draft does not contain a change."); if (target.InsertAndUpdateInfo == null || target.MongoDBConnectionInfo == null) throw new InvalidOperationException("The Query performance configuration is unavailable."); if (performance.SyncThread != null && (performance.SyncThread.Value < 1 || performance.SyncThread.Value > 100)) throw new InvalidOperationException("SyncThread must be between 1 and 100."); if (performance.NumDataSave != null && (performance.NumDataSave.Value < 1 || performance.NumDataSave.Value > 100000)) throw new InvalidOperationException("NumDataSave must be between 1 and 100000."); ServerTypeEnum destinationType = (ServerTypeEnum)target.MongoDBConnectionInfo.ServerType; if (performance.NumDataSave != null && destinationType != ServerTypeEnum.MongoDB) throw new InvalidOperationException("NumDataSave is supported only for a MongoDB destination."); if (performance.SyncThread != null && performance.SyncThread.Value > 1 && (destinationType == ServerTypeEnum.CSV || destinationType == ServerTypeEnum.Excel || destinationType == ServerTypeEnum.JSON)) throw new InvalidOperationException("A file destination always synchronizes on one thread."); if (target.MongoDBConnectionInfo.FastExport && ((performance.SyncThread != null && performance.SyncThread.Value > 1) || performance.EnableMemoryOptimization == true)) throw new InvalidOperationException("SyncThread and Memory Optimization are not used while Fast Export is enabled."); }
    /// <summary>
    /// The name is trimmed in the draft, must not be empty, and must not be used by another open
    /// query tab, ignoring case; that check is skipped when Global.LayoutViewModel is null. Run
    /// after is allowed only for Main queries and never the Query itself; Guid.Empty clears it. A
    /// failure policy other than AlwaysRunning needs an effective run-after target, taken from the
    /// draft when given and otherwise from the Query, so setting "SyncError" while clearing the
    /// target fails.
    /// </summary>
    private static void ValidateInformation(QueryViewModel target, ModifyQueryInformationDraft change) { if (change == null) return; if (change.Name == null && change.RunAfterTargetId == null && change.RunAfterFailurePolicy == null && change.WriteLogMode == null) throw new InvalidOperationException("The Query information draft does not contain a change."); if (change.Name != null) { change.Name = change.Name.Trim(); if (change.Name.Length == 0) throw new InvalidOperationException("The Query name cannot be empty."); if (Global.LayoutViewModel != null && Global.LayoutViewModel.QueryTabs.Any(x => x.Query != null && x.Query.Id != target.Query.Id && string.Equals(x.Query.Name, change.Name, StringComparison.OrdinalIgnoreCase))) throw new InvalidOperationException("Another Query already uses the name: " + change.Name); } if (change.RunAfterTargetId != null) { if ((int)target.Query.QueryType != (int)QueryTypeEnum.Main) throw new InvalidOperationException("Run after Query/Group can be changed only for a Main Query."); Guid targetId = change.RunAfterTargetId.Value; if (targetId == target.Query.Id) throw new InvalidOperationException("A Query cannot run after itself."); if (targetId != Guid.Empty && !IsAvailableRunAfterTarget(target, targetId)) throw new InvalidOperationException("The selected Run after Query/Group is unavailable: " + targetId); } if (change.RunAfterFailurePolicy != null) { ParseRunAfterFailurePolicy(change.RunAfterFailurePolicy); Guid effectiveRunAfter = change.RunAfterTargetId != null ? change.RunAfterTargetId.Value : target.Query.RunAfterQueryId; if (effectiveRunAfter == Guid.Empty && ParseRunAfterFailurePolicy(change.RunAfterFailurePolicy) != (short)RunAfterQueryTypeEnum.AlwaysRunning) throw new InvalidOperationException("Don't run when requires a Run after Query/Group target."); } if (change.WriteLogMode != null) ParseWriteLogMode(change.WriteLogMode); }
    /// <summary>
    /// Available means listed in the target Query's MainQueries; a null list makes every target
    /// unavailable.
    /// </summary>
    private static bool IsAvailableRunAfterTarget(QueryViewModel target, Guid id)
    {
      return target.Query.MainQueries != null && target.Query.MainQueries.Any(x => x.Value == id);
    }
    /// <summary>
    /// Only an explicit Enable of true triggers the check. The run-after id is the draft's when
    /// present, otherwise the Query's current one, and any non-empty id is refused.
    /// </summary>
    private static void ValidateScheduleAndRunAfter(QueryViewModel target, ModifyQueryInformationDraft information, ModifyQueryScheduleDraft schedule) { if (schedule == null || schedule.Enable != true) return; Guid runAfter = information == null || information.RunAfterTargetId == null ? target.Query.RunAfterQueryId : information.RunAfterTargetId.Value; if (runAfter != Guid.Empty) throw new InvalidOperationException("A scheduled Query cannot also use Run after Query/Group."); }
    /// <summary>
    /// Each setting is allowed only for certain source types: quotes for Excel or CSV, auto find
    /// column and OleDB for Excel, fast read for CSV, folder and end-row settings for file sources,
    /// and limit data for the enum's zero value, Oracle and MySQL. A non-file source may change
    /// only Limit data. Folder options need folder sync on after the change. For the check between
    /// "same filename" and "filter filename", turning one on without stating the other treats the
    /// other as off. An enabled filter needs a non-blank name.
    /// </summary>
    private static void ValidateSourceSettings(QueryViewModel target, ModifyQuerySourceSettingsDraft change) { if (change == null) return; bool folderChange = change.SortFileBy != null || change.IsFolderSync != null || change.SyncFolderLevel != null || change.EqualsFileName != null || change.EnableFilterFileName != null || change.FilterName != null; if (change.AllowQuote == null && change.AutoFindColumn == null && change.UseOleDB == null && change.FastRead == null && !folderChange && change.EndRowIndex == null && change.LimitedData == null) throw new InvalidOperationException("The source settings draft does not contain a change."); ServerTypeEnum sourceType = (ServerTypeEnum)target.SQLConnectionInfo.ServerType; bool fileSource = sourceType == ServerTypeEnum.Excel || sourceType == ServerTypeEnum.CSV || sourceType == ServerTypeEnum.JSON; bool limitSource = sourceType == default(ServerTypeEnum) || sourceType == ServerTypeEnum.Oracle || sourceType == ServerTypeEnum.MySQL; if (change.AllowQuote != null && sourceType != ServerTypeEnum.Excel && sourceType != ServerTypeEnum.CSV) throw UnsupportedSourceSetting(sourceType, "Allow quotes"); if ((change.AutoFindColumn != null || change.UseOleDB != null) && sourceType != ServerTypeEnum.Excel) throw UnsupportedSourceSetting(sourceType, "Auto find column/Use OleDB"); if (change.FastRead != null && sourceType != ServerTypeEnum.CSV) throw UnsupportedSourceSetting(sourceType, "Fast read"); if ((folderChange || change.EndRowIndex != null) && !fileSource) throw UnsupportedSourceSetting(sourceType, "file/folder settings"); if (change.LimitedData != null && !limitSource) throw UnsupportedSourceSetting(sourceType, "Limit data"); if (change.LimitedData == null && !fileSource) throw new InvalidOperationException("No supported source setting was supplied for source type: " + sourceType); if (change.SortFileBy != null) ParseSortFileBy(change.SortFileBy); if (change.EndRowIndex != null && change.EndRowIndex.Value < -1) throw new InvalidOperationException("Source End row index must be -1 or greater."); if (change.SyncFolderLevel != null && (change.SyncFolderLevel.Value < 0 || change.SyncFolderLevel.Value > 10000)) throw new InvalidOperationException("Folder sync level must be between 0 and 10000."); if (change.LimitedData != null && change.LimitedData.Value < 0) throw new InvalidOperationException("Limit data must be 0 or greater."); if (fileSource && folderChange) { bool effectiveFolderSync = change.IsFolderSync == null ? target.SQLConnectionInfo.IsFolderSync : change.IsFolderSync.Value; if (!effectiveFolderSync && (change.SortFileBy != null || change.SyncFolderLevel != null || change.EqualsFileName != null || change.EnableFilterFileName != null || change.FilterName != null)) throw new InvalidOperationException("Folder-specific settings require Folder sync to be enabled."); bool effectiveEquals = change.EqualsFileName == null ? target.SQLConnectionInfo.EqualsFileName : change.EqualsFileName.Value; bool effectiveFilter = change.EnableFilterFileName == null ? target.SQLConnectionInfo.EnableFilterFileName : change.EnableFilterFileName.Value; if (change.EqualsFileName == true && change.EnableFilterFileName == null) effectiveFilter = false; if (change.EnableFilterFileName == true && change.EqualsFileName == null) effectiveEquals = false; if (effectiveEquals && effectiveFilter) throw new InvalidOperationException("Must have the same filename and Filter filename cannot both be enabled."); string effectiveFilterName = change.FilterName == null ? target.SQLConnectionInfo.FilterName : change.FilterName.Trim(); if (effectiveFilter && string.IsNullOrWhiteSpace(effectiveFilterName)) throw new InvalidOperationException("Filter filename is required when filename filtering is enabled."); if (change.FilterName != null) change.FilterName = change.FilterName.Trim(); } }
    /// <summary>
    /// Returns the exception instead of throwing it, so callers write "throw
    /// UnsupportedSourceSetting(...)".
    /// </summary>
    private static InvalidOperationException UnsupportedSourceSetting(ServerTypeEnum sourceType, string setting) { return new InvalidOperationException(setting + " cannot be changed for source type: " + sourceType); }
    /// <summary>
    /// Settings are accepted only for CSV, Excel and JSON destinations, each with its own fields.
    /// FileName is trimmed and may not contain a path. An extension in FileName moves to
    /// FileExtension unless one was given, so for CSV "report.CSV" becomes "report" plus "*.csv".
    /// "Desktop", "Documents", "My Documents" and "Downloads" resolve to real folders. The
    /// effective location and folder mix draft and current values: local export needs a rooted
    /// folder on an existing root, and API or FTP export needs a remote address.
    /// </summary>
    private static void ValidateDestinationSettings(QueryViewModel target, ModifyQueryDestinationSettingsDraft change) { if (change == null) return; if (!HasDestinationSetting(change)) throw new InvalidOperationException("The destination settings draft does not contain a change."); ServerTypeEnum destinationType = (ServerTypeEnum)target.MongoDBConnectionInfo.ServerType; if (destinationType != ServerTypeEnum.CSV && destinationType != ServerTypeEnum.Excel && destinationType != ServerTypeEnum.JSON) throw new InvalidOperationException("Destination settings cannot be changed for destination type: " + destinationType); bool csv = destinationType == ServerTypeEnum.CSV; bool excel = destinationType == ServerTypeEnum.Excel; bool json = destinationType == ServerTypeEnum.JSON; if (!csv && (change.Delimiter != null || change.NewLine != null || change.Quotes != null || change.FastExport != null)) throw new InvalidOperationException("CSV-only destination settings were supplied for: " + destinationType); if (!excel && (change.ExcelTemplate != null || change.Sheet != null || change.StartRowIndex != null)) throw new InvalidOperationException("Excel-only destination settings were supplied for: " + destinationType); if (!json && change.ExportFormat != null) throw new InvalidOperationException("Export format can be changed only for a JSON destination."); if (json && change.ExportHeader != null) throw new InvalidOperationException("Export header is not available for a JSON destination."); if (change.ExportLocation != null) ParseExportLocation(change.ExportLocation); if (change.Encoding != null) ParseFileEncoding(change.Encoding, excel); if (change.Delimiter != null) ParseDestinationDelimiter(change.Delimiter); if (change.NewLine != null) ParseNewLine(change.NewLine); if (change.FileName != null) { change.FileName = change.FileName.Trim(); if (change.FileName.IndexOfAny(new[] { '\\', '/' }) >= 0) throw new InvalidOperationException("Destination File name cannot contain a directory path."); if (change.FileName.Length == 0) throw new InvalidOperationException("Destination File name cannot be empty."); string extensionFromName = Path.GetExtension(change.FileName); if (!string.IsNullOrEmpty(extensionFromName)) { if (change.FileExtension == null) change.FileExtension = extensionFromName; change.FileName = Path.GetFileNameWithoutExtension(change.FileName); } } if (change.FileExtension != null) change.FileExtension = NormalizeDestinationExtension(change.FileExtension, destinationType); if (change.OutputFolder != null) change.OutputFolder = ResolveKnownDirectory(change.OutputFolder.Trim()); if (change.ExcelTemplate != null) { change.ExcelTemplate = change.ExcelTemplate.Trim(); if (change.ExcelTemplate.Length > 0 && !File.Exists(change.ExcelTemplate)) throw new InvalidOperationException("The Excel destination template does not exist: " + change.ExcelTemplate); } if (change.Sheet != null) { change.Sheet = change.Sheet.Trim(); if (change.Sheet.Length == 0) throw new InvalidOperationException("The Excel destination Sheet is required."); } if (change.StartRowIndex != null && change.StartRowIndex.Value < 1) throw new InvalidOperationException("The Excel destination Start row index must be at least 1."); if (change.FastExport == true) { ServerTypeEnum sourceType = (ServerTypeEnum)target.SQLConnectionInfo.ServerType; if (sourceType != ServerTypeEnum.MongoDB && sourceType != ServerTypeEnum.Oracle) throw new InvalidOperationException("Fast export is not available for the current source type: " + sourceType); } int effectiveLocation = change.ExportLocation == null ? target.MongoDBConnectionInfo.ExportLocation : ParseExportLocation(change.ExportLocation); string effectiveFolder = change.OutputFolder == null ? target.MongoDBConnectionInfo.ConnectionString : change.OutputFolder; string effectiveRemote = change.RemoteAddress == null ? target.MongoDBConnectionInfo.APIAddress : change.RemoteAddress.Trim(); bool remoteChange = change.RemoteAddress != null || change.RemoteUserName != null || change.RemotePassword != null; if (string.IsNullOrWhiteSpace(effectiveFolder)) throw new InvalidOperationException("Destination Output folder is required."); if (effectiveLocation == (int)ExportLocationTypeEnum.LocalComputer) { if (remoteChange) throw new InvalidOperationException("Remote address/account settings require an API or FTP export location."); if (!Path.IsPathRooted(effectiveFolder) || !Directory.Exists(Path.GetPathRoot(effectiveFolder))) throw new InvalidOperationException("The local destination Output folder must use an existing drive or root path."); } else if (string.IsNullOrWhiteSpace(effectiveRemote)) throw new InvalidOperationException("Remote address is required for API/FTP export."); }
    /// <summary>
    /// True when any destination field is non-null; an empty string counts as supplied.
    /// </summary>
    private static bool HasDestinationSetting(ModifyQueryDestinationSettingsDraft change) { return change.ExportLocation != null || change.RemoteAddress != null || change.RemoteUserName != null || change.RemotePassword != null || change.OutputFolder != null || change.FileName != null || change.FileExtension != null || change.Encoding != null || change.Delimiter != null || change.NewLine != null || change.Quotes != null || change.ExportHeader != null || change.FastExport != null || change.ExcelTemplate != null || change.Sheet != null || change.StartRowIndex != null || change.ExportFormat != null; }
    /// <summary>
    /// A null CustomWhereQuery is refused, while an empty or whitespace string normalizes to "" and
    /// clears the filter without type checks. A non-empty filter is checked by source type: MongoDB
    /// as BSON, SQL Server, MySQL and Oracle as a WHERE clause, and any other type is refused.
    /// </summary>
    private static void ValidateSourceFilter(QueryViewModel target, ModifyQuerySourceFilterDraft change)
    {
      if (change == null) return;
      if (change.CustomWhereQuery == null) throw new InvalidOperationException("CustomWhereQuery is required when SourceFilterChange is supplied. Use an empty string to clear the filter.");
      if (target.SQLConnectionInfo == null || target.InsertAndUpdateInfo == null) throw new InvalidOperationException("The Query source filter configuration is unavailable.");
      // The normalized text is written back, so the preview, the no-op check, the fingerprint and
      // ApplyDraft all use the same trimmed value.
      change.CustomWhereQuery = NormalizeFilter(change.CustomWhereQuery);
      if (change.CustomWhereQuery.Length == 0) return;
      ServerTypeEnum sourceType = (ServerTypeEnum)target.SQLConnectionInfo.ServerType;
      if (sourceType == ServerTypeEnum.MongoDB) { ValidateMongoSourceFilter(change.CustomWhereQuery); return; }
      if (sourceType == ServerTypeEnum.SQLServer || sourceType == ServerTypeEnum.MySQL || sourceType == ServerTypeEnum.Oracle) { ValidateSqlSourceFilter(change.CustomWhereQuery); return; }
      throw new InvalidOperationException("Custom Where Query mutation is not supported for source type: " + sourceType);
    }
    /// <summary>
    /// Plain text checks on a single WHERE clause. The prefix must be "WHERE" followed by a space,
    /// so "WHERE\tX=1" fails. Semicolons and comment markers are refused anywhere, including inside
    /// string literals.
    /// </summary>
    private static void ValidateSqlSourceFilter(string filter)
    {
      if (!filter.StartsWith("WHERE ", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("A SQL source filter must start with WHERE.");
      if (filter.IndexOf(';') >= 0 || filter.IndexOf("--", StringComparison.Ordinal) >= 0 || filter.IndexOf("/*", StringComparison.Ordinal) >= 0 || filter.IndexOf("*/", StringComparison.Ordinal) >= 0) throw new InvalidOperationException("A SQL source filter must contain one WHERE clause without statement separators or comments.");
      // Keywords match on word boundaries, ignoring case. "WHERE UpdatedAt > @d" passes because
      // "Update" is followed by a letter, but "WHERE Status = 'DELETE'" is refused because
      // literals are not skipped.
      if (System.Text.RegularExpressions.Regex.IsMatch(filter, @"\b(INSERT|UPDATE|DELETE|MERGE|DROP|ALTER|CREATE|TRUNCATE|EXEC|EXECUTE|GRANT|REVOKE)\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant)) throw new InvalidOperationException("A SQL source filter cannot contain a data-changing or administrative command.");
    }
    private static void ValidateMongoSourceFilter(string filter)
    {
      MongoDB.Bson.BsonValue parsed;
      // The catch below also wraps the "must be a BSON/JSON object" exception thrown in this
      // block, so that message arrives prefixed with "The MongoDB source filter is invalid: ".
      try
      {
        // An opening "[" is read as an aggregation pipeline and "{" as a single document; leading
        // whitespace was already removed by NormalizeFilter.
        if (filter.StartsWith("[", StringComparison.Ordinal)) parsed = MongoDB.Bson.Serialization.BsonSerializer.Deserialize<MongoDB.Bson.BsonArray>(filter);
        else if (filter.StartsWith("{", StringComparison.Ordinal)) parsed = MongoDB.Bson.BsonDocument.Parse(filter);
        else throw new InvalidOperationException("A MongoDB source filter must be a BSON/JSON object or aggregation array.");
      }
      catch (Exception ex) { throw new InvalidOperationException("The MongoDB source filter is invalid: " + ex.Message, ex); }
      // Searched at every depth and ignoring case, so a nested stage such as {"$lookup":
      // {"pipeline": [{"$merge": "t"}]}} is refused too.
      if (ContainsMongoKey(parsed, "$out") || ContainsMongoKey(parsed, "$merge")) throw new InvalidOperationException("MongoDB aggregation stages $out and $merge are not allowed.");
      // A plain substring search over the raw text, so a marker inside a string value also counts.
      bool hasAggregateMarker = ContainsAggregateMarker(filter);
      if (parsed.IsBsonArray)
      {
        // An array without any recognized marker is refused; for example [{"$sort": {"a": 1}}] on
        // its own fails. When a marker is present, every item must be a one-key document whose key
        // starts with "$".
        if (!hasAggregateMarker) throw new InvalidOperationException("A MongoDB aggregation array must contain a runtime-supported aggregate stage such as $match.");
        foreach (MongoDB.Bson.BsonValue stage in parsed.AsBsonArray) if (!stage.IsBsonDocument || stage.AsBsonDocument.ElementCount != 1 || !stage.AsBsonDocument.GetElement(0).Name.StartsWith("$", StringComparison.Ordinal)) throw new InvalidOperationException("Each MongoDB aggregation pipeline item must contain exactly one stage.");
      }
      else if (hasAggregateMarker)
      {
        // An object that contains a marker is treated as one stage: {"$match": {"a": 1}} passes,
        // {"$match": {}, "$limit": 5} does not, and a find filter such as {"a": 1} never reaches
        // this branch.
        MongoDB.Bson.BsonDocument document = parsed.AsBsonDocument;
        if (document.ElementCount != 1 || !document.GetElement(0).Name.StartsWith("$", StringComparison.Ordinal)) throw new InvalidOperationException("A MongoDB aggregation object must contain exactly one stage.");
      }
    }
    /// <summary>
    /// Ordinal and case-sensitive, so "$MATCH" is not recognized while "$matchX" is.
    /// </summary>
    private static bool ContainsAggregateMarker(string value) { return new[] { "$match", "$limit", "$lookup", "$unwind", "$addFields", "$project", "$group" }.Any(x => value.IndexOf(x, StringComparison.Ordinal) >= 0); }
    /// <summary>
    /// Recursively searches document keys at any depth, including inside arrays; a value that is
    /// neither a document nor an array ends the search on that branch.
    /// </summary>
    private static bool ContainsMongoKey(MongoDB.Bson.BsonValue value, string key)
    {
      if (value == null) return false;
      if (value.IsBsonDocument) { foreach (MongoDB.Bson.BsonElement element in value.AsBsonDocument.Elements) if (string.Equals(element.Name, key, StringComparison.OrdinalIgnoreCase) || ContainsMongoKey(element.Value, key)) return true; }
      else if (value.IsBsonArray) foreach (MongoDB.Bson.BsonValue item in value.AsBsonArray) if (ContainsMongoKey(item, key)) return true;
      return false;
    }
    /// <summary>
    /// Null, empty or whitespace becomes "", and other text is trimmed. It is used on both stored
    /// and proposed filters so that they compare alike.
    /// </summary>
    private static string NormalizeFilter(string value) { return string.IsNullOrWhiteSpace(value) ? "" : value.Trim(); }
    /// <summary>
    /// Renames are trimmed in the draft and may not be blank. A source rename is refused for custom
    /// columns and for mappings whose AllowChangeSQLColumnName is off; a destination rename needs
    /// the Query-wide AllowEditMongoDBFieldName.
    /// </summary>
    private static void ValidateMappingRename(QueryViewModel target, MappingColumnInfo mapping, ModifyQueryMappingDraft change) { if (change.NewSourceFieldName != null) { change.NewSourceFieldName = change.NewSourceFieldName.Trim(); if (change.NewSourceFieldName.Length == 0) throw new InvalidOperationException("A source field name cannot be empty."); if (mapping.IsCustomColumn || !mapping.AllowChangeSQLColumnName) throw new InvalidOperationException("The source field name cannot be changed for: " + mapping.SQLColumnName); } if (change.NewDestinationFieldName != null) { change.NewDestinationFieldName = change.NewDestinationFieldName.Trim(); if (change.NewDestinationFieldName.Length == 0) throw new InvalidOperationException("A destination field name cannot be empty."); if (target.MappingInfo == null || !target.MappingInfo.AllowEditMongoDBFieldName) throw new InvalidOperationException("Destination field names cannot be changed for this destination."); } }
    /// <summary>
    /// Simulates the names every mapping would have after the draft and refuses any duplicate,
    /// ignoring case. A swap works: renaming A to B and B to A in one draft passes, while renaming
    /// B to "a" next to an unchanged A fails. Custom columns take no part in the source check, and
    /// blank destinations are skipped.
    /// </summary>
    private static void ValidateMappingRenameSet(QueryViewModel target, IEnumerable<ModifyQueryMappingDraft> changes) { List<ModifyQueryMappingDraft> items = (changes ?? new List<ModifyQueryMappingDraft>()).ToList(); HashSet<string> sources = new HashSet<string>(StringComparer.OrdinalIgnoreCase); HashSet<string> destinations = new HashSet<string>(StringComparer.OrdinalIgnoreCase); foreach (MappingColumnInfo mapping in target.MappingInfo.MappingColumnInfos) { ModifyQueryMappingDraft change = items.FirstOrDefault(x => ReferenceEquals(ResolveMapping(target, x), mapping)); if (!mapping.IsCustomColumn) { string source = change != null && change.NewSourceFieldName != null ? change.NewSourceFieldName : mapping.SQLColumnName; if (!sources.Add(source)) throw new InvalidOperationException("A duplicate source field name would be created: " + source); } string destination = change != null && change.NewDestinationFieldName != null ? change.NewDestinationFieldName : mapping.SelectedFieldItemText; if (!string.IsNullOrWhiteSpace(destination) && !destinations.Add(destination)) throw new InvalidOperationException("A duplicate destination field name would be created: " + destination); } }
    /// <summary>
    /// The Order column is looked up by its proposed source name, so it may name a column renamed
    /// in the same draft. It must pass IsOrderColumn, a file source allows only none, and any none
    /// token is rewritten to "[NONE]". Each key field is looked up by proposed destination name,
    /// must be synchronized after the draft, and is rewritten to its canonical name and checked for
    /// duplicates. The first operator is forced to "AND".
    /// </summary>
    private static void ValidateInsertUpdate(QueryViewModel target, ModifyQueryInsertUpdateDraft change, IEnumerable<ModifyQueryMappingDraft> mappingChanges) { if (change == null) return; if (change.OrderColumnName == null && change.KeyFields == null) throw new InvalidOperationException("The Insert & Update draft does not contain a change."); List<ModifyQueryMappingDraft> proposedMappings = (mappingChanges ?? new List<ModifyQueryMappingDraft>()).ToList(); if (change.OrderColumnName != null) { change.OrderColumnName = change.OrderColumnName.Trim(); if (!IsNoneOrderName(change.OrderColumnName)) { MappingColumnInfo mapping = ResolveProposedSourceMapping(target, change.OrderColumnName, proposedMappings); if (mapping == null || !mapping.IsOrderColumn()) throw new InvalidOperationException("The Order column is unavailable or has an unsupported data type: " + change.OrderColumnName); ServerTypeEnum sourceType = (ServerTypeEnum)target.SQLConnectionInfo.ServerType; if (sourceType == ServerTypeEnum.Excel || sourceType == ServerTypeEnum.CSV || sourceType == ServerTypeEnum.JSON) throw new InvalidOperationException("A file source supports only [NONE] as the Order column."); } else change.OrderColumnName = "[NONE]"; } if (change.KeyFields != null) { HashSet<string> keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase); for (int index = 0; index < change.KeyFields.Count; index++) { ModifyQueryKeyFieldDraft key = change.KeyFields[index]; if (key == null || string.IsNullOrWhiteSpace(key.FieldName)) throw new InvalidOperationException("A Key field name is required."); key.FieldName = key.FieldName.Trim(); MappingColumnInfo mapping = ResolveProposedDestinationMapping(target, key.FieldName, proposedMappings); if (mapping == null || !GetProposedChecked(target, mapping, proposedMappings)) throw new InvalidOperationException("The Key field must be an existing synchronized destination field: " + key.FieldName); string destination = GetProposedDestinationName(target, mapping, proposedMappings); if (!keys.Add(destination)) throw new InvalidOperationException("A Key field is duplicated: " + destination); key.FieldName = destination; if (index == 0) key.Operator = "AND"; else key.Operator = ParseKeyOperator(key.Operator); } } }
    /// <summary>
    /// A bulk change covers every synchronized (IsChecked) mapping. Scope must be "All" in any
    /// casing and is rewritten to exactly "All", so the fingerprint sees one spelling.
    /// </summary>
    private static void ValidateMappingBulk(QueryViewModel target, ModifyQueryMappingBulkDraft change, IEnumerable<ModifyQueryMappingDraft> mappingChanges)
    {
      if (change == null) return;
      if (!string.Equals(change.Scope, "All", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("The Mapping bulk scope must be All.");
      change.Scope = "All";
      if (change.IsInsertChecked == null && change.IsInsertNotNullChecked == null && change.IsUpdateChecked == null && change.IsUpdateIfNullChecked == null) throw new InvalidOperationException("The Mapping bulk draft does not contain a change.");
      // Per-field flag changes are refused alongside a bulk change, so the two never compete for
      // the same flag; per-field renames or converters may still accompany it.
      if ((mappingChanges ?? new List<ModifyQueryMappingDraft>()).Any(HasInsertUpdateFlags)) throw new InvalidOperationException("Bulk and per-field Insert & Update changes cannot be combined.");
      if (change.IsInsertNotNullChecked == true && change.IsInsertChecked == false) throw new InvalidOperationException("Insert must be enabled when Insert Not Null is enabled.");
      if (change.IsUpdateIfNullChecked == true && change.IsUpdateChecked == false) throw new InvalidOperationException("Update must be enabled when Update If Null is enabled.");
      // The same implied enabling as the per-field rules: Insert Not Null true with Insert left
      // out becomes Insert true.
      if (change.IsInsertNotNullChecked == true && change.IsInsertChecked == null) change.IsInsertChecked = true;
      if (change.IsUpdateIfNullChecked == true && change.IsUpdateChecked == null) change.IsUpdateChecked = true;
      List<MappingColumnInfo> mappings = GetBulkMappings(target);
      if (mappings.Count == 0) throw new InvalidOperationException("The Query has no synchronized columns for a bulk change.");
      // For example, a bulk Insert true that states nothing else, on a Query where every
      // synchronized mapping already has Insert on, is refused.
      if (!mappings.Any(x => HasBulkChange(x, change))) throw new InvalidOperationException("The Mapping bulk draft does not change the current Query.");
    }
    private static bool HasInsertUpdateFlags(ModifyQueryMappingDraft change) { return change != null && (change.IsInsertChecked != null || change.IsInsertNotNullChecked != null || change.IsUpdateChecked != null || change.IsUpdateIfNullChecked != null); }
    /// <summary>
    /// Null-safe. Unchecked mappings are never touched by bulk changes, counted in previews or
    /// included in the fingerprint.
    /// </summary>
    private static List<MappingColumnInfo> GetBulkMappings(QueryViewModel target) { return target != null && target.MappingInfo != null && target.MappingInfo.MappingColumnInfos != null ? target.MappingInfo.MappingColumnInfos.Where(x => x != null && x.IsChecked).ToList() : new List<MappingColumnInfo>(); }
    /// <summary>
    /// Compares effective values. Turning Insert off is also a change for a mapping that already
    /// has Insert off but Insert Not Null on, because the effective Insert Not Null becomes false.
    /// </summary>
    private static bool HasBulkChange(MappingColumnInfo mapping, ModifyQueryMappingBulkDraft change)
    {
      bool? effectiveInsertNotNull = GetEffectiveInsertNotNull(change);
      bool? effectiveUpdateIfNull = GetEffectiveUpdateIfNull(change);
      return (change.IsInsertChecked != null && change.IsInsertChecked.Value != mapping.IsInsertChecked) || (effectiveInsertNotNull != null && effectiveInsertNotNull.Value != mapping.IsInsertNotNullChecked) || (change.IsUpdateChecked != null && change.IsUpdateChecked.Value != mapping.IsUpdateChecked) || (effectiveUpdateIfNull != null && effectiveUpdateIfNull.Value != mapping.IsUpdateIfNullChecked);
    }
    // When a bulk change turns Insert off, Insert Not Null is also turned off.
    // When it turns Update off, Update If Null is also turned off.
    private static bool? GetEffectiveInsertNotNull(ModifyQueryMappingBulkDraft change)
    {
      if (change.IsInsertNotNullChecked != null) return change.IsInsertNotNullChecked;
      if (change.IsInsertChecked == false) return false;
      return null;
    }
    private static bool? GetEffectiveUpdateIfNull(ModifyQueryMappingBulkDraft change)
    {
      if (change.IsUpdateIfNullChecked != null) return change.IsUpdateIfNullChecked;
      if (change.IsUpdateChecked == false) return false;
      return null;
    }
    /// <summary>
    /// Both resolvers match a name, ignoring case, against the names mappings would have after the
    /// draft, and return the first match or null.
    /// </summary>
    private static MappingColumnInfo ResolveProposedSourceMapping(QueryViewModel target, string fieldName, IEnumerable<ModifyQueryMappingDraft> changes) { return target.MappingInfo.MappingColumnInfos.FirstOrDefault(mapping => string.Equals(GetProposedSourceName(target, mapping, changes), fieldName, StringComparison.OrdinalIgnoreCase)); }
    private static MappingColumnInfo ResolveProposedDestinationMapping(QueryViewModel target, string fieldName, IEnumerable<ModifyQueryMappingDraft> changes) { return target.MappingInfo.MappingColumnInfos.FirstOrDefault(mapping => string.Equals(GetProposedDestinationName(target, mapping, changes), fieldName, StringComparison.OrdinalIgnoreCase)); }
    private static string GetProposedSourceName(QueryViewModel target, MappingColumnInfo mapping, IEnumerable<ModifyQueryMappingDraft> changes) { ModifyQueryMappingDraft change = FindMappingChange(target, mapping, changes); return change != null && change.NewSourceFieldName != null ? change.NewSourceFieldName : mapping.SQLColumnName; }
    private static string GetProposedDestinationName(QueryViewModel target, MappingColumnInfo mapping, IEnumerable<ModifyQueryMappingDraft> changes) { ModifyQueryMappingDraft change = FindMappingChange(target, mapping, changes); return change != null && change.NewDestinationFieldName != null ? change.NewDestinationFieldName : mapping.SelectedFieldItemText; }
    private static bool GetProposedChecked(QueryViewModel target, MappingColumnInfo mapping, IEnumerable<ModifyQueryMappingDraft> changes) { ModifyQueryMappingDraft change = FindMappingChange(target, mapping, changes); return change != null && change.IsChecked != null ? change.IsChecked.Value : mapping.IsChecked; }
    /// <summary>
    /// A mapping's change is found by resolving each change with ResolveMapping and comparing
    /// object identity. Resolution uses current names, so this must run against a target that has
    /// not yet been renamed; it also rewrites each change's FieldName as a side effect.
    /// </summary>
    private static ModifyQueryMappingDraft FindMappingChange(QueryViewModel target, MappingColumnInfo mapping, IEnumerable<ModifyQueryMappingDraft> changes) { return (changes ?? new List<ModifyQueryMappingDraft>()).FirstOrDefault(x => ReferenceEquals(ResolveMapping(target, x), mapping)); }
    /// <summary>
    /// Tokens ignore case and punctuation, so "", "[NONE]", "None" and "No order column" all mean
    /// no order column.
    /// </summary>
    private static bool IsNoneOrderName(string value) { string token = NormalizeToken(value); return token.Length == 0 || token == "none" || token == "noordercolumn"; }
    /// <summary>
    /// "none" is an alias for AlwaysRunning. Tokens ignore case and punctuation, so "Get sync data
    /// error" and "GetSyncDataError" both map to GetSyncDataError.
    /// </summary>
    private static short ParseRunAfterFailurePolicy(string value) { string token = NormalizeToken(value); switch (token) { case "alwaysrunning": case "none": return (short)RunAfterQueryTypeEnum.AlwaysRunning; case "getsyncdataerror": return (short)RunAfterQueryTypeEnum.GetSyncDataError; case "syncerror": return (short)RunAfterQueryTypeEnum.SyncError; case "allerror": return (short)RunAfterQueryTypeEnum.AllError; default: throw new InvalidOperationException("Unsupported Don't run when value: " + value); } }
    /// <summary>
    /// For example, "Info + Success + Error" becomes the token "infosuccesserror"; "all" and
    /// "error" are the short forms for AllLog and ErrorLog.
    /// </summary>
    private static short ParseWriteLogMode(string value) { string token = NormalizeToken(value); switch (token) { case "disable": return (short)WriteLogTypeEnum.Disable; case "all": return (short)WriteLogTypeEnum.AllLog; case "error": return (short)WriteLogTypeEnum.ErrorLog; case "infoerror": return (short)WriteLogTypeEnum.InfoAndErrorLog; case "successerror": return (short)WriteLogTypeEnum.SuccessAndErrorLog; case "infosuccesserror": return (short)WriteLogTypeEnum.InfoAndSuccessAndErrorLog; default: throw new InvalidOperationException("Unsupported Write log to file value: " + value); } }
    /// <summary>
    /// Several spellings are accepted for the time-based sorts: "creationtime" or "createtime", and
    /// "modifiertime", "modifiedtime" or "updatetime".
    /// </summary>
    private static int ParseSortFileBy(string value) { string token = NormalizeToken(value); switch (token) { case "name": return (int)ProcessLogTypeEnum.Name; case "creationtime": case "createtime": return (int)ProcessLogTypeEnum.CreationTime; case "modifiertime": case "modifiedtime": case "updatetime": return (int)ProcessLogTypeEnum.ModifierTime; default: throw new InvalidOperationException("Unsupported Sort file by value: " + value); } }
    /// <summary>
    /// Short and long forms are both accepted, for example "FTP" or "Save to FTP".
    /// </summary>
    private static int ParseExportLocation(string value) { string token = NormalizeToken(value); switch (token) { case "local": case "localcomputer": return (int)ExportLocationTypeEnum.LocalComputer; case "api": case "uploadtoapi": return (int)ExportLocationTypeEnum.UploadToAPI; case "ftp": case "savetoftp": return (int)ExportLocationTypeEnum.SaveToFTP; default: throw new InvalidOperationException("Unsupported destination Export location: " + value); } }
    /// <summary>
    /// "ascii" maps to the Unicode member, the same as "unicode".
    /// </summary>
    private static int ParseFileEncoding(string value, bool excel) { string token = NormalizeToken(value); int encoding;
      switch (token)
      {
        case "utf8": encoding = (int)FileEncodingTypeEnum.UTF8; break;
        case "utf16": encoding = (int)FileEncodingTypeEnum.UTF16; break;
        case "ascii": case "unicode": encoding = (int)FileEncodingTypeEnum.Unicode; break;
        case "shiftjis": encoding = (int)FileEncodingTypeEnum.ShiftJIS; break;
        case "utf8withoutbom": encoding = (int)FileEncodingTypeEnum.UTF8WithoutBOM; break;
        default: throw new InvalidOperationException("Unsupported destination Encoding: " + value);
      }
      // Compares enum values numerically, so for Excel any parsed encoding numbered above ShiftJIS
      // is refused.
      if (excel && encoding > (int)FileEncodingTypeEnum.ShiftJIS) throw new InvalidOperationException("UTF-8 without BOM is not available for an Excel destination.");
      return encoding;
    }
    /// <summary>
    /// Symbols are matched first because NormalizeToken drops punctuation and would turn "," into
    /// an empty token. Tab has no symbol form, because Trim removes a tab character and leaves "".
    /// </summary>
    private static int ParseDestinationDelimiter(string value) { string symbol = (value ?? "").Trim(); if (symbol == ",") return (int)DelimiterTypeEnum.Comma; if (symbol == ";") return (int)DelimiterTypeEnum.Semicolon; if (symbol == "|") return (int)DelimiterTypeEnum.Pipe; string token = NormalizeToken(value); switch (token) { case "comma": return (int)DelimiterTypeEnum.Comma; case "tab": return (int)DelimiterTypeEnum.Tab; case "semicolon": return (int)DelimiterTypeEnum.Semicolon; case "pipe": return (int)DelimiterTypeEnum.Pipe; default: throw new InvalidOperationException("Unsupported destination Delimiter: " + value); } }
    /// <summary>
    /// Only word forms parse: "CR LF" normalizes to "crlf", while "\r\n" trims to "" and is
    /// refused.
    /// </summary>
    private static int ParseNewLine(string value) { string token = NormalizeToken(value); switch (token) { case "crlf": return (int)NewLineTypeEnum.CRLF; case "lf": return (int)NewLineTypeEnum.LF; default: throw new InvalidOperationException("Unsupported destination New Line: " + value); } }
    /// <summary>
    /// A blank operator means AND; only "and" and "or" tokens are accepted.
    /// </summary>
    private static string ParseKeyOperator(string value) { if (string.IsNullOrWhiteSpace(value)) return "AND"; string token = NormalizeToken(value); if (token == "and") return "AND"; if (token == "or") return "OR"; throw new InvalidOperationException("Unsupported Key field operator: " + value); }
    /// <summary>
    /// The stored form is "*" plus the lowercase dotted extension: "CSV", ".csv" and "*.CSV" all
    /// become "*.csv". Accepted are .csv or .txt for CSV, .xlsx or .xls for Excel, and .json or
    /// .txt for JSON. Applying it to its own output returns the same value, which keeps the
    /// fingerprint stable across the two validations.
    /// </summary>
    private static string NormalizeDestinationExtension(string value, ServerTypeEnum destinationType) { string extension = (value ?? "").Trim().ToLowerInvariant(); if (extension.StartsWith("*", StringComparison.Ordinal)) extension = extension.Substring(1); if (!extension.StartsWith(".", StringComparison.Ordinal)) extension = "." + extension; bool valid = destinationType == ServerTypeEnum.CSV && (extension == ".csv" || extension == ".txt") || destinationType == ServerTypeEnum.Excel && (extension == ".xlsx" || extension == ".xls") || destinationType == ServerTypeEnum.JSON && (extension == ".json" || extension == ".txt"); if (!valid) throw new InvalidOperationException("Unsupported file extension for " + destinationType + ": " + value); return "*" + extension; }
    /// <summary>
    /// Case-insensitive shortcuts to the current user's folders; Downloads is built as the user
    /// profile path plus "Downloads". Any other text is returned unchanged.
    /// </summary>
    private static string ResolveKnownDirectory(string value) { if (string.Equals(value, "Desktop", StringComparison.OrdinalIgnoreCase)) return Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory); if (string.Equals(value, "Documents", StringComparison.OrdinalIgnoreCase) || string.Equals(value, "My Documents", StringComparison.OrdinalIgnoreCase)) return Environment.GetFolderPath(Environment.SpecialFolder.Personal); if (string.Equals(value, "Downloads", StringComparison.OrdinalIgnoreCase)) return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads"); return value; }
    /// <summary>
    /// Keeps only letters and digits, lowercased invariantly: "UTF-8 without BOM" becomes
    /// "utf8withoutbom", and null becomes "".
    /// </summary>
    private static string NormalizeToken(string value) { StringBuilder builder = new StringBuilder(); string safeValue = value ?? ""; for (int index = 0; index < safeValue.Length; index++) { char ch = safeValue[index]; if (char.IsLetterOrDigit(ch)) builder.Append(char.ToLowerInvariant(ch)); } return builder.ToString(); }
    /// <summary>
    /// Returns true at the first supplied value that differs from the target; unstated (null)
    /// values never count. Any custom column counts as a change. String comparisons here are
    /// ordinal, so a case-only rename is a change even though name clashes are judged ignoring
    /// case.
    /// </summary>
    private static bool HasActualChange(QueryViewModel target, ModifyQueryDraft draft)
    {
      ModifyQueryInformationDraft information = draft.InformationChange;
      if (information != null)
      {
        if (information.Name != null && !string.Equals(information.Name, target.Query.Name, StringComparison.Ordinal)) return true;
        if (information.RunAfterTargetId != null && information.RunAfterTargetId.Value != target.Query.RunAfterQueryId) return true;
        if (information.RunAfterFailurePolicy != null && ParseRunAfterFailurePolicy(information.RunAfterFailurePolicy) != target.Query.RunAfterQueryCase) return true;
        if (information.WriteLogMode != null && ParseWriteLogMode(information.WriteLogMode) != target.Query.WriteLogIdx) return true;
      }
      ModifyQueryScheduleDraft schedule = draft.ScheduleChange;
      if (schedule != null)
      {
        QueryScheduleModel current = target.Query.Schedule;
        if (schedule.Enable != null && schedule.Enable.Value != current.Enable) return true;
        if (!string.IsNullOrWhiteSpace(schedule.FrequencyType) && ParseFrequency(schedule.FrequencyType) != current.FrequencyType) return true;
        if (schedule.FrequencyDailyEveryDays != null && schedule.FrequencyDailyEveryDays != current.FrequencyDailyEveryDays) return true;
        // Weekly days are compared as bit masks, so listing the same days in another order is not
        // a change.
        if (schedule.FrequencyWeeklyDays != null && ParseWeeklyDays(schedule.FrequencyWeeklyDays) != current.FrequencyWeeklyDays) return true;
        if (!string.IsNullOrWhiteSpace(schedule.OccursFrequencyType) && ParseOccurrence(schedule.OccursFrequencyType) != current.OccursFrequencyType) return true;
        // OccursOnceAt compares the whole DateTime, while the start and end times below compare
        // time of day only.
        if (schedule.OccursOnceAt != null && (!current.OccursOnceAt.HasValue || schedule.OccursOnceAt.Value != current.OccursOnceAt.Value)) return true;
        if (schedule.OccursEveryMinute != null && schedule.OccursEveryMinute != current.OccursEveryMinute) return true;
        if (schedule.OccursEveryStartingTime != null && (!current.OccursEveryStartingTime.HasValue || schedule.OccursEveryStartingTime.Value.TimeOfDay != current.OccursEveryStartingTime.Value.TimeOfDay)) return true;
        if (schedule.OccursEveryEndingTime != null && (!current.OccursEveryEndingTime.HasValue || schedule.OccursEveryEndingTime.Value.TimeOfDay != current.OccursEveryEndingTime.Value.TimeOfDay)) return true;
      }
      ModifyQueryPerformanceDraft performance = draft.PerformanceChange;
      if (performance != null)
      {
        InsertAndUpdateInfomationModelUI current = target.InsertAndUpdateInfo;
        if (performance.SyncThread != null && performance.SyncThread.Value != current.SyncThread) return true;
        if (performance.NumDataSave != null && performance.NumDataSave.Value != current.NumDataSave) return true;
        if (performance.EnableMemoryOptimization != null && performance.EnableMemoryOptimization.Value != current.EnableMemoryOptimization) return true;
      }
      ModifyQuerySourceSettingsDraft sourceSettings = draft.SourceSettingsChange;
      if (sourceSettings != null)
      {
        SQLConnectionModelUI current = target.SQLConnectionInfo;
        if (sourceSettings.AllowQuote != null && sourceSettings.AllowQuote.Value != current.AllowQuote) return true;
        if (sourceSettings.AutoFindColumn != null && sourceSettings.AutoFindColumn.Value != current.AutoFindColumn) return true;
        if (sourceSettings.UseOleDB != null && sourceSettings.UseOleDB.Value != current.UseOleDB) return true;
        if (sourceSettings.FastRead != null && sourceSettings.FastRead.Value != current.FastRead) return true;
        if (sourceSettings.SortFileBy != null && ParseSortFileBy(sourceSettings.SortFileBy) != current.SortFileBy) return true;
        if (sourceSettings.EndRowIndex != null && sourceSettings.EndRowIndex.Value != current.EndRowIndex) return true;
        if (sourceSettings.IsFolderSync != null && sourceSettings.IsFolderSync.Value != current.IsFolderSync) return true;
        if (sourceSettings.SyncFolderLevel != null && sourceSettings.SyncFolderLevel.Value != current.SyncFolderLevel) return true;
        if (sourceSettings.EqualsFileName != null && sourceSettings.EqualsFileName.Value != current.EqualsFileName) return true;
        if (sourceSettings.EnableFilterFileName != null && sourceSettings.EnableFilterFileName.Value != current.EnableFilterFileName) return true;
        if (sourceSettings.FilterName != null && !string.Equals(sourceSettings.FilterName, current.FilterName, StringComparison.Ordinal)) return true;
        if (sourceSettings.LimitedData != null && sourceSettings.LimitedData.Value != current.LimitedData) return true;
      }
      ModifyQueryDestinationSettingsDraft destinationSettings = draft.DestinationSettingsChange;
      if (destinationSettings != null && HasDestinationActualChange(target.MongoDBConnectionInfo, destinationSettings)) return true;
      // The draft filter was normalized during validation and the stored one is normalized here,
      // so surrounding whitespace alone is not a change.
      if (draft.SourceFilterChange != null && !string.Equals(NormalizeFilter(target.InsertAndUpdateInfo.CustomWhereQuery), draft.SourceFilterChange.CustomWhereQuery, StringComparison.Ordinal)) return true;
      foreach (ModifyQueryMappingDraft change in draft.MappingChanges ?? new List<ModifyQueryMappingDraft>())
      {
        MappingColumnInfo mapping = ResolveMapping(target, change);
        if (change.NewSourceFieldName != null && !string.Equals(change.NewSourceFieldName, mapping.SQLColumnName, StringComparison.Ordinal)) return true;
        if (change.NewDestinationFieldName != null && !string.Equals(change.NewDestinationFieldName, mapping.SelectedFieldItemText, StringComparison.Ordinal)) return true;
        if (change.IsChecked != null && change.IsChecked.Value != mapping.IsChecked) return true;
        if (change.IsInsertChecked != null && change.IsInsertChecked.Value != mapping.IsInsertChecked) return true;
        if (change.IsInsertNotNullChecked != null && change.IsInsertNotNullChecked.Value != mapping.IsInsertNotNullChecked) return true;
        if (change.IsUpdateChecked != null && change.IsUpdateChecked.Value != mapping.IsUpdateChecked) return true;
        if (change.IsUpdateIfNullChecked != null && change.IsUpdateIfNullChecked.Value != mapping.IsUpdateIfNullChecked) return true;
        if (!string.IsNullOrWhiteSpace(change.DestinationDataType) && ParseDataType(change.DestinationDataType) != GetCurrentDataType(mapping)) return true;
        // Removing a converter is a change only when one exists.
        if (change.RemoveConverter && mapping.ConverterFunction != null) return true;
        // A drafted converter counts as a change when the mapping has none yet, or when its header
        // or body differs ordinally.
        if (change.ConverterDraft != null && (mapping.ConverterFunction == null || !string.Equals(change.ConverterDraft.Header, mapping.ConverterFunction.Header, StringComparison.Ordinal) || !string.Equals(change.ConverterDraft.Content, mapping.ConverterFunction.Content, StringComparison.Ordinal))) return true;
      }
      if (draft.MappingBulkChange != null && GetBulkMappings(target).Any(x => HasBulkChange(x, draft.MappingBulkChange))) return true;
      if (draft.InsertUpdateChange != null)
      {
        if (draft.InsertUpdateChange.OrderColumnName != null)
        {
          // The current order column is "" when none is selected. The ignore-case comparison means
          // a draft "[NONE]" matches a stored "[NONE]" sentinel but not a null selection.
          string currentOrder = target.InsertAndUpdateInfo.OrderColumnSelected == null ? "" : target.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName;
          if (!string.Equals(draft.InsertUpdateChange.OrderColumnName, currentOrder, StringComparison.OrdinalIgnoreCase)) return true;
        }
        // KeyFieldsEqual also compares order and operators, not just names.
        if (draft.InsertUpdateChange.KeyFields != null && !KeyFieldsEqual(target.InsertAndUpdateInfo.KeyColumnSelecteds, draft.InsertUpdateChange.KeyFields)) return true;
      }
      // Custom columns always count as a change, since validation already refused names that
      // exist.
      return draft.CustomColumnChanges != null && draft.CustomColumnChanges.Count > 0;
    }
    /// <summary>
    /// Destination values are stored in general-purpose fields: OutputFolder in ConnectionString,
    /// FileName in UserName, FileExtension in CollectionName, Sheet in DatabaseName and
    /// RemoteAddress in APIAddress. The extension is compared ignoring case and the other strings
    /// ordinally.
    /// </summary>
    private static bool HasDestinationActualChange(MongoDBConnectionModelUI current, ModifyQueryDestinationSettingsDraft change)
    {
      bool excel = current.ServerType == (int)ServerTypeEnum.Excel;
      if (change.ExportLocation != null && ParseExportLocation(change.ExportLocation) != current.ExportLocation) return true;
      if (change.RemoteAddress != null && !string.Equals(change.RemoteAddress.Trim(), current.APIAddress, StringComparison.Ordinal)) return true;
      if (change.RemoteUserName != null && !string.Equals(change.RemoteUserName, current.FTPUserName, StringComparison.Ordinal)) return true;
      if (change.RemotePassword != null && !string.Equals(change.RemotePassword, current.FTPPassWord, StringComparison.Ordinal)) return true;
      if (change.OutputFolder != null && !string.Equals(change.OutputFolder, current.ConnectionString, StringComparison.Ordinal)) return true;
      if (change.FileName != null && !string.Equals(change.FileName, current.UserName, StringComparison.Ordinal)) return true;
      if (change.FileExtension != null && !string.Equals(change.FileExtension, current.CollectionName, StringComparison.OrdinalIgnoreCase)) return true;
      if (change.Encoding != null && ParseFileEncoding(change.Encoding, excel) != current.FileEncoding) return true;
      if (change.Delimiter != null && ParseDestinationDelimiter(change.Delimiter) != current.Delimiter) return true;
      if (change.NewLine != null && ParseNewLine(change.NewLine) != current.ExportNewLine) return true;
      if (change.Quotes != null && change.Quotes.Value != current.Quotes) return true;
      if (change.ExportHeader != null && change.ExportHeader.Value != current.ExportHeader) return true;
      if (change.FastExport != null && change.FastExport.Value != current.FastExport) return true;
      if (change.ExcelTemplate != null && !string.Equals(change.ExcelTemplate, current.ExcelTemplate, StringComparison.Ordinal)) return true;
      if (change.Sheet != null && !string.Equals(change.Sheet, current.DatabaseName, StringComparison.Ordinal)) return true;
      if (change.StartRowIndex != null && change.StartRowIndex.Value != current.StartRowIndex) return true;
      if (change.ExportFormat != null && !string.Equals(change.ExportFormat, current.ExportFormat, StringComparison.Ordinal)) return true;
      return false;
    }
    /// <summary>
    /// Order-sensitive: both lists need equal length and, position by position, equal names
    /// ignoring case and the same operator. Stored ExData is read as an integer with default 0, and
    /// the draft maps "OR" to 1 and anything else to 0; the first entry counts as AND on both
    /// sides. For example, stored [Id, Code with ExData 1] equals draft [Id AND, Code OR].
    /// </summary>
    private static bool KeyFieldsEqual(IList<ComboboxItem<Guid>> current, IList<ModifyQueryKeyFieldDraft> proposed)
    {
      int currentCount = current == null ? 0 : current.Count; if (currentCount != proposed.Count) return false;
      for (int index = 0; index < currentCount; index++) { if (!string.Equals(current[index].Text, proposed[index].FieldName, StringComparison.OrdinalIgnoreCase)) return false; int currentOperator = index == 0 ? 0 : SQLServer2MongoDb.Util.Util.ParseInt(current[index].ExData, 0); int proposedOperator = string.Equals(proposed[index].Operator, "OR", StringComparison.OrdinalIgnoreCase) ? 1 : 0; if (currentOperator != proposedOperator) return false; }
      return true;
    }
    /// <summary>
    /// Sections are applied in an order with dependencies: information, schedule, performance,
    /// source and destination settings, filter, per-field mappings, bulk flags, insert/update, then
    /// custom columns. Returns true when the schedule or the run-after target changes.
    /// </summary>
    private static bool ApplyDraft(QueryViewModel updated, ModifyQueryDraft draft)
    {
      bool scheduleChanged = draft.ScheduleChange != null;
      if (draft.InformationChange != null)
      {
        ModifyQueryInformationDraft info = draft.InformationChange;
        if (info.Name != null) updated.Query.Name = info.Name;
        // A new run-after target is also reported to the gateway as a schedule change.
        if (info.RunAfterTargetId != null) { updated.Query.RunAfterQueryId = info.RunAfterTargetId.Value; scheduleChanged = true; }
        if (info.RunAfterFailurePolicy != null) updated.Query.RunAfterQueryCase = ParseRunAfterFailurePolicy(info.RunAfterFailurePolicy);
        if (info.WriteLogMode != null) updated.Query.WriteLogIdx = ParseWriteLogMode(info.WriteLogMode);
      }
      if (draft.ScheduleChange != null)
      {
        ModifyQueryScheduleDraft schedule = draft.ScheduleChange;
        if (schedule.Enable != null) updated.Query.Schedule.Enable = schedule.Enable.Value;
        if (!string.IsNullOrWhiteSpace(schedule.FrequencyType)) updated.Query.Schedule.FrequencyType = ParseFrequency(schedule.FrequencyType);
        if (schedule.FrequencyDailyEveryDays != null) updated.Query.Schedule.FrequencyDailyEveryDays = schedule.FrequencyDailyEveryDays.Value;
        if (schedule.FrequencyWeeklyDays != null) updated.Query.Schedule.FrequencyWeeklyDays = ParseWeeklyDays(schedule.FrequencyWeeklyDays);
        if (!string.IsNullOrWhiteSpace(schedule.OccursFrequencyType)) updated.Query.Schedule.OccursFrequencyType = ParseOccurrence(schedule.OccursFrequencyType);
        if (schedule.OccursOnceAt != null) updated.Query.Schedule.OccursOnceAt = schedule.OccursOnceAt.Value;
        if (schedule.OccursEveryMinute != null) updated.Query.Schedule.OccursEveryMinute = schedule.OccursEveryMinute.Value;
        if (schedule.OccursEveryStartingTime != null) updated.Query.Schedule.OccursEveryStartingTime = schedule.OccursEveryStartingTime.Value;
        if (schedule.OccursEveryEndingTime != null) updated.Query.Schedule.OccursEveryEndingTime = schedule.OccursEveryEndingTime.Value;
      }
      if (draft.PerformanceChange != null)
      {
        ModifyQueryPerformanceDraft performance = draft.PerformanceChange;
        if (performance.SyncThread != null) updated.InsertAndUpdateInfo.SyncThread = performance.SyncThread.Value;
        if (performance.NumDataSave != null) updated.InsertAndUpdateInfo.NumDataSave = performance.NumDataSave.Value;
        if (performance.EnableMemoryOptimization != null) updated.InsertAndUpdateInfo.EnableMemoryOptimization = performance.EnableMemoryOptimization.Value;
      }
      if (draft.SourceSettingsChange != null)
      {
        ModifyQuerySourceSettingsDraft sourceSettings = draft.SourceSettingsChange;
        SQLConnectionModelUI current = updated.SQLConnectionInfo;
        if (sourceSettings.AllowQuote != null) current.AllowQuote = sourceSettings.AllowQuote.Value;
        if (sourceSettings.AutoFindColumn != null) current.AutoFindColumn = sourceSettings.AutoFindColumn.Value;
        if (sourceSettings.UseOleDB != null) current.UseOleDB = sourceSettings.UseOleDB.Value;
        if (sourceSettings.FastRead != null) current.FastRead = sourceSettings.FastRead.Value;
        if (sourceSettings.IsFolderSync != null) current.IsFolderSync = sourceSettings.IsFolderSync.Value;
        if (sourceSettings.SortFileBy != null) current.SortFileBy = ParseSortFileBy(sourceSettings.SortFileBy);
        if (sourceSettings.EndRowIndex != null) current.EndRowIndex = sourceSettings.EndRowIndex.Value;
        if (sourceSettings.SyncFolderLevel != null) current.SyncFolderLevel = sourceSettings.SyncFolderLevel.Value;
        if (sourceSettings.EqualsFileName != null) current.EqualsFileName = sourceSettings.EqualsFileName.Value;
        if (sourceSettings.EnableFilterFileName != null) current.EnableFilterFileName = sourceSettings.EnableFilterFileName.Value;
        if (sourceSettings.FilterName != null) current.FilterName = sourceSettings.FilterName;
        if (sourceSettings.LimitedData != null) current.LimitedData = sourceSettings.LimitedData.Value;
      }
      if (draft.DestinationSettingsChange != null) ApplyDestinationSettings(updated, draft.DestinationSettingsChange);
      if (draft.SourceFilterChange != null) updated.InsertAndUpdateInfo.CustomWhereQuery = draft.SourceFilterChange.CustomWhereQuery;
      // Every change is resolved before any rename is written, because ResolveMapping matches
      // current names. In a swap of A and B resolved inside the loop, the second change would find
      // two mappings named B and fail as ambiguous.
      Dictionary<ModifyQueryMappingDraft, MappingColumnInfo> resolvedMappings = new Dictionary<ModifyQueryMappingDraft, MappingColumnInfo>();
      foreach (ModifyQueryMappingDraft mapping in draft.MappingChanges ?? new List<ModifyQueryMappingDraft>()) resolvedMappings.Add(mapping, ResolveMapping(updated, mapping));
      foreach (KeyValuePair<ModifyQueryMappingDraft, MappingColumnInfo> pair in resolvedMappings)
      {
        // Old names are captured before any write, so order and key references can follow the
        // renames.
        ModifyQueryMappingDraft change = pair.Key; MappingColumnInfo mapping = pair.Value; string oldSource = mapping.SQLColumnName; string oldDestination = mapping.SelectedFieldItemText;
        // PreventRaiseEvent is set around the IsChecked write and then restored to its previous
        // value, not forced off.
        if (change.IsChecked != null) { bool prevent = mapping.PreventRaiseEvent; mapping.PreventRaiseEvent = true; mapping.IsChecked = change.IsChecked.Value; mapping.PreventRaiseEvent = prevent; }
        if (change.IsInsertChecked != null) mapping.SetIsInsertChecked(change.IsInsertChecked.Value);
        if (change.IsInsertNotNullChecked != null) mapping.SetIsInsertNotNullChecked(change.IsInsertNotNullChecked.Value);
        if (change.IsUpdateChecked != null) mapping.SetIsUpdateChecked(change.IsUpdateChecked.Value);
        if (change.IsUpdateIfNullChecked != null) mapping.SetIsUpdateIfNullChecked(change.IsUpdateIfNullChecked.Value);
        if (!string.IsNullOrWhiteSpace(change.DestinationDataType))
        {
          // A type change first drops the existing converter, whose header was built for the old
          // type. The type item comes from the mapping's allowed list, or is a new item named
          // after the enum value when the list lacks it.
          FieldDataType targetType = ParseDataType(change.DestinationDataType); mapping.ConverterFunction = null;
          MongoDBFieldInfo targetTypeItem = mapping.MongoDbFieldDataTypes == null ? null : mapping.MongoDbFieldDataTypes.FirstOrDefault(x => x.MongoFieldDataType == targetType);
          mapping.SelectedFieldDataTypeItem = targetTypeItem ?? new MongoDBFieldInfo { MongoFieldName = targetType.ToString(), MongoFieldDataType = targetType };
          // A converter drafted together with the type change is attached after the reset, so it
          // survives.
          if (change.ConverterDraft != null) mapping.ConverterFunction = new ConvertInfo { Header = change.ConverterDraft.Header, Content = change.ConverterDraft.Content, Type = ConvertFieldValueTypeEnum.Function, ReferencesType = ReferencesTypeEnum.OneToOne };
        }
        else if (change.ConverterDraft != null) mapping.ConverterFunction = new ConvertInfo { Header = change.ConverterDraft.Header, Content = change.ConverterDraft.Content, Type = ConvertFieldValueTypeEnum.Function, ReferencesType = ReferencesTypeEnum.OneToOne };
        // Runs after any converter assignment; validation refuses a change that both removes and
        // sets a converter.
        if (change.RemoveConverter) mapping.ConverterFunction = null;
        // The Order column selection holds its own SQL column name, so a source rename updates it
        // when it matched the old name, ignoring case.
        if (change.NewSourceFieldName != null) { mapping.SQLColumnName = change.NewSourceFieldName; if (updated.InsertAndUpdateInfo.OrderColumnSelected != null && string.Equals(updated.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName, oldSource, StringComparison.OrdinalIgnoreCase)) updated.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName = change.NewSourceFieldName; }
        // Key and priority selections store destination names as text and are relabeled to follow
        // the rename.
        if (change.NewDestinationFieldName != null) { mapping.SelectedFieldItemText = change.NewDestinationFieldName; RenameSelectedFieldReferences(updated, oldDestination, change.NewDestinationFieldName); }
      }
      // Bulk flags come after per-field changes, insert/update after renames so the Order column
      // is found under its new source name, and custom columns last so their indexes follow all
      // existing mappings.
      ApplyMappingBulk(updated, draft.MappingBulkChange);
      if (draft.InsertUpdateChange != null) ApplyInsertUpdate(updated, draft.InsertUpdateChange);
      foreach (ModifyQueryCustomColumnDraft custom in draft.CustomColumnChanges ?? new List<ModifyQueryCustomColumnDraft>()) AddCustomColumn(updated, custom);
      return scheduleChanged;
    }
    /// <summary>
    /// Writes the bulk flags to the Query-level "all" selections and to every synchronized mapping,
    /// using the effective Not Null values so that disabling Insert or Update also disables its Not
    /// Null variant.
    /// </summary>
    private static void ApplyMappingBulk(QueryViewModel updated, ModifyQueryMappingBulkDraft change)
    {
      if (change == null) return;
      bool? insertNotNull = GetEffectiveInsertNotNull(change);
      bool? updateIfNull = GetEffectiveUpdateIfNull(change);
      InsertAndUpdateInfomationModelUI insertUpdate = updated.InsertAndUpdateInfo;
      if (insertUpdate != null)
      {
        // FieldList entries receive the mapping flags as they stand before the bulk values below
        // are written.
        SynchronizeInsertUpdateFieldFlags(updated, insertUpdate);
        if (change.IsInsertChecked != null) insertUpdate.AllInsertSelected = change.IsInsertChecked.Value;
        if (insertNotNull != null) insertUpdate.AllInsertNotNullSelected = insertNotNull.Value;
        if (change.IsUpdateChecked != null) insertUpdate.AllUpdateSelected = change.IsUpdateChecked.Value;
        if (updateIfNull != null) insertUpdate.AllUpdateIfNullSelected = updateIfNull.Value;
      }
      foreach (MappingColumnInfo mapping in GetBulkMappings(updated))
      {
        if (change.IsInsertChecked != null) mapping.SetIsInsertChecked(change.IsInsertChecked.Value);
        if (insertNotNull != null) mapping.SetIsInsertNotNullChecked(insertNotNull.Value);
        if (change.IsUpdateChecked != null) mapping.SetIsUpdateChecked(change.IsUpdateChecked.Value);
        if (updateIfNull != null) mapping.SetIsUpdateIfNullChecked(updateIfNull.Value);
      }
    }
    private static void SynchronizeInsertUpdateFieldFlags(QueryViewModel updated, InsertAndUpdateInfomationModelUI insertUpdate)
    {
      if (insertUpdate.FieldList == null) return;
      List<MappingColumnInfo> bulkMappings = GetBulkMappings(updated);
      foreach (MappingColumnInfo field in insertUpdate.FieldList)
      {
        // A field entry is matched to a synchronized mapping by Index plus source and destination
        // names, ignoring case; unmatched entries keep their flags.
        MappingColumnInfo source = bulkMappings.FirstOrDefault(x => x.Index == field.Index && string.Equals(x.SQLColumnName, field.SQLColumnName, StringComparison.OrdinalIgnoreCase) && string.Equals(x.SelectedFieldItemText, field.SelectedFieldItemText, StringComparison.OrdinalIgnoreCase));
        if (source != null) { field.SetIsInsertChecked(source.IsInsertChecked); field.SetIsInsertNotNullChecked(source.IsInsertNotNullChecked); field.SetIsUpdateChecked(source.IsUpdateChecked); field.SetIsUpdateIfNullChecked(source.IsUpdateIfNullChecked); }
      }
    }
    /// <summary>
    /// Values arrive already validated and normalized (trimmed name, "*.ext" extension, resolved
    /// folder). The enum-like strings are parsed again here into stored integers, using the field
    /// layout described at HasDestinationActualChange.
    /// </summary>
    private static void ApplyDestinationSettings(QueryViewModel updated, ModifyQueryDestinationSettingsDraft change)
    {
      MongoDBConnectionModelUI current = updated.MongoDBConnectionInfo;
      bool excel = current.ServerType == (int)ServerTypeEnum.Excel;
      if (change.ExportLocation != null) current.ExportLocation = ParseExportLocation(change.ExportLocation);
      if (change.RemoteAddress != null) current.APIAddress = change.RemoteAddress.Trim();
      if (change.RemoteUserName != null) current.FTPUserName = change.RemoteUserName;
      if (change.RemotePassword != null) current.FTPPassWord = change.RemotePassword;
      if (change.OutputFolder != null) current.ConnectionString = change.OutputFolder;
      if (change.FileName != null) current.UserName = change.FileName;
      if (change.FileExtension != null) current.CollectionName = change.FileExtension;
      if (change.Encoding != null) current.FileEncoding = ParseFileEncoding(change.Encoding, excel);
      if (change.Delimiter != null) current.Delimiter = ParseDestinationDelimiter(change.Delimiter);
      if (change.NewLine != null) current.ExportNewLine = ParseNewLine(change.NewLine);
      if (change.Quotes != null) current.Quotes = change.Quotes.Value;
      if (change.ExportHeader != null) current.ExportHeader = change.ExportHeader.Value;
      if (change.FastExport != null) current.FastExport = change.FastExport.Value;
      if (change.ExcelTemplate != null) current.ExcelTemplate = change.ExcelTemplate;
      if (change.Sheet != null) current.DatabaseName = change.Sheet;
      if (change.StartRowIndex != null) current.StartRowIndex = change.StartRowIndex.Value;
      if (change.ExportFormat != null) current.ExportFormat = change.ExportFormat;
    }
    /// <summary>
    /// Matches ignore case. A blank old name is skipped so that it does not relabel entries whose
    /// text is also blank.
    /// </summary>
    private static void RenameSelectedFieldReferences(QueryViewModel updated, string oldName, string newName) { if (string.IsNullOrWhiteSpace(oldName)) return; foreach (ComboboxItem<Guid> key in updated.InsertAndUpdateInfo.KeyColumnSelecteds ?? new List<ComboboxItem<Guid>>()) if (string.Equals(key.Text, oldName, StringComparison.OrdinalIgnoreCase)) key.Text = newName; foreach (ComboboxItemMT<Guid> priority in updated.InsertAndUpdateInfo.PriorityColumnSelecteds ?? new List<ComboboxItemMT<Guid>>()) if (string.Equals(priority.Text, oldName, StringComparison.OrdinalIgnoreCase)) priority.Text = newName; }
    /// <summary>
    /// Replaces the Order column and the key list as a whole when they are supplied.
    /// </summary>
    private static void ApplyInsertUpdate(QueryViewModel updated, ModifyQueryInsertUpdateDraft change)
    {
      if (change.OrderColumnName != null)
      {
        // No order column is stored as a sentinel mapping with Index -1 and name "[NONE]".
        // Otherwise the mapping is found by its post-rename source name with First, which throws
        // if nothing matches, and the result of its Clone is stored.
        if (IsNoneOrderName(change.OrderColumnName)) updated.InsertAndUpdateInfo.OrderColumnSelected = new MappingColumnInfo { Index = -1, SQLColumnName = "[NONE]" };
        else { MappingColumnInfo mapping = updated.MappingInfo.MappingColumnInfos.First(x => string.Equals(x.SQLColumnName, change.OrderColumnName, StringComparison.OrdinalIgnoreCase)); updated.InsertAndUpdateInfo.OrderColumnSelected = mapping.Clone(null, null, null); }
      }
      if (change.KeyFields != null)
      {
        List<ComboboxItem<Guid>> keys = new List<ComboboxItem<Guid>>();
        // Each key gets a new Guid and ExData 1 for OR or 0 for AND; the first key is always 0.
        for (int index = 0; index < change.KeyFields.Count; index++) { ModifyQueryKeyFieldDraft key = change.KeyFields[index]; ComboboxItem<Guid> item = ComboboxItem<Guid>.Make(Guid.NewGuid(), key.FieldName); item.ExData = index == 0 || !string.Equals(key.Operator, "OR", StringComparison.OrdinalIgnoreCase) ? 0 : 1; keys.Add(item); }
        updated.InsertAndUpdateInfo.KeyColumnSelecteds = keys;
      }
    }
    /// <summary>
    /// Appends a synchronized custom column with Index one above the current maximum (1 for an
    /// empty list), DataIndex -1, Insert on, Update off, the placeholder source name "[Custom
    /// column]", and the draft's destination name, type and converter. Events are suppressed while
    /// the fields are set. Existing indexes 1, 2 and 5 give the new column index 6.
    /// </summary>
    private static void AddCustomColumn(QueryViewModel updated, ModifyQueryCustomColumnDraft change)
    {
      if (updated.MappingInfo.MappingColumnInfos == null) updated.MappingInfo.MappingColumnInfos = new List<MappingColumnInfo>();
      FieldDataType targetType = ParseDataType(change.DestinationDataType);
      MappingColumnInfo mapping = new MappingColumnInfo();
      mapping.PreventRaiseEvent = true; mapping.Index = updated.MappingInfo.MappingColumnInfos.Count == 0 ? 1 : updated.MappingInfo.MappingColumnInfos.Max(x => x.Index) + 1; mapping.DataIndex = -1; mapping.IsCustomColumn = true; mapping.IsChecked = true; mapping.IsInsertChecked = true; mapping.IsUpdateChecked = false;
      mapping.SQLColumnName = "[Custom column]"; mapping.SQLColumnDataType = "none"; mapping.SQLDataTypeIsNullable = true; mapping.MongoFieldName = change.DestinationFieldName; mapping.MongoFieldDataType = targetType; mapping.SelectedFieldItemText = change.DestinationFieldName;
      mapping.SelectedFieldDataTypeItem = new MongoDBFieldInfo { MongoFieldName = targetType.ToString(), MongoFieldDataType = targetType }; mapping.EnableConvertButton = true;
      mapping.ConverterFunction = new ConvertInfo { Header = change.ConverterDraft.Header, Content = change.ConverterDraft.Content, Type = ConvertFieldValueTypeEnum.Function, ReferencesType = ReferencesTypeEnum.OneToOne };
      mapping.PreventRaiseEvent = false; updated.MappingInfo.MappingColumnInfos.Add(mapping);
    }
    /// <summary>
    /// Finds the one mapping whose source or destination name equals the trimmed FieldName,
    /// ignoring case; zero or several matches throw. A mapping whose source and destination names
    /// are equal counts once, but "Code" naming one mapping's source and another's destination is
    /// ambiguous. On success FieldName becomes the destination name for a custom column and the
    /// source name otherwise.
    /// </summary>
    internal static MappingColumnInfo ResolveMapping(QueryViewModel target, ModifyQueryMappingDraft change)
    {
      if (change == null || string.IsNullOrWhiteSpace(change.FieldName)) throw new InvalidOperationException("A mapping field name is required.");
      List<MappingColumnInfo> mappings = target.MappingInfo == null ? null : target.MappingInfo.MappingColumnInfos;
      if (mappings == null) throw new InvalidOperationException("The target Query has no mappings.");
      List<MappingColumnInfo> matches = mappings.Where(x => string.Equals(x.SQLColumnName, change.FieldName.Trim(), StringComparison.OrdinalIgnoreCase) || string.Equals(x.SelectedFieldItemText, change.FieldName.Trim(), StringComparison.OrdinalIgnoreCase)).ToList();
      if (matches.Count != 1) throw new InvalidOperationException(matches.Count == 0 ? "The mapping field does not exist: " + change.FieldName : "The mapping field is ambiguous: " + change.FieldName);
      change.FieldName = matches[0].IsCustomColumn ? matches[0].SelectedFieldItemText : matches[0].SQLColumnName;
      return matches[0];
    }
    /// <summary>
    /// Case-insensitive enum parse of the trimmed text; Enum.TryParse also accepts numeric strings,
    /// including numbers that have no named member.
    /// </summary>
    internal static FieldDataType ParseDataType(string value) { FieldDataType result; if (string.IsNullOrWhiteSpace(value) || !Enum.TryParse(value.Trim(), true, out result)) throw new InvalidOperationException("The destination data type is invalid: " + value); return result; }
    /// <summary>
    /// The current type comes from the selected type item; a mapping without one cannot be compared
    /// or given a header.
    /// </summary>
    internal static FieldDataType GetCurrentDataType(MappingColumnInfo mapping) { if (mapping == null || mapping.SelectedFieldDataTypeItem == null) throw new InvalidOperationException("The current destination data type is unavailable."); return mapping.SelectedFieldDataTypeItem.MongoFieldDataType; }
    /// <summary>
    /// A blank value means the Dialy member. "Daily" is mapped explicitly because Enum.TryParse
    /// would not match it to that spelling.
    /// </summary>
    private static FrequencyTypeEnum ParseFrequency(string value) { if (string.IsNullOrWhiteSpace(value)) return FrequencyTypeEnum.Dialy; if (string.Equals(value, "Daily", StringComparison.OrdinalIgnoreCase)) return FrequencyTypeEnum.Dialy;
        FrequencyTypeEnum result; if (!Enum.TryParse(value.Trim(), true, out result)) throw new InvalidOperationException("The schedule frequency is invalid: " + value); return result; }
    /// <summary>
    /// A blank value means OccursOnceAt, so ValidateSchedule asks for an interval only when
    /// OccursEvery is named or start/end times are given.
    /// </summary>
    private static OccursFrequencyTypeEnum ParseOccurrence(string value) { if (string.IsNullOrWhiteSpace(value)) return OccursFrequencyTypeEnum.OccursOnceAt; OccursFrequencyTypeEnum result; if (!Enum.TryParse(value.Trim(), true, out result)) throw new InvalidOperationException("The schedule occurrence is invalid: " + value); return result; }
    /// <summary>
    /// Combines day names into one bit mask with OR, so repeated names do no harm and two distinct
    /// days give the OR of both values. A blank or unknown name throws, and so does an empty list.
    /// </summary>
    internal static int ParseWeeklyDays(IEnumerable<string> values)
    {
      if (values == null) throw new InvalidOperationException("Schedule weekly days are unavailable.");
      int result = 0;
      foreach (string value in values)
      {
        FrequencyWeeklyEnum day;
        if (string.IsNullOrWhiteSpace(value) || !Enum.TryParse(value.Trim(), true, out day)) throw new InvalidOperationException("The schedule weekly day is invalid: " + value);
        result |= (int)day;
      }
      if (result == 0) throw new InvalidOperationException("At least one schedule weekly day is required.");
      return result;
    }
    /// <summary>
    /// The inverse of ParseWeeklyDays: lists every enum member whose bits are all set in value,
    /// joined with ", ", or "[None]" when none match.
    /// </summary>
    internal static string FormatWeeklyDays(int value)
    {
      List<string> names = new List<string>();
      foreach (FrequencyWeeklyEnum day in Enum.GetValues(typeof(FrequencyWeeklyEnum)))
        if ((value & (int)day) == (int)day) names.Add(day.ToString());
      return names.Count == 0 ? "[None]" : string.Join(", ", names);
    }
    /// <summary>
    /// 24-hour "HH:mm" text; null becomes "[None]".
    /// </summary>
    private static string FormatTime(DateTime? value) { return value == null ? "[None]" : value.Value.ToString("HH:mm"); }
    /// <summary>
    /// Shared by validation and preview, so the draft's header must match this text character for
    /// character; custom columns use the form that takes only rowData.
    /// </summary>
    internal static string BuildConverterHeader(MappingColumnInfo mapping, FieldDataType dataType) { return mapping.IsCustomColumn ? BuildCustomConverterHeader(dataType) : "public " + ConvertFieldValueViewModel.GetMongoReturnTypeName(dataType) + " Convert(" + ConvertFieldValueViewModel.GetSqlParamTypeName(mapping) + " value, SQLServerRowData rowData)"; }
    internal static string BuildCustomConverterHeader(FieldDataType dataType) { return "public " + ConvertFieldValueViewModel.GetMongoReturnTypeName(dataType) + " Convert(SQLServerRowData rowData)"; }
    /// <summary>
    /// Builds the Markdown-style confirmation text: a title line, one "Label: current -&gt;
    /// proposed" line per supplied value, converters in csharp code fences, and a closing sentence.
    /// Only supplied values produce lines. The target is only read, though ResolveMapping again
    /// canonicalizes each change's FieldName.
    /// </summary>
    private static string BuildPreview(QueryViewModel target, ModifyQueryDraft draft, IAssistantCodeEditorTarget editor)
    {
      StringBuilder preview = new StringBuilder();
      preview.AppendLine("Update Query: " + target.Query.Name);
      // Stored codes are shown through readable names, for example RunAfterQueryCase through
      // GetRunAfterFailurePolicyName.
      if (draft.InformationChange != null) { ModifyQueryInformationDraft info = draft.InformationChange; if (info.Name != null) preview.AppendLine("Query name: " + target.Query.Name + " -> " + info.Name); if (info.RunAfterTargetId != null) preview.AppendLine("Run after Query/Group: " + ResolveRunAfterName(target, target.Query.RunAfterQueryId) + " -> " + ResolveRunAfterName(target, info.RunAfterTargetId.Value)); if (info.RunAfterFailurePolicy != null) preview.AppendLine("Don't run when: " + GetRunAfterFailurePolicyName(target.Query.RunAfterQueryCase) + " -> " + GetRunAfterFailurePolicyName(ParseRunAfterFailurePolicy(info.RunAfterFailurePolicy))); if (info.WriteLogMode != null) preview.AppendLine("Write log to file: " + GetWriteLogModeName(target.Query.WriteLogIdx) + " -> " + GetWriteLogModeName(ParseWriteLogMode(info.WriteLogMode))); }
      if (draft.ScheduleChange != null) { QueryScheduleModel currentSchedule = target.Query.Schedule; ModifyQueryScheduleDraft schedule = draft.ScheduleChange; if (schedule.Enable != null) preview.AppendLine("Schedule enabled: " + currentSchedule.Enable + " -> " + schedule.Enable.Value); if (!string.IsNullOrWhiteSpace(schedule.FrequencyType)) preview.AppendLine("Schedule frequency: " + currentSchedule.FrequencyType + " -> " + ParseFrequency(schedule.FrequencyType)); if (schedule.FrequencyDailyEveryDays != null) preview.AppendLine("Schedule every days: " + currentSchedule.FrequencyDailyEveryDays + " -> " + schedule.FrequencyDailyEveryDays.Value); if (schedule.FrequencyWeeklyDays != null) preview.AppendLine("Schedule weekly days: " + FormatWeeklyDays(currentSchedule.FrequencyWeeklyDays) + " -> " + FormatWeeklyDays(ParseWeeklyDays(schedule.FrequencyWeeklyDays))); if (!string.IsNullOrWhiteSpace(schedule.OccursFrequencyType)) preview.AppendLine("Schedule occurrence: " + currentSchedule.OccursFrequencyType + " -> " + ParseOccurrence(schedule.OccursFrequencyType)); if (schedule.OccursOnceAt != null) preview.AppendLine("Schedule time: " + FormatTime(currentSchedule.OccursOnceAt) + " -> " + FormatTime(schedule.OccursOnceAt)); if (schedule.OccursEveryMinute != null) preview.AppendLine("Schedule repeat interval: " + currentSchedule.OccursEveryMinute + " minute(s) -> " + schedule.OccursEveryMinute.Value + " minute(s)"); if (schedule.OccursEveryStartingTime != null) preview.AppendLine("Schedule Starting at: " + FormatTime(currentSchedule.OccursEveryStartingTime) + " -> " + FormatTime(schedule.OccursEveryStartingTime)); if (schedule.OccursEveryEndingTime != null) preview.AppendLine("Schedule Ending at: " + FormatTime(currentSchedule.OccursEveryEndingTime) + " -> " + FormatTime(schedule.OccursEveryEndingTime)); }
      // The note appears whenever the draft turns Memory Optimization on, even when it is already
      // on.
      if (draft.PerformanceChange != null) { InsertAndUpdateInfomationModelUI current = target.InsertAndUpdateInfo; ModifyQueryPerformanceDraft performance = draft.PerformanceChange; if (performance.SyncThread != null) preview.AppendLine("Num sync thread: " + current.SyncThread + " -> " + performance.SyncThread.Value); if (performance.NumDataSave != null) preview.AppendLine("Number of data saves: " + current.NumDataSave + " -> " + performance.NumDataSave.Value); if (performance.EnableMemoryOptimization != null) preview.AppendLine("Memory optimization: " + current.EnableMemoryOptimization + " -> " + performance.EnableMemoryOptimization.Value); if (performance.EnableMemoryOptimization == true) preview.AppendLine("Note: Memory Optimization processes data incrementally; Num sync thread is disabled in Query Setting while this mode is enabled."); }
      if (draft.SourceSettingsChange != null) AppendSourceSettingsPreview(preview, target.SQLConnectionInfo, draft.SourceSettingsChange);
      if (draft.DestinationSettingsChange != null) AppendDestinationSettingsPreview(preview, target.MongoDBConnectionInfo, draft.DestinationSettingsChange);
      // The source type is printed before the current and proposed filter texts; an empty filter
      // shows as "[None]".
      if (draft.SourceFilterChange != null) { preview.AppendLine("Source type: " + (ServerTypeEnum)target.SQLConnectionInfo.ServerType); preview.AppendLine("Current Custom Where Query:"); preview.AppendLine(string.IsNullOrEmpty(NormalizeFilter(target.InsertAndUpdateInfo.CustomWhereQuery)) ? "[None]" : target.InsertAndUpdateInfo.CustomWhereQuery.Trim()); preview.AppendLine("Proposed Custom Where Query:"); preview.AppendLine(string.IsNullOrEmpty(draft.SourceFilterChange.CustomWhereQuery) ? "[None]" : draft.SourceFilterChange.CustomWhereQuery); }
      foreach (ModifyQueryMappingDraft change in draft.MappingChanges ?? new List<ModifyQueryMappingDraft>())
      {
        MappingColumnInfo mapping = ResolveMapping(target, change);
        preview.AppendLine("Mapping field: " + mapping.SQLColumnName);
        if (change.NewSourceFieldName != null) preview.AppendLine("Source field name: " + mapping.SQLColumnName + " -> " + change.NewSourceFieldName);
        if (change.NewDestinationFieldName != null) preview.AppendLine("Destination field name: " + mapping.SelectedFieldItemText + " -> " + change.NewDestinationFieldName);
        if (change.IsChecked != null) preview.AppendLine("Synchronize: " + mapping.IsChecked + " -> " + change.IsChecked.Value);
        if (change.IsInsertChecked != null) preview.AppendLine("Insert: " + mapping.IsInsertChecked + " -> " + change.IsInsertChecked.Value);
        if (change.IsInsertNotNullChecked != null) preview.AppendLine("Insert Not Null: " + mapping.IsInsertNotNullChecked + " -> " + change.IsInsertNotNullChecked.Value);
        if (change.IsUpdateChecked != null) preview.AppendLine("Update: " + mapping.IsUpdateChecked + " -> " + change.IsUpdateChecked.Value);
        if (change.IsUpdateIfNullChecked != null) preview.AppendLine("Update If Null: " + mapping.IsUpdateIfNullChecked + " -> " + change.IsUpdateIfNullChecked.Value);
        if (!string.IsNullOrWhiteSpace(change.DestinationDataType)) preview.AppendLine("Destination data type: " + mapping.SelectedFieldDataTypeName + " -> " + ParseDataType(change.DestinationDataType));
        if (change.RemoveConverter)
        {
          preview.AppendLine("Converter: remove the current converter");
          if (mapping.ConverterFunction != null) { preview.AppendLine("**Current converter:**"); preview.AppendLine("```csharp"); preview.AppendLine(mapping.ConverterFunction.Header); preview.AppendLine("{"); preview.AppendLine(mapping.ConverterFunction.Content); preview.AppendLine("}"); preview.AppendLine("```"); }
        }
        if (change.ConverterDraft != null)
        {
          // With an editor, the current converter shown is the editor's header and unsaved content
          // rather than the saved converter.
          if (editor != null) { preview.AppendLine("**Current converter:**"); preview.AppendLine("```csharp"); preview.AppendLine(editor.RequiredHeader); preview.AppendLine("{"); preview.AppendLine(editor.CurrentContent); preview.AppendLine("}"); preview.AppendLine("```"); }
          else if (mapping.ConverterFunction != null) { preview.AppendLine("**Current converter:**"); preview.AppendLine("```csharp"); preview.AppendLine(mapping.ConverterFunction.Header); preview.AppendLine("{"); preview.AppendLine(mapping.ConverterFunction.Content); preview.AppendLine("}"); preview.AppendLine("```"); }
          preview.AppendLine("**Proposed converter:**"); preview.AppendLine("```csharp"); preview.AppendLine(change.ConverterDraft.Header); preview.AppendLine("{"); preview.AppendLine(change.ConverterDraft.Content); preview.AppendLine("}"); preview.AppendLine("```");
        }
      }
      // Bulk lines report how many synchronized columns each flag would actually change. With 5
      // synchronized columns of which 3 have Insert off, a bulk Insert true prints "Insert: enable
      // for 3 column(s)". Flags that change nothing print no line.
      if (draft.MappingBulkChange != null)
      {
        ModifyQueryMappingBulkDraft bulk = draft.MappingBulkChange;
        List<MappingColumnInfo> mappings = GetBulkMappings(target);
        bool? insertNotNull = GetEffectiveInsertNotNull(bulk);
        bool? updateIfNull = GetEffectiveUpdateIfNull(bulk);
        preview.AppendLine("Bulk Insert & Update (all synchronized columns):");
        AppendMappingBulkPreview(preview, "Insert", bulk.IsInsertChecked, mappings.Count(x => bulk.IsInsertChecked != null && x.IsInsertChecked != bulk.IsInsertChecked.Value));
        AppendMappingBulkPreview(preview, "Insert Not Null", insertNotNull, mappings.Count(x => insertNotNull != null && x.IsInsertNotNullChecked != insertNotNull.Value));
        AppendMappingBulkPreview(preview, "Update", bulk.IsUpdateChecked, mappings.Count(x => bulk.IsUpdateChecked != null && x.IsUpdateChecked != bulk.IsUpdateChecked.Value));
        AppendMappingBulkPreview(preview, "Update If Null", updateIfNull, mappings.Count(x => updateIfNull != null && x.IsUpdateIfNullChecked != updateIfNull.Value));
      }
      // The current order column shows "[NONE]" when nothing is selected.
      if (draft.InsertUpdateChange != null) { ModifyQueryInsertUpdateDraft insertUpdate = draft.InsertUpdateChange; if (insertUpdate.OrderColumnName != null) { string current = target.InsertAndUpdateInfo.OrderColumnSelected == null ? "[NONE]" : target.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName; preview.AppendLine("Order column: " + current + " -> " + insertUpdate.OrderColumnName); } if (insertUpdate.KeyFields != null) preview.AppendLine("Key fields: " + FormatKeyFields(target.InsertAndUpdateInfo.KeyColumnSelecteds) + " -> " + FormatKeyFields(insertUpdate.KeyFields)); }
      foreach (ModifyQueryCustomColumnDraft custom in draft.CustomColumnChanges ?? new List<ModifyQueryCustomColumnDraft>())
      {
        // Each custom column lists its sources as given, or "None", followed by the converter
        // without a code fence.
        preview.AppendLine("Add custom column: " + custom.DestinationFieldName); preview.AppendLine("Destination data type: " + ParseDataType(custom.DestinationDataType)); preview.AppendLine("Source fields: " + (custom.SourceFields == null || custom.SourceFields.Count == 0 ? "None" : string.Join(", ", custom.SourceFields))); preview.AppendLine(custom.ConverterDraft.Header); preview.AppendLine("{"); preview.AppendLine(custom.ConverterDraft.Content); preview.AppendLine("}");
      }
      preview.Append("The Query will be saved but will not be run or tested.");
      return preview.ToString();
    }
    /// <summary>
    /// Prints nothing when the flag is unstated or would change no column.
    /// </summary>
    private static void AppendMappingBulkPreview(StringBuilder preview, string label, bool? value, int changedCount)
    {
      if (value == null || changedCount == 0) return;
      preview.AppendLine(label + ": " + (value.Value ? "enable" : "disable") + " for " + changedCount + " column(s)");
    }
    private static void AppendSourceSettingsPreview(StringBuilder preview, SQLConnectionModelUI current, ModifyQuerySourceSettingsDraft change)
    {
      preview.AppendLine("Source settings (" + (ServerTypeEnum)current.ServerType + "):");
      if (change.AllowQuote != null) AppendChange(preview, "Allow quotes", current.AllowQuote, change.AllowQuote.Value);
      if (change.AutoFindColumn != null) AppendChange(preview, "Auto find column", current.AutoFindColumn, change.AutoFindColumn.Value);
      if (change.UseOleDB != null) AppendChange(preview, "Use OleDB", current.UseOleDB, change.UseOleDB.Value);
      if (change.FastRead != null) AppendChange(preview, "Fast read", current.FastRead, change.FastRead.Value);
      if (change.SortFileBy != null) AppendChange(preview, "Sort file by", GetSortFileByName(current.SortFileBy), GetSortFileByName(ParseSortFileBy(change.SortFileBy)));
      if (change.EndRowIndex != null) AppendChange(preview, "End row index", current.EndRowIndex, change.EndRowIndex.Value);
      if (change.IsFolderSync != null) AppendChange(preview, "Folder sync", current.IsFolderSync, change.IsFolderSync.Value);
      if (change.SyncFolderLevel != null) AppendChange(preview, "Folder sync level", current.SyncFolderLevel, change.SyncFolderLevel.Value);
      if (change.EqualsFileName != null) AppendChange(preview, "Must have the same filename", current.EqualsFileName, change.EqualsFileName.Value);
      if (change.EnableFilterFileName != null) AppendChange(preview, "Filter filename", current.EnableFilterFileName, change.EnableFilterFileName.Value);
      if (change.FilterName != null) AppendChange(preview, "Filename filter", current.FilterName, change.FilterName);
      if (change.LimitedData != null) AppendChange(preview, "Limit data", current.LimitedData, change.LimitedData.Value);
    }
    private static void AppendDestinationSettingsPreview(StringBuilder preview, MongoDBConnectionModelUI current, ModifyQueryDestinationSettingsDraft change)
    {
      preview.AppendLine("Destination settings (" + (ServerTypeEnum)current.ServerType + "):");
      bool excel = current.ServerType == (int)ServerTypeEnum.Excel;
      if (change.ExportLocation != null) AppendChange(preview, "Export location", GetExportLocationName(current.ExportLocation), GetExportLocationName(ParseExportLocation(change.ExportLocation)));
      if (change.RemoteAddress != null) AppendChange(preview, "Remote address", current.APIAddress, change.RemoteAddress);
      if (change.RemoteUserName != null) AppendChange(preview, "Remote username", current.FTPUserName, change.RemoteUserName);
      // The password itself is never printed, only whether one was configured and whether the
      // draft clears or changes it.
      if (change.RemotePassword != null) AppendChange(preview, "Remote password", string.IsNullOrEmpty(current.FTPPassWord) ? "[Not configured]" : "[Configured]", string.IsNullOrEmpty(change.RemotePassword) ? "[Cleared]" : "[Changed]");
      if (change.OutputFolder != null) AppendChange(preview, "Output folder", current.ConnectionString, change.OutputFolder);
      if (change.FileName != null) AppendChange(preview, "File name", current.UserName, change.FileName);
      if (change.FileExtension != null) AppendChange(preview, "File extension", current.CollectionName, change.FileExtension);
      if (change.Encoding != null) AppendChange(preview, "Encoding", GetFileEncodingName(current.FileEncoding), GetFileEncodingName(ParseFileEncoding(change.Encoding, excel)));
      if (change.Delimiter != null) AppendChange(preview, "Delimiter", GetDelimiterName(current.Delimiter), GetDelimiterName(ParseDestinationDelimiter(change.Delimiter)));
      if (change.NewLine != null) AppendChange(preview, "New line", GetNewLineName(current.ExportNewLine), GetNewLineName(ParseNewLine(change.NewLine)));
      if (change.Quotes != null) AppendChange(preview, "Quotes", current.Quotes, change.Quotes.Value);
      if (change.ExportHeader != null) AppendChange(preview, "Export header", current.ExportHeader, change.ExportHeader.Value);
      if (change.FastExport != null) AppendChange(preview, "Fast export", current.FastExport, change.FastExport.Value);
      if (change.ExcelTemplate != null) AppendChange(preview, "Excel template", current.ExcelTemplate, change.ExcelTemplate);
      if (change.Sheet != null) AppendChange(preview, "Sheet", current.DatabaseName, change.Sheet);
      if (change.StartRowIndex != null) AppendChange(preview, "Start row index", current.StartRowIndex, change.StartRowIndex.Value);
      if (change.ExportFormat != null) AppendChange(preview, "Export format", current.ExportFormat, change.ExportFormat);
    }
    /// <summary>
    /// A null side prints as empty text.
    /// </summary>
    private static void AppendChange(StringBuilder preview, string label, object current, object proposed) { preview.AppendLine(label + ": " + (current ?? "") + " -> " + (proposed ?? "")); }
    /// <summary>
    /// For stored keys, the first is AND and each later one is AND when ExData parses to 0,
    /// otherwise OR.
    /// </summary>
    private static string FormatKeyFields(IList<ComboboxItem<Guid>> keys) { if (keys == null || keys.Count == 0) return "[None]"; List<string> parts = new List<string>(); for (int index = 0; index < keys.Count; index++) parts.Add((index == 0 || SQLServer2MongoDb.Util.Util.ParseInt(keys[index].ExData, 0) == 0 ? "AND " : "OR ") + keys[index].Text); return string.Join(", ", parts); }
    /// <summary>
    /// For draft keys, only an operator of "OR" (ignoring case) gives OR, and the first key is
    /// always AND.
    /// </summary>
    private static string FormatKeyFields(IList<ModifyQueryKeyFieldDraft> keys) { return keys == null || keys.Count == 0 ? "[None]" : string.Join(", ", keys.Select((key, index) => (index == 0 || !string.Equals(key.Operator, "OR", StringComparison.OrdinalIgnoreCase) ? "AND " : "OR ") + key.FieldName)); }
    /// <summary>
    /// Falls back to the raw id when Global.LayoutViewModel is null or the id is not in
    /// MainQueries; otherwise returns "Name (id)".
    /// </summary>
    private static string ResolveRunAfterName(QueryViewModel target, Guid id) { if (id == Guid.Empty) return "[NONE]"; if (Global.LayoutViewModel == null) return id.ToString(); ComboboxItem<Guid> match = target.Query.MainQueries.FirstOrDefault(x => x.Value == id); return match == null ? id.ToString() : match.Text + " (" + id + ")"; }
    /// <summary>
    /// Each of these name helpers maps an unknown value to its default label: Always running,
    /// Disable, Name, Local, UTF-8, "," and CRLF.
    /// </summary>
    private static string GetRunAfterFailurePolicyName(short value) { switch (value) { case (short)RunAfterQueryTypeEnum.GetSyncDataError: return "Get sync data error"; case (short)RunAfterQueryTypeEnum.SyncError: return "Sync error"; case (short)RunAfterQueryTypeEnum.AllError: return "All error"; default: return "Always running"; } }
    private static string GetWriteLogModeName(short value) { switch (value) { case (short)WriteLogTypeEnum.AllLog: return "All"; case (short)WriteLogTypeEnum.ErrorLog: return "Error"; case (short)WriteLogTypeEnum.InfoAndErrorLog: return "Info + Error"; case (short)WriteLogTypeEnum.SuccessAndErrorLog: return "Success + Error"; case (short)WriteLogTypeEnum.InfoAndSuccessAndErrorLog: return "Info + Success + Error"; default: return "Disable"; } }
    private static string GetSortFileByName(int value) { if (value == (int)ProcessLogTypeEnum.CreationTime) return "Creation time"; if (value == (int)ProcessLogTypeEnum.ModifierTime) return "Modifier time"; return "Name"; }
    private static string GetExportLocationName(int value) { if (value == (int)ExportLocationTypeEnum.UploadToAPI) return "API"; if (value == (int)ExportLocationTypeEnum.SaveToFTP) return "FTP"; return "Local"; }
    private static string GetFileEncodingName(int value) { switch (value) { case (int)FileEncodingTypeEnum.UTF16: return "UTF-16"; case (int)FileEncodingTypeEnum.Unicode: return "Unicode"; case (int)FileEncodingTypeEnum.ShiftJIS: return "Shift-JIS"; case (int)FileEncodingTypeEnum.UTF8WithoutBOM: return "UTF-8 without BOM"; default: return "UTF-8"; } }
    private static string GetDelimiterName(int value) { switch (value) { case (int)DelimiterTypeEnum.Tab: return "Tab"; case (int)DelimiterTypeEnum.Semicolon: return ";"; case (int)DelimiterTypeEnum.Pipe: return "|"; default: return ","; } }
    private static string GetNewLineName(int value) { return value == (int)NewLineTypeEnum.LF ? "LF" : "CRLF"; }
    /// <summary>
    /// Binds a change set to the draft and to the exact current state it was previewed against. The
    /// material holds the Query id and name, the whole draft as JSON, and, for each supplied
    /// section, the current target values it depends on, often with the draft values after "=&gt;".
    /// A difference in any of these between preview and apply changes the hash.
    /// </summary>
    private static string Fingerprint(QueryViewModel target, ModifyQueryDraft draft)
    {
      StringBuilder material = new StringBuilder();
      material.Append(target.Query.Id).Append('|').Append(target.Query.Name);
      // Because the entire draft is serialized, editing any draft field after preview, even one
      // not listed below, changes the fingerprint.
      material.Append("|draft|").Append(Newtonsoft.Json.JsonConvert.SerializeObject(draft));
      if (draft.InformationChange != null) material.Append("|information|").Append(target.Query.Name).Append('|').Append(target.Query.RunAfterQueryId).Append('|').Append(target.Query.RunAfterQueryCase).Append('|').Append(target.Query.WriteLogIdx);
      if (draft.ScheduleChange != null) { QueryScheduleModel s = target.Query.Schedule; material.Append('|').Append(s.Enable).Append('|').Append(s.FrequencyType).Append('|').Append(s.FrequencyDailyEveryDays).Append('|').Append(s.FrequencyWeeklyDays).Append('|').Append(s.OccursFrequencyType).Append('|').Append(s.OccursOnceAt).Append('|').Append(s.OccursEveryMinute).Append('|').Append(s.OccursEveryStartingTime).Append('|').Append(s.OccursEveryEndingTime); ModifyQueryScheduleDraft change = draft.ScheduleChange; material.Append("=>").Append(change.Enable).Append('|').Append(change.FrequencyType).Append('|').Append(change.FrequencyDailyEveryDays).Append('|').Append(change.FrequencyWeeklyDays == null ? "" : string.Join(",", change.FrequencyWeeklyDays)).Append('|').Append(change.OccursFrequencyType).Append('|').Append(change.OccursOnceAt).Append('|').Append(change.OccursEveryMinute).Append('|').Append(change.OccursEveryStartingTime).Append('|').Append(change.OccursEveryEndingTime); }
      if (draft.PerformanceChange != null) { InsertAndUpdateInfomationModelUI current = target.InsertAndUpdateInfo; ModifyQueryPerformanceDraft performance = draft.PerformanceChange; material.Append("|performance|").Append(current.SyncThread).Append('|').Append(current.NumDataSave).Append('|').Append(current.EnableMemoryOptimization).Append("=>").Append(performance.SyncThread).Append('|').Append(performance.NumDataSave).Append('|').Append(performance.EnableMemoryOptimization); }
      if (draft.SourceSettingsChange != null) { SQLConnectionModelUI current = target.SQLConnectionInfo; material.Append("|sourceSettings|").Append(current.ServerType).Append('|').Append(current.AllowQuote).Append('|').Append(current.AutoFindColumn).Append('|').Append(current.UseOleDB).Append('|').Append(current.FastRead).Append('|').Append(current.SortFileBy).Append('|').Append(current.EndRowIndex).Append('|').Append(current.IsFolderSync).Append('|').Append(current.SyncFolderLevel).Append('|').Append(current.EqualsFileName).Append('|').Append(current.EnableFilterFileName).Append('|').Append(current.FilterName).Append('|').Append(current.LimitedData); }
      if (draft.DestinationSettingsChange != null) { MongoDBConnectionModelUI current = target.MongoDBConnectionInfo; material.Append("|destinationSettings|").Append(current.ServerType).Append('|').Append(current.ExportLocation).Append('|').Append(current.APIAddress).Append('|').Append(current.FTPUserName).Append('|').Append(current.FTPPassWord).Append('|').Append(current.ConnectionString).Append('|').Append(current.UserName).Append('|').Append(current.CollectionName).Append('|').Append(current.FileEncoding).Append('|').Append(current.Delimiter).Append('|').Append(current.ExportNewLine).Append('|').Append(current.Quotes).Append('|').Append(current.ExportHeader).Append('|').Append(current.FastExport).Append('|').Append(current.ExcelTemplate).Append('|').Append(current.DatabaseName).Append('|').Append(current.StartRowIndex).Append('|').Append(current.ExportFormat); }
      if (draft.SourceFilterChange != null) material.Append("|sourceFilter|").Append((ServerTypeEnum)target.SQLConnectionInfo.ServerType).Append('|').Append(NormalizeFilter(target.InsertAndUpdateInfo.CustomWhereQuery)).Append("=>").Append(draft.SourceFilterChange.CustomWhereQuery);
      // Each changed mapping contributes its current names, flags, type name and converter, so
      // edits to that field in Query Setting after preview are detected. ResolveMapping throws
      // here if a field no longer resolves.
      foreach (ModifyQueryMappingDraft change in draft.MappingChanges ?? new List<ModifyQueryMappingDraft>()) { MappingColumnInfo mapping = ResolveMapping(target, change); material.Append('|').Append(mapping.SQLColumnName).Append('|').Append(mapping.SelectedFieldItemText).Append('|').Append(mapping.IsChecked).Append('|').Append(mapping.IsInsertChecked).Append('|').Append(mapping.IsInsertNotNullChecked).Append('|').Append(mapping.IsUpdateChecked).Append('|').Append(mapping.IsUpdateIfNullChecked).Append('|').Append(mapping.SelectedFieldDataTypeName).Append('|').Append(mapping.ConverterFunction == null ? "" : mapping.ConverterFunction.Header).Append('|').Append(mapping.ConverterFunction == null ? "" : mapping.ConverterFunction.Content).Append("=>").Append(change.IsChecked).Append('|').Append(change.IsInsertChecked).Append('|').Append(change.IsInsertNotNullChecked).Append('|').Append(change.IsUpdateChecked).Append('|').Append(change.IsUpdateIfNullChecked).Append('|').Append(change.NewSourceFieldName).Append('|').Append(change.NewDestinationFieldName).Append('|').Append(change.DestinationDataType).Append('|').Append(change.ConverterDraft == null ? "" : change.ConverterDraft.FingerprintValue()); }
      // A bulk change includes the flags of every synchronized mapping, keyed by Index.
      if (draft.MappingBulkChange != null) { ModifyQueryMappingBulkDraft bulk = draft.MappingBulkChange; material.Append("|mappingBulk|").Append(bulk.Scope); foreach (MappingColumnInfo mapping in GetBulkMappings(target)) material.Append('|').Append(mapping.Index).Append('|').Append(mapping.IsInsertChecked).Append('|').Append(mapping.IsInsertNotNullChecked).Append('|').Append(mapping.IsUpdateChecked).Append('|').Append(mapping.IsUpdateIfNullChecked); material.Append("=>").Append(bulk.IsInsertChecked).Append('|').Append(GetEffectiveInsertNotNull(bulk)).Append('|').Append(bulk.IsUpdateChecked).Append('|').Append(GetEffectiveUpdateIfNull(bulk)); }
      // Only the current order and key state is added here; the draft values are already in the
      // JSON.
      if (draft.InsertUpdateChange != null) material.Append("|insertUpdate|").Append(target.InsertAndUpdateInfo.OrderColumnSelected == null ? "" : target.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName).Append('|').Append(FormatKeyFields(target.InsertAndUpdateInfo.KeyColumnSelecteds));
      foreach (ModifyQueryCustomColumnDraft custom in draft.CustomColumnChanges ?? new List<ModifyQueryCustomColumnDraft>()) material.Append("|custom=>").Append(custom.DestinationFieldName).Append('|').Append(custom.DestinationDataType).Append('|').Append(string.Join(",", custom.SourceFields ?? new List<string>())).Append('|').Append(custom.ConverterDraft == null ? "" : custom.ConverterDraft.FingerprintValue());
      // SHA-256 of the UTF-8 material, Base64-encoded: 32 bytes give a 44-character string, which
      // callers compare ordinally.
      using (SHA256 sha = SHA256.Create()) return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(material.ToString())));
    }
  }
}
