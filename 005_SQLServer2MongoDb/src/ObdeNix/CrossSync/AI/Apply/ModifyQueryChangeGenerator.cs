/*
 * Declares two exception types and a response container: one exception carries text naming the
 * information still needed, the other has a fixed message, and the container groups optional draft
 * changes by area beside an unsupported-reason string.
 */
using System;
using System.Collections.Generic;

namespace ObdeNix.CrossSync.AI.Apply
{
    public sealed class ModifyQueryClarificationRequiredException : InvalidOperationException
    {
        /// <summary>
        /// Holds the argument as passed, without the prefix that the base message adds.
        /// </summary>
        public string MissingInformation { get; private set; }

        /// <summary>
        /// A null argument still gives a valid message, because string concatenation treats null as
        /// empty.
        /// </summary>
        public ModifyQueryClarificationRequiredException(string missingInformation)
            : base("Additional information is required: " + missingInformation)
        {
            MissingInformation = missingInformation;
        }
    }

    public sealed class ConverterOptimizationNoChangeException : InvalidOperationException
    {
        public ConverterOptimizationNoChangeException()
            : base("The current converter has no safe code change to apply.")
        {
        }
    }

    internal sealed class ModifyQueryGenerationResponse
    {
        public ModifyQueryInformationDraft InformationChange { get; set; }
        public ModifyQueryScheduleDraft ScheduleChange { get; set; }
        public ModifyQueryPerformanceDraft PerformanceChange { get; set; }
        public ModifyQuerySourceSettingsDraft SourceSettingsChange { get; set; }
        public ModifyQueryDestinationSettingsDraft DestinationSettingsChange { get; set; }
        public ModifyQuerySourceFilterDraft SourceFilterChange { get; set; }
        public ModifyQueryInsertUpdateDraft InsertUpdateChange { get; set; }
        public ModifyQueryMappingBulkDraft MappingBulkChange { get; set; }
        /// <summary>
        /// Neither list has an initializer, so both start as null until assigned.
        /// </summary>
        public List<ModifyQueryMappingDraft> MappingChanges { get; set; }
        public List<ModifyQueryCustomColumnDraft> CustomColumnChanges { get; set; }
        public string UnsupportedReason { get; set; }
    }
}
