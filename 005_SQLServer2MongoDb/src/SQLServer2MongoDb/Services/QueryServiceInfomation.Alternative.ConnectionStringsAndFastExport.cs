/*
 * Helpers that the sync run calls around reading source data: they build source and destination
 * connection strings, fill ExtParam for scripts, check an update through a C# script, and report
 * errors to triggers. The shared _triggerData object is created on demand by whichever helper
 * needs it first. It collects keys such as the connection strings, errorMsg and errorLocation, and
 * is then passed to the trigger calls. The MongoDB fast export turns the saved last order value
 * and any custom query into a find filter. It then runs mongoexport into a CSV file and leaves
 * that file's path in _fastExportFilePath instead of returning rows.
 */
using SQLServer2MongoDb.Database;
using static SQLServer2MongoDb.Util.CSharpScriptEngine;
using SQLServer2MongoDb.ViewModels;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Windows;
using Newtonsoft.Json;
using SQLServer2MongoDb.Util;
using Newtonsoft.Json.Linq;
using System.Net.Security;
using SQLServer2MongoDb.Services;
using System.Windows.Controls;
using ICSharpCode.AvalonEdit.Folding;
using SQLServer2MongoDb.Models;
using System.Net;
using MongoDB.Bson;

namespace SQLServer2MongoDb.Services
{
	public partial class QueryServiceInfomation
	{
		#region Handlers Methods
		/// <summary>
		/// Builds a destination-shaped dictionary from the checked columns, keyed by target field
		/// name, and returns the boolean from the configured check-update script. The source row
		/// data is created first if missing, so the script always receives it.
		/// </summary>
		private bool IsValidUpdate(RowInfo sqlDataRow)
		{
			if (sqlDataRow.SQLServerRowData == null)
				sqlDataRow.InitSQLServerRowData();

			Dictionary<string, object> destData = new Dictionary<string, object>();
			foreach (var cData in sqlDataRow.ColumnDatas)
			{
				if (cData.D.IsChecked)
				{
					// Passes the new Mongo value unless it is null or the column is custom; in
					// those cases the previously stored value is passed. Two checked columns with
					// the same target name make Add throw.
					destData.Add(cData.D.SelectedFieldItemText, cData.MongoDataValue != null && !cData.D.IsCustomColumn ? cData.MongoDataValue : cData.OldMongoDataValue);
				}
			}

			// The Mongo handle is the local collection if there is one, otherwise the destination
			// server's source connection, and null when neither exists.
			return CSharpScriptEngine.ExcuteInValidFun((_mongoDbCollection != null ? _mongoDbCollection : _destDataServer != null ? _destDataServer._srcMongoDbConnection : null), _extParam, _query, _query.InsertAndUpdateInfo.CheckUpdateFunction, sqlDataRow.SQLServerRowData, destData, this);
		}

		/// <summary>
		/// Returns true as soon as any checked mapping column takes part in insert or update.
		/// Unchecked columns are ignored even if they carry those flags.
		/// </summary>
		private bool IsHasInsertAndUpdateColumn()
		{
			foreach (var info in _query.MappingInfo.MappingColumnInfos)
			{
				if (info.IsChecked)
				{
					if (info.IsInsertChecked || info.IsUpdateChecked)
						return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Stores the destination connection string under dstConnectionString for triggers. For
		/// server types not listed here nothing is written and _triggerData is not created. An
		/// existing key keeps its first value, so later calls in the same run do not replace it.
		/// </summary>
		private void GetDestConnectionString()
		{
			string connectionString = null;
			switch (_query.MongoDBConnectionInfo.ServerType)
			{
				case ConnectionInfo.SERVER_TYPE.MONGODB:
					connectionString = MongoDbHelper.GetMongoConnectionString(_query.MongoDBConnectionInfo);
					break;

				case ConnectionInfo.SERVER_TYPE.SQLSERVER:
					connectionString = SQLServerHelper.GetSqlConnectionString(_query.MongoDBConnectionInfo);
					break;

				case ConnectionInfo.SERVER_TYPE.MYSQL_SERVER:
					connectionString = MySQLHelper.GetSqlConnectionString(_query.MongoDBConnectionInfo);
					break;
			}

			if (connectionString == null)
				return;

			if (_triggerData == null) _triggerData = new ObdeNix.CrossSync.Models.ExecTriggerData();
			if (_triggerData.ResponseDatas == null) _triggerData.ResponseDatas = new Dictionary<string, object>();

			if (!_triggerData.ResponseDatas.ContainsKey("dstConnectionString"))
			{
				_triggerData.ResponseDatas.Add("dstConnectionString", connectionString);
			}
		}

		/// <summary>
		/// Stores the source connection string under srcConnectionString in the same
		/// first-value-wins way as the destination.
		/// </summary>
		private void GetSrcConnectionString()
		{
			string connectionString = null;
			if (_query.SQLConnectionInfo.ServerType == ConnectionInfo.SERVER_TYPE.SQLSERVER)
			{
				connectionString = SQLServerHelper.GetSqlConnectionString(_query.SQLConnectionInfo);
			}
			else if (_query.SQLConnectionInfo.ServerType == ConnectionInfo.SERVER_TYPE.MYSQL_SERVER)
			{
				connectionString = MySQLHelper.GetSqlConnectionString(_query.SQLConnectionInfo);
			}
			else if (_query.SQLConnectionInfo.ServerType == ConnectionInfo.SERVER_TYPE.ORACLE)
			{
				connectionString = OracleServerHelper.GetConnectionString(_query.SQLConnectionInfo);
			}
			else if (_query.SQLConnectionInfo.ServerType == ConnectionInfo.SERVER_TYPE.MONGODB)
			{
				connectionString = MongoDbHelper.GetMongoConnectionString(_query.SQLConnectionInfo);
			}
			else if (_query.SQLConnectionInfo.ServerType == ConnectionInfo.SERVER_TYPE.RESTFUL_API)
			{
				// RESTful sources have no connection string. Their formatted server name goes into
				// _triggerData.Url instead, and a formatting error is swallowed, so the URL stays
				// unset.
				if (_triggerData == null) _triggerData = new ObdeNix.CrossSync.Models.ExecTriggerData();
				try
				{
					_triggerData.Url = (_query.SQLConnectionInfo.GetFormatOrderValue(_query, _query.SQLConnectionInfo.ServerName, true));
				}
				catch
				{

				}
			}

			// RESTful and file sources reach this point with no string and write nothing to
			// ResponseDatas.
			if (connectionString == null)
				return;

			if (_triggerData == null) _triggerData = new ObdeNix.CrossSync.Models.ExecTriggerData();
			if (_triggerData.ResponseDatas == null) _triggerData.ResponseDatas = new Dictionary<string, object>();

			if (!_triggerData.ResponseDatas.ContainsKey("srcConnectionString"))
			{
				_triggerData.ResponseDatas.Add("srcConnectionString", connectionString);
			}
		}

		/// <summary>
		/// Fills ExtParam with the source and destination connection strings that scripts receive.
		/// Database and API values are set only while still null, so the first value computed stays
		/// for the rest of the run. File sources always take the current _syncingFilePath.
		/// </summary>
		private void UpdateExtParam(ObdeNix.CrossSync.Models.CustomQueryFilter customFilter)
		{
			if (_extParam == null)
				_extParam = new ExtParam();

			switch (_query.SQLConnectionInfo.ServerType)
			{
				case ConnectionInfo.SERVER_TYPE.SQLSERVER:
					if (_extParam.SrcConnection == null)
					{
						_extParam.SrcConnection = SQLServerHelper.GetSqlConnectionString(_query.SQLConnectionInfo);
					}

					break;

				case ConnectionInfo.SERVER_TYPE.MYSQL_SERVER:
					if (_extParam.SrcConnection == null)
					{
						_extParam.SrcConnection = MySQLHelper.GetSqlConnectionString(_query.SQLConnectionInfo);
					}

					break;

				case ConnectionInfo.SERVER_TYPE.ORACLE:
					if (_extParam.SrcConnection == null)
					{
						_extParam.SrcConnection = OracleServerHelper.GetConnectionString(_query.SQLConnectionInfo);
					}

					break;

				case ConnectionInfo.SERVER_TYPE.MONGODB:
					if (_extParam.SrcConnection == null)
					{
						_extParam.SrcConnection = MongoDbHelper.GetMongoConnectionString(_query.SQLConnectionInfo);
					}

					break;

				case ConnectionInfo.SERVER_TYPE.RESTFUL_API:
					if (_extParam.SrcConnection == null)
					{
						// An API source uses the filter's custom query first, then the filter's
						// API URL, then the formatted server name.
						_extParam.SrcConnection = customFilter != null && !string.IsNullOrWhiteSpace(customFilter.CustomQuery) ? customFilter.CustomQuery : customFilter != null && !string.IsNullOrWhiteSpace(customFilter.ApiUrl) ? customFilter.ApiUrl : _query.SQLConnectionInfo.GetFormatOrderValue(_query, _query.SQLConnectionInfo.ServerName, true);
					}

					break;

				case ConnectionInfo.SERVER_TYPE.CSV:
				case ConnectionInfo.SERVER_TYPE.EXCEL:
				case ConnectionInfo.SERVER_TYPE.JSON:
					_extParam.SrcConnection = _syncingFilePath;
					break;
			}
			switch (_query.MongoDBConnectionInfo.ServerType)
			{
				case ConnectionInfo.SERVER_TYPE.SQLSERVER:
					if (_extParam.DestConnection == null)
					{
						_extParam.DestConnection = SQLServerHelper.GetSqlConnectionString(_query.MongoDBConnectionInfo);
					}

					break;

				case ConnectionInfo.SERVER_TYPE.MYSQL_SERVER:
					if (_extParam.DestConnection == null)
					{
						_extParam.DestConnection = MySQLHelper.GetSqlConnectionString(_query.MongoDBConnectionInfo);
					}

					break;

				case ConnectionInfo.SERVER_TYPE.MONGODB:
					if (_extParam.DestConnection == null)
					{
						_extParam.DestConnection = MongoDbHelper.GetMongoConnectionString(_query.MongoDBConnectionInfo);
					}

					break;

				case ConnectionInfo.SERVER_TYPE.CSV:
				case ConnectionInfo.SERVER_TYPE.EXCEL:
				case ConnectionInfo.SERVER_TYPE.JSON:
					// A file destination takes the export path only when a destination server
					// exists; otherwise DestConnection stays null.
					if (_extParam.DestConnection == null && _destDataServer != null)
					{
						_extParam.DestConnection = _destDataServer.ExportFilePath;
					}
					break;

				case ConnectionInfo.SERVER_TYPE.RESTFUL_API:
					if (_extParam.DestConnection == null)
					{
						_extParam.DestConnection = _query.MongoDBConnectionInfo.ConnectionString;
						if (_extParam.DestConnection != null && _extParam.DestConnection.Contains("[now]"))
						{
							// [now] becomes the current UTC time in round-trip ("o") format. This
							// happens once, when the value is first set, and is not refreshed on
							// later calls.
							_extParam.DestConnection = _extParam.DestConnection.Replace("[now]", DateTime.Now.ToUniversalTime().ToString("o"));
						}
					}

					break;
			}
		}

		/// <summary>
		/// Does nothing unless a catch-all error trigger is configured. It writes the inner
		/// exception's message when there is one, otherwise the outer message. It overwrites
		/// errorMsg and errorLocation so the trigger sees the latest failure, then runs the error
		/// trigger with the optional row.
		/// </summary>
		public void HandleTriggerCatchErr(Exception ex, string location, RowInfo rowInfo = null)
		{
			if (!_hasTriggerCatchAllErr) return;

			if (_triggerData == null) _triggerData = new ObdeNix.CrossSync.Models.ExecTriggerData();
			if (_triggerData.ResponseDatas == null)
				_triggerData.ResponseDatas = new Dictionary<string, object>();
			if (_triggerData.ResponseDatas.ContainsKey("errorMsg"))
			{
				_triggerData.ResponseDatas["errorMsg"] = ex.InnerException != null ? ex.InnerException.Message : ex.Message;
			}
			else
			{
				_triggerData.ResponseDatas.Add("errorMsg", ex.InnerException != null ? ex.InnerException.Message : ex.Message);
			}

			if (_triggerData.ResponseDatas.ContainsKey("errorLocation"))
			{
				_triggerData.ResponseDatas["errorLocation"] = location;
			}
			else
			{
				_triggerData.ResponseDatas.Add("errorLocation", location);
			}

			_query.Query.Trigger.ExecuteWhenError(_query, this, _triggerData, rowInfo);
		}

		/// <summary>
		/// Works like the catch-all handler, but it is gated on the data-error flag and runs the
		/// data-error trigger.
		/// </summary>
		public void HandleTriggerCatchDataErr(Exception ex, string location, RowInfo rowInfo = null)
		{
			if (!_hasTriggerCatchDataErr) return;

			if (_triggerData == null) _triggerData = new ObdeNix.CrossSync.Models.ExecTriggerData();
			if (_triggerData.ResponseDatas == null)
				_triggerData.ResponseDatas = new Dictionary<string, object>();

			if (_triggerData.ResponseDatas.ContainsKey("errorMsg"))
			{
				_triggerData.ResponseDatas["errorMsg"] = ex.InnerException != null ? ex.InnerException.Message : ex.Message;
			}
			else
			{
				_triggerData.ResponseDatas.Add("errorMsg", ex.InnerException != null ? ex.InnerException.Message : ex.Message);
			}

			if (_triggerData.ResponseDatas.ContainsKey("errorLocation"))
			{
				_triggerData.ResponseDatas["errorLocation"] = location;
			}
			else
			{
				_triggerData.ResponseDatas.Add("errorLocation", location);
			}

			_query.Query.Trigger.ExecuteWhenDataError(_query, this, _triggerData, rowInfo);
		}

		/// <summary>
		/// Adds a true flag for an error category. It writes only into an existing ResponseDatas
		/// and never creates _triggerData. If nothing has created that dictionary yet, the flag is
		/// dropped, and a key that is already present is left as it is.
		/// </summary>
		private void SetErrorKeyToTriggerData(string key)
		{
			if (_triggerData == null || _triggerData.ResponseDatas == null)
				return;

			if (!_triggerData.ResponseDatas.ContainsKey(key))
			{
				_triggerData.ResponseDatas.Add(key, true);
			}
		}
		#endregion
		#region Handle Fast Export
		/// <summary>
		/// Sends MongoDB sources to the MongoDB exporter and Oracle sources to the Oracle exporter.
		/// The result is the file path in _fastExportFilePath, so this method always returns null,
		/// and other source types export nothing.
		/// </summary>
		private List<RowInfo> FastExport(ObdeNix.CrossSync.Models.CustomQueryFilter customQueryFilter)
		{
			if (_query.SQLConnectionInfo.ServerType == ConnectionInfo.SERVER_TYPE.MONGODB)
			{
				FastExportMongoDB(customQueryFilter);
			}
			else if (_query.SQLConnectionInfo.ServerType == ConnectionInfo.SERVER_TYPE.ORACLE)
			{
				FastExportOracle(customQueryFilter);
			}

			return null;
		}

		private void FastExportMongoDB(ObdeNix.CrossSync.Models.CustomQueryFilter customFilter)
		{
			// On the first run the start value is stored as the last order value, so the filter
			// has a lower bound.
			if (!_query.InsertAndUpdateInfo.IsNoneOrderColumn && _query.LastOrderValue == null)
			{
				_query.LastOrderValue = _query.InsertAndUpdateInfo.GetStartOrderValue();
			}
			// An incremental export cannot be built without an order column. The run is marked
			// failed and reported to at most one trigger, with the catch-all trigger taking
			// priority.
			if (!_query.InsertAndUpdateInfo.IsNoneOrderColumn && _query.InsertAndUpdateInfo.OrderColumnSelected == null)
			{
				_getSyncDataFailed = true;
				_query.AddLog(LogItem.Error("Order column is null"));
				SetErrorKeyToTriggerData("ErrorGetData");
				if (_hasTriggerCatchAllErr)
				{
					HandleTriggerCatchErr(new Exception("Order column is null"), "GET_SYNC_DATA");
				}
				else if (_hasTriggerCatchDataErr)
				{
					HandleTriggerCatchDataErr(new Exception("Order column is null"), "GET_SYNC_DATA");
				}
				return;
			}
			try
			{
				GetCustomOrderColumn();

				GetSelectColumn();

				#region query
				string orderColumnName = null;
				string query = "";
				string orderValue = null;
				// Builds a single "field: {op: value}" fragment without outer braces, plus the
				// order value used for a placeholder. Operator index 1 gives $gte, 0 gives $gt,
				// and any other value gives $eq. For example, column id, last value 250 and index
				// 0 give id: {$gt: 250}.
				if (!_query.InsertAndUpdateInfo.IsNoneOrderColumn)
				{
					if (_query.InsertAndUpdateInfo.OrderColumnSelected.IsStringColumn)
					{
						if (_query.InsertAndUpdateInfo.OrderColumnSelected.IsMongoIntegerField)
						{
							// The value is parsed to an int so it is written unquoted as a number.
							var v = Util.Util.ParseInt(_query.LastOrderValue.ToString());
							if (_query.InsertAndUpdateInfo.AutoAddToQuery)
							{
								if (_query.InsertAndUpdateInfo.OrderOperatorSelectedIndex == 1)
								{
									query = string.Format("{0}: {{$gte: {1}}}", _query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName, v);
								}
								else if (_query.InsertAndUpdateInfo.OrderOperatorSelectedIndex == 0)
								{
									query = string.Format("{0}: {{$gt: {1}}}", _query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName, v);
								}
								else
								{
									query = string.Format("{0}: {{$eq: {1}}}", _query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName, v);
								}
							}

							orderColumnName = _query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName;
							orderValue = v.ToString();
						}
						else
						{
							if ((_query.LastOrderValue).GetType() == typeof(DateTime))
							{
								// IsCurrentDate replaces the stored date with today's midnight.
								// Either way the value is converted to UTC and written as new
								// Date('...') in round-trip format.
								var ut = !_query.InsertAndUpdateInfo.IsCurrentDate ? ((DateTime)_query.LastOrderValue).ToUniversalTime() : DateTime.Now.Date.ToUniversalTime();

								if (_query.InsertAndUpdateInfo.AutoAddToQuery)
								{
									if (_query.InsertAndUpdateInfo.OrderOperatorSelectedIndex == 1)
									{
										query = string.Format("{0}: {{$gte: new Date('{1}')}}", _query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName, ut.ToString("o"));
									}
									else if (_query.InsertAndUpdateInfo.OrderOperatorSelectedIndex == 0)
									{
										query = string.Format("{0}: {{$gt: new Date('{1}')}}", _query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName, ut.ToString("o"));
									}
									else
									{
										query = string.Format("{0}: {{$eq: new Date('{1}')}}", _query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName, ut.ToString("o"));
									}
								}
								orderValue = ut.ToString("o");
							}
							else
							{
								// Any other value is matched only by quoted equality, whatever the
								// operator index.
								var v = _query.LastOrderValue;

								if (_query.InsertAndUpdateInfo.AutoAddToQuery)
								{
									query = string.Format("{0}: {{$eq: '{1}'}}", _query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName, v);
								}
								orderValue = v.ToString();
							}

							orderColumnName = _query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName;
						}
					}
					else
					{
						if ((_query.LastOrderValue).GetType() == typeof(DateTime))
						{
							// For non-string columns, IsOrderByStartDay truncates the stored date
							// to midnight before converting, so the filter starts at the beginning
							// of that day.
							var ut = !_query.InsertAndUpdateInfo.IsCurrentDate ? (!_query.InsertAndUpdateInfo.IsOrderByStartDay ? ((DateTime)_query.LastOrderValue) : ((DateTime)_query.LastOrderValue).Date).ToUniversalTime() : DateTime.Now.Date.ToUniversalTime();
							if (_query.InsertAndUpdateInfo.AutoAddToQuery)
							{
								if (_query.InsertAndUpdateInfo.OrderOperatorSelectedIndex == 1)
								{
									query = string.Format("{0}: {{$gte: new Date('{1}')}}", _query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName, ut.ToString("o"));
								}
								else if (_query.InsertAndUpdateInfo.OrderOperatorSelectedIndex == 0)
								{
									query = string.Format("{0}: {{$gt: new Date('{1}')}}", _query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName, ut.ToString("o"));
								}
								else
								{
									query = string.Format("{0}: {{$eq: new Date('{1}')}}", _query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName, ut.ToString("o"));
								}
							}
							orderColumnName = _query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName;
							orderValue = ut.ToString("o");
						}
						else
						{
							// Non-date values are read as invariant decimals. If parsing fails,
							// neither a fragment nor an order value is produced, and the export
							// runs without the order filter.
							if (decimal.TryParse(Convert.ToString(_query.LastOrderValue, System.Globalization.CultureInfo.InvariantCulture), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out decimal oNumber))
							{
								string oValue = oNumber.ToString(System.Globalization.CultureInfo.InvariantCulture);
								if (_query.InsertAndUpdateInfo.AutoAddToQuery)
								{
									if (_query.InsertAndUpdateInfo.OrderOperatorSelectedIndex == 1)
									{
										query = string.Format("{0}: {{$gte: {1}}}", _query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName, oValue);
									}
									else if (_query.InsertAndUpdateInfo.OrderOperatorSelectedIndex == 0)
									{
										query = string.Format("{0}: {{$gt: {1}}}", _query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName, oValue);
									}
									else
									{
										query = string.Format("{0}: {{$eq: {1}}}", _query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName, oValue);
									}
								}
								orderColumnName = _query.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName;
								orderValue = oValue.ToString();
							}
						}
					}
				}
				if (orderColumnName != null && !_query.InsertAndUpdateInfo.AutoAddToQuery)
				{
					orderColumnName = null;
				}
				// With auto-add off, the built fragment is replaced by the placeholder, so only a
				// custom query that contains [orderValue] receives the order value. If there is no
				// custom query, the filter ends up empty.
				if (!_query.InsertAndUpdateInfo.AutoAddToQuery && orderValue != null)
				{
					query = "[orderValue]";
				}

				var temp = _query.InsertAndUpdateInfo.CustomWhereQuery;
				// A non-blank custom query from the filter takes the place of the saved custom
				// where query.
				if (customFilter != null && !string.IsNullOrWhiteSpace(customFilter.CustomQuery))
				{
					temp = customFilter.CustomQuery;
				}
				if (!string.IsNullOrEmpty(temp))
				{
					string customQuery = temp.Trim();
					// When there is an order fragment, an [orderValue] placeholder takes priority.
					// Otherwise, with auto-add on, the fragment goes inside the $match stage,
					// before a trailing }, or as a new {…} element before a trailing ]. Any other
					// shape throws. With auto-add off and no placeholder, the custom query is used
					// as written.
					if (query.Length > 0)
					{
						if (customQuery.Contains("[orderValue]"))
						{
							if (orderValue != null)
							{
								customQuery = customQuery.Replace("[orderValue]", orderValue);
								query = customQuery;
							}
						}
						else if (_query.InsertAndUpdateInfo.AutoAddToQuery && customQuery.Contains("$match"))
						{
							// Scans from just after $match, counting braces, and inserts the
							// fragment before the brace that closes the $match object. For
							// example, [{$match: {a: 1}}] with the fragment id: {$gt: 5} becomes
							// [{$match: {a: 1, id: {$gt: 5}}}].
							var index = customQuery.IndexOf("$match") + "$match".Length;
							var nCount = 0;
							for (var i = index; i < customQuery.Length; i++)
							{
								if (customQuery[i] == '{')
								{
									nCount++;
								}
								else if (customQuery[i] == '}')
								{
									nCount--;
									if (nCount == 0)
									{
										customQuery = customQuery.Insert(i, ", " + query);
										query = customQuery;
										break;
									}
								}
							}
						}
						else if (_query.InsertAndUpdateInfo.AutoAddToQuery && customQuery.EndsWith("}"))
						{
							// Example: {a: 1} becomes {a: 1, id: {$gt: 5}}.
							customQuery = customQuery.Substring(0, customQuery.Length - 1);
							customQuery += ", " + query;
							query = customQuery + "}";
						}
						else if (_query.InsertAndUpdateInfo.AutoAddToQuery && customQuery.EndsWith("]"))
						{
							// Example: [{a: 1}] becomes [{a: 1}, {id: {$gt: 5}}], adding the
							// fragment as its own array element.
							customQuery = customQuery.Substring(0, customQuery.Length - 1);
							customQuery += ", {" + query + "}";
							query = customQuery + "]";
						}
						else if (_query.InsertAndUpdateInfo.AutoAddToQuery)
						{
							throw new Exception("Error custom query: " + customQuery);
						}
						else
						{
							query = customQuery;
						}
					}
					else
					{
						query = customQuery;
					}
				}
				else if (_query.InsertAndUpdateInfo.AutoAddToQuery && query.Length > 0)
				{
					// Without a custom query the fragment only gets braces: id: {$gt: 5} becomes
					// {id: {$gt: 5}}.
					query = "{" + query + "}";
				}
				else
				{
					query = "";
				}
				query = FormatCustomQueryFilter(query);
				#endregion

				if (_isNeedGetTriggerData && _triggerData == null) _triggerData = new ObdeNix.CrossSync.Models.ExecTriggerData();

				#region connection string
				// mongoexport is expected in the application folder. If it is missing, it is
				// downloaded to that location before the export.
				var mongoExportPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "mongoexport.exe");

				if (!File.Exists(mongoExportPath))
				{
					_query.AddLog(LogItem.Info("Download mongoexport tool..."));
					string mongoExportURl = "https://files.example/Sync/mongoexport.exe";

					using (WebClient client = new WebClient())
					{
						client.DownloadFile(mongoExportURl, mongoExportPath);
					}
				}

				string connectionString = MongoDbHelper.GetMongoConnectionString(_query.SQLConnectionInfo);
				#endregion
				#region export columns
				// Only checked mapping columns are exported. Each name is quoted and the names are
				// joined by commas, for example "id","name".
				List<string> cols = new List<string>();
				foreach (var col in _query.MappingInfo.MappingColumnInfos)
				{
					if (col.IsChecked)
					{
						cols.Add(col.SQLColumnName);
					}
				}
				var columns = string.Join(",", cols.Select(f => "\"" + f + "\""));
				#endregion

				#region Others
				string exportFilePath = _query.MongoDBConnectionInfo.CreateExportPath();
				var exportFileName = _query.MongoDBConnectionInfo.GetExportFileName();

				var collectionName = _query.MongoDBConnectionInfo.CollectionName;

				// Without a collection name, the pattern *.csv is passed in to build the CSV path.
				if (string.IsNullOrEmpty(collectionName))
				{
					collectionName = "*.csv";
				}

				var csvPath = CSVHelper.GetExportFilePath(exportFilePath, exportFileName, collectionName);
				#endregion

				#region Do export fast
				// Cleared first, so a failed export does not leave the path from an earlier run.
				_fastExportFilePath = null;

				if (MongoDbHelper.ExportData(this, mongoExportPath, connectionString, _query.SQLConnectionInfo.DatabaseName, _query.SQLConnectionInfo.TableName, query, columns, csvPath))
				{
					_fastExportFilePath = csvPath;

					// If SendFileToNet returns a path, the export is referred to by that path from
					// then on; null keeps the local path.
					var tempPath = DestDataServer.SendFileToNet(QueryV, _fastExportFilePath);
					if (tempPath != null)
					{
						_fastExportFilePath = tempPath;
					}
				}
				#endregion

			}
			catch (Exception ex)
			{
				// Marks the run failed, flags ErrorGetData, reports to at most one trigger, then
				// rethrows so the caller still sees the error.
				_getSyncDataFailed = true;
				SetErrorKeyToTriggerData("ErrorGetData");
				if (_hasTriggerCatchAllErr)
				{
					HandleTriggerCatchErr(ex, "GET_SYNC_DATA");
				}
				else if (_hasTriggerCatchDataErr)
				{
					HandleTriggerCatchDataErr(ex, "GET_SYNC_DATA");
				}
				throw ex;
			}
		}


		#endregion
	}
}
