/*
 * Runs the triggers held by this model. Each public entry point walks Triggers in list order and
 * picks either the enabled triggers whose TriggerTime matches a phase (sync folder, after query
 * finished, before export) or the triggers whose Name matches. For each one it logs a start line,
 * dispatches on TriggerType to a handler, and logs an end line. The zip handler resolves its
 * paths, optionally through C# scripts, and runs the ZipFileHelper singleton. It then hands a
 * result dictionary to a completion script, whose return value can edit the CustomQueryFilter,
 * chain another trigger, stop the current query or schedule a query run on another thread. The
 * filter reference is passed by ref through the handlers, so a filter created or edited by one
 * trigger is seen by later triggers in the same loop.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Dynamic;
using System.IO;
using System.Xml.Serialization;
using MongoDB.Driver.Linq;
using Newtonsoft.Json;
using SQLServer2MongoDb.Base.Enum;
using SQLServer2MongoDb.Models;
using SQLServer2MongoDb.Util;
using SQLServer2MongoDb.ViewModels;
using SQLServer2MongoDb.Services;
using SQLServer2MongoDb.Base;
using static SQLServer2MongoDb.Base.Global;
using System.Linq;
using System.Threading;
using ObdeNix.CrossSync.Helpers;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using somary = System.Collections.Generic.Dictionary<string, object>;
using wummary = System.Collections.Generic.IDictionary<string, object>;

namespace ObdeNix.CrossSync.Models
{
    public partial class TriggerModel : BaseModel
	{
		/// <summary>
		/// Runs, in list order, each enabled trigger scheduled for the sync-folder phase, with
		/// triggerData as the payload. customQueryFilter is a by-value parameter handed on by ref.
		/// A filter object created by a handler therefore replaces the local reference for later
		/// triggers in this loop but is not returned to the caller, while edits to an existing
		/// filter object are visible to the caller. An exception from any handler ends the loop and
		/// leaves this method.
		/// </summary>
		public void ExecuteSyncFolder(QueryViewModel query, QueryServiceInfomation queryService, ExecTriggerData triggerData, CustomQueryFilter customQueryFilter)
		{
			// A null or empty Triggers list makes the call a no-op.
			if (Triggers == null || Triggers.Count == 0)
			{
				return;
			}

			foreach (TriggerInfoModel t in Triggers) {
				if (t.IsEnable && t.TriggerTime == (byte)TriggerTimeEnum.SyncFolder) {
					query.AddLog(LogItem.Normal($"----- Execute trigger sync folder: {t.TriggerName}"));
					// A TriggerType not listed in this switch does nothing, but the start and done
					// log lines are still written.
					switch (t.TriggerType) {
						case TriggerTypeEnum.API:
							ExecuteTriggerApi (t, query, queryService, triggerData);
							break;
						case TriggerTypeEnum.CSharpScript:
							// The script handler receives null for allData because this phase has
							// only triggerData.
							ExecuteTriggerCSharpScript (t, query, queryService, triggerData, null, ref customQueryFilter);
							break;
						case TriggerTypeEnum.File:
							ExecuteTriggerFile (t, query, triggerData, queryService);
							break;
						case TriggerTypeEnum.SendMail:
							ExecuteTriggerSendMail(t, query, queryService, triggerData);
							break;

                        case TriggerTypeEnum.DownloadGCP:
                            ExecuteTriggerDownloadGCP(t, query, queryService, triggerData, ref customQueryFilter);
                            break;
                        case TriggerTypeEnum.UploadGCP:
                            ExecuteTriggerUploadGCP(t, query, queryService, triggerData, ref customQueryFilter);
                            break;
                        case TriggerTypeEnum.ZipAndUnzip:
                            ExecuteTriggerZipAndUnZip(t, query, queryService, triggerData, ref customQueryFilter);
                            break;

                    }

					query.AddLog(LogItem.Normal("-----  Execute trigger sync folder done!"));
				}
			}
		}

		/// <summary>
		/// Same dispatch as ExecuteSyncFolder, but for triggers timed AfterQueryFinished. Here data
		/// and allData are passed through untyped to the API, script, file and mail handlers.
		/// </summary>
		public void ExecuteAfter(QueryViewModel query, QueryServiceInfomation queryService, object data, object allData, CustomQueryFilter customQueryFilter)
		{
			if (Triggers == null || Triggers.Count == 0)
			{
				return;
			}

			foreach (TriggerInfoModel t in Triggers) {
				if (t.IsEnable && t.TriggerTime == (byte)TriggerTimeEnum.AfterQueryFinished) {
					query.AddLog(LogItem.Normal($"----- Execute trigger query finished: {t.TriggerName}"));
					switch (t.TriggerType) {
						case TriggerTypeEnum.API:
							ExecuteTriggerApi (t, query, queryService, data, allData);
							break;
						case TriggerTypeEnum.CSharpScript:
							ExecuteTriggerCSharpScript (t, query, queryService, data, allData, ref customQueryFilter);
							break;
						case TriggerTypeEnum.File:
							ExecuteTriggerFile (t, query, data, queryService);
							break;
						case TriggerTypeEnum.SendMail:
							ExecuteTriggerSendMail(t, query, queryService, data, allData);
							break;

						case TriggerTypeEnum.DownloadGCP:
							// The GCP and zip handlers take an ExecTriggerData. The as cast hands
							// them null when data is of any other type.
							ExecuteTriggerDownloadGCP(t, query, queryService, data as ExecTriggerData, ref customQueryFilter);
							break;
						case TriggerTypeEnum.UploadGCP:
							ExecuteTriggerUploadGCP(t, query, queryService, data as ExecTriggerData, ref customQueryFilter);
							break;
                        case TriggerTypeEnum.ZipAndUnzip:
                            ExecuteTriggerZipAndUnZip(t, query, queryService, data as ExecTriggerData, ref customQueryFilter);
                            break;
                    }

					query.AddLog(LogItem.Normal("-----  Execute trigger query finished done!"));
				}
			}
		}

        /// <summary>
        /// Dispatch for triggers timed BeforeExport. It mirrors ExecuteAfter case for case,
        /// including the as casts for the GCP and zip handlers.
        /// </summary>
        public void ExecuteBeforeExport(QueryViewModel query, QueryServiceInfomation queryService, object data, object allData, CustomQueryFilter customQueryFilter)
        {
            if (Triggers == null || Triggers.Count == 0)
            {
                return;
            }

            foreach (TriggerInfoModel t in Triggers) {
                if (t.IsEnable && t.TriggerTime == (byte)TriggerTimeEnum.BeforeExport) {
                    query.AddLog(LogItem.Normal($"----- Execute trigger before export: {t.TriggerName}"));
                    switch (t.TriggerType) {
                        case TriggerTypeEnum.API:
                            ExecuteTriggerApi (t, query, queryService, data, allData);
                            break;
                        case TriggerTypeEnum.CSharpScript:
                            ExecuteTriggerCSharpScript (t, query, queryService, data, allData, ref customQueryFilter);
                            break;
                        case TriggerTypeEnum.File:
                            ExecuteTriggerFile (t, query, data, queryService);
                            break;
                        case TriggerTypeEnum.SendMail:
                            ExecuteTriggerSendMail(t, query, queryService, data, allData);
                            break;

                        case TriggerTypeEnum.DownloadGCP:
                            ExecuteTriggerDownloadGCP(t, query, queryService, data as ExecTriggerData, ref customQueryFilter);
                            break;
                        case TriggerTypeEnum.UploadGCP:
                            ExecuteTriggerUploadGCP(t, query, queryService, data as ExecTriggerData, ref customQueryFilter);
                            break;
                        case TriggerTypeEnum.ZipAndUnzip:
                            ExecuteTriggerZipAndUnZip(t, query, queryService, data as ExecTriggerData, ref customQueryFilter);
                            break;

                    }

                    query.AddLog(LogItem.Normal("-----  Execute trigger query finished done!"));
                }
            }
        }

        /// <summary>
        /// Runs the triggers chosen by Name rather than by timing, so matching ignores IsEnable and
        /// TriggerTime, and every trigger with that Name runs in list order. Unlike the phase
        /// methods, customQueryFilter is a ref parameter here, so a filter created or replaced by a
        /// handler reaches the caller. HandlerZipAndUnZipCompleted calls back into this method to
        /// chain a trigger named by a script result.
        /// </summary>
        public void ExecuteTrigger(string triggerName, QueryViewModel query, QueryServiceInfomation queryService, ExecTriggerData data, ref CustomQueryFilter customQueryFilter)
        {
            if (Triggers == null || Triggers.Count == 0)
            {
                return;
            }

            foreach (TriggerInfoModel t in Triggers)
            {
                if (t.Name == triggerName)
                {
                    // The log shows TriggerName, while the match above uses Name.
                    query.AddLog(LogItem.Normal($"----- Execute trigger: {t.TriggerName}"));
                    switch (t.TriggerType)
                    {
                        case TriggerTypeEnum.API:
                            ExecuteTriggerApi(t, query, queryService, data);
                            break;
                        case TriggerTypeEnum.CSharpScript:
                            ExecuteTriggerCSharpScript(t, query, queryService, data, null, ref customQueryFilter);
                            break;
                        case TriggerTypeEnum.File:
                            ExecuteTriggerFile(t, query, data, queryService);
                            break;
                        case TriggerTypeEnum.SendMail:
                            ExecuteTriggerSendMail(t, query, queryService, data);
                            break;

                        case TriggerTypeEnum.DownloadGCP:
                            ExecuteTriggerDownloadGCP(t, query, queryService, data, ref customQueryFilter);
                            break;
                        case TriggerTypeEnum.UploadGCP:
                            ExecuteTriggerUploadGCP(t, query, queryService, data, ref customQueryFilter);
                            break;
                        case TriggerTypeEnum.ZipAndUnzip:
                            ExecuteTriggerZipAndUnZip(t, query, queryService, data, ref customQueryFilter);
                            break;
                    }

                    query.AddLog(LogItem.Normal("----- Execute trigger done!"));
                }
            }
        }

        #region zip unzip

        /// <summary>
        /// Performs one zip or one unzip, chosen by TriggerZipUnZip.Unzip. Each path setting is
        /// first resolved by the model's preprocess method, which also returns the object handed to
        /// scripts. A setting that contains "return " or "throw " is run as C# script source, and a
        /// non-null result replaces the preprocessed value. The optional Completed script runs
        /// after success and also after failure, reading success, error and file-list keys from
        /// that object.
        /// </summary>
        private void ExecuteTriggerZipAndUnZip(TriggerInfoModel trigger, QueryViewModel query, QueryServiceInfomation queryService,
            ExecTriggerData execTriggerData, ref CustomQueryFilter customQueryFilter)
        {
            // par is the single-argument array handed to every script of this trigger. par[0]
            // holds the preprocess result, which is read back as an IDictionary<string, object>
            // and filled in before the Completed script runs, so each of these scripts sees the
            // same object.
            object[] par = new object[1];
            TriggerZipAndUnzipModel zipUnzip = trigger.TriggerZipUnZip;
            // Set only by HandlerZipAndUnZipCompleted when a script result asks to stop. The catch
            // block uses it to skip a second Completed run and to rethrow even when StopIfError is
            // off.
            bool isForceStopQuery = false;
            try
            {
                // Guarantees a filter object before HandlerZipAndUnZipCompleted writes File, Dir
                // and other fields to it. Because the parameter is ref, the new object flows back
                // to the dispatcher.
                if (customQueryFilter == null) customQueryFilter = new CustomQueryFilter();

                if (zipUnzip.Unzip)
                {
                    string filePath, outputFolder;
                    // PrepoprocessUnZip supplies the default archive path and output folder from
                    // the trigger data and the query's LastOrderValue, and returns the script
                    // argument.
                    par[0] = zipUnzip.PrepoprocessUnZip(execTriggerData, query.LastOrderValue, out filePath, out outputFolder);
                    if (zipUnzip.FilePath.Contains("return ") || zipUnzip.FilePath.Contains("throw "))
                    {
                        var exs = CSharpScriptEngine.ExecuteTrigger(Guid.NewGuid(), trigger, queryService, zipUnzip.FilePath, par, "UnZip File Path");
                        // The script result's ToString replaces filePath; a null result leaves the
                        // preprocessed path in place.
                        if(exs!= null) filePath = exs.ToString();
                    }

                    if (zipUnzip.OutputFolder.Contains("return ") || zipUnzip.OutputFolder.Contains("throw "))
                    {
                        var exs = CSharpScriptEngine.ExecuteTrigger(Guid.NewGuid(), trigger, queryService, zipUnzip.OutputFolder, par, "UnZip Output Folder");
                        if (exs != null) outputFolder = exs.ToString();
                    }

                    // CreateDirectory does nothing when the folder already exists, so extraction
                    // always has a target folder.
                    Directory.CreateDirectory(outputFolder);
                    var unzipFiles = ObdeNix.CrossSync.Helpers.ZipFileHelper.Instance.UnzipFile(filePath, outputFolder);
                    query.AddLog(LogItem.Success($"UnZip completed {unzipFiles.Count} file(s) to folder {outputFolder}"));
                    if (!string.IsNullOrWhiteSpace(zipUnzip.Completed))
                    {
                        // Keys are upserted rather than added, so a key already present from
                        // preprocessing is overwritten instead of raising a duplicate-key error.
                        wummary data = par[0] as wummary;
                        
                        if(data.ContainsKey("unzipFiles")) data["unzipFiles"] = unzipFiles; else data.Add("unzipFiles", unzipFiles);
                        if (data.ContainsKey("success")) data["success"] = true; else data.Add("success", true);
                        HandlerZipAndUnZipCompleted(trigger, query, queryService, execTriggerData, par, zipUnzip.Completed, "UnZip Completed", ref isForceStopQuery, ref customQueryFilter);

                    }

                }
                else
                {
                    string files, fileName;
                    // PrepoprocessZip supplies a comma-separated source list in files and the
                    // archive path in fileName.
                    par[0] = zipUnzip.PrepoprocessZip(execTriggerData, query.LastOrderValue, out files, out fileName);
                    if (zipUnzip.Files.Contains("return ") || zipUnzip.Files.Contains("throw "))
                    {
                        var exs = CSharpScriptEngine.ExecuteTrigger(Guid.NewGuid(), trigger, queryService, zipUnzip.Files, par, "Zip Files");
                        if (exs != null)
                        {
                            // A script may return a single string, taken as already
                            // comma-separated, or a List<string>, which is joined with commas; for
                            // example a list of a.csv and b.csv becomes "a.csv,b.csv". Any other
                            // result type leaves files unchanged.
                            if (exs is string) files = exs.ToString();
                            else if (exs is List<string>) files = string.Join(",", exs as List<string>);
                        }
                    }
                    if (zipUnzip.FileName.Contains("return ") || zipUnzip.FileName.Contains("throw "))
                    {
                        var exs = CSharpScriptEngine.ExecuteTrigger(Guid.NewGuid(), trigger, queryService, zipUnzip.FileName, par, "Zip File Name");
                        if (exs != null) fileName = exs.ToString();
                    }
                    // The archive's parent folder is created when it does not exist yet.
                    string directoryName = Path.GetDirectoryName(fileName);
                    if (!Directory.Exists(directoryName)) Directory.CreateDirectory(directoryName);
                    // An archive already at fileName is deleted first, so each run writes the
                    // archive fresh.
                    if (File.Exists(fileName)) File.Delete(fileName);

                    // Empty entries are dropped, so "a.csv,,b.csv," zips two files.
                    ObdeNix.CrossSync.Helpers.ZipFileHelper.Instance.ZipFile(files.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries), fileName);

                    query.AddLog(LogItem.Success($"Zip completed {fileName}"));
                    if (!string.IsNullOrWhiteSpace(zipUnzip.Completed))
                    {

                        wummary data = par[0] as wummary;

                        // The Completed script receives the same split list, as an array, under
                        // zipFiles.
                        if (data.ContainsKey("zipFiles")) data["zipFiles"] = files.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries); else data.Add("zipFiles", files.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
                        if (data.ContainsKey("success")) data["success"] = true; else data.Add("success", true);
                        HandlerZipAndUnZipCompleted(trigger, query, queryService, execTriggerData, par, zipUnzip.Completed, "Zip Completed", ref isForceStopQuery, ref customQueryFilter);

                    }
                }
            }
            catch (Exception ex)
            {
                // On failure the Completed script still runs, with success false and the error
                // text. It is skipped when that script already forced a stop during the success
                // path, or when no Completed script is set.
                if (!isForceStopQuery && !string.IsNullOrWhiteSpace(zipUnzip.Completed))
                {
                    wummary data = par[0] as wummary;

                    if (data.ContainsKey("success")) data["success"] = false; else data.Add("success", false);
                    // Prefers the inner exception's message when one exists, which matches what is
                    // logged and rethrown below.
                    if (data.ContainsKey("error")) data["error"] = (ex.InnerException != null ? ex.InnerException.Message : ex.Message); else data.Add("error", (ex.InnerException != null ? ex.InnerException.Message : ex.Message));
                    // An exception thrown from this call, such as a stop request, leaves the
                    // method from inside the catch block, so the lines after it do not run.
                    HandlerZipAndUnZipCompleted(trigger, query, queryService, execTriggerData, par, zipUnzip.Completed, trigger.TriggerZipUnZip.Unzip ? "UnZip Completed" : "Zip Completed", ref isForceStopQuery, ref customQueryFilter);

                }
                // Flags the run as having a failed trigger, even when the error is only logged.
                queryService.RunTriggerFailed = true;
                // The error propagates to the dispatcher, and from there out of its trigger loop,
                // when the trigger stops on error or a script asked to stop. The inner exception
                // is thrown in place of its wrapper.
                if (trigger.StopIfError || isForceStopQuery)
                {
                    if (ex.InnerException != null)
                    {
                        throw ex.InnerException;
                    }
                    else
                    {
                        throw ex;
                    }
                }
                // Otherwise the error is only logged, and the remaining triggers in the loop still
                // run.
                query.AddLog(LogItem.Error($"Execute trigger zip and unzip error: {(ex.InnerException != null ? ex.InnerException.Message : ex.Message)}"));
            }
        }

        /// <summary>
        /// Runs a completion script (content) with par and interprets its return value; k is the
        /// label handed to the script engine. Type checks come first: a string or a
        /// List&lt;string&gt; sets File, and an ExpandoObject may set File and Dir. Because a
        /// string result is always taken by the first branch, marker matching applies only to
        /// non-list results of other types whose ToString text contains a fixed marker. The first
        /// marker found picks the branch, so the order of the checks decides the outcome. Most
        /// branches need a non-null customQueryFilter, which the zip handler ensures.
        /// </summary>
        private void HandlerZipAndUnZipCompleted(TriggerInfoModel trigger, QueryViewModel query, QueryServiceInfomation queryService,
            ExecTriggerData execTriggerData, object[] par, string content, string k, ref bool isForceStopQuery, ref CustomQueryFilter customQueryFilter)
        {
            var rsp = CSharpScriptEngine.ExecuteTrigger(Guid.NewGuid(), trigger, queryService, content, par, k);
            if (rsp != null && rsp is string)
            {
                // A plain string becomes the query's file value, either one path or a comma list.
                customQueryFilter.File = rsp.ToString();
            }
            else if (rsp != null && rsp is List<string>)
            {
                customQueryFilter.File = string.Join(",", rsp as List<string>);
            }
            else if (rsp != null && rsp is ExpandoObject)
            {
                // ExpandoObject implements IDictionary<string, object>, so its members are read as
                // keys.
                wummary keyValues = rsp as wummary;

                if(keyValues.ContainsKey("file")) customQueryFilter.File = keyValues["file"].ToString();
                // When both file and files are present, files wins because it is applied second;
                // its list is joined with commas.
                if (keyValues.ContainsKey("files")) customQueryFilter.File = string.Join(",", keyValues["files"] as List<string>);
                if (keyValues.ContainsKey("dir")) customQueryFilter.Dir = keyValues["dir"].ToString();

                query.AddLog(LogItem.Success("CSharp script result: " + JsonConvert.SerializeObject(keyValues)));
            }
            else if (rsp != null && !(rsp is IList) && rsp.ToString().Contains("fdgsdfsd45fsssas"))
            {
                // The result is parsed as RunTriggerData. Its Parameters are upserted into
                // ResponseDatas, creating the trigger data and the dictionary when either is
                // absent, and the named trigger then runs through ExecuteTrigger with the current
                // filter. A trigger data object created here is local and reaches only the chained
                // trigger.
                RunTriggerData runTrigger = JsonConvert.DeserializeObject<RunTriggerData>(rsp.ToString());
                if (runTrigger.Parameters != null)
                {
                    if (execTriggerData == null) execTriggerData = new ExecTriggerData();
                    if (execTriggerData.ResponseDatas == null) execTriggerData.ResponseDatas = new somary();

                    foreach (var parameter in runTrigger.Parameters)
                    {
                        if (execTriggerData.ResponseDatas.ContainsKey(parameter.Key)) execTriggerData.ResponseDatas[parameter.Key] = parameter.Value;
                        else execTriggerData.ResponseDatas.Add(parameter.Key, parameter.Value);
                    }
                }
                ExecuteTrigger(runTrigger.Name, query, queryService, execTriggerData, ref customQueryFilter);
            }
            else if (rsp != null && !(rsp is IList) && rsp.ToString().Contains("jjjjkkffdfr"))
            {
                // Sets isForceStopQuery before throwing, so ExecuteTriggerZipAndUnZip rethrows
                // without running the Completed script again; the message defaults to Stop query
                // by trigger.
                StopQuery stopQuery = JsonConvert.DeserializeObject<StopQuery>(rsp.ToString());

                if (stopQuery != null)
                {
                    isForceStopQuery = true;
                    if (stopQuery.Message != null)
                    {
                        throw new Exception(stopQuery.Message);
                    }
                    else
                    {
                        throw new Exception("Stop query by trigger");
                    }
                }
            }
            else if (rsp != null && !(rsp is IList) && rsp.ToString().Contains("sddfsdfdfsdfsdf"))
            {
                // The result is parsed as a CustomQueryFilter, which later becomes the filter for
                // running this same query again by its Id. SleepTime is in milliseconds: above
                // 3000 the wait is counted down here on the calling thread, and otherwise a
                // separate thread waits.
                CustomQueryFilter resumeQuery = JsonConvert.DeserializeObject<CustomQueryFilter>(rsp.ToString());
                if (resumeQuery.SleepTime > 3000)
                {
                    query.AddLog(LogItem.Info($"Query resume after {resumeQuery.SleepTime / 1000} seconds"));
                    query.UpdateQueryStatusText($"Query resume after {resumeQuery.SleepTime / 1000} seconds");
                    // Each pass sleeps one second, breaks out if the query is stopping or no
                    // longer syncing, and then subtracts 1000. With a SleepTime of 10000 the loop
                    // makes 11 passes and ends at -1000, because 0 still meets the condition.
                    do
                    {
                        System.Threading.Thread.Sleep(1000);
                        if (query.IsStoping || !query.IsSyncing) break;
                        resumeQuery.SleepTime -= 1000;
                        query.UpdateQueryStatusText($"Query resume after {resumeQuery.SleepTime / 1000} seconds...");
                    }
                    while (resumeQuery.SleepTime >= 0);
                    // A stop, or the end of syncing, during the countdown cancels the rerun.
                    if (query.IsStoping || !query.IsSyncing)
                    {
                        query.AddLog(LogItem.Info("Query has stopped!"));
                        return;
                    }
                    // After the countdown, a background thread polls once per second until the
                    // current run stops syncing and only then starts the rerun, so the two runs do
                    // not overlap.
                    var th = new Thread(() =>
                    {
                        while (query.IsSyncing)
                        {
                            System.Threading.Thread.Sleep(1000);
                            query.UpdateQueryStatusText("Wait for query stoped...");
                        }
                        Global.LayoutViewModel.RunQueryById(query.Query.Id, resumeQuery);
                    })
                    {
                        IsBackground = true
                    };

                    th.Start();
                    // With StopQuery set, the current run is ended by throwing once the rerun
                    // thread has started.
                    if (resumeQuery.StopQuery)
                    {
                        isForceStopQuery = true;
                        throw new Exception("Stop query by trigger");
                    }
                }
                else
                {
                    // For a SleepTime of 3000 or less, the thread raises the wait to at least 3000
                    // ms (for example 500 becomes 3000) and sleeps that long. It then waits for
                    // the current run to stop syncing. IsNeedStopAutoResumeQuery ends that wait
                    // early, but the rerun still starts.
                    var th = new Thread(() =>
                    {
                        if (resumeQuery.SleepTime < 3000) resumeQuery.SleepTime = 3000;
                        query.AddLog(LogItem.Info($"Query resume after {resumeQuery.SleepTime / 1000} seconds, click here if you want to stop"));

                        Thread.Sleep(resumeQuery.SleepTime);

                        while (query.IsSyncing && !query.IsNeedStopAutoResumeQuery)
                        {
                            System.Threading.Thread.Sleep(1000);
                            query.UpdateQueryStatusText("Wait for query stopped...");
                        }
                        Global.LayoutViewModel.RunQueryById(query.Query.Id, resumeQuery);
                    });

                    th.Start();
                    if (resumeQuery.StopQuery)
                    {
                        isForceStopQuery = true;
                        throw new Exception("Stop query by trigger");
                    }
                }
            }
            else if (rsp != null && !(rsp is IList) && rsp.ToString().Contains("hjkdfgdetercvgd"))
            {
                // Runs a different query, looked up by QueryName with null treated as an empty
                // name, on a new thread after at least 3000 ms. When no query is found, the raw
                // result is only logged. StopQuery is honoured whether or not the query was found.
                CustomQueryFilter runQuery = JsonConvert.DeserializeObject<CustomQueryFilter>(rsp.ToString());
                var runq = Global.LayoutViewModel.FindQueryByName(runQuery.QueryName ?? "");
                if (runq != null)
                {
                    var th = new Thread(() =>
                    {
                        if (runQuery.SleepTime < 3000) runQuery.SleepTime = 3000;
                        query.AddLog(LogItem.Info($"Run query {runq.Query.Name} after {runQuery.SleepTime / 1000} seconds, click here if you want to stop"));
                        Thread.Sleep(runQuery.SleepTime);
                        Global.LayoutViewModel.RunQueryById(runq.Query.Id, runQuery);
                    });

                    th.Start();
                }
                else
                {
                    query.AddLog(LogItem.Success("CSharp script result: " + rsp.ToString()));
                }

                if (runQuery.StopQuery)
                {
                    isForceStopQuery = true;
                    throw new Exception("Stop query by trigger");
                }
            }
            else if (rsp != null && !(rsp is IList) && rsp.ToString().Contains("custsdf3bgnbg"))
            {
                // Only non-empty fields of the parsed result overwrite the current filter; a
                // result that sets only ApiUrl keeps the existing CustomQuery, CustomBody, File,
                // CallerId and QueryName.
                if (customQueryFilter == null) customQueryFilter = new CustomQueryFilter();

                CustomQueryFilter cruf = JsonConvert.DeserializeObject<CustomQueryFilter>(rsp.ToString());
                if (!string.IsNullOrEmpty(cruf.CustomQuery))
                {
                    customQueryFilter.CustomQuery = cruf.CustomQuery;
                }
                if (!string.IsNullOrEmpty(cruf.CustomBody))
                {
                    customQueryFilter.CustomBody = cruf.CustomBody;
                }
                if (!string.IsNullOrEmpty(cruf.ApiUrl))
                {
                    customQueryFilter.ApiUrl = cruf.ApiUrl;
                }
                if (!string.IsNullOrEmpty(cruf.File))
                {
                    customQueryFilter.File = cruf.File;
                }
                if (!string.IsNullOrEmpty(cruf.CallerId))
                {
                    customQueryFilter.CallerId = cruf.CallerId;
                }
                if (!string.IsNullOrEmpty(cruf.QueryName))
                {
                    customQueryFilter.QueryName = cruf.QueryName;
                }

                query.AddLog(LogItem.Success("CSharp script result: " + rsp.ToString()));
            }
            else if (rsp != null && !(rsp is IList) && rsp.ToString().Contains("syddfdg345g"))
            {
                // Copies the file-sync settings as given, nulls included, and resets SyncToFiles
                // to 0.
                CustomQueryFilter cq = JsonConvert.DeserializeObject<CustomQueryFilter>(rsp.ToString());
                customQueryFilter.Files = cq.Files;
                customQueryFilter.AddFileNameField = cq.AddFileNameField;
                customQueryFilter.LimitFile = cq.LimitFile;
                customQueryFilter.SyncToFiles = 0;
            }
            else if (rsp != null && !(rsp is IList) && rsp.ToString().Contains("aabbccttg"))
            {
                // Key, NameFormat and BySheet are copied unconditionally, so any of them missing
                // from the result becomes its default value in the filter.
                CustomQueryFilter cq = JsonConvert.DeserializeObject<CustomQueryFilter>(rsp.ToString());
                customQueryFilter.Key = cq.Key;
                customQueryFilter.NameFormat = cq.NameFormat;
                customQueryFilter.BySheet = cq.BySheet;
            }
            else if (rsp != null)
            {
                // Any other non-null result, including lists that are not List<string>, is only
                // logged; a null result does nothing.
                query.AddLog(LogItem.Success("CSharp script result: " + rsp.ToString()));
            }
        }
        #endregion
    }
}
