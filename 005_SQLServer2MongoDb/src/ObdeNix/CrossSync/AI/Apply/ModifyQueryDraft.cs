using System;
using System.Collections.Generic;

namespace ObdeNix.CrossSync.AI.Apply
{
    /// <summary>
    /// Holds the changes for one query: one object per change section, plus lists of mapping and
    /// custom-column changes.
    /// </summary>
    public sealed class ModifyQueryDraft
    {
        public Guid TargetQueryId { get; set; }
        public string TargetQueryName { get; set; }

        /// <summary>
        /// The constructor leaves these section properties unset, so each stays null until
        /// assigned.
        /// </summary>
        public ModifyQueryInformationDraft InformationChange { get; set; }
        public ModifyQueryScheduleDraft ScheduleChange { get; set; }
        public ModifyQueryPerformanceDraft PerformanceChange { get; set; }
        public ModifyQuerySourceSettingsDraft SourceSettingsChange { get; set; }
        public ModifyQueryDestinationSettingsDraft DestinationSettingsChange { get; set; }
        public ModifyQuerySourceFilterDraft SourceFilterChange { get; set; }
        public ModifyQueryInsertUpdateDraft InsertUpdateChange { get; set; }
        public ModifyQueryMappingBulkDraft MappingBulkChange { get; set; }

        /// <summary>
        /// Both lists start empty, not null, but their setters can still replace them.
        /// </summary>
        public List<ModifyQueryMappingDraft> MappingChanges { get; set; }
        public List<ModifyQueryCustomColumnDraft> CustomColumnChanges { get; set; }

        /// <summary>
        /// Creating both lists here lets callers add entries without a null check.
        /// </summary>
        public ModifyQueryDraft()
        {
            MappingChanges = new List<ModifyQueryMappingDraft>();
            CustomColumnChanges = new List<ModifyQueryCustomColumnDraft>();
        }
    }
}
