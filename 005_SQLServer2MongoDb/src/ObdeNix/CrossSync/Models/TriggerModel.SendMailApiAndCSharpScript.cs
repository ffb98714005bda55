/*
 * Runs three kinds of trigger action for a query run: sending mail, calling an HTTP API, and
 * running a C# script. Each action first fills its templates from the trigger settings, using the
 * current data, the query's LastOrderValue and the current row. It then evaluates any fields that
 * hold script code through CSharpScriptEngine, using a one-element array of preprocessed data as
 * the script argument, and performs the action. The script action also reads its result to change
 * page data, row info, export data or the caller's CustomQueryFilter, or to steer the run: stop
 * it, fire another trigger, or schedule a query. All three methods handle failures the same way.
 * They set RunTriggerFailed, then rethrow when the trigger must stop (forcing a stop for
 * error-time triggers) or otherwise log the error and go on.
 */
using SQLServer2MongoDb.Base.Enum;
using SQLServer2MongoDb.Database;
using SQLServer2MongoDb.Models;
using SQLServer2MongoDb.ViewModels;
using SQLServer2MongoDb.Util;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using SQLServer2MongoDb.Services;
using Newtonsoft.Json;
using System.Collections;
using System.Dynamic;
using SQLServer2MongoDb.Base;
using System.Threading;
using ObdeNix.CrossSync.ViewModels;

namespace ObdeNix.CrossSync.Models
{
    /// <summary>
    /// Trigger data
    /// </summary>
    public partial class TriggerModel : BaseModel
    {
        //send mail
        private void ExecuteTriggerSendMail(TriggerInfoModel trigger, QueryViewModel query, QueryServiceInfomation queryService, object data, object allData = null, QueryServiceInfomation.RowInfo rowInfo = null)
        {
            // Any exception inside goes to the catch below, which decides between rethrowing and
            // logging.
            try
            {
                var triggerSendMail = trigger.TriggerSendMail;
                // The attachment script is held in a local because the script's output later
                // replaces it, while the trigger keeps its script text.
                var attactmentFileScript = string.Copy(trigger.TriggerSendMail.AttactmentFileScript);
                string title, body, toMail, ccMail, outputFilePath;

                // Prepoprocess fills the title, body, recipients, output file path and cc from the
                // trigger's mail settings, using the executing data, the query's LastOrderValue
                // and the current row.
                triggerSendMail.Prepoprocess(data as ExecTriggerData, query.LastOrderValue, rowInfo,
                    out title, out body, out toMail, out outputFilePath, out ccMail);
                // Only body is defaulted to empty here. toMail, ccMail and outputFilePath are used
                // with Contains below without a null check, so a null from Prepoprocess ends up in
                // the catch.
                if (body == null) body = string.Empty;

                // Builds the single script argument. With a row, the row-based Prepoprocess is
                // used. With no data and a blank attachment script, the argument is null.
                // Otherwise Prepoprocess2 receives the whole data set. Example: rowInfo null, data
                // null and attachment script "x" lead to Prepoprocess2 with null data.
                var prepoDatas = new object[] { rowInfo != null ? triggerSendMail.Prepoprocess(rowInfo, data) : (data == null && string.IsNullOrWhiteSpace(attactmentFileScript)) ? null : triggerSendMail.Prepoprocess2(trigger, data != null ? (data as ExecTriggerData) : null, allData, query.LastOrderValue, null) };
                // When set, the preprocessed data is passed into the mail setting so that the
                // output path can be resolved from it.
                bool isFuncDataReturn = false;

                // A field counts as a script when it contains both "data" and "return ", so
                // "return data.Email;" runs while a plain address is used as is. The output path
                // only needs "data". The four branches (column-array list, RowInfo list, single
                // row, no data) carry out the same steps. The first matching condition picks the
                // branch.
                if (allData != null && allData is List<SimpleColumnData[]> && (toMail.Contains("data") && toMail.Contains("return ") || ccMail.Contains("data") && ccMail.Contains("return ") || body.Contains("data") && body.Contains("return ") || outputFilePath.Contains("data")))
                {

                    // Recipients script: its text result replaces the template. A null result
                    // keeps the original text.
                    if (toMail.Contains("data") && toMail.Contains("return "))
                    {
                        // The trigger id plus a suffix ("_tomail", "_cc", "_body", "_attact",
                        // "_api") gives each script field of a trigger its own key in the engine.
                        var result = CSharpScriptEngine.ExecuteTriggerMail(trigger.Id.ToString() + "_tomail", toMail, queryService, prepoDatas);
                        if (result != null)
                        {
                            toMail = result.ToString();
                        }
                    }
                    // The cc script follows the same rule as the recipients script.
                    if (ccMail.Contains("data") && ccMail.Contains("return "))
                    {
                        var result = CSharpScriptEngine.ExecuteTriggerMail(trigger.Id.ToString() + "_cc", ccMail, queryService, prepoDatas);
                        if (result != null)
                        {
                            ccMail = result.ToString();
                        }
                    }
                    // The body script's result becomes the mail body.
                    if (body.Contains("data") && body.Contains("return "))
                    {
                        var result = CSharpScriptEngine.ExecuteTriggerMail(trigger.Id.ToString() + "_body", body, queryService, prepoDatas);
                        if (result != null)
                        {
                            body = result.ToString();
                        }
                    }
                    // The output path is not run here. Instead, the flag hands prepoDatas to the
                    // mail setting.
                    if (outputFilePath.Contains("data"))
                    {
                        isFuncDataReturn = true;
                    }


                }
                else if (allData != null && allData is List<SQLServer2MongoDb.Services.QueryServiceInfomation.RowInfo> && (toMail.Contains("data") && toMail.Contains("return ") || ccMail.Contains("data") && ccMail.Contains("return ") || body.Contains("data") && body.Contains("return ") || outputFilePath.Contains("data")))
                {
                    if (toMail.Contains("data") && toMail.Contains("return "))
                    {
                        var result = CSharpScriptEngine.ExecuteTriggerMail(trigger.Id.ToString() + "_tomail", toMail, queryService, prepoDatas);
                        if (result != null)
                        {
                            toMail = result.ToString();
                        }
                    }
                    if (ccMail.Contains("data") && ccMail.Contains("return "))
                    {
                        var result = CSharpScriptEngine.ExecuteTriggerMail(trigger.Id.ToString() + "_cc", ccMail, queryService, prepoDatas);
                        if (result != null)
                        {
                            ccMail = result.ToString();
                        }
                    }
                    if (body.Contains("data") && body.Contains("return "))
                    {
                        var result = CSharpScriptEngine.ExecuteTriggerMail(trigger.Id.ToString() + "_body", body, queryService, prepoDatas);
                        if (result != null)
                        {
                            body = result.ToString();
                        }
                    }
                    if (outputFilePath.Contains("data"))
                    {
                        isFuncDataReturn = true;
                    }

                }
                else if (rowInfo != null && (toMail.Contains("data") && toMail.Contains("return ") || ccMail.Contains("data") && ccMail.Contains("return ") || body.Contains("data") && body.Contains("return ") || outputFilePath.Contains("data")))
                {
                    if (toMail.Contains("data") && toMail.Contains("return "))
                    {
                        var result = CSharpScriptEngine.ExecuteTriggerMail(trigger.Id.ToString() + "_tomail", toMail, queryService, prepoDatas);
                        if (result != null)
                        {
                            toMail = result.ToString();
                        }
                    }
                    if (ccMail.Contains("data") && ccMail.Contains("return "))
                    {
                        var result = CSharpScriptEngine.ExecuteTriggerMail(trigger.Id.ToString() + "_cc", ccMail, queryService, prepoDatas);
                        if (result != null)
                        {
                            ccMail = result.ToString();
                        }
                    }
                    if (body.Contains("data") && body.Contains("return "))
                    {
                        var result = CSharpScriptEngine.ExecuteTriggerMail(trigger.Id.ToString() + "_body", body, queryService, prepoDatas);
                        if (result != null)
                        {
                            body = result.ToString();
                        }
                    }
                    if (outputFilePath.Contains("data"))
                    {
                        isFuncDataReturn = true;
                    }

                }
                else if (toMail.Contains("data") && toMail.Contains("return ") || ccMail.Contains("data") && ccMail.Contains("return ") || body.Contains("data") && body.Contains("return ") || outputFilePath.Contains("data"))
                {
                    if (toMail.Contains("data") && toMail.Contains("return "))
                    {
                        var result = CSharpScriptEngine.ExecuteTriggerMail(trigger.Id.ToString() + "_tomail", toMail, queryService, prepoDatas);
                        if (result != null)
                        {
                            toMail = result.ToString();
                        }
                    }
                    if (ccMail.Contains("data") && ccMail.Contains("return "))
                    {
                        var result = CSharpScriptEngine.ExecuteTriggerMail(trigger.Id.ToString() + "_cc", ccMail, queryService, prepoDatas);
                        if (result != null)
                        {
                            ccMail = result.ToString();
                        }
                    }
                    if (body.Contains("data") && body.Contains("return "))
                    {
                        var result = CSharpScriptEngine.ExecuteTriggerMail(trigger.Id.ToString() + "_body", body, queryService, prepoDatas);
                        if (result != null)
                        {
                            body = result.ToString();
                        }
                    }
                    if (outputFilePath.Contains("data"))
                    {
                        isFuncDataReturn = true;
                    }

                }


                // The attachment script runs whenever it is non-blank, whichever branch ran above.
                // Its text result is passed on in place of the script.
                if (!string.IsNullOrWhiteSpace(attactmentFileScript))
                {
                    var result = CSharpScriptEngine.ExecuteTriggerMail(trigger.Id.ToString() + "_attact", attactmentFileScript, queryService, prepoDatas);
                    if (result != null)
                    {
                        attactmentFileScript = result.ToString();
                    }
                }


                // ExportFilePath is only available when the data is ExecTriggerData; otherwise
                // null is passed.
                var queryData = data as ExecTriggerData;

                // ToSetting bundles everything resolved above with the trigger id. The mail
                // service then receives it together with the query and the service.
                SendMailService.Instance.SendAsync(triggerSendMail.ToSetting(trigger.Id, title, body, toMail, ccMail, queryData != null ? queryData.ExportFilePath : null, isFuncDataReturn ? prepoDatas : null, outputFilePath, attactmentFileScript), query, queryService);
            }
            catch (Exception ex)
            {
                // The failure flag is set before the choice between rethrowing and logging, so it
                // is recorded in both cases.
                queryService.RunTriggerFailed = true;

                if (trigger.StopIfError)
                {
                    // Only triggers that fire on GetSyncDataError or AllError also force the query
                    // to stop. Other stopping triggers just rethrow.
                    if (trigger.TriggerTime == (int)TriggerTimeEnum.GetSyncDataError || trigger.TriggerTime == (int)TriggerTimeEnum.AllError)
                    {
                        query.ForceStop = true;
                    }
                    // The exception goes back to the code that fired the trigger.
                    throw ex;
                }
                else
                {
                    // Without StopIfError, the error is only logged and the run continues.
                    query.AddLog(LogItem.Error(ex));
                }
            }
        }

        /// <summary>
        /// Execute trigger API
        /// </summary>
        /// <param name="trigger"></param>
        /// <param name="query"></param>
        /// <param name="queryService"></param>
        /// <param name="data"></param>
        /// <param name="allData"></param>
        /// <param name="rowInfo"></param>
        private void ExecuteTriggerApi(TriggerInfoModel trigger, QueryViewModel query, QueryServiceInfomation queryService, object data, object allData = null, QueryServiceInfomation.RowInfo rowInfo = null)
        {
            // Handles failures the same way as the mail trigger.
            try
            {
                var triggerApi = trigger.TriggerApi;
                string address, body, method;
                ObservableCollection<CustomApiHeaderModel> customHeaders;
                string format;
                // Prepoprocess fills the address, body, custom headers, format and method from the
                // API settings and the current data.
                triggerApi.Prepoprocess(data as ExecTriggerData, query.LastOrderValue, rowInfo,
                    out address, out body, out customHeaders, out format, out method);
                // The body is treated as script only when it contains "return " or "throw new "
                // and there is data to pass in (allData or a row). Example: a body of {"id":1} is
                // sent unchanged.
                bool isScriptBody = body != null && (body.Contains("return ") || body.Contains("throw new ")) && (allData != null || rowInfo != null);

                // SendStatus qualifies even if it only mentions "data". Its script is not run
                // here. It goes to ApiHelper together with prepoDatas.
                bool isScriptSendStatus = triggerApi.SendStatus != null && (triggerApi.SendStatus.Contains("return ") || triggerApi.SendStatus.Contains("throw new ") || triggerApi.SendStatus.Contains("data")) && (allData != null || rowInfo != null);

                // prepoDatas stays null unless a script needs it, so preprocessing is skipped for
                // plain requests.
                object[] prepoDatas = null;
                if (isScriptBody || isScriptSendStatus)
                {
                    // The row-based preprocessing is used when there is a row. Otherwise
                    // Prepoprocess2 builds the argument from the service, trigger, data and
                    // allData.
                    prepoDatas = new object[] { rowInfo != null ? triggerApi.Prepoprocess(rowInfo, data) : triggerApi.Prepoprocess2(queryService, trigger, data != null ? (data as ExecTriggerData) : null, allData, query.LastOrderValue, null) };
                }


                // Checked after preprocessing, so a service that stopped meanwhile skips both the
                // script and the request without logging anything.
                if (!queryService.IsRunning)
                {
                    return;
                }

                if (isScriptBody)
                {
                    // The body script uses the same engine entry as the mail scripts, under the
                    // "_api" key.
                    var result = CSharpScriptEngine.ExecuteTriggerMail(trigger.Id.ToString() + "_api", body, queryService, prepoDatas);
                    if (result != null)
                    {
                        body = result.ToString();
                    }
                }

                // ApiHelper sends the request. Its callback routes messages into the query log.
                // The SendStatus script and its data are passed only when that script was
                // detected.
                ApiHelper.Execute(trigger.Id, queryService, address, triggerApi.ApiGetTokenAddress, customHeaders, body, format, method, triggerApi.ApiUserNameField, triggerApi.ApiPasswordField, triggerApi.HttpContentType, triggerApi.HttpContentEncoding, triggerApi.Method, (msg, logType) =>
                {
                    query.AddLog(LogItem.Log(msg, logType));
                }, isScriptSendStatus ? prepoDatas : null, isScriptSendStatus ? triggerApi.SendStatus : null);
            }
            catch (Exception ex)
            {
                // The failure flag is set before the choice between rethrowing and logging.
                queryService.RunTriggerFailed = true;

                if (trigger.StopIfError)
                {
                    // As with mail, only error-time triggers force the query to stop before the
                    // rethrow.
                    if (trigger.TriggerTime == (int)TriggerTimeEnum.GetSyncDataError || trigger.TriggerTime == (int)TriggerTimeEnum.AllError)
                    {
                        query.ForceStop = true;
                    }
                    throw ex;
                }
                else
                {
                    // A trigger without StopIfError logs the error and lets the run go on.
                    query.AddLog(LogItem.Error(ex));
                }
            }
        }

        /// <summary>
        /// Runs the trigger's C# script and acts on its result. customQueryFilter is passed by ref,
        /// so a filter that the script creates or changes is visible to the caller and to any
        /// trigger started from here.
        /// </summary>
        private void ExecuteTriggerCSharpScript(TriggerInfoModel trigger, QueryViewModel query, QueryServiceInfomation queryService, object data, object allData, ref CustomQueryFilter customQueryFilter, QueryServiceInfomation.RowInfo rowInfo = null)
        {
            // Starts as a one-null array so the finally block can index it even if preprocessing
            // throws.
            object[] prepoDatas = new object[] { null };
            // Set when the script asks to stop. The catch then rethrows even for triggers without
            // StopIfError.
            bool isNeedStop = false;
            try
            {
                // The row-based preprocessing is used when there is a row. With no data, the
                // argument is null. Otherwise the full preprocessing runs, which also receives the
                // current filter.
                if (rowInfo != null)
                {
                    prepoDatas = new object[] {
                trigger.TriggerCSharpScript.Prepoprocess(rowInfo, data)
            };
                }
                else if (data == null)
                {
                    prepoDatas = new object[] {
                null
            };
                }
                else
                {
                    prepoDatas = new object[] {
                trigger.TriggerCSharpScript.Prepoprocess(queryService, trigger, data != null ? (data as ExecTriggerData) : null, allData, query.LastOrderValue, customQueryFilter)
            };
                }

                // A service that stopped during preprocessing skips the script. The finally block
                // still cleans up.
                if (!queryService.IsRunning)
                {
                    return;
                }
                // Unlike the mail and API scripts, this call passes the trigger object itself
                // along with its id.
                var result = CSharpScriptEngine.ExecuteTrigger(trigger.Id, trigger, queryService, trigger.TriggerCSharpScript.Content, prepoDatas);
                // A returned list replaces the page data only for AfterEachPage scripts that
                // reference data.items: "before syncing", which Run gives each page read, before
                // its rows are saved. Other result types are matched against the trigger time in
                // the branches below, and the first match wins.
                if (trigger.TriggerTime == (int)TriggerTimeEnum.BeforeSyncing && trigger.TriggerCSharpScript.Content.Contains("data.items") && prepoDatas[0] != null && ((dynamic)prepoDatas[0]).items != null && result != null && result is List<object>)
                {
                    // UpdateAllData puts the returned list in place of the current page data.
                    UpdateAllData(queryService, allData, result);
                }
                else if (trigger.TriggerTime == (int)TriggerTimeEnum.GetSyncDataError && prepoDatas[0] != null && result != null && result is ExpandoObject)
                {
                    // For GetSyncDataError triggers, the fields of a returned ExpandoObject are
                    // written back onto the row.
                    UpdateRowInfo(rowInfo, result);
                }
                else if (trigger.TriggerTime == (int)TriggerTimeEnum.AllError && prepoDatas[0] != null && result != null && result is ExpandoObject)
                {
                    // AllError triggers get the same write-back to the row.
                    UpdateRowInfo(rowInfo, result);
                }
                else if (trigger.TriggerTime == (int)TriggerTimeEnum.BeforeExport && prepoDatas[0] != null && result != null && result is Dictionary<string, List<object>>)
                {
                    // For BeforeExport, a dictionary of lists is combined with all data into the
                    // export data.
                    customQueryFilter.ExportData = GetAllDataBeforeExport(queryService, allData, result);
                }
                else if (trigger.TriggerTime == (int)TriggerTimeEnum.BeforeExport && prepoDatas[0] != null && result != null && result is ExpandoObject)
                {
                    // An ExpandoObject result is parsed into export data.
                    customQueryFilter.ExportData = ParseExportData(result);
                }
                else if (trigger.TriggerTime == (int)TriggerTimeEnum.BeforeExport && prepoDatas[0] != null && result != null && result is string)
                {
                    // A string result becomes the export data directly, so BeforeExport strings
                    // never reach the marker checks below.
                    customQueryFilter.ExportData = result.ToString();
                }
                else if (result != null && !(result is IList))
                {
                    // The string form of any other non-list result is checked against fixed marker
                    // substrings in this order. Only the first one found is handled.
                    var str = result.ToString();
                    if (str.Contains("jjjjkkffdfr"))
                    {

                        // The first marker: the JSON is read as StopQuery. A non-null result marks
                        // a stop and throws its message, or a default one, for the catch to
                        // rethrow.
                        var stopResult = JsonConvert.DeserializeObject<StopQuery>(result.ToString());
                        if (stopResult != null)
                        {
                            isNeedStop = true;
                            throw new Exception(stopResult.Message ?? $"Stop query by trigger");
                        }
                       

                    }
                    else if (str.Contains("fdgsdfsd45fsssas"))
                    {
                        // The second marker: the JSON is read as RunTriggerData. The trigger it
                        // names is then fired with the same ref filter.
                        var runResult = JsonConvert.DeserializeObject<RunTriggerData>(result.ToString());
                        var exculteDatas = data as ExecTriggerData;
                        if (runResult.Parameters != null)
                        {
                            // When the data is not ExecTriggerData, a fresh object carries the
                            // parameters and the original data is left as it was.
                            if (exculteDatas == null)
                            {
                                exculteDatas = new ExecTriggerData();
                            }


                            if (exculteDatas.ResponseDatas == null)
                            {
                                exculteDatas.ResponseDatas = new Dictionary<string, object>();
                            }

                            // Parameters overwrite keys that already exist and add the rest.
                            // Example: existing {"a":1} with parameters {"a":2,"b":3} gives
                            // {"a":2,"b":3}.
                            foreach (var item in runResult.Parameters)
                            {
                                if (exculteDatas.ResponseDatas.ContainsKey(item.Key))
                                {
                                    exculteDatas.ResponseDatas[item.Key] = item.Value;
                                }
                                else
                                {
                                    exculteDatas.ResponseDatas.Add(item.Key, item.Value);
                                }
                            }
                        }
                        // Runs even when Parameters is null, in which case the cast data, possibly
                        // null, is passed.
                        ExecuteTrigger(runResult.Name, query, queryService, exculteDatas, ref customQueryFilter);
                    }
                    else if (str.Contains("sddfsdfdfsdfsdf"))
                    {
                        // The third marker: the JSON is read as CustomQueryFilter and used to
                        // resume this query after SleepTime milliseconds.
                        var resumeQuery = JsonConvert.DeserializeObject<CustomQueryFilter>(result.ToString());

                        // Above 3000 ms, the countdown runs on this thread in one-second steps and
                        // ends early if the query is stopping or no longer syncing. Example: 5000
                        // shows "5 seconds", then counts down through 4000 to 0 and exits at
                        // -1000, after six one-second sleeps.
                        if (resumeQuery.SleepTime > 3000)
                        {
                            query.AddLog(LogItem.Info($"Query resume after {resumeQuery.SleepTime / 1000} seconds"));
                            query.UpdateQueryStatusText($"Query resume after {resumeQuery.SleepTime / 1000} seconds", false, false);
                            do
                            {
                                System.Threading.Thread.Sleep(1000);
                                if (query.IsStoping || !query.IsSyncing)
                                {
                                    break;
                                }
                                resumeQuery.SleepTime -= 1000;
                                query.UpdateQueryStatusText($"Query resume after {resumeQuery.SleepTime / 1000} seconds...", false, false);
                            } while (resumeQuery.SleepTime >= 0);

                            if (query.IsStoping || !query.IsSyncing)
                            {
                                query.AddLog(LogItem.Info("Query has stopped!"));
                            }
                            else
                            {
                                // The rerun waits until syncing has ended, then calls RunQueryById
                                // with this query's id and the deserialized filter. As a
                                // background thread, it does not keep the process alive.
                                new Thread(() =>
                                {
                                    while (query.IsSyncing)
                                    {
                                        System.Threading.Thread.Sleep(1000);

                                        query.UpdateQueryStatusText($"Wait for query stoped...", false, false);
                                    }
                                    SQLServer2MongoDb.Base.Global.LayoutViewModel.RunQueryById(query.Query.Id, resumeQuery);
                                })
                                {
                                    IsBackground = true
                                }.Start();

                                // Throwing here ends the current run, and that lets the waiting
                                // thread see that syncing has ended.
                                if (resumeQuery.StopQuery)
                                {
                                    isNeedStop = true;
                                    throw new Exception($"Stop query by trigger");
                                }
                            }

                        }
                        else
                        {
                            //run as new thread
                            new Thread(() =>
                            {
                                // At 3000 ms or less, all waiting happens on the new thread, so
                                // the trigger returns at once.
                                if (resumeQuery.SleepTime < 3000)
                                {
                                    resumeQuery.SleepTime = 3000; // minimum sleep time is 3 seconds
                                }
                                query.AddLog(LogItem.Info($"Query resume after {resumeQuery.SleepTime / 1000} seconds, click here if you want to stop"));
                                System.Threading.Thread.Sleep(resumeQuery.SleepTime);

                                // The wait ends when syncing ends or when
                                // IsNeedStopAutoResumeQuery is set. In either case RunQueryById
                                // follows.
                                while (query.IsSyncing && !query.IsNeedStopAutoResumeQuery)
                                {
                                    System.Threading.Thread.Sleep(1000);
                                    query.UpdateQueryStatusText($"Wait for query stopped...", false, false);
                                }
                                SQLServer2MongoDb.Base.Global.LayoutViewModel.RunQueryById(query.Query.Id, resumeQuery);
                            })
                            {
                                // A foreground thread, unlike the one above, so the process stays
                                // alive until the rerun has been started.
                                IsBackground = false
                            }.Start();


                            if (resumeQuery.StopQuery)
                            {
                                isNeedStop = true;
                                throw new Exception($"Stop query by trigger");
                            }
                        }
                    }
                    else if (str.Contains("hjkdfgdetercvgd"))
                    {
                        // The fourth marker: the JSON names another query to start. A null name is
                        // searched as an empty string.
                        var runQuery = JsonConvert.DeserializeObject<CustomQueryFilter>(result.ToString());
                        var queryRun = SQLServer2MongoDb.Base.Global.LayoutViewModel.FindQueryByName(runQuery.QueryName ?? "");
                        if (queryRun != null)
                        {
                            //run as new thread
                            new Thread(() =>
                            {
                                // The delay is clamped and applied on the new thread, so this
                                // trigger does not block.
                                if (runQuery.SleepTime < 3000)
                                {
                                    runQuery.SleepTime = 3000; // minimum sleep time is 3 seconds
                                }
                                query.AddLog(LogItem.Info($"Run query {queryRun.Query.Name} after {runQuery.SleepTime / 1000} seconds, click here if you want to stop"));
                                System.Threading.Thread.Sleep(runQuery.SleepTime);
                                SQLServer2MongoDb.Base.Global.LayoutViewModel.RunQueryById(queryRun.Query.Id, runQuery);
                            })
                            {
                                IsBackground = false
                            }.Start();


                            // The other query is already scheduled when StopQuery ends the current
                            // run.
                            if (runQuery.StopQuery)
                            {
                                isNeedStop = true;
                                throw new Exception($"Stop query by trigger");
                            }
                        }
                        else
                        {
                            // When no query with that name is found, the result is only logged.
                            query.AddLog(LogItem.Success("CSharp script result: " + result.ToString()));
                        }
                    }
                    else if (str.Contains("custsdf3bgnbg"))
                    {
                        // The fifth marker: a filter is created if the caller passed none. Only
                        // non-empty strings from the JSON overwrite its fields, so empty ones keep
                        // the earlier values.
                        if (customQueryFilter == null)
                        {
                            customQueryFilter = new CustomQueryFilter();
                        }
                        var newCustomQueryFilter = JsonConvert.DeserializeObject<CustomQueryFilter>(result.ToString());
                        if (!string.IsNullOrEmpty(newCustomQueryFilter.CustomQuery))
                        {
                            customQueryFilter.CustomQuery = newCustomQueryFilter.CustomQuery;
                        }
                        if (!string.IsNullOrEmpty(newCustomQueryFilter.CustomBody))
                        {
                            customQueryFilter.CustomBody = newCustomQueryFilter.CustomBody;
                        }
                        if (!string.IsNullOrEmpty(newCustomQueryFilter.ApiUrl))
                        {
                            customQueryFilter.ApiUrl = newCustomQueryFilter.ApiUrl;
                        }
                        if (!string.IsNullOrEmpty(newCustomQueryFilter.File))
                        {
                            customQueryFilter.File = newCustomQueryFilter.File;
                        }
                        if (!string.IsNullOrEmpty(newCustomQueryFilter.CallerId))
                        {
                            customQueryFilter.CallerId = newCustomQueryFilter.CallerId;
                        }

                        if (!string.IsNullOrEmpty(newCustomQueryFilter.QueryName))
                        {
                            customQueryFilter.QueryName = newCustomQueryFilter.QueryName;
                        }
                        query.AddLog(LogItem.Success("CSharp script result: " + result.ToString()));
                    }
                    else if (str.Contains("syddfdg345g"))
                    {
                        // The sixth marker: the file list, the file-name-field option and the file
                        // limit are copied onto the filter.
                        var customFilter = JsonConvert.DeserializeObject<CustomQueryFilter>(result.ToString());
                        if (customQueryFilter == null)
                        {
                            customQueryFilter = new CustomQueryFilter();
                        }
                        customQueryFilter.Files = customFilter.Files;
                        customQueryFilter.AddFileNameField = customFilter.AddFileNameField;
                        customQueryFilter.LimitFile = customFilter.LimitFile;
                        // A limit of 0 means all listed files. Example: 4 files with LimitFile 0
                        // gives a limit of 4.
                        if (customQueryFilter.LimitFile == 0)
                        {
                            customQueryFilter.LimitFile = customFilter.Files.Count;
                        }
                    }
                    else if (str.Contains("aabbccttg"))
                    {
                        // The seventh marker: Key, NameFormat and BySheet are copied without
                        // checks, so empty values replace the existing ones.
                        var customFilter = JsonConvert.DeserializeObject<CustomQueryFilter>(result.ToString());
                        if (customQueryFilter == null)
                        {
                            customQueryFilter = new CustomQueryFilter();
                        }
                        customQueryFilter.Key = customFilter.Key;
                        customQueryFilter.NameFormat = customFilter.NameFormat;
                        customQueryFilter.BySheet = customFilter.BySheet;

                    }
                    else
                    {
                        // A string result that matches no marker is only logged.
                        query.AddLog(LogItem.Success("CSharp script result: " + str));
                    }
                }
                else if (result != null)
                {
                    // A list result that none of the earlier branches used is logged as text.
                    query.AddLog(LogItem.Success("CSharp script result: " + result.ToString()));
                }

            }
            catch (Exception ex)
            {
                // The failure flag is set for every script error, including the deliberate stops
                // thrown above.
                queryService.RunTriggerFailed = true;

                // isNeedStop makes a stop requested by the script rethrow even when the trigger
                // lacks StopIfError.
                if (trigger.StopIfError || isNeedStop)
                {
                    // Only error-time triggers also set ForceStop before the rethrow.
                    if (trigger.TriggerTime == (int)TriggerTimeEnum.GetSyncDataError || trigger.TriggerTime == (int)TriggerTimeEnum.AllError)
                    {
                        query.ForceStop = true;
                    }

                    throw ex;
                }
                else
                {
                    // Other failures are logged and the run continues.
                    query.AddLog(LogItem.Error(ex));
                }
            }
            finally
            {
                // Runs after any return or exception. It empties the preprocessed dictionary and
                // its items list so that their references are released.
                if (prepoDatas[0] != null)
                {
                    if (prepoDatas[0] is IDictionary<string, object>)
                    {
                        var exData = prepoDatas[0] as IDictionary<string, object>;
                        if (exData.ContainsKey("items"))
                        {
                            if (exData["items"] is List<object>)
                            {
                                (exData["items"] as List<object>).Clear();
                            }
                            // The items entry is set to null before the dictionary itself is
                            // cleared.
                            exData["items"] = null;
                        }
                        exData.Clear();
                    }

                    prepoDatas[0] = null;
                }
                // The array is dropped as well, once its element has been cleared.
                prepoDatas = null;
            }
        }

    }


   
}
