/*
 * Runs one sub query for a parent row and reconciles destination records with source rows, plus
 * cleanup and progress helpers for a sync run. RunSubQuery turns the parent's current SQL row into
 * row info, writes it to a fresh DestDataServer and leaves the result in the column mapping's
 * SubQueryMongoData. It caches the last single-row result so that an identical row is not written
 * again. RunDataIntegrity compares destination records with source values and passes each record
 * with no match to UpdateDataIntegrity, which deletes or flags it by destination type. Several
 * members share state: _isRunning (cleared under _lockCS), _columnDataManager, _mongoDbCollection
 * and the sync counters read by the progress thread.
 */
using MongoDB.Bson;
using MongoDB.Driver;
using Newtonsoft.Json;
using ObdeNix.CrossSync;
using ObdeNix.CrossSync.Models;
using ObdeNix.CrossSync.Services;
using SQLServer2MongoDb.Base.Enum;
using SQLServer2MongoDb.Database;
using SQLServer2MongoDb.Models;
using SQLServer2MongoDb.Util;
using SQLServer2MongoDb.ViewModels;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
namespace SQLServer2MongoDb.Services
{
		public partial class QueryServiceInfomation
		{
						/// <summary>
						/// Builds row info from parentQuery._parentSQLData and runs
						/// ExecuteRowBefore on each sub row, or on the row itself when there are
						/// none. It then reuses the cached result, saves the rows to the
						/// destination, or, for Data queries, passes the raw SQL row through. The
						/// outcome is returned only through columnInfo.SubQueryMongoData. Errors
						/// are logged and not rethrown. When the parent has its catch-all trigger
						/// set, the error is also sent to the parent with the tag "SUB_QUERY".
						/// </summary>
						public void RunSubQuery(QueryServiceInfomation parentQuery, SQLServer2MongoDb.Models.MappingColumnInfo columnInfo, System.Guid sessionId, System.Collections.Generic.SortedSet<string> _selectColumnNames)
						{
								// This is declared outside the try so that the finally block can
								// close a server opened partway through the run.
								DestDataServer destDataServer = null;
								try
								{
										this._query.AddLog(SQLServer2MongoDb.Util.LogItem.Info("Start run sub query..."));
										// This run borrows the parent's collection. The reference
										// is replaced once a destination server is opened, and it
										// is set back to null in finally.
										this._mongoDbCollection = parentQuery._mongoDbCollection;
										this.selectColumnNames = _selectColumnNames;
										if (parentQuery._parentSQLData == null)
										{
												throw new System.Exception("RunSubQuery parent source data is null");
										}
										// The previous manager's column slots are nulled before a
										// new manager is built for this run's selected columns.
										if (this._columnDataManager != null)
										{
												this.ReleaseColumnDataObj();
										}
										this._columnDataManager = new ColumnDataManager(this._query, _selectColumnNames);
										QueryServiceInfomation.RowInfo sourceRowInfo = null;
										// A converter whose condition filter is visible makes the
										// source row come from the filtered lookup instead of the
										// parent's raw row.
										if (columnInfo.EnableConverter && columnInfo.ConverterFunction.IsVisibileConditionFilter)
										{
												sourceRowInfo = this.GetSQLDataByConditionFilter(parentQuery, columnInfo, sessionId, this._columnDataManager);
										}
										else
										{
												sourceRowInfo = RowInfoHelper.Create(parentQuery._parentSQLData, this._query, parentQuery._oneToManySubQueryId, this._columnDataManager);
										}
										this.UpdateExtParam(null);
										if (sourceRowInfo.SubRowInfos != null && sourceRowInfo.SubRowInfos.Count > 0)
										{
												foreach (QueryServiceInfomation.RowInfo current in sourceRowInfo.SubRowInfos)
												{
														this.ExecuteRowBefore(current);
												}
										}
										else
										{
												this.ExecuteRowBefore(sourceRowInfo);
										}
										// This row is used as the cache key. With zero sub rows it
										// is sourceRowInfo; with exactly one it is that sub row;
										// with three it is null, so the cache is neither read nor
										// filled.
										QueryServiceInfomation.RowInfo rowInfo = (sourceRowInfo.SubRowInfos != null && sourceRowInfo.SubRowInfos.Count > 0) ? (sourceRowInfo.SubRowInfos.Count == 1 ? sourceRowInfo.SubRowInfos[0] : null) : sourceRowInfo;
										// A cached result is reused only for Sub queries, and only
										// when the row (the sub row if there is just one) has the
										// same values as the row that built the cache. Results with
										// several sub rows are not cached.
										if (this._query.Query.QueryType == SQLServer2MongoDb.Base.Enum.QueryTypeEnum.Sub && this._lastRunSubQueryData != null && rowInfo != null && this._lastRunSubQueryDyData != null && rowInfo.EqualValues(this._lastRunSubQueryData))
										{
												// The cached value is marked Update only when it is
												// a dictionary-like dynamic object that already has
												// a __saveStatus key. Any other shape is attached as
												// it is.
												System.Collections.Generic.IDictionary<string, object> iDictionary = this._lastRunSubQueryDyData as System.Collections.Generic.IDictionary<string, object>;
												if (iDictionary != null && iDictionary.ContainsKey("__saveStatus"))
												{
													iDictionary["__saveStatus"] = SaveStatusEnum.Update;
												}
												columnInfo.SubQueryMongoData = this._lastRunSubQueryDyData;
										}
										else
										{
												// Data queries never touch the destination; they
												// expose the source row data directly.
												if (this._query.Query.QueryType != SQLServer2MongoDb.Base.Enum.QueryTypeEnum.Data)
												{
														// Each non-cached run opens its own destination
														// server, and its collection replaces the borrowed
														// one. It is closed in finally.
														destDataServer = new DestDataServer(this._query);
														this._mongoDbCollection = destDataServer._mongoDbCollection;
														// Set when any save returns a status other than
														// Insert or Update.
														bool flag = false;
														if (sourceRowInfo.SubRowInfos != null && sourceRowInfo.SubRowInfos.Count > 0)
														{
																// With several sub rows, the result is a list with
																// one dynamic object per sub row, in SubRowInfos
																// order, each carrying its own save status.
																columnInfo.SubQueryMongoData = new System.Collections.Generic.List<object>();
																foreach (QueryServiceInfomation.RowInfo current2 in sourceRowInfo.SubRowInfos)
																{
																		SaveStatusEnum saveStatus = this.SaveToDestDataServer(current2, destDataServer);
																		if (saveStatus != SaveStatusEnum.Insert && saveStatus != SaveStatusEnum.Update)
																		{
																				flag = true;
																		}
																		((System.Collections.Generic.List<object>)columnInfo.SubQueryMongoData).Add(current2.GetDynamicMongoData(saveStatus));
																}
														}
														else
														{
																SaveStatusEnum saveStatus2 = this.SaveToDestDataServer(sourceRowInfo, destDataServer);
																if (saveStatus2 != SaveStatusEnum.Insert && saveStatus2 != SaveStatusEnum.Update)
																{
																		flag = true;
																}
																columnInfo.SubQueryMongoData = sourceRowInfo.GetDynamicMongoData(saveStatus2);
														}
														// The cache is filled only when every save returned
														// Insert or Update. After any other status, the next
														// identical row runs again.
														if (!flag)
														{
																this._lastRunSubQueryData = rowInfo;
																this._lastRunSubQueryDyData = columnInfo.SubQueryMongoData;
														}
												}
												else
												{
														columnInfo.SubQueryMongoData = sourceRowInfo.SQLServerRowData;
												}
										}
								}
								catch (System.Exception ex)
								{
										// _hasTriggerCatchAllErr is read on the parent, not on
										// this sub query.
										if (parentQuery._hasTriggerCatchAllErr)
										{
												parentQuery.HandleTriggerCatchErr(new System.Exception("Run sub query " + this._query.Query.Name + " fail: " + ex.Message), "SUB_QUERY", null);
										}
										this._query.AddLog(SQLServer2MongoDb.Util.LogItem.Error(ex));
								}
								finally
								{
										// _isRunning is cleared under _lockCS, even when the run
										// failed.
										lock (this._lockCS)
										{
												this._isRunning = false;
										}
										this._mongoDbCollection = null;
										// The row's own destination connections are closed when it is done.
										if (destDataServer != null) destDataServer.Close();
										this._query.AddLog(SQLServer2MongoDb.Util.LogItem.Info("End run sub query..."));
								}
						}

						/// <summary>
						/// Starts a background thread and returns at once. The thread runs three
						/// rounds of collection and finalizer waits, after sleeps of 100, 200 and
						/// 500 ms, about 800 ms in all. Because it is a background thread, it does
						/// not keep the process alive.
						/// </summary>
						private void CollectMemory()
						{
								new System.Threading.Thread(delegate ()
								{
										System.Threading.Thread.Sleep(100);
										System.GC.Collect();
										System.GC.WaitForPendingFinalizers();
										System.Threading.Thread.Sleep(200);
										System.GC.Collect();
										System.GC.WaitForPendingFinalizers();
										System.Threading.Thread.Sleep(500);
										System.GC.Collect();
										System.GC.WaitForPendingFinalizers();
								})
								{
										IsBackground = true
								}.Start();
						}

						/// <summary>
						/// Copies each column of the row into a SimpleColumnData, in the same order
						/// as ColumnDatas. Every entry carries the row's IsError flag. The copy
						/// holds the values themselves, so it survives ReleaseRowInfo nulling the
						/// column objects.
						/// </summary>
						private SimpleColumnData[] GetTriggerRowData(QueryServiceInfomation.RowInfo rowInfo)
						{
								SimpleColumnData[] array = new SimpleColumnData[rowInfo.ColumnDatas.Length];
								short num = 0;
								ColumnDataObj[] columnDatas = rowInfo.ColumnDatas;
								for (int i = 0; i < columnDatas.Length; i++)
								{
										ColumnDataObj columnDataObj = columnDatas[i];
										array[num++] = new SimpleColumnData(columnDataObj.D.SQLColumnName, columnDataObj.D.SelectedFieldItemText, columnDataObj.SQLDataValue, columnDataObj.MongoDataValue, rowInfo.IsError);
								}
								return array;
						}

						/// <summary>
						/// Nulls every slot of the base column array, then the array, then the
						/// manager. The manager must not be null when this is called, and a new one
						/// must be built before further use, as RunSubQuery does straight after.
						/// </summary>
						private void ReleaseColumnDataObj()
						{
								for (short num = 0; num < this._columnDataManager.BaseColumnData.Length; num += 1)
								{
										this._columnDataManager.BaseColumnData[(int)num] = null;
								}
								this._columnDataManager.BaseColumnData = null;
								this._columnDataManager = null;
						}

						/// <summary>
						/// Deletes each listed path that still exists and ignores errors from the
						/// delete. Afterwards the list is cleared, so paths that could not be
						/// deleted are dropped too and are not retried.
						/// </summary>
						private void DeleteGPCFiles()
						{
								if (this._query.DelGCPFiles == null || this._query.DelGCPFiles.Count == 0)
								{
										return;
								}
								foreach (string current in this._query.DelGCPFiles)
								{
										if (System.IO.File.Exists(current))
										{
												try
												{
														System.IO.File.Delete(current);
												}
												catch
												{
												}
										}
								}
								this._query.DelGCPFiles.Clear();
						}

						/// <summary>
						/// Clears a processed row so its values can be collected. When isStore and
						/// isNeedStorageAllData are both true, a snapshot of the row is kept in
						/// storageTriggerAllData first.
						/// </summary>
						private void ReleaseRowInfo(QueryServiceInfomation.RowInfo rowInfo, bool isStore = true)
						{
								if (isStore && this.isNeedStorageAllData)
								{
										// The snapshot must come before the clearing below, which
										// nulls the values it reads.
										this.storageTriggerAllData.Add(this.GetTriggerRowData(rowInfo));
								}
								if (rowInfo.SubRowInfos != null)
								{
										rowInfo.SubRowInfos.Clear();
										rowInfo.SubRowInfos = null;
								}
								if (rowInfo.ColumnDatas != null)
								{
										for (short num = 0; num < rowInfo.ColumnDatas.Length; num += 1)
										{
												// Each column object's references are cleared before
												// its slot is nulled.
												rowInfo.ColumnDatas[(int)num].D = null;
												rowInfo.ColumnDatas[(int)num].SQLDataValue = null;
												rowInfo.ColumnDatas[(int)num].MongoDataValue = null;
												rowInfo.ColumnDatas[(int)num].OldMongoDataValue = null;
												rowInfo.ColumnDatas[(int)num] = null;
										}
										rowInfo.ColumnDatas = null;
								}
								rowInfo.MultiRowData = null;
								rowInfo.SQLServerRowData = null;
								rowInfo.LastSubQueryMongoData = null;
								rowInfo._RowId = 0u;
								rowInfo.MongoId = null;
								rowInfo = null;
						}

						/// <summary>
						/// The flag prevents a second polling thread while one is running. Every
						/// 200 ms the thread writes status text only when syncCount has changed
						/// since the last write. For example, with syncCount at 40 and
						/// totalRowNeedSync at 100, it shows "Syncing 40/100 items". With a total
						/// of 0 it shows "Syncing 40 items".
						/// </summary>
						private void StartThreadUpdateSyncCount()
						{
								if (this._isStartThreadUpdateSyncCount)
								{
										return;
								}
								this._isStartThreadUpdateSyncCount = true;
								this._updateSyncCountThread = new Thread(delegate ()
								{
										// Starting from 1 means no text is written while syncCount
										// stays at 1. A starting count of 0 is shown on the first
										// poll.
										int num = 1;
										while (this._isStartThreadUpdateSyncCount)
										{
												Thread.Sleep(200);
												if (this.syncCount != num)
												{
														num = this.syncCount;
														if (this.totalRowNeedSync > 0)
														{
																this._query.UpdateQueryStatusText(string.Format("Syncing {0}/{1} items", num, this.totalRowNeedSync));
														}
														else
														{
																this._query.UpdateQueryStatusText(string.Format("Syncing {0} items", num));
														}
												}
										}
								});
								this._updateSyncCountThread.IsBackground = true;
								this._updateSyncCountThread.Start();
						}

						/// <summary>
						/// Clearing the flag lets the thread leave its loop after its current
						/// sleep, within about 200 ms. It is not joined, and a later Start can
						/// create a new thread.
						/// </summary>
						private void StopThreadUpdateSyncCount()
						{
								this._isStartThreadUpdateSyncCount = false;
						}

						/// <summary>
						/// Returns at once when the run has stopped, integrity is disabled, or a
						/// custom key is used. For each destination record, it looks for a source
						/// row whose values equal every one of the record's MongoValues. Records
						/// with no such row go to UpdateDataIntegrity. A DestDataServer created
						/// here is handed back through the ref parameter. The status text always
						/// ends as "Sync done".
						/// </summary>
						private void RunDataIntegrity(ref DestDataServer mongoDb, List<Dictionary<string, object>> sqlDataValues, ObdeNix.CrossSync.Models.CustomQueryFilter customFilter)
						{
								if (!this._isRunning || !this._query.Query.DataIntegrity.Enable || this._query.InsertAndUpdateInfo.UseCustomKey)
								{
										return;
								}
								try
								{
										this._query.AddLog(SQLServer2MongoDb.Util.LogItem.Normal("Get data integrity..."));
										if (mongoDb == null)
										{
												mongoDb = new DestDataServer(this._query);
										}
										List<MongoDataValueCls> list = null;
										// For folder sync, the destination records are loaded
										// first, because the source rows are fetched using the
										// first record's MongoValues. Any sqlDataValues passed in
										// are replaced.
										if (this._query.SQLConnectionInfo.IsFolderSync)
										{
											list = this.GetDataIntegrity(mongoDb);
											if (list == null)
											{
												this._query.AddLog(SQLServer2MongoDb.Util.LogItem.Info("No data for integrity"));
												return;
											}
											sqlDataValues = new List<Dictionary<string, object>>();
											// Every file is read again, those synced in this run too.
											this._syncedFiles = null;
											// Collects source rows batch by batch until
											// GetDeleteSQLDataValue returns null or the run stops.
											while (true)
											{
												List<Dictionary<string, object>> deleteSQLDataValue = this.GetDeleteSQLDataValue(list[0].MongoValues, customFilter);
												if (deleteSQLDataValue == null || !this._isRunning)
												{
													break;
												}
												foreach (var current in deleteSQLDataValue)
												{
													sqlDataValues.Add(current);
												}
											}
											// _syncedFiles is cleared again once the reread is
											// finished.
											this._syncedFiles = null;
										}
										if (!this._isRunning)
										{
												return;
										}
										// An empty source list ends the check here, so no
										// destination record is deleted or flagged when the source
										// has no rows.
										if (sqlDataValues == null || sqlDataValues.Count == 0)
										{
												this._query.AddLog(SQLServer2MongoDb.Util.LogItem.Info("No data for integrity"));
												return;
										}
										// For other sources, the destination is read only after
										// the source rows are known to be non-empty.
										if (!_query.SQLConnectionInfo.IsFolderSync)
										{
												list = this.GetDataIntegrity(mongoDb);
												if (list == null || !this._isRunning)
												{
														this._query.AddLog(SQLServer2MongoDb.Util.LogItem.Info("No data for integrity"));
														return;
												}
										}
										this._query.AddLog(SQLServer2MongoDb.Util.LogItem.Info(string.Format("Checking deleted {0} records - {1} documents", sqlDataValues.Count, list.Count)));
										this._query.AddLog(SQLServer2MongoDb.Util.LogItem.Info("Start checking deleted {0} doucments", new object[]
										{
												list.Count
										}));
										int num = 0;
										int num2 = 0;
										int count = list.Count;
										// Records are visited from the last to the first. num2
										// counts checked records for the progress text, and num
										// counts records handed to UpdateDataIntegrity. With 3
										// records, the index goes 2, 1, 0 while the progress reads
										// 1/3, 2/3, 3/3.
										for (int i = list.Count - 1; i >= 0; i--)
										{
												if (!this._isRunning)
												{
														break;
												}
												num2++;
												this._query.UpdateQueryStatusText(string.Format("Checking deleted {0}/{1} documents", num2, count));
												try
												{
														MongoDataValueCls mongoDataValueCls = list[i];
														// Records without a FirstValueKey are neither
														// matched nor deleted.
														if (mongoDataValueCls.FirstValueKey != null)
														{
																bool flag = false;
																// A source row matches only when every key of the
																// record is equal. The first match ends the scan. A
																// key missing from a source row throws, so that
																// record is logged by the catch below and kept.
																for (int j = sqlDataValues.Count - 1; j >= 0; j--)
																{
																		Dictionary<string, object> sqlData = sqlDataValues[j];
																		bool flag2 = true;
																		foreach (KeyValuePair<string, object> current2 in mongoDataValueCls.MongoValues)
																		{
																				// For the CSV, JSON and Excel server types values
																				// are compared with IsEqualString; for all others,
																				// IsEqualObject is used.
																				if (_query.SQLConnectionInfo.ServerType == (int)ServerTypeEnum.CSV || this._query.SQLConnectionInfo.ServerType == (int)ServerTypeEnum.JSON || _query.SQLConnectionInfo.ServerType == (int)ServerTypeEnum.Excel)
																				{
																						// With debug on, only the first key pair is logged
																						// and the key loop ends with flag2 still true. The
																						// first source row tried therefore counts as a
																						// match, and the record is kept.
																						if (this._query.Query.DataIntegrity.EnableDebug)
																						{
																								this._query.AddLog(SQLServer2MongoDb.Util.LogItem.Info(sqlData[current2.Key].ToString() + " = " + current2.Value.ToString()));
																								break;
																						}
																						if (SQLServer2MongoDb.Util.Util.IsEqualString(sqlData[current2.Key], current2.Value))
																						{
																								continue;
																						}
																						flag2 = false;
																						break;
																				}
																				else
																				{
																						if (SQLServer2MongoDb.Util.Util.IsEqualObject(sqlData[current2.Key], current2.Value))
																						{
																								continue;
																						}
																						flag2 = false;
																						break;
																				}
																		}
																		if (flag2)
																		{
																				flag = true;
																				break;
																		}
																}
																// num counts records handed on, whatever
																// UpdateDataIntegrity then reports.
																if (!flag)
																{
																		this.UpdateDataIntegrity(mongoDataValueCls, mongoDb);
																		num++;
																}
														}
												}
												catch (System.Exception ex)
												{
														this._query.AddLog(SQLServer2MongoDb.Util.LogItem.Error(ex));
												}
										}
										this._query.AddLog(SQLServer2MongoDb.Util.LogItem.Normal("Check delete done:"));
										this._query.AddLog(SQLServer2MongoDb.Util.LogItem.NorTimeNormal("Delete success: \t{0} items", new object[]
										{
												num
										}));
								}
								catch (System.Exception ex2)
								{
										throw ex2;
								}
								finally
								{
										this._query.UpdateQueryStatusText("Sync done", true, true);
								}
						}

						/// <summary>
						/// Removes or flags one destination record identified by data.MongoId. The
						/// path depends on the destination ServerType: value 0 uses
						/// SQLServerHelper, 5 uses the Mongo collection, and 6 uses MySQLHelper.
						/// Any other value does nothing. When AddFieldToCollection is set, the
						/// record is marked in DeletedField instead of being removed. Every outcome
						/// is only logged.
						/// </summary>
						private void UpdateDataIntegrity(MongoDataValueCls data, DestDataServer mongoDb)
						{
								int serverType = this._query.MongoDBConnectionInfo.ServerType;
								switch (serverType)
								{
								case 0:
								{
										if (this._query.Query.DataIntegrity.AddFieldToCollection)
										{
												// Table and column names are formatted in, while the
												// values are parameters named after the columns. For
												// example, DeletedField "is_deleted" and KeyColumn
												// "Id" give "UPDATE T set [is_deleted] = @is_deleted
												// WHERE [Id] = @Id", with @is_deleted set to 1.
												string cmdText = string.Format("UPDATE {0} set [{1}] = @{1} WHERE [{2}] = @{2}", this._query.MongoDBConnectionInfo.CollectionName, this._query.Query.DataIntegrity.DeletedField, mongoDb.KeyColumn);
												Dictionary<string, object> prs = new Dictionary<string, object>
												{
														{
																"@" + this._query.Query.DataIntegrity.DeletedField,
																1
														},
														{
																"@" + mongoDb.KeyColumn,
																data.MongoId
														}
												};
												int num = SQLServerHelper.UpdateOne(cmdText, mongoDb._sqlConnection, prs);
												// Any non-negative result is logged as success on
												// the SQL paths, including zero rows.
												if (num >= 0)
												{
														this._query.AddLog(SQLServer2MongoDb.Util.LogItem.Success(this._query.Query.DataIntegrity.Log + ": " + data.FirstValueKey + " = " + data.MongoValues[data.FirstValueKey].ToString()));
														return;
												}
												this._query.AddLog(SQLServer2MongoDb.Util.LogItem.Error(string.Concat(new string[]
												{
														"Delete fail: ",
														data.FirstValueKey,
														" = ",
														data.MongoValues[data.FirstValueKey].ToString(),
														", ",
														num.ToString()
												})));
												return;
										}
										else
										{
												string cmdText = string.Format("DELETE {0} WHERE [{1}] = @{1}", this._query.MongoDBConnectionInfo.CollectionName, mongoDb.KeyColumn);
												Dictionary<string, object> prs2 = new Dictionary<string, object>
												{
														{
																"@" + mongoDb.KeyColumn,
																data.MongoId
														}
												};
												int num2 = SQLServerHelper.ExecuteNonQuery(cmdText, mongoDb._sqlConnection, prs2);
												if (num2 >= 0)
												{
														this._query.AddLog(SQLServer2MongoDb.Util.LogItem.Success(this._query.Query.DataIntegrity.Log + ": " + data.FirstValueKey + " = " + data.MongoValues[data.FirstValueKey].ToString()));
														return;
												}
												this._query.AddLog(SQLServer2MongoDb.Util.LogItem.Error(string.Concat(new string[]
												{
														"Delete fail: ",
														data.FirstValueKey,
														" = ",
														data.MongoValues[data.FirstValueKey].ToString(),
														", ",
														JsonConvert.SerializeObject(num2)
												})));
												return;
										}
								}
								case 5:
								{
										if (this._query.Query.DataIntegrity.AddFieldToCollection)
										{
												BsonDocument value2 = new BsonDocument();
												value2.Add(this._query.Query.DataIntegrity.DeletedField, BsonValue.Create(true));
												// deleted_at takes the local clock time of this
												// machine, and DeletedField is set to true rather
												// than 1.
												value2.Add("deleted_at", BsonValue.Create(DateTime.Now));
												// MongoId is cast to ObjectId, and that cast throws
												// for other id types. Success here requires
												// ModifiedCount to be above zero.
												UpdateResult updateResult2 = mongoDb._mongoDbCollection.UpdateOne((ObjectId)data.MongoId, value2);
												if (updateResult2.ModifiedCount > 0L)
												{
														this._query.AddLog(SQLServer2MongoDb.Util.LogItem.Success(this._query.Query.DataIntegrity.Log + ": " + data.FirstValueKey + " = " + data.MongoValues[data.FirstValueKey].ToString()));
														return;
												}
												this._query.AddLog(SQLServer2MongoDb.Util.LogItem.Error(string.Concat(new string[]
												{
														"Delete fail: ",
														data.FirstValueKey,
														" = ",
														data.MongoValues[data.FirstValueKey].ToString(),
														", ",
														JsonConvert.SerializeObject(updateResult2)
												})));
												return;
										}
										else
										{
												// Success requires DeletedCount above zero, so an id
												// that is already gone is logged as a failure.
												DeleteResult deleteResult2 = mongoDb._mongoDbCollection.DeleteOne((ObjectId)data.MongoId);
												if (deleteResult2.DeletedCount > 0L)
												{
														this._query.AddLog(SQLServer2MongoDb.Util.LogItem.Success(this._query.Query.DataIntegrity.Log + ": " + data.FirstValueKey + " = " + data.MongoValues[data.FirstValueKey].ToString()));
														return;
												}
												this._query.AddLog(SQLServer2MongoDb.Util.LogItem.Error(string.Concat(new string[]
												{
														"Delete fail: ",
														data.FirstValueKey,
														" = ",
														data.MongoValues[data.FirstValueKey].ToString(),
														", ",
														JsonConvert.SerializeObject(deleteResult2)
												})));
												return;
										}
								}
								case 6:
								{
										if (this._query.Query.DataIntegrity.AddFieldToCollection)
										{
												// This path uses the same statement shape as the
												// value-0 path, but quotes names with backticks.
												string cmdText = string.Format("UPDATE `{0}` set `{1}` = @{1} WHERE `{2}` = @{2}", this._query.MongoDBConnectionInfo.CollectionName, this._query.Query.DataIntegrity.DeletedField, mongoDb.KeyColumn);
												Dictionary<string, object> prs3 = new Dictionary<string, object>
												{
														{
																"@" + this._query.Query.DataIntegrity.DeletedField,
																1
														},
														{
																"@" + mongoDb.KeyColumn,
																data.MongoId
														}
												};
												int num3 = MySQLHelper.UpdateOne(cmdText, mongoDb._mysqlConnection, prs3);
												if (num3 >= 0)
												{
														this._query.AddLog(SQLServer2MongoDb.Util.LogItem.Success(this._query.Query.DataIntegrity.Log + ": " + data.FirstValueKey + " = " + data.MongoValues[data.FirstValueKey].ToString()));
														return;
												}
												this._query.AddLog(SQLServer2MongoDb.Util.LogItem.Error(string.Concat(new string[]
												{
														"Delete fail: ",
														data.FirstValueKey,
														" = ",
														data.MongoValues[data.FirstValueKey].ToString(),
														", ",
														num3.ToString()
												})));
												return;
										}
										else
										{
												string cmdText = string.Format("DELETE FROM `{0}` WHERE `{1}` = @{1}", this._query.MongoDBConnectionInfo.CollectionName, mongoDb.KeyColumn);
												Dictionary<string, object> prs4 = new Dictionary<string, object>
												{
														{
																"@" + mongoDb.KeyColumn,
																data.MongoId
														}
												};
												int num4 = MySQLHelper.ExecuteNonQuery(cmdText, mongoDb._mysqlConnection, prs4);
												if (num4 >= 0)
												{
														this._query.AddLog(SQLServer2MongoDb.Util.LogItem.Success(this._query.Query.DataIntegrity.Log + ": " + data.FirstValueKey + " = " + data.MongoValues[data.FirstValueKey].ToString()));
														return;
												}
												this._query.AddLog(SQLServer2MongoDb.Util.LogItem.Error(string.Concat(new string[]
												{
														"Delete fail: ",
														data.FirstValueKey,
														" = ",
														data.MongoValues[data.FirstValueKey].ToString(),
														", ",
														JsonConvert.SerializeObject(num4)
												})));
										}
										// Case 6 exits through this break; the other cases return
										// from inside.
										break;
								}

								default:
										return;
								}
						}
				}
		}
