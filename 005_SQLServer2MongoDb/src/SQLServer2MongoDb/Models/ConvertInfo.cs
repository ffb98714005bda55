/*
 * Holds the settings for one column conversion and can be cloned, so an edited copy leaves its
 * source untouched.
 */
using SQLServer2MongoDb.Base.Enum;
using SQLServer2MongoDb.Util;
using System;
using System.Collections.Generic;

namespace SQLServer2MongoDb.Models
{
    /// <summary>
    /// A column's converter: a C# function, or a lookup in a sub query (SubQueryId) filtered by
    /// ConditionFilters and joined OneToOne / OneToMany / ManyToOne on the references columns.
    /// </summary>
    public class ConvertInfo : SimpleConvertInfo
    {
        public ConvertFieldValueTypeEnum Type { get; set; }
        public Guid SubQueryId { get; set; }
        public List<ConditionFilterInfo> ConditionFilters { get; set; }
        public bool IsVisibileConditionFilter { get; set; }
        public ReferencesTypeEnum ReferencesType { get; set; }
        /// <summary>
        /// Both references column indexes start at -1, which is outside any list index, until one
        /// is set.
        /// </summary>
        public int ReferencesColumnIndex { get; set; } = -1;
        public int ReferencesColumnIndex2 { get; set; } = -1;
        public bool UseMongoValue { get; set; }
        public bool UseForDelete { get; set; }
        public int SelectedCompareValue { get; set; }

        public ConvertInfo()
        {
        }

        /// <summary>
        /// Copies every setting after the base copy. The filter list is rebuilt, so adding or
        /// removing filters on the copy does not change the source's list, but both lists still
        /// hold the same filter objects.
        /// </summary>
        public ConvertInfo(ConvertInfo src) : base(src)
        {
            Type = src.Type;
            SubQueryId = src.SubQueryId;
            ConditionFilters = src.ConditionFilters != null ? new List<ConditionFilterInfo>(src.ConditionFilters) : null;
            IsVisibileConditionFilter = src.IsVisibileConditionFilter;
            ReferencesType = src.ReferencesType;
            ReferencesColumnIndex = src.ReferencesColumnIndex;
            ReferencesColumnIndex2 = src.ReferencesColumnIndex2;
            UseMongoValue = src.UseMongoValue;
            UseForDelete = src.UseForDelete;
            SelectedCompareValue = src.SelectedCompareValue;
        }
    }
}
