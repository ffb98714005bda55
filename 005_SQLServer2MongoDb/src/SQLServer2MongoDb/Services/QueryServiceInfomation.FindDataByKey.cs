/*
 * Finds the existing destination record that matches a source row, in MongoDB, SQL Server or
 * MySQL, and turns filter and column values into typed objects for queries. Each Find…ByKey method
 * follows the same order: return early for Main queries whose row has no update field, build key
 * parameters with GetFindQueryParms or a custom query with FormatCustomDestinationQuery, then run
 * the lookup. When AllowUpdateMulti is set, a lookup that matches several records stores them on
 * the row's MultiRowData. Priority columns with indexes 0 to 5 filter the candidates and indexes 6
 * and 7 order them. The MongoDB variant applies them in memory, and the SQL variants append them
 * to the WHERE and ORDER BY clauses.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Windows;
using MongoDB.Bson;
using MongoDB.Driver;
using Newtonsoft.Json;
using SQLServer2MongoDb.Base.Enum;
using SQLServer2MongoDb.Database;
using SQLServer2MongoDb.ViewModels;
using SQLServer2MongoDb.Models;
using SQLServer2MongoDb.Util;
namespace SQLServer2MongoDb.Services
{
	public partial class QueryServiceInfomation
	{
		/// <summary>
		/// Returns the destination document for a source row, or null. With several candidates and
		/// priority columns, it sorts by index-6 and index-7 columns and then returns the first
		/// document that passes the filters.
		/// </summary>
		private BsonDocument FindMongoDataByKey(QueryServiceInfomation.RowInfo sqlDataRow, MongoDbCollection dbCollection, out bool keyIsNullOrEmpty)
		{
			// Stays false unless key parameters cannot be built, so callers can tell "no usable
			// key" apart from "no match found".
			keyIsNullOrEmpty = false;
			// A Main query row without an update field needs no lookup, unless a custom key is
			// configured.
			if (_query.Query.QueryType == QueryTypeEnum.Main && !sqlDataRow.HasUpdateField && !_query.InsertAndUpdateInfo.UseCustomKey)
			{
				return null;
			}
			// With a custom key, par stays null and the lookup uses the custom query text instead.
			Dictionary<string, object> par = _query.InsertAndUpdateInfo.UseCustomKey ? null : GetFindQueryParms(sqlDataRow);
			// A null parameter set without a custom key means the row has no usable key.
			if (par == null && !_query.InsertAndUpdateInfo.UseCustomKey)
			{
				keyIsNullOrEmpty = true;
				return null;
			}
			Dictionary<string, object> param;
			// The parameters produced by FormatCustomDestinationQuery are discarded here, because
			// the MongoDB lookup takes the custom query as a string.
			string customQuery = _query.InsertAndUpdateInfo.UseCustomKey ? FormatCustomDestinationQuery(sqlDataRow, out param) : null;
			// This repeats the first check without the custom-key condition. A Main row without an
			// update field therefore returns null even with a custom key, but only after the
			// custom query has been formatted.
			if (_query.Query.QueryType == QueryTypeEnum.Main && !sqlDataRow.HasUpdateField)
			{
				return null;
			}
			// Deferred so that each branch runs the query at most once, and the single-result path
			// without a custom key can call FindOne instead.
			Func<List<BsonDocument>> findDestinations = () =>
			{
				if (customQuery == null)
				{
					return dbCollection.FindAll(par);
				}
				return dbCollection.FindAll(null, customQuery);
			};
			if (_query.InsertAndUpdateInfo.PriorityColumnSelecteds != null && _query.InsertAndUpdateInfo.PriorityColumnSelecteds.Count > 0)
			{
				List<BsonDocument> destinations = findDestinations();
				if (destinations == null)
				{
					return null;
				}
				// With exactly one candidate, no sorting or filtering is needed.
				if (destinations.Count > 1)
				{
					// MultiRowData holds the same list object that is sorted in place below, so it
					// ends up in the sorted order too.
					if (_query.InsertAndUpdateInfo.AllowUpdateMulti)
					{
						sqlDataRow.MultiRowData = destinations;
					}
					foreach (ComboboxItemMT<Guid> priorityKey in _query.InsertAndUpdateInfo.PriorityColumnSelecteds)
					{
						if (priorityKey.SelectedIndex == 6 || priorityKey.SelectedIndex == 7)
						{
							// Pairwise swap sort that puts larger values first, or smaller ones
							// for index 7. For example, [3, 9, 5] becomes [9, 3, 5] and then [9,
							// 5, 3]. Pairs with different BSON types, apart from Int32 against
							// Int64, or with the field missing, are never swapped. Each index-6
							// or index-7 column re-sorts the whole list, so the last one decides
							// the order.
							for (int i = 0; i < destinations.Count; i++)
							{
								for (int j = i + 1; j < destinations.Count; j++)
								{
									BsonDocument itemi = destinations[i];
									BsonDocument itemj = destinations[j];
									BsonValue value1, value2;
									if (itemi.TryGetValue(priorityKey.Text, out value1) && itemj.TryGetValue(priorityKey.Text, out value2))
									{
										bool swap = false;
										if (priorityKey.SelectedIndex == 7)
										{
											BsonValue temp2 = value1;
											value1 = value2;
											value2 = temp2;
										}
										if (value1.BsonType == BsonType.DateTime && value2.BsonType == BsonType.DateTime)
										{
											swap = value1.AsBsonDateTime < value2.AsBsonDateTime;
										}
										else if (value1.BsonType == BsonType.Timestamp && value2.BsonType == BsonType.Timestamp)
										{
											swap = value1.AsBsonTimestamp < value2.AsBsonTimestamp;
										}
										else if (value1.BsonType == BsonType.Int32 && value2.BsonType == BsonType.Int32)
										{
											swap = value1.AsInt32 < value2.AsInt32;
										}
										else if (value1.BsonType == BsonType.Int64 && value2.BsonType == BsonType.Int64)
										{
											swap = value1.AsInt64 < value2.AsInt64;
										}
										else if (value1.BsonType == BsonType.Int32 && value2.BsonType == BsonType.Int64)
										{
											swap = value1.AsInt32 < value2.AsInt64;
										}
										else if (value1.BsonType == BsonType.Int64 && value2.BsonType == BsonType.Int32)
										{
											swap = value1.AsInt64 < value2.AsInt32;
										}
										else if (value1.BsonType == BsonType.Double && value2.BsonType == BsonType.Double)
										{
											swap = value1.AsDouble < value2.AsDouble;
										}
										if (swap)
										{
											BsonDocument temp = itemi;
											destinations[i] = destinations[j];
											destinations[j] = temp;
										}
									}
								}
							}
						}
					}
					// Returns the first document, in sorted order, that passes every filter. A
					// filter is skipped for index 6 or 7, when ExData is null, or when the
					// document lacks the field.
					foreach (BsonDocument item in destinations)
					{
						bool result = true;
						foreach (ComboboxItemMT<Guid> priorityKey in _query.InsertAndUpdateInfo.PriorityColumnSelecteds)
						{
							BsonValue value;
							if (priorityKey.SelectedIndex != 6 && priorityKey.SelectedIndex != 7 && priorityKey.ExData != null && item.TryGetValue(priorityKey.Text, out value))
							{
								// A stored BSON null fails any filter, including the not-equal
								// filter.
								if (value.BsonType == BsonType.Null)
								{
									result = false;
								}
								else
								{
									switch (priorityKey.SelectedIndex)
									{
										case 1:
										{
											// Filters compare numbers as numbers, dates as
											// dates and other values as trimmed, lower-cased
											// text (ComparePriorityValue). Each case rejects the
											// opposite of what it keeps: 1 keeps less than, 2
											// greater than, 3 greater or equal, 4 less or equal, 5
											// not equal, and any other index keeps equal. These
											// match the SQL operators used for the same indexes.
											if (ComparePriorityValue(value, priorityKey.ExData) >= 0)
											{
												result = false;
											}
											break;
										}
										case 2:
										{
											if (ComparePriorityValue(value, priorityKey.ExData) <= 0)
											{
												result = false;
											}
											break;
										}
										case 3:
										{
											if (ComparePriorityValue(value, priorityKey.ExData) < 0)
											{
												result = false;
											}
											break;
										}
										case 4:
										{
											if (ComparePriorityValue(value, priorityKey.ExData) > 0)
											{
												result = false;
											}
											break;
										}
										// Not-equal and equal compare only as trimmed, lower-cased
										// text. A stored Int32 5 gives "5", so against a filter
										// value "5.0" it counts as different.
										case 5:
										{
											if (value.RawValue.ToString().Trim().ToLower() == priorityKey.ExData.ToString().Trim().ToLower())
											{
												result = false;
											}
											break;
										}
										default:
										{
											if (value.RawValue.ToString().Trim().ToLower() != priorityKey.ExData.ToString().Trim().ToLower())
											{
												result = false;
											}
											break;
										}
									}
								}
							}
						}
						if (result)
						{
							return item;
						}
					}
					// When no candidate passes the filters, the first sorted document is still
					// returned. The filters only choose among matches and never reject them all.
					return destinations[0];
				}
				// Reached with zero or one candidate.
				if (destinations.Count > 0)
				{
					return destinations[0];
				}
				return null;
			}
			// Without priority columns, the first match is returned. With AllowUpdateMulti, every
			// match is also kept when there are two or more.
			if (_query.InsertAndUpdateInfo.AllowUpdateMulti)
			{
				List<BsonDocument> multiDestinations = findDestinations();
				// If the list is null, the ?. comparison is false, so the method falls through to
				// return null.
				if (multiDestinations?.Count > 1)
				{
					sqlDataRow.MultiRowData = multiDestinations;
					return multiDestinations[0];
				}
				if (multiDestinations?.Count > 0)
				{
					return multiDestinations[0];
				}
				return null;
			}
			else
			{
				if (customQuery == null)
				{
					return dbCollection.FindOne(par);
				}
				// A custom query goes through FindAll, and the first document or null is taken.
				return findDestinations().FirstOrDefault<BsonDocument>();
			}
		}
		/// <summary>
		/// Finds the SQL Server destination row for a source row. It builds a parameterised WHERE
		/// from the key, appends the priority filters and ordering, and returns the first row or
		/// null.
		/// </summary>
		private DataRow FindSQLDataByKey(QueryServiceInfomation.RowInfo sqlDataRow, DestDataServer dbCollection, out bool keyIsNullOrEmpty)
		{
			keyIsNullOrEmpty = false;
			if (_query.Query.QueryType == QueryTypeEnum.Main && !sqlDataRow.HasUpdateField && !_query.InsertAndUpdateInfo.UseCustomKey)
			{
				return null;
			}
			Dictionary<string, object> par = _query.InsertAndUpdateInfo.UseCustomKey ? null : GetFindQueryParms(sqlDataRow);
			if (par == null && !_query.InsertAndUpdateInfo.UseCustomKey)
			{
				keyIsNullOrEmpty = true;
				return null;
			}
			Dictionary<string, object> dictionary = new Dictionary<string, object>();
			string text = "";
			// Each key becomes "[col] = @col". Keys with the "or__12_" prefix lose it and are
			// joined with OR, and the others are joined with AND. For example, {"or__12_A": 1,
			// "B": 2} gives " [A] = @A  AND [B] = @B ". Nothing is grouped, so SQL's rule that AND
			// binds before OR applies.
			foreach (KeyValuePair<string, object> current in par ?? new Dictionary<string, object>())
			{
				string key = current.Key;
				if (current.Key.StartsWith("or__12_"))
				{
					key = current.Key.Substring("or__12_".Length);
					if (text.Length > 0)
					{
						text += string.Format(" OR [{0}] = @{0} ", key);
					}
					else
					{
						text += string.Format(" [{0}] = @{0} ", key);
					}
				}
				else if (text.Length > 0)
				{
					text += string.Format(" AND [{0}] = @{0} ", key);
				}
				else
				{
					text += string.Format(" [{0}] = @{0} ", key);
				}
				// The parameter name is the key without its prefix. Dictionary.Add throws if two
				// keys reduce to the same name.
				dictionary.Add(key, current.Value);
			}
			if (_query.InsertAndUpdateInfo.UseCustomKey)
			{
				// A custom key replaces both the WHERE text and its parameters.
				text = FormatCustomDestinationQuery(sqlDataRow, out dictionary);
			}
			if (_query.Query.QueryType == QueryTypeEnum.Main && !sqlDataRow.HasUpdateField)
			{
				return null;
			}
			// The table name comes from CollectionName. The key condition is wrapped in
			// parentheses, so the priority conditions appended with AND apply to all of it.
			string sLTSQLQuery = string.Format("SELECT * FROM {0} WHERE ({1})", _query.MongoDBConnectionInfo.CollectionName, text);
			if (_query.InsertAndUpdateInfo.AllowUpdateMulti)
			{
				// This runs the key-only query, without priority filters, to collect every match.
				// MultiRowData is set only when more than one row matches.
				DataTable dataTable = SQLServerHelper.GetDataTable(null, dbCollection._sqlConnection, sLTSQLQuery, dictionary);
				if (dataTable?.Rows.Count > 1)
				{
					sqlDataRow.MultiRowData = dataTable;
				}
			}
			if (_query.InsertAndUpdateInfo.PriorityColumnSelecteds != null && _query.InsertAndUpdateInfo.PriorityColumnSelecteds.Count > 0)
			{
				// Each filter parameter is named "pp" plus the column, so it cannot clash with the
				// key parameters. Its value is converted by GetSQLValueByType using the mapped
				// field type. Columns with no mapping entry are skipped, and index 0 adds an
				// equality test.
				foreach (ComboboxItemMT<Guid> priorityKey in _query.InsertAndUpdateInfo.PriorityColumnSelecteds)
				{
					if (priorityKey.SelectedIndex != 6 && priorityKey.SelectedIndex != 7 && priorityKey.ExData != null)
					{
						MappingColumnInfo mappingColumnInfo = _query.MappingInfo.MappingColumnInfos.Find((MappingColumnInfo x) => x.SelectedFieldItemText == priorityKey.Text);
						if (mappingColumnInfo != null)
						{
							if (priorityKey.SelectedIndex == 0)
							{
								sLTSQLQuery += string.Format(" AND [{0}] = @{1}", priorityKey.Text, "pp" + priorityKey.Text);
								dictionary.Add("pp" + priorityKey.Text, GetSQLValueByType(mappingColumnInfo.MongoFieldDataType, priorityKey.ExData.ToString()));
							}
							else if (priorityKey.SelectedIndex == 1)
							{
								sLTSQLQuery += string.Format(" AND [{0}] < @{1}", priorityKey.Text, "pp" + priorityKey.Text);
								dictionary.Add("pp" + priorityKey.Text, GetSQLValueByType(mappingColumnInfo.MongoFieldDataType, priorityKey.ExData.ToString()));
							}
							else if (priorityKey.SelectedIndex == 2)
							{
								sLTSQLQuery += string.Format(" AND [{0}] > @{1}", priorityKey.Text, "pp" + priorityKey.Text);
								dictionary.Add("pp" + priorityKey.Text, GetSQLValueByType(mappingColumnInfo.MongoFieldDataType, priorityKey.ExData.ToString()));
							}
							else if (priorityKey.SelectedIndex == 3)
							{
								sLTSQLQuery += string.Format(" AND [{0}] >= @{1}", priorityKey.Text, "pp" + priorityKey.Text);
								dictionary.Add("pp" + priorityKey.Text, GetSQLValueByType(mappingColumnInfo.MongoFieldDataType, priorityKey.ExData.ToString()));
							}
							else if (priorityKey.SelectedIndex == 4)
							{
								sLTSQLQuery += string.Format(" AND [{0}] <= @{1}", priorityKey.Text, "pp" + priorityKey.Text);
								dictionary.Add("pp" + priorityKey.Text, GetSQLValueByType(mappingColumnInfo.MongoFieldDataType, priorityKey.ExData.ToString()));
							}
							else if (priorityKey.SelectedIndex == 5)
							{
								sLTSQLQuery += string.Format(" AND [{0}] <> @{1}", priorityKey.Text, "pp" + priorityKey.Text);
								dictionary.Add("pp" + priorityKey.Text, GetSQLValueByType(mappingColumnInfo.MongoFieldDataType, priorityKey.ExData.ToString()));
							}
						}
					}
				}
				// Index 6 adds DESC and index 7 adds ASC, in list order, so the first such column
				// is the primary sort key. For example, [A with index 6, B with index 7] gives "
				// ORDER BY [A] DESC, [B] ASC".
				string orderBy = "";
				foreach (ComboboxItemMT<Guid> current2 in _query.InsertAndUpdateInfo.PriorityColumnSelecteds)
				{
					if (current2.SelectedIndex == 6)
					{
						orderBy += string.Format((orderBy.Length > 0 ? ", " : " ORDER BY ") + "[{0}] DESC", current2.Text);
					}
					else if (current2.SelectedIndex == 7)
					{
						orderBy += string.Format((orderBy.Length > 0 ? ", " : " ORDER BY ") + "[{0}] ASC", current2.Text);
					}
				}
				sLTSQLQuery += orderBy;
			}
			// Runs the final query, with filters and ordering, and the first row is the match.
			DataTable dataTable2 = SQLServerHelper.GetDataTable(null, dbCollection._sqlConnection, sLTSQLQuery, dictionary);
			if (dataTable2 == null || dataTable2.Rows.Count == 0)
			{
				return null;
			}
			return dataTable2.Rows[0];
		}
		/// <summary>
		/// Same steps as the SQL Server lookup, but quotes identifiers with backticks and runs
		/// through MySQLHelper.
		/// </summary>
		private DataRow FindMySQLDataByKey(QueryServiceInfomation.RowInfo sqlDataRow, DestDataServer dbCollection, out bool keyIsNullOrEmpty)
		{
			keyIsNullOrEmpty = false;
			if (_query.Query.QueryType == QueryTypeEnum.Main && !sqlDataRow.HasUpdateField && !_query.InsertAndUpdateInfo.UseCustomKey)
			{
				return null;
			}
			Dictionary<string, object> par = _query.InsertAndUpdateInfo.UseCustomKey ? null : GetFindQueryParms(sqlDataRow);
			if (par == null && !_query.InsertAndUpdateInfo.UseCustomKey)
			{
				keyIsNullOrEmpty = true;
				return null;
			}
			Dictionary<string, object> dictionary = new Dictionary<string, object>();
			string text = "";
			// Key joining works as in the SQL Server variant: the "or__12_" prefix gives OR and
			// other keys give AND, with no grouping.
			foreach (KeyValuePair<string, object> current in par ?? new Dictionary<string, object>())
			{
				string key = current.Key;
				if (current.Key.StartsWith("or__12_"))
				{
					key = current.Key.Substring("or__12_".Length);
					if (text.Length > 0)
					{
						text += string.Format(" OR `{0}` = @{0} ", key);
					}
					else
					{
						text += string.Format(" `{0}` = @{0} ", key);
					}
				}
				else if (text.Length > 0)
				{
					text += string.Format(" AND `{0}` = @{0} ", key);
				}
				else
				{
					text += string.Format(" `{0}` = @{0} ", key);
				}
				dictionary.Add(key, current.Value);
			}
			if (_query.InsertAndUpdateInfo.UseCustomKey)
			{
				text = FormatCustomDestinationQuery(sqlDataRow, out dictionary);
			}
			if (_query.Query.QueryType == QueryTypeEnum.Main && !sqlDataRow.HasUpdateField)
			{
				return null;
			}
			// The table name is also quoted with backticks here.
			string sLTSQLQuery = string.Format("SELECT * FROM `{0}` WHERE ({1})", _query.MongoDBConnectionInfo.CollectionName, text);
			if (_query.InsertAndUpdateInfo.AllowUpdateMulti)
			{
				// As with SQL Server, this key-only query fills MultiRowData only when more than
				// one row matches.
				DataTable dataTable = MySQLHelper.GetDataTable(null, dbCollection._mysqlConnection, sLTSQLQuery, dictionary);
				if (dataTable?.Rows.Count > 1)
				{
					sqlDataRow.MultiRowData = dataTable;
				}
			}
			if (_query.InsertAndUpdateInfo.PriorityColumnSelecteds != null && _query.InsertAndUpdateInfo.PriorityColumnSelecteds.Count > 0)
			{
				// Filter parameters use the "pp" prefix and mapped-type conversion, as in the SQL
				// Server variant.
				foreach (ComboboxItemMT<Guid> priorityKey in _query.InsertAndUpdateInfo.PriorityColumnSelecteds)
				{
					if (priorityKey.SelectedIndex != 6 && priorityKey.SelectedIndex != 7 && priorityKey.ExData != null)
					{
						MappingColumnInfo mappingColumnInfo = _query.MappingInfo.MappingColumnInfos.Find((MappingColumnInfo x) => x.SelectedFieldItemText == priorityKey.Text);
						if (mappingColumnInfo != null)
						{
							if (priorityKey.SelectedIndex == 0)
							{
								sLTSQLQuery += string.Format(" AND `{0}` = @{1}", priorityKey.Text, "pp" + priorityKey.Text);
								dictionary.Add("pp" + priorityKey.Text, GetSQLValueByType(mappingColumnInfo.MongoFieldDataType, priorityKey.ExData.ToString()));
							}
							else if (priorityKey.SelectedIndex == 1)
							{
								sLTSQLQuery += string.Format(" AND `{0}` < @{1}", priorityKey.Text, "pp" + priorityKey.Text);
								dictionary.Add("pp" + priorityKey.Text, GetSQLValueByType(mappingColumnInfo.MongoFieldDataType, priorityKey.ExData.ToString()));
							}
							else if (priorityKey.SelectedIndex == 2)
							{
								sLTSQLQuery += string.Format(" AND `{0}` > @{1}", priorityKey.Text, "pp" + priorityKey.Text);
								dictionary.Add("pp" + priorityKey.Text, GetSQLValueByType(mappingColumnInfo.MongoFieldDataType, priorityKey.ExData.ToString()));
							}
							else if (priorityKey.SelectedIndex == 3)
							{
								sLTSQLQuery += string.Format(" AND `{0}` >= @{1}", priorityKey.Text, "pp" + priorityKey.Text);
								dictionary.Add("pp" + priorityKey.Text, GetSQLValueByType(mappingColumnInfo.MongoFieldDataType, priorityKey.ExData.ToString()));
							}
							else if (priorityKey.SelectedIndex == 4)
							{
								sLTSQLQuery += string.Format(" AND `{0}` <= @{1}", priorityKey.Text, "pp" + priorityKey.Text);
								dictionary.Add("pp" + priorityKey.Text, GetSQLValueByType(mappingColumnInfo.MongoFieldDataType, priorityKey.ExData.ToString()));
							}
							else if (priorityKey.SelectedIndex == 5)
							{
								sLTSQLQuery += string.Format(" AND `{0}` <> @{1}", priorityKey.Text, "pp" + priorityKey.Text);
								dictionary.Add("pp" + priorityKey.Text, GetSQLValueByType(mappingColumnInfo.MongoFieldDataType, priorityKey.ExData.ToString()));
							}
						}
					}
				}
				// The first index-6 or index-7 column becomes the primary sort key.
				string orderBy = "";
				foreach (ComboboxItemMT<Guid> current2 in _query.InsertAndUpdateInfo.PriorityColumnSelecteds)
				{
					if (current2.SelectedIndex == 6)
					{
						orderBy += string.Format((orderBy.Length > 0 ? ", " : " ORDER BY ") + "`{0}` DESC", current2.Text);
					}
					else if (current2.SelectedIndex == 7)
					{
						orderBy += string.Format((orderBy.Length > 0 ? ", " : " ORDER BY ") + "`{0}` ASC", current2.Text);
					}
				}
				sLTSQLQuery += orderBy;
			}
			DataTable dataTable2 = MySQLHelper.GetDataTable(null, dbCollection._mysqlConnection, sLTSQLQuery, dictionary);
			if (dataTable2 == null || dataTable2.Rows.Count == 0)
			{
				return null;
			}
			return dataTable2.Rows[0];
		}
		/// <summary>
		/// Compares a stored value with a priority filter value as the SQL filters do: numbers as
		/// numbers, dates (yyyy-MM-dd HH:mm:ss or yyyy-MM-dd, local time) as dates, anything else
		/// as trimmed, lower-cased text.
		/// </summary>
		private static int ComparePriorityValue(BsonValue value, object filterValue)
		{
			// Only the filter side is trimmed here. The stored side is trimmed in the text
			// fallback.
			string text = filterValue.ToString().Trim();
			// The numeric path needs a numeric BSON value and a filter that parses with the
			// current culture. For example, Int32 7 against "10" gives 7.0 compared with 10.0,
			// which is -1.
			if (value.IsNumeric && double.TryParse(text, out double number))
			{
				return value.ToDouble().CompareTo(number);
			}
			if (value.IsBsonDateTime && DateTime.TryParseExact(text, new[] { "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime date))
			{
				// The stored date is converted to local time before it is compared with the parsed
				// filter date. A date-only filter means midnight.
				return value.ToLocalTime().CompareTo(date);
			}
			// Text fallback, used when types do not line up. It is a culture-sensitive string
			// comparison, so "10" sorts before "9".
			return value.RawValue.ToString().Trim().ToLower().CompareTo(text.ToLower());
		}
		/// <summary>
		/// Parses a priority filter's text into the CLR type used as its SQL parameter. Parse
		/// methods throw on text they cannot read.
		/// </summary>
		private object GetSQLValueByType(FieldDataType fieldDataType, string objData)
		{
			switch (fieldDataType)
			{
				case FieldDataType.Boolean:
				{
					// "1" must match exactly, while "true" is trimmed and matched without regard
					// to case. The same holds for "0" and "false".
					if (objData == "1" || objData.ToLower().Trim() == "true")
					{
						return true;
					}
					if (objData == "0" || objData.ToLower().Trim() == "false")
					{
						return false;
					}
					// Any other text for a Boolean column throws and stops the lookup.
					throw new Exception("Priority column invalid value for boolean");
				}
				case FieldDataType.String:
				case FieldDataType.Binary:
				case FieldDataType.Decimal128:
				{
					return objData;
				}
				case FieldDataType.Int32:
				{
					return int.Parse(objData);
				}
				case FieldDataType.Int64:
				{
					return long.Parse(objData);
				}
				case FieldDataType.Double:
				{
					return double.Parse(objData);
				}
				case FieldDataType.Guid:
				{
					return Guid.Parse(objData);
				}
				case FieldDataType.Decimal:
				{
					return decimal.Parse(objData);
				}
				case FieldDataType.DateTime:
				{
					// Only the exact "yyyy-MM-dd HH:mm:ss" form is accepted. ComparePriorityValue
					// on the MongoDB path also accepts a date-only form.
					return DateTime.ParseExact(objData, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
				}
				case FieldDataType.Date:
				{
					return DateTime.ParseExact(objData, "yyyy-MM-dd", CultureInfo.InvariantCulture);
				}
				case FieldDataType.ObjectId:
				{
					return ObjectId.Parse(objData);
				}
				case FieldDataType.Auto:
				{
					// Auto leaves the type choice to JsonHelper.ConvertToNetValue.
					return JsonHelper.ConvertToNetValue(objData);
				}
				// Unlisted field types pass the text through unchanged.
				default:
				{
					return objData;
				}
			}
		}
		/// <summary>
		/// Converts a value to the CLR type named by the column's SQLColumnDataType. A null is
		/// allowed only when the destination does not list the column as not-null.
		/// </summary>
		private object GetSQLDataValueRow(object value, MappingColumnInfo columnInfo, DestDataServer destDataServer)
		{
			// Nullability comes from the destination's NotNullColumns, matched by the mapped field
			// text.
			bool isNullable = !destDataServer.NotNullColumns.Contains(columnInfo.SelectedFieldItemText);
			//if nullable column and value is null then return null
			//if not nullable column and value is null, throw
			if (value == null && !isNullable) {
				throw new Exception("Column " + columnInfo.SelectedFieldItemText + " required value");
			} else if (value == null && isNullable) {
				return null;
			}
			
			string dataType = columnInfo.SQLColumnDataType;
			switch (dataType)
			{
			case "Int32":
				// Numbers are parsed from ToString, so both 12 and "12" give 12. Parse throws on
				// text it cannot read.
				int valueInt32 = int.Parse(value.ToString());
				return isNullable ? (int?)valueInt32 : (int?)valueInt32;
			case "Int64":
				long valueInt64 = long.Parse(value.ToString());
				return isNullable ? (long?)valueInt64 : (long?)valueInt64;
			case "String":
				return value.ToString();
			case "ObjectId":
				return ObjectId.Parse(value.ToString());
			case "Decimal":
			case "Decimal128":
				return isNullable ? (decimal?)decimal.Parse(value.ToString()) : (decimal?)decimal.Parse(value.ToString());
			case "Double":
				return isNullable ? (double?)double.Parse(value.ToString()) : (double?)double.Parse(value.ToString());
			case "Binary":
				// Binary expects a byte array already. Any other type throws InvalidCastException.
				return (byte[])value;
			case "Boolean":
				return isNullable ? (bool?)bool.Parse(value.ToString()) : (bool?)bool.Parse(value.ToString());
			case "Date":
				// Parses with the current culture and drops the time of day.
				return DateTime.Parse(value.ToString()).Date;
			case "DateTime":
			case "Timestamp":
				// Timestamp is parsed as a DateTime from its text.
				return DateTime.Parse(value.ToString());
			case "Object":
				// Object values pass through without conversion.
				return value;
			case "Guid":
				return isNullable ? (Guid?)Guid.Parse(value.ToString()) : (Guid?)Guid.Parse(value.ToString());
			}
			// A type name not listed above returns the value unchanged.
			return value;
		}
	}
}
