/*
 * Uploads a local file, or a set of files zipped together, to a storage bucket through
 * GCPRestApiService, and lets user C# scripts run around the upload in three phases. Enabled
 * actions with Mode 1 run before the upload, Mode 0 after a successful upload, and Mode 2 when the
 * upload reports failure. Prepoprocess supplies the starting bucket, local path and target name,
 * and script results can rewrite them, add zipping, merge data into execTriggerData, adjust the
 * caller's customQueryFilter, schedule query runs or stop the query by throwing. One parameter
 * object is built lazily and shared across the phases, and the catch block decides between logging
 * and rethrowing. Any temporary zip is deleted in the finally block.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Linq;
using System.Threading;

using SQLServer2MongoDb.Base;
using SQLServer2MongoDb.Models;
using SQLServer2MongoDb.Services;
using SQLServer2MongoDb.Util;
using SQLServer2MongoDb.ViewModels;
using Newtonsoft.Json;
using ObdeNix.CrossSync.Helpers;
using ObdeNix.CrossSync.Services;


namespace ObdeNix.CrossSync.Models
{
    public partial class TriggerModel : BaseModel
    {
        /// <summary>
        /// trigger supplies the upload settings and the ordered action scripts, query receives log
        /// lines and status text and is the query that a rerun request restarts, and
        /// customQueryFilter is passed by ref so that filters created or changed by script results
        /// reach the caller and any nested ExecuteTrigger call.
        /// </summary>
        private void ExecuteTriggerUploadGCP(TriggerInfoModel trigger, QueryViewModel query, QueryServiceInfomation queryService, ExecTriggerData execTriggerData, ref CustomQueryFilter customQueryFilter)
        {
            // Single argument slot handed to every script call. It stays null until a script first
            // needs it, then the same object is reused by the before, after and error phases, so
            // entries written in one phase are still present in the next.
            object[] parameters = new object[1];
            // Set when a script result asks to stop the query; the catch block combines it with
            // trigger.StopIfError to choose between rethrowing the exception and only logging it.
            bool needStopQuery = false;

            // Path of the temporary zip made by a Type 0 action. It stays empty when nothing is
            // zipped, which tells the finally block there is nothing to delete.
            string zipFile = "";
            string BucketName = "";
            string Filename = "";
            // UploadFile can hold several local paths joined by commas, for example after a script
            // returns a list; the zip step splits it on commas, while the upload call receives it
            // as one string.
            string UploadFile = "";
            // The trigger's upload settings: the action list, the key for the client and the
            // preprocessing that produces the starting values.
            TriggerUploadGCPFileModel triggerGCPUploadFile = trigger.TriggerUploadGCP;            
            try
            {
                // Produces the default bucket, local file and target name from the trigger
                // settings and execTriggerData; every later phase starts from these and may
                // overwrite them.
                triggerGCPUploadFile.Prepoprocess(execTriggerData, out BucketName, out UploadFile, out Filename);
                // One client is created with the starting bucket and kept for the whole method;
                // later bucket changes from scripts are pushed into it with SetBucketName instead
                // of creating a new client.
                GCPRestApiService gcp = new GCPRestApiService(BucketName, triggerGCPUploadFile.GCPKey);
                // Without an action list the file is uploaded directly with the values from
                // Prepoprocess and no scripts run in any phase.
                if (triggerGCPUploadFile.ActionList != null)
                {
                    // Actions run strictly in list order, so each script sees the bucket, file and
                    // name left by the script before it.
                    foreach (ActionSetting action in triggerGCPUploadFile.ActionList)
                    {
                        // Only enabled Mode 1 actions take part before the upload; the zip step
                        // below sits inside this check, so a disabled action never zips.
                        if (action.IsEnabled && action.Mode == 1)
                        {
                            // The parameter object is built only when a script is actually going
                            // to run; an action with blank content can still zip files below
                            // without creating it.
                            if (parameters[0] == null && !string.IsNullOrWhiteSpace(action.Content))
                            {
                                // Built once from the values current at this moment; this loop
                                // does not refresh its entries afterwards.
                                parameters[0] = triggerGCPUploadFile.GetBeforeDownloadActionParam(execTriggerData, BucketName, UploadFile, Filename);
                            }
                            // Blank content gives a null result, which falls through every branch
                            // below; the label passed to the engine names the phase and the action
                            // id.
                            object result = !string.IsNullOrWhiteSpace(action.Content) ? CSharpScriptEngine.ExecuteTrigger(Guid.NewGuid(), trigger, queryService, action.Content, parameters, "Before Upload GCP Action " + action.Id + " ") : null;

                            // A plain string replaces the upload path. Because strings are taken
                            // by this first branch, the marker checks further down only apply to
                            // other object types whose ToString text contains a marker.
                            if (result != null && result is string)
                            {
                                UploadFile = result.ToString();
                            }
                            else if (result != null && result is List<string>)
                            {
                                // A list becomes one comma-separated value, for example ["a.csv",
                                // "b.csv"] gives "a.csv,b.csv", which the zip step later splits
                                // back into two paths.
                                UploadFile = string.Join(",", (result as List<string>));
                            }
                            else if (result != null && result is System.Dynamic.ExpandoObject)
                            {
                                // An ExpandoObject can be read as a string-keyed dictionary; only
                                // the keys it contains are applied, so a script may change just
                                // the target name and keep the bucket and file.
                                var results = result as System.Collections.Generic.IDictionary<string, object>;

                                if (results.ContainsKey("bucketName"))
                                {
                                    BucketName = results["bucketName"].ToString();
                                    // Keeps the existing client in step with the new bucket, since
                                    // the upload below goes through this client.
                                    gcp.SetBucketName(BucketName);
                                }

                                if (results.ContainsKey("uploadFile"))
                                {
                                    UploadFile = results["uploadFile"].ToString();
                                }

                                if (results.ContainsKey("fileName"))
                                {
                                    Filename = results["fileName"].ToString();
                                }

                                // The whole object is serialized to JSON so every returned value
                                // shows up in the query log.
                                query.AddLog(LogItem.Success("CSharp script result: " + JsonConvert.SerializeObject(results)));
                            }
                            else if (result != null && (!(result is System.Collections.IList)) && result.ToString().Contains("sddfsdfdfsdfsdf"))
                            {
                                // Rerun request: the text is parsed as a CustomQueryFilter whose
                                // SleepTime gives the delay in milliseconds and whose StopQuery
                                // decides whether the current run is ended right away.
                                var resumeQuery = JsonConvert.DeserializeObject<CustomQueryFilter>(result.ToString());
                                // Delays above 3000 ms are counted down here on the current thread
                                // so the remaining seconds can be shown; 3000 or less goes to the
                                // background branch, which waits at least 3000 ms.
                                if (resumeQuery.SleepTime > 3000)
                                {
                                    // Integer division drops the remainder, so 4500 ms is shown as
                                    // 4 seconds.
                                    query.AddLog(LogItem.Info("Query resume after " + (resumeQuery.SleepTime / 1000) + " seconds"));
                                    query.UpdateQueryStatusText(string.Format("Query resume after {0} seconds", (resumeQuery.SleepTime / 1000)));
                                    // Each pass sleeps one second and lowers SleepTime by 1000
                                    // until it drops below zero. With SleepTime 5000 the values go
                                    // 4000, 3000, 2000, 1000, 0, -1000, so the loop sleeps six
                                    // seconds in total.
                                    do
                                    {
                                        Thread.Sleep(1000);
                                        // If the query is being stopped or has finished syncing,
                                        // the wait ends early and the rerun is abandoned below.
                                        if (query.IsStoping || !query.IsSyncing)
                                        {
                                            break;
                                        }
                                        else
                                        {
                                            resumeQuery.SleepTime = resumeQuery.SleepTime - 1000;
                                            query.UpdateQueryStatusText(string.Format("Query resume after {0} seconds...", (resumeQuery.SleepTime / 1000)));
                                        }
                                    }
                                    while (resumeQuery.SleepTime >= 0);

                                    // Checks the same state again to tell whether the countdown
                                    // ran out or was cut short by a stop.
                                    if (query.IsStoping || !query.IsSyncing)
                                    {
                                        query.AddLog(LogItem.Info("Query has stopped!"));
                                    }
                                    else
                                    {
                                        // The restart waits on its own thread until the current
                                        // sync is no longer running, then restarts this same query
                                        // with the parsed filter, so the new run cannot overlap
                                        // the one that asked for it.
                                        new Thread(() =>
                                        {
                                            while (query.IsSyncing)
                                            {
                                                Thread.Sleep(1000);
                                                query.UpdateQueryStatusText("Wait for query stoped...");
                                            }
                                            Global.LayoutViewModel.RunQueryById(query.Query.Id, resumeQuery);
                                        })
                                        {
                                            // A background thread does not keep the process alive
                                            // on its own while it is still waiting.
                                            IsBackground = true
                                        }.Start();
                                        // The thread is already started, so the rerun still
                                        // happens while the present run is ended through the catch
                                        // block, where needStopQuery forces the rethrow.
                                        if (resumeQuery.StopQuery)
                                        {
                                            needStopQuery = true;
                                            throw new Exception("Stop query by trigger");
                                        }
                                    }
                                }
                                else
                                {
                                    // Short delays are handled off the current thread so the
                                    // trigger carries on at once. SleepTime 0 or 2000 is raised to
                                    // 3000, and exactly 3000 is kept, giving a three-second wait
                                    // before polling starts.
                                    new Thread(() =>
                                    {
                                        if (resumeQuery.SleepTime < 3000)
                                        {
                                            resumeQuery.SleepTime = 3000;
                                        }
                                        query.AddLog(LogItem.Info("Query resume after " + (resumeQuery.SleepTime / 1000) + " seconds, click here if you want to stop"));
                                        Thread.Sleep(resumeQuery.SleepTime);
                                        // After the delay it keeps polling while the query is
                                        // syncing; setting IsNeedStopAutoResumeQuery ends the
                                        // polling and lets the restart go ahead without waiting
                                        // for the sync to end.
                                        while (query.IsSyncing && !query.IsNeedStopAutoResumeQuery)
                                        {
                                            Thread.Sleep(1000);
                                            query.UpdateQueryStatusText("Wait for query stopped...");
                                        }
                                        Global.LayoutViewModel.RunQueryById(query.Query.Id, resumeQuery);
                                    }).Start();
                                    // The restart thread is independent of this check, so asking
                                    // to stop here ends the present run without cancelling the
                                    // scheduled restart.
                                    if (resumeQuery.StopQuery)
                                    {
                                        needStopQuery = true;
                                        throw new Exception("Stop query by trigger");
                                    }
                                }

                            }
                            else if (result != null && (!(result is System.Collections.IList)) && result.ToString().Contains("hjkdfgdetercvgd"))
                            {
                                // Run-another-query request: the target is looked up by QueryName,
                                // with a null name searched as an empty string.
                                var runQuery = JsonConvert.DeserializeObject<CustomQueryFilter>(result.ToString());
                                var qr = Global.LayoutViewModel.FindQueryByName(runQuery.QueryName ?? "");
                                if (qr != null)
                                {
                                    // The other query starts on a separate thread after at least
                                    // 3000 ms; unlike the rerun path it does not wait for the
                                    // current sync to finish.
                                    new Thread(() =>
                                    {
                                        if (runQuery.SleepTime < 3000)
                                        {
                                            runQuery.SleepTime = 3000;
                                        }
                                        // For example SleepTime 7000 is kept and logged as 7
                                        // seconds, while 1500 is raised to 3000 and logged as 3.
                                        query.AddLog(LogItem.Info("Run query " + qr.Query.Name + " after " + (runQuery.SleepTime / 1000) + " seconds, click here if you want to stop"));
                                        Thread.Sleep(runQuery.SleepTime);
                                        Global.LayoutViewModel.RunQueryById(qr.Query.Id, runQuery);
                                    }).Start();
                                }
                                else
                                {
                                    // When no query matches, the result is only logged and nothing
                                    // is scheduled, though StopQuery below can still end this run.
                                    query.AddLog(LogItem.Success("CSharp script result: " + result.ToString()));
                                }
                                if (runQuery.StopQuery)
                                {
                                    needStopQuery = true;
                                    throw new Exception("Stop query by trigger");
                                }
                            }
                            else if (result != null && (!(result is System.Collections.IList)) && result.ToString().Contains("custsdf3bgnbg"))
                            {
                                // Created on demand because the caller may pass null; as the
                                // parameter is by ref, the new object is what the caller sees
                                // afterwards.
                                if (customQueryFilter == null)
                                {
                                    customQueryFilter = new CustomQueryFilter();
                                }
                                var setting = JsonConvert.DeserializeObject<CustomQueryFilter>(result.ToString());
                                // Only non-empty fields overwrite, so a result carrying just
                                // CustomQuery leaves an earlier ApiUrl, File or CallerId in place.
                                if (!string.IsNullOrEmpty(setting.CustomQuery))
                                {
                                    customQueryFilter.CustomQuery = setting.CustomQuery;
                                }
                                if (!string.IsNullOrEmpty(setting.CustomBody))
                                {
                                    customQueryFilter.CustomBody = setting.CustomBody;
                                }
                                if (!string.IsNullOrEmpty(setting.ApiUrl))
                                {
                                    customQueryFilter.ApiUrl = setting.ApiUrl;
                                }
                                if (!string.IsNullOrEmpty(setting.File))
                                {
                                    customQueryFilter.File = setting.File;
                                }
                                if (!string.IsNullOrEmpty(setting.CallerId))
                                {
                                    customQueryFilter.CallerId = setting.CallerId;
                                }
                                if (!string.IsNullOrEmpty(setting.QueryName))
                                {
                                    customQueryFilter.QueryName = setting.QueryName;
                                }
                                // Unlike the two file-setting branches that follow, this one also
                                // logs the raw result text.
                                query.AddLog(LogItem.Success("CSharp script result: " + result.ToString()));
                            }
                            else if (result != null && (!(result is System.Collections.IList)) && result.ToString().Contains("syddfdg345g"))
                            {
                                if (customQueryFilter == null)
                                {
                                    customQueryFilter = new CustomQueryFilter();
                                }
                                var setting = JsonConvert.DeserializeObject<CustomQueryFilter>(result.ToString());
                                // These three values are copied as they are, including nulls or
                                // defaults from the parsed text, and SyncToFiles is reset to 0
                                // each time this result appears.
                                customQueryFilter.Files = setting.Files;
                                customQueryFilter.AddFileNameField = setting.AddFileNameField;
                                customQueryFilter.LimitFile = setting.LimitFile;
                                customQueryFilter.SyncToFiles = 0;
                            }
                            else if (result != null && (!(result is System.Collections.IList)) && result.ToString().Contains("aabbccttg"))
                            {
                                if (customQueryFilter == null)
                                {
                                    customQueryFilter = new CustomQueryFilter();
                                }
                                var setting = JsonConvert.DeserializeObject<CustomQueryFilter>(result.ToString());
                                // Key, NameFormat and BySheet are copied without an empty check,
                                // so a result that omits one resets it to the parsed default.
                                customQueryFilter.Key = setting.Key;
                                customQueryFilter.NameFormat = setting.NameFormat;
                                customQueryFilter.BySheet = setting.BySheet;
                            }
                            else if (result != null && (!(result is System.Collections.IList)) && result.ToString().Contains("fdgsdfsd45fsssas"))
                            {
                                // Nested trigger request: the text is parsed as RunTriggerData,
                                // its Parameters are merged into execTriggerData.ResponseDatas,
                                // and the trigger named by Name then runs with the same query,
                                // service and filter.
                                var temp = JsonConvert.DeserializeObject<RunTriggerData>(result.ToString());
                                if (temp.Parameters != null)
                                {
                                    // execTriggerData is a by-value parameter, so an instance
                                    // created here serves the rest of this method and the nested
                                    // trigger but is not seen by the caller.
                                    if (execTriggerData == null)
                                    {
                                        execTriggerData = new ExecTriggerData();
                                    }
                                    if (execTriggerData.ResponseDatas == null)
                                    {
                                        execTriggerData.ResponseDatas = new System.Collections.Generic.Dictionary<string, object>();
                                    }
                                    foreach (var p in temp.Parameters)
                                    {
                                        // Existing keys are overwritten and new ones added;
                                        // ResponseDatas {a:1} merged with {a:2, b:3} becomes {a:2,
                                        // b:3}.
                                        if (execTriggerData.ResponseDatas.ContainsKey(p.Key))
                                        {
                                            execTriggerData.ResponseDatas[p.Key] = p.Value;
                                        }
                                        else
                                        {
                                            execTriggerData.ResponseDatas.Add(p.Key, p.Value);
                                        }
                                    }
                                }
                                // Runs synchronously, so its changes to customQueryFilter and
                                // execTriggerData are in place before the next action; an
                                // exception it throws reaches the catch block below.
                                ExecuteTrigger(temp.Name, query, queryService, execTriggerData, ref customQueryFilter);
                            }
                            else if (result != null && (!(result is System.Collections.IList)) && result.ToString().Contains("jjjjkkffdfr"))
                            {
                                // Stop request: a non-null parsed object marks the run to stop and
                                // throws with the script's own message, or a default text when
                                // Message is null.
                                var condition = JsonConvert.DeserializeObject<StopQuery>(result.ToString());
                                if (condition != null)
                                {
                                    needStopQuery = true;
                                    if (condition.Message != null)
                                    {
                                        // Unless the message happens to begin with "Upload GCP
                                        // file", the error-phase actions do not run for it;
                                        // needStopQuery still forces the rethrow.
                                        throw new Exception(condition.Message);
                                    }
                                    else
                                    {
                                        throw new Exception("Stop query by trigger");
                                    }
                                }
                            }
                            else if (result != null)
                            {
                                // Any other non-null result is only written to the log and changes
                                // nothing.
                                query.AddLog(LogItem.Success("CSharp script result: " + result.ToString()));
                            }

                            // A Type 0 action zips whatever UploadFile holds after its script
                            // runs, even when the action's content is blank and no script ran at
                            // all.
                            if (action.Type == 0)
                            {
                                // A new GUID name in the temp folder keeps concurrent triggers
                                // from writing to the same archive.
                                zipFile = System.IO.Path.Combine(System.IO.Path.GetTempPath(), System.Guid.NewGuid().ToString() + ".zip");
                                // With UploadFile "a.csv,b.csv" both files go into one archive.
                                ZipFileHelper.Instance.ZipFile(UploadFile.Split(','), zipFile);
                                // From here on the archive is the file that gets uploaded, and
                                // later scripts see its path.
                                UploadFile = zipFile;
                            }
                        }
                    }
                }

                // Blocks on the asynchronous upload; a false result becomes an exception whose
                // message begins with "Upload GCP file", the prefix the catch block checks before
                // running error actions.
                if (gcp.UploadFileAsync(UploadFile, Filename).Result)
                {
                    query.AddLog(SQLServer2MongoDb.Util.LogItem.Success("Upload GCP file " + UploadFile + " - " + Filename + " successfuly!"));
                    if (triggerGCPUploadFile.ActionList != null)
                    {
                        // After a successful upload the same action list is walked again in order,
                        // this time for Mode 0 actions.
                        foreach (ActionSetting action in triggerGCPUploadFile.ActionList)
                        {
                            // Blank content is filtered out here, so no null results reach the
                            // branches below in this phase.
                            if (action.IsEnabled && action.Mode == 0 && !string.IsNullOrWhiteSpace(action.Content))
                            {
                                // Reuses the object built before the upload if there was one;
                                // otherwise it is built now from the final values.
                                if (parameters[0] == null)
                                {
                                    parameters[0] = triggerGCPUploadFile.GetBeforeDownloadActionParam(execTriggerData, BucketName, UploadFile, Filename);
                                }
                                (parameters[0] as IDictionary<string, object>)["uploadFile"] = UploadFile;

                                // The uploadFile entry is refreshed just before each call, so a
                                // script sees the zip path when zipping happened, or the path set
                                // by the previous after-upload script.
                                object result = CSharpScriptEngine.ExecuteTrigger(Guid.NewGuid(), trigger, queryService, action.Content, parameters, "After Upload GCP Action " + action.Id + " ");
                                if (result != null && result is string)
                                {
                                    // Results are handled as before the upload, but changes to
                                    // bucket, file or name now only affect later scripts and the
                                    // error text, because the upload has already happened.
                                    UploadFile = result.ToString();
                                }
                                else if (result != null && result is List<string>)
                                {
                                    UploadFile = string.Join(",", (result as List<string>));
                                }
                                else if (result != null && result is System.Dynamic.ExpandoObject)
                                {
                                    var results = result as System.Collections.Generic.IDictionary<string, object>;

                                    // Only the keys present are applied, as in the before phase.
                                    if (results.ContainsKey("bucketName"))
                                    {
                                        BucketName = results["bucketName"].ToString();
                                        gcp.SetBucketName(BucketName);
                                    }
                                    if (results.ContainsKey("uploadFile"))
                                    {
                                        UploadFile = results["uploadFile"].ToString();
                                    }
                                    if (results.ContainsKey("fileName"))
                                    {
                                        Filename = results["fileName"].ToString();
                                    }

                                    query.AddLog(LogItem.Success("CSharp script result: " + JsonConvert.SerializeObject(results)));
                                }
                                else if (result != null && (!(result is System.Collections.IList)) && result.ToString().Contains("fdgsdfsd45fsssas"))
                                {
                                    // Same merge and nested run as before the upload; the marker
                                    // checks here come in a different order, and only the first
                                    // matching branch runs for a result.
                                    var temp = JsonConvert.DeserializeObject<RunTriggerData>(result.ToString());
                                    if (temp.Parameters != null)
                                    {
                                        if (execTriggerData == null)
                                        {
                                            // A new instance stays local to this method, as in the
                                            // before phase.
                                            execTriggerData = new ExecTriggerData();
                                        }
                                        if (execTriggerData.ResponseDatas == null)
                                        {
                                            execTriggerData.ResponseDatas = new System.Collections.Generic.Dictionary<string, object>();
                                        }
                                        foreach (var p in temp.Parameters)
                                        {
                                            if (execTriggerData.ResponseDatas.ContainsKey(p.Key))
                                            {
                                                execTriggerData.ResponseDatas[p.Key] = p.Value;
                                            }
                                            else
                                            {
                                                execTriggerData.ResponseDatas.Add(p.Key, p.Value);
                                            }
                                        }
                                    }
                                    ExecuteTrigger(temp.Name, query, queryService, execTriggerData, ref customQueryFilter);
                                }
                                else if (result != null && (!(result is System.Collections.IList)) && result.ToString().Contains("jjjjkkffdfr"))
                                {
                                    // A stop request here ends the run even though the upload
                                    // succeeded; the catch block then treats the thrown message
                                    // like any other failure.
                                    var condition = JsonConvert.DeserializeObject<StopQuery>(result.ToString());
                                    if (condition != null)
                                    {
                                        needStopQuery = true;
                                        if (condition.Message != null)
                                        {
                                            throw new Exception(condition.Message);
                                        }
                                        else
                                        {
                                            throw new Exception("Stop query by trigger");
                                        }
                                    }
                                }
                                else if (result != null && (!(result is System.Collections.IList)) && result.ToString().Contains("sddfsdfdfsdfsdf"))
                                {
                                    // Rerun handling matches the before phase: a countdown above
                                    // 3000 ms, a 3000 ms floor on the background path.
                                    var resumeQuery = JsonConvert.DeserializeObject<CustomQueryFilter>(result.ToString());
                                    if (resumeQuery.SleepTime > 3000)
                                    {
                                        query.AddLog(LogItem.Info("Query resume after " + (resumeQuery.SleepTime / 1000) + " seconds"));
                                        query.UpdateQueryStatusText(string.Format("Query resume after {0} seconds", (resumeQuery.SleepTime / 1000)));
                                        // With SleepTime 3500 the values are 2500, 1500, 500,
                                        // -500, giving four one-second sleeps.
                                        do
                                        {
                                            Thread.Sleep(1000);
                                            if (query.IsStoping || !query.IsSyncing)
                                            {
                                                break;
                                            }
                                            else
                                            {
                                                resumeQuery.SleepTime = resumeQuery.SleepTime - 1000;
                                                query.UpdateQueryStatusText(string.Format("Query resume after {0} seconds...", (resumeQuery.SleepTime / 1000)));
                                            }
                                        }
                                        while (resumeQuery.SleepTime >= 0);

                                        // No rerun is scheduled if the query stopped during the
                                        // countdown.
                                        if (query.IsStoping || !query.IsSyncing)
                                        {
                                            query.AddLog(LogItem.Info("Query has stopped!"));
                                        }
                                        else
                                        {
                                            new Thread(() =>
                                            {
                                                while (query.IsSyncing)
                                                {
                                                    Thread.Sleep(1000);
                                                    query.UpdateQueryStatusText("Wait for query stoped...");
                                                }
                                                // Restarts the same query once its current sync has
                                                // ended.
                                                Global.LayoutViewModel.RunQueryById(query.Query.Id, resumeQuery);
                                            })
                                            {
                                                IsBackground = true
                                            }.Start();
                                            if (resumeQuery.StopQuery)
                                            {
                                                needStopQuery = true;
                                                throw new Exception("Stop query by trigger");
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // This thread is not marked as background, unlike the one
                                        // in the countdown branch.
                                        new Thread(() =>
                                        {
                                            if (resumeQuery.SleepTime < 3000)
                                            {
                                                resumeQuery.SleepTime = 3000;
                                            }
                                            query.AddLog(LogItem.Info("Query resume after " + (resumeQuery.SleepTime / 1000) + " seconds, click here if you want to stop"));
                                            Thread.Sleep(resumeQuery.SleepTime);
                                            // Same polling rule as before:
                                            // IsNeedStopAutoResumeQuery lets the restart go ahead
                                            // while the sync is still running.
                                            while (query.IsSyncing && !query.IsNeedStopAutoResumeQuery)
                                            {
                                                Thread.Sleep(1000);
                                                query.UpdateQueryStatusText("Wait for query stopped...");
                                            }
                                            Global.LayoutViewModel.RunQueryById(query.Query.Id, resumeQuery);
                                        }).Start();
                                        if (resumeQuery.StopQuery)
                                        {
                                            needStopQuery = true;
                                            throw new Exception("Stop query by trigger");
                                        }
                                    }
                                }
                                else if (result != null && (!(result is System.Collections.IList)) && result.ToString().Contains("hjkdfgdetercvgd"))
                                {
                                    // Lookup by name and delayed start follow the before phase.
                                    var runQuery = JsonConvert.DeserializeObject<CustomQueryFilter>(result.ToString());
                                    var qr = Global.LayoutViewModel.FindQueryByName(runQuery.QueryName ?? "");
                                    if (qr != null)
                                    {
                                        new Thread(() =>
                                        {
                                            if (runQuery.SleepTime < 3000)
                                            {
                                                runQuery.SleepTime = 3000;
                                            }
                                            query.AddLog(LogItem.Info("Run query " + qr.Query.Name + " after " + (runQuery.SleepTime / 1000) + " seconds, click here if you want to stop"));
                                            Thread.Sleep(runQuery.SleepTime);
                                            Global.LayoutViewModel.RunQueryById(qr.Query.Id, runQuery);
                                        }).Start();
                                    }
                                    else
                                    {
                                        query.AddLog(LogItem.Success("CSharp script result: " + result.ToString()));
                                    }
                                    // StopQuery throws after the other query has been scheduled,
                                    // so that run still starts.
                                    if (runQuery.StopQuery)
                                    {
                                        needStopQuery = true;
                                        throw new Exception("Stop query by trigger");
                                    }
                                }
                                else if (result != null && (!(result is System.Collections.IList)) && result.ToString().Contains("custsdf3bgnbg"))
                                {
                                    // Same non-empty overlay as before the upload; values set here
                                    // reach the caller through the ref parameter.
                                    if (customQueryFilter == null)
                                    {
                                        customQueryFilter = new CustomQueryFilter();
                                    }
                                    var setting = JsonConvert.DeserializeObject<CustomQueryFilter>(result.ToString());
                                    if (!string.IsNullOrEmpty(setting.CustomQuery))
                                    {
                                        customQueryFilter.CustomQuery = setting.CustomQuery;
                                    }
                                    if (!string.IsNullOrEmpty(setting.CustomBody))
                                    {
                                        customQueryFilter.CustomBody = setting.CustomBody;
                                    }
                                    if (!string.IsNullOrEmpty(setting.ApiUrl))
                                    {
                                        customQueryFilter.ApiUrl = setting.ApiUrl;
                                    }
                                    if (!string.IsNullOrEmpty(setting.File))
                                    {
                                        customQueryFilter.File = setting.File;
                                    }
                                    if (!string.IsNullOrEmpty(setting.CallerId))
                                    {
                                        customQueryFilter.CallerId = setting.CallerId;
                                    }
                                    if (!string.IsNullOrEmpty(setting.QueryName))
                                    {
                                        customQueryFilter.QueryName = setting.QueryName;
                                    }
                                    query.AddLog(LogItem.Success("CSharp script result: " + result.ToString()));
                                }
                                else if (result != null && (!(result is System.Collections.IList)) && result.ToString().Contains("syddfdg345g"))
                                {
                                    if (customQueryFilter == null)
                                    {
                                        customQueryFilter = new CustomQueryFilter();
                                    }
                                    // File settings are copied unconditionally and SyncToFiles is
                                    // reset to 0, as in the before phase.
                                    var setting = JsonConvert.DeserializeObject<CustomQueryFilter>(result.ToString());
                                    customQueryFilter.Files = setting.Files;
                                    customQueryFilter.AddFileNameField = setting.AddFileNameField;
                                    customQueryFilter.LimitFile = setting.LimitFile;
                                    customQueryFilter.SyncToFiles = 0;
                                }
                                else if (result != null && (!(result is System.Collections.IList)) && result.ToString().Contains("aabbccttg"))
                                {
                                    if (customQueryFilter == null)
                                    {
                                        customQueryFilter = new CustomQueryFilter();
                                    }
                                    // Copied without an empty check, as in the before phase.
                                    var setting = JsonConvert.DeserializeObject<CustomQueryFilter>(result.ToString());
                                    customQueryFilter.Key = setting.Key;
                                    customQueryFilter.NameFormat = setting.NameFormat;
                                    customQueryFilter.BySheet = setting.BySheet;
                                }
                                else if (result != null)
                                {
                                    // Unrecognized non-null results are only logged.
                                    query.AddLog(LogItem.Success("CSharp script result: " + result.ToString()));
                                }
                            }
                        }
                    }
                }
                else
                {
                    // The message prefix matches the check in the catch block, which is what lets
                    // the Mode 2 actions run.
                    throw new Exception("Upload GCP file " + UploadFile + " failed!");
                }

            }
            catch (Exception ex)
            {
                // Error actions run only for failures whose message starts with "Upload GCP file",
                // such as the false upload result above; other exceptions, including script stop
                // requests, go straight to the flagging and rethrow logic.
                if (ex.Message.StartsWith("Upload GCP file") && triggerGCPUploadFile.ActionList != null)
                {
                    foreach (ActionSetting action in triggerGCPUploadFile.ActionList)
                    {
                        // Only enabled Mode 2 actions with non-blank content run.
                        if (action.IsEnabled && action.Mode == 2 && !string.IsNullOrWhiteSpace(action.Content))
                        {
                            if (parameters[0] == null)
                            {
                                // Built here if neither earlier phase needed it, from the values
                                // current when the failure happened.
                                parameters[0] = triggerGCPUploadFile.GetBeforeDownloadActionParam(execTriggerData, BucketName, UploadFile, Filename);
                            }
                            (parameters[0] as IDictionary<string, object>)["uploadFile"] = UploadFile;
                            // The error key is added only when absent, so the Add call cannot meet
                            // a duplicate on the second error action; its text is then set for
                            // each action and uses the inner exception's message when there is
                            // one.
                            if (!(parameters[0] as IDictionary<string, object>).ContainsKey("error"))
                            {
                                (parameters[0] as IDictionary<string, object>).Add("error", "");
                            }

                            (parameters[0] as IDictionary<string, object>)["error"] = "Upload GCP file " + UploadFile + " failed: " + (ex.InnerException != null ? ex.InnerException.Message : ex.Message);

                            // No string, list or ExpandoObject branch comes first here, so a
                            // string result containing a marker is acted on, and file or bucket
                            // changes are not applied in this phase.
                            object result = CSharpScriptEngine.ExecuteTrigger(Guid.NewGuid(), trigger, queryService, action.Content, parameters, "Upload GCP Error Action " + action.Id + " ");
                            // Rerun after a failed upload uses the same waiting rules, but
                            // StopQuery only sets needStopQuery instead of throwing, since control
                            // is already inside the catch block.
                            if (result != null && (!(result is System.Collections.IList)) && result.ToString().Contains("sddfsdfdfsdfsdf"))
                            {
                                var resumeQuery = JsonConvert.DeserializeObject<CustomQueryFilter>(result.ToString());
                                if (resumeQuery.SleepTime > 3000)
                                {
                                    query.AddLog(LogItem.Info("Query resume after " + (resumeQuery.SleepTime / 1000) + " seconds"));
                                    query.UpdateQueryStatusText(string.Format("Query resume after {0} seconds", (resumeQuery.SleepTime / 1000)));
                                    do
                                    {
                                        Thread.Sleep(1000);
                                        if (query.IsStoping || !query.IsSyncing)
                                        {
                                            break;
                                        }
                                        else
                                        {
                                            resumeQuery.SleepTime = resumeQuery.SleepTime - 1000;
                                            query.UpdateQueryStatusText(string.Format("Query resume after {0} seconds...", (resumeQuery.SleepTime / 1000)));
                                        }
                                    }
                                    while (resumeQuery.SleepTime >= 0);

                                    // If the query stopped during the countdown, no rerun is
                                    // scheduled.
                                    if (query.IsStoping || !query.IsSyncing)
                                    {
                                        query.AddLog(LogItem.Info("Query has stopped!"));
                                    }
                                    else
                                    {
                                        new Thread(() =>
                                        {
                                            while (query.IsSyncing)
                                            {
                                                Thread.Sleep(1000);
                                                query.UpdateQueryStatusText("Wait for query stoped...");
                                            }
                                            Global.LayoutViewModel.RunQueryById(query.Query.Id, resumeQuery);
                                        })
                                        {
                                            IsBackground = true
                                        }.Start();
                                        // No throw here; the flag is read at the end of the catch
                                        // block, where it forces the exception to be rethrown.
                                        if (resumeQuery.StopQuery)
                                        {
                                            needStopQuery = true;
                                        }
                                    }
                                }
                                else
                                {
                                    new Thread(() =>
                                    {
                                        if (resumeQuery.SleepTime < 3000)
                                        {
                                            resumeQuery.SleepTime = 3000;
                                        }
                                        // The delay is at least 3000 ms, as in the other phases.
                                        query.AddLog(LogItem.Info("Query resume after " + (resumeQuery.SleepTime / 1000) + " seconds, click here if you want to stop"));
                                        Thread.Sleep(resumeQuery.SleepTime);
                                        while (query.IsSyncing && !query.IsNeedStopAutoResumeQuery)
                                        {
                                            Thread.Sleep(1000);
                                            query.UpdateQueryStatusText("Wait for query stopped...");
                                        }
                                        Global.LayoutViewModel.RunQueryById(query.Query.Id, resumeQuery);
                                    }).Start();
                                    if (resumeQuery.StopQuery)
                                    {
                                        needStopQuery = true;
                                    }
                                }

                            }
                            else if (result != null && (!(result is System.Collections.IList)) && result.ToString().Contains("fdgsdfsd45fsssas"))
                            {
                                // Nested trigger after a failure; an exception it throws
                                // propagates out of this catch block, so the flag and logging
                                // below are skipped for it, while the finally block still removes
                                // the zip.
                                var temp = JsonConvert.DeserializeObject<RunTriggerData>(result.ToString());
                                if (temp.Parameters != null)
                                {
                                    if (execTriggerData == null)
                                    {
                                        // A new instance serves only the nested trigger and later
                                        // error actions.
                                        execTriggerData = new ExecTriggerData();
                                    }
                                    if (execTriggerData.ResponseDatas == null)
                                    {
                                        execTriggerData.ResponseDatas = new System.Collections.Generic.Dictionary<string, object>();
                                    }
                                    foreach (var p in temp.Parameters)
                                    {
                                        if (execTriggerData.ResponseDatas.ContainsKey(p.Key))
                                        {
                                            execTriggerData.ResponseDatas[p.Key] = p.Value;
                                        }
                                        else
                                        {
                                            execTriggerData.ResponseDatas.Add(p.Key, p.Value);
                                        }
                                    }
                                }
                                ExecuteTrigger(temp.Name, query, queryService, execTriggerData, ref customQueryFilter);
                            }
                            else if (result != null && (!(result is System.Collections.IList)) && result.ToString().Contains("jjjjkkffdfr"))
                            {
                                var condition = JsonConvert.DeserializeObject<StopQuery>(result.ToString());
                                if (condition != null)
                                {
                                    // Throwing from inside the catch block replaces the upload
                                    // failure as the exception leaving the method, and
                                    // RunTriggerFailed is not set for it.
                                    needStopQuery = true;
                                    if (condition.Message != null)
                                    {
                                        throw new Exception(condition.Message);
                                    }
                                    else
                                    {
                                        throw new Exception("Stop query by trigger");
                                    }
                                }
                            }
                            else if (result != null && (!(result is System.Collections.IList)) && result.ToString().Contains("hjkdfgdetercvgd"))
                            {
                                // Another query is scheduled as in the other phases; StopQuery
                                // only sets the flag here.
                                var runQuery = JsonConvert.DeserializeObject<CustomQueryFilter>(result.ToString());
                                var qr = Global.LayoutViewModel.FindQueryByName(runQuery.QueryName ?? "");
                                if (qr != null)
                                {
                                    new Thread(() =>
                                    {
                                        if (runQuery.SleepTime < 3000)
                                        {
                                            runQuery.SleepTime = 3000;
                                        }
                                        query.AddLog(LogItem.Info("Run query " + qr.Query.Name + " after " + (runQuery.SleepTime / 1000) + " seconds, click here if you want to stop"));
                                        Thread.Sleep(runQuery.SleepTime);
                                        Global.LayoutViewModel.RunQueryById(qr.Query.Id, runQuery);
                                    }).Start();
                                }
                                else
                                {
                                    query.AddLog(LogItem.Success("CSharp script result: " + result.ToString()));
                                }
                                if (runQuery.StopQuery)
                                {
                                    needStopQuery = true;
                                }
                            }
                            else if (result != null && (!(result is System.Collections.IList)) && result.ToString().Contains("custsdf3bgnbg"))
                            {
                                if (customQueryFilter == null)
                                {
                                    customQueryFilter = new CustomQueryFilter();
                                }
                                // Same non-empty overlay as in the other phases; the result
                                // reaches the caller through the ref parameter.
                                var setting = JsonConvert.DeserializeObject<CustomQueryFilter>(result.ToString());
                                if (!string.IsNullOrEmpty(setting.CustomQuery))
                                {
                                    customQueryFilter.CustomQuery = setting.CustomQuery;
                                }
                                if (!string.IsNullOrEmpty(setting.CustomBody))
                                {
                                    customQueryFilter.CustomBody = setting.CustomBody;
                                }
                                if (!string.IsNullOrEmpty(setting.ApiUrl))
                                {
                                    customQueryFilter.ApiUrl = setting.ApiUrl;
                                }
                                if (!string.IsNullOrEmpty(setting.File))
                                {
                                    customQueryFilter.File = setting.File;
                                }
                                if (!string.IsNullOrEmpty(setting.CallerId))
                                {
                                    customQueryFilter.CallerId = setting.CallerId;
                                }
                                if (!string.IsNullOrEmpty(setting.QueryName))
                                {
                                    customQueryFilter.QueryName = setting.QueryName;
                                }
                                query.AddLog(LogItem.Success("CSharp script result: " + result.ToString()));
                            }
                            else if (result != null && (!(result is System.Collections.IList)) && result.ToString().Contains("syddfdg345g"))
                            {
                                if (customQueryFilter == null)
                                {
                                    customQueryFilter = new CustomQueryFilter();
                                }
                                // File settings are copied as in the other phases, with
                                // SyncToFiles reset to 0.
                                var setting = JsonConvert.DeserializeObject<CustomQueryFilter>(result.ToString());
                                customQueryFilter.Files = setting.Files;
                                customQueryFilter.AddFileNameField = setting.AddFileNameField;
                                customQueryFilter.LimitFile = setting.LimitFile;
                                customQueryFilter.SyncToFiles = 0;
                            }
                            else if (result != null && (!(result is System.Collections.IList)) && result.ToString().Contains("aabbccttg"))
                            {
                                if (customQueryFilter == null)
                                {
                                    customQueryFilter = new CustomQueryFilter();
                                }
                                // Copied without an empty check, as in the other phases.
                                var setting = JsonConvert.DeserializeObject<CustomQueryFilter>(result.ToString());
                                customQueryFilter.Key = setting.Key;
                                customQueryFilter.NameFormat = setting.NameFormat;
                                customQueryFilter.BySheet = setting.BySheet;
                            }
                            else if (result != null)
                            {
                                // Unrecognized non-null results are only logged.
                                query.AddLog(LogItem.Success("CSharp script result: " + result.ToString()));
                            }
                        }
                    }
                }
                // Marks the service as having a failed trigger for every exception that reaches
                // this line, whether it is then rethrown or only logged.
                queryService.RunTriggerFailed = true;

                // Either the trigger's own StopIfError setting or a stop request from a script
                // makes the error propagate to the caller.
                if (trigger.StopIfError | needStopQuery)
                {
                    // When an inner exception exists it is thrown in place of the wrapper, so the
                    // caller sees the underlying error.
                    if (ex.InnerException != null)
                    {
                        throw ex.InnerException;
                    }

                    // Rethrown with the stop request's message when a script stopped the query.
                    throw ex;
                }
                else
                {
                    // Otherwise the error is only logged and the surrounding query carries on.
                    query.AddLog(LogItem.Error(ex));
                }
            }
            finally
            {
                // Runs on every exit path, including rethrows; only the last zip path recorded in
                // zipFile is removed.
                if (!string.IsNullOrEmpty(zipFile))
                {
                    try
                    {
                        // A failed delete is swallowed so it cannot replace an exception already
                        // leaving the method.
                        File.Delete(zipFile);
                    }
                    catch
                    {
                    }
                }
            }
        }
    }
}
