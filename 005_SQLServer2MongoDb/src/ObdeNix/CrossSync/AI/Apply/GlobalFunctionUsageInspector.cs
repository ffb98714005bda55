/*
 * Finds where open query tabs reference a global function by searching their script text for
 * "GlobalFunction." followed by each of the function's short names. It checks mapping converters,
 * per-field check-insert and check-update scripts, the query-level check-update script, the API
 * response format function and trigger scripts. Each hit becomes a readable location such as
 * "Query 'X', Trigger 'Y'", and duplicates are removed at the end. A null function or a missing
 * layout view model gives an empty list.
 */
using SQLServer2MongoDb.Base;
using SQLServer2MongoDb.Models;
using SQLServer2MongoDb.ViewModels;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace ObdeNix.CrossSync.AI.Apply
{
    public static class GlobalFunctionUsageInspector
    {
        public static List<string> Find(GlobalFunctionModel function)
        {
            var result = new List<string>();
            if (function == null || Global.LayoutViewModel == null)
                return result;

            // A null Functions list is treated as empty, which yields no references.
            foreach (var shortName in function.Functions ?? new List<string>())
            {
                // Matching is by plain substring, so the reference "GlobalFunction.Sum" is also
                // found inside "GlobalFunction.SumAll".
                var reference = "GlobalFunction." + shortName;
                foreach (var query in Global.LayoutViewModel.QueryTabs)
                {
                    // Tabs with no view model or no Query are skipped, since every location text
                    // includes the query name.
                    if (query == null || query.Query == null) continue;

                    if (query.MappingInfo != null && query.MappingInfo.MappingColumnInfos != null)
                    {
                        foreach (var mapping in query.MappingInfo.MappingColumnInfos)
                        {
                            if (mapping == null) continue;
                            // Mapping hits are labelled with the destination field text, not the
                            // source column name.
                            if (mapping.ConverterFunction != null && Contains(mapping.ConverterFunction.Content, reference))
                                result.Add("Query '" + query.Query.Name + "', Mapping field '" + mapping.SelectedFieldItemText + "'");
                        }
                    }

                    if (query.InsertAndUpdateInfo != null)
                    {
                        // A null FieldList is iterated as an empty collection.
                        foreach (var field in query.InsertAndUpdateInfo.FieldList ?? new ObservableCollection<MappingColumnInfo>())
                        {
                            if (field.CheckInsertFunction != null && Contains(field.CheckInsertFunction.Content, reference))
                                result.Add("Query '" + query.Query.Name + "', Check Insert field '" + field.SelectedFieldItemText + "'");
                            if (field.CheckUpdateFunction != null && Contains(field.CheckUpdateFunction.Content, reference))
                                result.Add("Query '" + query.Query.Name + "', Check Update field '" + field.SelectedFieldItemText + "'");
                        }
                        if (query.InsertAndUpdateInfo.CheckUpdateFunction != null && Contains(query.InsertAndUpdateInfo.CheckUpdateFunction.Content, reference))
                            result.Add("Query '" + query.Query.Name + "', Query Check Update");
                    }

                    if (query.SQLConnectionInfo != null && Contains(query.SQLConnectionInfo.FormatApiResponseDataFunction, reference))
                        result.Add("Query '" + query.Query.Name + "', Format API Response Data");

                    if (query.Query.Trigger != null && query.Query.Trigger.Triggers != null)
                    {
                        foreach (var trigger in query.Query.Trigger.Triggers)
                        {
                            if (trigger != null && trigger.TriggerCSharpScript != null && Contains(trigger.TriggerCSharpScript.Content, reference))
                                result.Add("Query '" + query.Query.Name + "', Trigger '" + trigger.TriggerName + "'");
                        }
                    }
                }
            }
            // A location that matches through two different short names appears only once;
            // first-seen order is kept.
            return result.Distinct().ToList();
        }

        /// <summary>
        /// Blank or whitespace-only content never matches, and the search is case-sensitive.
        /// </summary>
        private static bool Contains(string content, string value)
        {
            return !string.IsNullOrWhiteSpace(content) && content.IndexOf(value, StringComparison.Ordinal) >= 0;
        }
    }
}
