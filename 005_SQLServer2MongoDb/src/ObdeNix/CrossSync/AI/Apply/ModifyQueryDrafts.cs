/*
 * Defines plain data carriers describing requested changes to an existing query, one class per
 * area: schedule, performance, general information, source settings, destination settings,
 * insert/update keys, single and bulk mapping edits, the source filter and custom columns. The
 * classes hold no logic beyond one constructor. Nullable value types let a draft tell an unset
 * setting apart from one set to false or 0, while string and list properties are null until
 * assigned.
 */
using SQLServer2MongoDb.Base.Enum;
using SQLServer2MongoDb.Models;
using SQLServer2MongoDb.ViewModels;
using System;
using System.Collections.Generic;

namespace ObdeNix.CrossSync.AI.Apply
{
    /// <summary>
    /// Frequency and occurrence kinds are carried as strings, and weekly days as a list of strings;
    /// FrequencyWeeklyDays stays null unless assigned.
    /// </summary>
    public sealed class ModifyQueryScheduleDraft
    {
        public bool? Enable { get; set; }
        public string FrequencyType { get; set; }
        public int? FrequencyDailyEveryDays { get; set; }
        public List<string> FrequencyWeeklyDays { get; set; }
        public string OccursFrequencyType { get; set; }
        public DateTime? OccursOnceAt { get; set; }
        public int? OccursEveryMinute { get; set; }
        public DateTime? OccursEveryStartingTime { get; set; }
        public DateTime? OccursEveryEndingTime { get; set; }
    }

    /// <summary>
    /// All three settings are nullable, so a draft can carry any subset of them.
    /// </summary>
    public sealed class ModifyQueryPerformanceDraft
    {
        public int? SyncThread { get; set; }
        public int? NumDataSave { get; set; }
        public bool? EnableMemoryOptimization { get; set; }
    }

    /// <summary>
    /// RunAfterTargetId is nullable, so an unset target is distinct from any Guid value.
    /// </summary>
    public sealed class ModifyQueryInformationDraft
    {
        public string Name { get; set; }
        public Guid? RunAfterTargetId { get; set; }
        public string RunAfterFailurePolicy { get; set; }
        public string WriteLogMode { get; set; }
    }

    /// <summary>
    /// Every member is nullable or a string, so each source setting can be supplied independently
    /// of the others.
    /// </summary>
    public sealed class ModifyQuerySourceSettingsDraft
    {
        public bool? AllowQuote { get; set; }
        public bool? AutoFindColumn { get; set; }
        public bool? UseOleDB { get; set; }
        public bool? FastRead { get; set; }
        public string SortFileBy { get; set; }
        public int? EndRowIndex { get; set; }
        public bool? IsFolderSync { get; set; }
        public int? SyncFolderLevel { get; set; }
        public bool? EqualsFileName { get; set; }
        public bool? EnableFilterFileName { get; set; }
        public string FilterName { get; set; }
        public int? LimitedData { get; set; }
    }

    /// <summary>
    /// Only StartRowIndex and the three flags are value types; the rest are strings, including the
    /// data-type-like Encoding and ExportFormat.
    /// </summary>
    public sealed class ModifyQueryDestinationSettingsDraft
    {
        public string ExportLocation { get; set; }
        public string RemoteAddress { get; set; }
        public string RemoteUserName { get; set; }
        public string RemotePassword { get; set; }
        public string OutputFolder { get; set; }
        public string FileName { get; set; }
        public string FileExtension { get; set; }
        public string Encoding { get; set; }
        public string Delimiter { get; set; }
        public string NewLine { get; set; }
        public bool? Quotes { get; set; }
        public bool? ExportHeader { get; set; }
        public bool? FastExport { get; set; }
        public string ExcelTemplate { get; set; }
        public string Sheet { get; set; }
        public int? StartRowIndex { get; set; }
        public string ExportFormat { get; set; }
    }

    /// <summary>
    /// Pairs a field name with a comparison operator, both held as strings.
    /// </summary>
    public sealed class ModifyQueryKeyFieldDraft
    {
        public string FieldName { get; set; }
        public string Operator { get; set; }
    }

    /// <summary>
    /// KeyFields has no initializer and stays null until assigned.
    /// </summary>
    public sealed class ModifyQueryInsertUpdateDraft
    {
        public string OrderColumnName { get; set; }
        public List<ModifyQueryKeyFieldDraft> KeyFields { get; set; }
    }

    /// <summary>
    /// FieldName identifies the mapping to change, and the New* names carry renames.
    /// RemoveConverter is a plain bool, so it defaults to false and, unlike the flags, cannot be
    /// left unset.
    /// </summary>
    public sealed class ModifyQueryMappingDraft
    {
        public string FieldName { get; set; }
        public string NewSourceFieldName { get; set; }
        public string NewDestinationFieldName { get; set; }
        public bool? IsChecked { get; set; }
        public bool? IsInsertChecked { get; set; }
        public bool? IsInsertNotNullChecked { get; set; }
        public bool? IsUpdateChecked { get; set; }
        public bool? IsUpdateIfNullChecked { get; set; }
        public string DestinationDataType { get; set; }
        public bool RemoveConverter { get; set; }
        public ConverterCodeDraft ConverterDraft { get; set; }
    }

    /// <summary>
    /// Carries the same four insert/update flags as the single-mapping draft, applied to a scope
    /// named by a string.
    /// </summary>
    public sealed class ModifyQueryMappingBulkDraft
    {
        public string Scope { get; set; }
        public bool? IsInsertChecked { get; set; }
        public bool? IsInsertNotNullChecked { get; set; }
        public bool? IsUpdateChecked { get; set; }
        public bool? IsUpdateIfNullChecked { get; set; }
    }

    public sealed class ModifyQuerySourceFilterDraft
    {
        public string CustomWhereQuery { get; set; }
    }

    /// <summary>
    /// Describes a destination field computed from any number of source fields through a converter.
    /// </summary>
    public sealed class ModifyQueryCustomColumnDraft
    {
        public string DestinationFieldName { get; set; }
        public string DestinationDataType { get; set; }
        public List<string> SourceFields { get; set; }
        public ConverterCodeDraft ConverterDraft { get; set; }

        /// <summary>
        /// SourceFields starts as an empty list, so a new draft has no null list there, unlike the
        /// other list properties in these drafts.
        /// </summary>
        public ModifyQueryCustomColumnDraft()
        {
            SourceFields = new List<string>();
        }
    }
}
