/*
 * Builds a new main query from a create-query draft, registers it in the application settings and
 * announces it, returning the new query's id as a string. BuildQuery resolves a source and a
 * destination adapter from the registry by the draft's types, lets each validate the draft and
 * write its own part of the query, then builds the column mappings, copies the adapters' table and
 * collection names into the mapping info, loads the insert/update column infos and selects key
 * columns last. Only CreateMainQuery touches shared state: it reads the existing query list to
 * pick a unique name, then adds the query and raises the added notification.
 */
using ObdeNix.CrossSync.AI.Apply.Adapters;
using ObdeNix.CrossSync.AI.Discovery;
using SQLServer2MongoDb.Base.Enum;
using SQLServer2MongoDb.Models;
using SQLServer2MongoDb.Settings;
using SQLServer2MongoDb.ViewModels;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ObdeNix.CrossSync.AI.Apply
{
    public sealed class CrossSyncCreateQueryMutationGateway : ICreateQueryMutationGateway
    {
        /// <summary>
        /// The name is made unique before AddNewQuery, so the check runs against the queries that
        /// already exist and cannot collide with the query being added.
        /// </summary>
        public string CreateMainQuery(CreateQueryDraft draft)
        {
            var query = BuildQuery(draft);
            // Example: with "export orders" and "export orders 2" already present, a draft named
            // "export orders" is saved as "export orders 3".
            query.Query.Name = GetUniqueQueryName(query.Query.Name);
            AppSetting.Instance.AddNewQuery(query);
            QueryViewModel.OnQueryAdded(query);
            return query.Query.Id.ToString();
        }

        public void RunQuery(string queryId)
        {
            throw new NotSupportedException("The initial AI Apply implementation does not run Queries.");
        }

        public void TestQuery(CreateQueryDraft draft)
        {
            throw new NotSupportedException("The initial AI Apply implementation does not test Queries.");
        }

        /// <summary>
        /// Does not register anything, so the built query can be inspected or discarded without
        /// touching settings. Both adapters validate before the column check, so an adapter error
        /// is reported ahead of a missing-columns error.
        /// </summary>
        internal static QueryViewModel BuildQuery(CreateQueryDraft draft)
        {
            if (draft == null) throw new ArgumentNullException(nameof(draft));
            var source = CreateQueryAdapterRegistry.ResolveSource(draft.SourceType);
            var destination = CreateQueryAdapterRegistry.ResolveDestination(draft.DestinationType);
            source.Validate(draft);
            destination.Validate(draft);
            if (draft.Columns == null || draft.Columns.Count == 0)
                throw new InvalidOperationException("No source columns were discovered.");

            var query = new QueryViewModel();
            // A blank name falls back to the source file name without its extension:
            // SourceFilePath "data/orders.csv" gives "export orders".
            query.Query.Name = string.IsNullOrWhiteSpace(draft.QueryName) ? "export " + Path.GetFileNameWithoutExtension(draft.SourceFilePath) : draft.QueryName;
            query.Query.QueryType = SQLServer2MongoDb.Base.Enum.QueryTypeEnum.Main;
            // New queries are created with their schedule switched off.
            query.Query.Schedule.Enable = false;
            source.Write(query, draft);
            destination.Write(query, draft);
            BuildMappings(query, draft);
            // These two copies must follow the adapter Write calls, because the table and
            // collection names are read from what the adapters just wrote.
            query.MappingInfo.SQLTableName = query.SQLConnectionInfo.TableName;
            query.MappingInfo.MongoCollectionName = query.MongoDBConnectionInfo.CollectionName;
            query.InsertAndUpdateInfo.LoadMappingColumnInfos();
            // Key selection runs after LoadMappingColumnInfos, since it reads KeyColumns and
            // KeyColumnComboboxs from InsertAndUpdateInfo.
            SelectKeyColumns(query, draft);
            return query;
        }

        /// <summary>
        /// With no combo boxes or no key columns it returns without selecting anything and without
        /// error. Blank KeyFields selects the first key column in the first combo box; otherwise
        /// each named field fills the next combo box in order.
        /// </summary>
        private static void SelectKeyColumns(QueryViewModel query, CreateQueryDraft draft)
        {
            if (query.InsertAndUpdateInfo.KeyColumnComboboxs.Count == 0 || query.InsertAndUpdateInfo.KeyColumns.Count == 0)
                return;
            if (string.IsNullOrWhiteSpace(draft.KeyFields))
            {
                query.InsertAndUpdateInfo.KeyColumnComboboxs[0].SelectedItem = query.InsertAndUpdateInfo.KeyColumns[0];
                query.InsertAndUpdateInfo.KeyColumnComboboxs[0].SelectedIndex = 0;
                return;
            }

            // RemoveEmptyEntries drops only truly empty pieces: "id, ,code" still yields " ",
            // which trims to empty and is skipped below without using up a combo box.
            var requested = draft.KeyFields.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            int index = 0;
            foreach (var fieldName in requested)
            {
                var name = fieldName.Trim();
                if (name.Length == 0) continue;
                // Example: three names against two combo boxes throws when the third name is
                // reached, after the first two have already been assigned.
                if (index >= query.InsertAndUpdateInfo.KeyColumnComboboxs.Count)
                    throw new InvalidOperationException("More key fields were requested than the destination supports.");

                MappingColumnInfo match = null;
                foreach (var mapping in query.InsertAndUpdateInfo.KeyColumns)
                {
                    // Only checked mappings qualify, matched case-insensitively on the destination
                    // field text, so "ID" selects a mapping whose text is "Id"; the first match
                    // wins.
                    if (mapping != null && mapping.IsChecked && string.Equals(mapping.SelectedFieldItemText, name, StringComparison.OrdinalIgnoreCase))
                    {
                        match = mapping;
                        break;
                    }
                }
                if (match == null)
                    throw new InvalidOperationException("The key field '" + name + "' is not one of the mapped columns.");

                query.InsertAndUpdateInfo.KeyColumnComboboxs[index].SelectedItem = match;
                query.InsertAndUpdateInfo.KeyColumnComboboxs[index].SelectedIndex = 0;
                index++;
            }
            // Reached when every entry was blank, such as " , ", which leaves nothing selected.
            if (index == 0)
                throw new InvalidOperationException("No usable key field was supplied.");
        }

        /// <summary>
        /// Destination fields come from the draft with null and blank-named entries dropped;
        /// without any, each source column becomes a String field of the same name.
        /// </summary>
        private static void BuildMappings(QueryViewModel query, CreateQueryDraft draft)
        {
            var destinationFields = draft.DestinationFields != null && draft.DestinationFields.Count > 0
                ? draft.DestinationFields
                    .Where(x => x != null && !string.IsNullOrWhiteSpace(x.Name))
                    .Select(x => new MongoDBFieldInfo { MongoFieldName = x.Name, MongoFieldDataType = x.DataType })
                    .ToList()
                : draft.Columns.Select(x => new MongoDBFieldInfo { MongoFieldName = x, MongoFieldDataType = SQLServer2MongoDb.Base.Enum.FieldDataType.String }).ToList();
            query.MappingInfo.MongoDbCollectionFields = destinationFields;
            query.MappingInfo.MappingColumnInfos = new List<MappingColumnInfo>();
            int dataIndex = 1;
            int matchedCount = 0;
            foreach (var name in draft.Columns)
            {
                // Index and DataIndex are both 1-based and follow draft.Columns order; the SQL
                // side is always typed "string", with the type left changeable and nullable.
                var mapping = new MappingColumnInfo(destinationFields, query.MappingInfo, null);
                // PreventRaiseEvent stays true while the mapping's properties are filled in and is
                // cleared before the mapping is added to the list.
                mapping.PreventRaiseEvent = true;
                mapping.Index = dataIndex;
                mapping.DataIndex = dataIndex;
                mapping.SQLColumnName = name;
                mapping.SQLColumnDataType = "string";
                mapping.AllowChangeSQLDataType = true;
                mapping.SQLDataTypeIsNullable = true;
                // Source columns match destination fields by case-insensitive name; only matched
                // columns are checked and given a field and data type.
                var matchedField = mapping.MongoDbCollectionFields.FirstOrDefault(x => string.Equals(x.MongoFieldName, name, StringComparison.OrdinalIgnoreCase));
                if (matchedField != null)
                {
                    mapping.SelectedFieldItem = matchedField;
                    mapping.SelectedFieldItemText = matchedField.MongoFieldName;
                    mapping.SelectedFieldDataTypeItem = ResolveFieldDataType(mapping, matchedField.MongoFieldDataType);
                    mapping.IsChecked = true;
                    matchedCount++;
                }
                else
                {
                    mapping.IsChecked = false;
                }
                mapping.PreventRaiseEvent = false;
                query.MappingInfo.MappingColumnInfos.Add(mapping);
                dataIndex++;
            }
            // With the fallback field list every column matches its own name, so this can only
            // fire when the draft supplies DestinationFields and none of them share a name with a
            // source column.
            if (draft.Columns.Count > 0 && matchedCount == 0)
                throw new InvalidOperationException("None of the source columns exist in the destination, so the Query would copy nothing. Check that the destination object is the one you meant.");
            // Converters are attached only after all mappings exist, since each draft is looked up
            // by source column name.
            ApplyConverterDrafts(query.MappingInfo.MappingColumnInfos, draft.ConverterDrafts);
        }

        /// <summary>
        /// Prefers the entry with the exact data type and otherwise falls back to String; First
        /// throws if the list has no String entry either.
        /// </summary>
        private static SQLServer2MongoDb.Models.MongoDBFieldInfo ResolveFieldDataType(MappingColumnInfo mapping, FieldDataType dataType)
        {
            var exact = mapping.MongoDbFieldDataTypes.FirstOrDefault(x => x.MongoFieldDataType == dataType);
            return exact ?? mapping.MongoDbFieldDataTypes.First(x => x.MongoFieldDataType == FieldDataType.String);
        }

        /// <summary>
        /// A null draft list applies nothing. Lookup is by SQL column name, case-insensitive; a
        /// second draft for the same column replaces the first one's converter.
        /// </summary>
        private static void ApplyConverterDrafts(IList<MappingColumnInfo> mappings, IEnumerable<ConverterCodeDraft> converterDrafts)
        {
            foreach (var draft in converterDrafts ?? Enumerable.Empty<ConverterCodeDraft>())
            {
                var mapping = mappings.FirstOrDefault(x => string.Equals(x.SQLColumnName, draft.FieldName, StringComparison.OrdinalIgnoreCase));
                if (mapping == null)
                    throw new InvalidOperationException("The converter target field no longer exists: " + draft.FieldName);
                // Each converter is validated just before it is assigned, so a bad draft throws
                // after the earlier drafts in the list have already been applied.
                ConverterCodeGenerationService.Validate(draft);
                mapping.ConverterFunction = new SQLServer2MongoDb.Models.ConvertInfo
                {
                    Header = draft.Header,
                    Content = draft.Content,
                    Type = SQLServer2MongoDb.Base.Enum.ConvertFieldValueTypeEnum.Function,
                    ReferencesType = SQLServer2MongoDb.Base.Enum.ReferencesTypeEnum.OneToOne
                };
            }
        }

        /// <summary>
        /// The suffix starts at 2 and the comparison ignores case, so "Export" collides with
        /// "export". Entries with a null Query are skipped.
        /// </summary>
        private static string GetUniqueQueryName(string requested)
        {
            var name = requested;
            int suffix = 2;
            while (AppSetting.Instance.QuerySetting.QueryList.Any(x => x.Query != null && string.Equals(x.Query.Name, name, StringComparison.OrdinalIgnoreCase)))
            {
                name = requested + " " + suffix;
                suffix++;
            }
            return name;
        }
    }
}
