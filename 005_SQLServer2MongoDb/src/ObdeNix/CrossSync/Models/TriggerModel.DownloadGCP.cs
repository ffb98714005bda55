/*
 * Downloads one or more objects from a GCP storage bucket into a local folder as one trigger step,
 * and lets user C# scripts steer each stage. ExecuteTriggerDownloadGCP first resolves the bucket,
 * object list, output folder and file name, then runs enabled before-download scripts that may
 * rewrite them. It then downloads either a list of objects or a single object, runs optional
 * unzipping and after-download scripts that can replace the resulting file list, and runs error
 * scripts when a download fails. Every script result is matched against one shared set of result
 * shapes that can chain another trigger, stop the query, schedule a rerun or edit the ref
 * CustomQueryFilter. The final local paths go into customQueryFilter.File and
 * execTriggerData.ResponseDatas for later steps, and IsGcpPathInOutputFolder keeps paths built
 * from object names inside the output folder.
 */
using MongoDB.Bson;
using Newtonsoft.Json;
using ObdeNix.CrossSync.Helpers;
using ObdeNix.CrossSync.Services;
using SQLServer2MongoDb.Base;
using SQLServer2MongoDb.Models;
using SQLServer2MongoDb.Services;
using SQLServer2MongoDb.Util;
using SQLServer2MongoDb.ViewModels;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Threading;

namespace ObdeNix.CrossSync.Models
{
    public partial class TriggerModel : BaseModel
    {
        /// <summary>
        /// Returns true when path, once made absolute, lies under outputFolder. Both sides go
        /// through Path.GetFullPath, so ".." segments are resolved before the comparison: with
        /// outputFolder C:\out, the path C:\out\in\a.zip passes, while C:\out\..\x.zip becomes
        /// C:\x.zip and fails. Relative inputs resolve against the process's current directory.
        /// </summary>
        private static bool IsGcpPathInOutputFolder(string outputFolder, string path)
        {
            // A null or empty folder stands for the current directory, the same base a relative
            // Path.Combine result resolves against.
            var root = Path.GetFullPath(string.IsNullOrEmpty(outputFolder) ? "." : outputFolder);
            // Appending a separator limits the prefix test to whole folder names: without it, root
            // C:\out would also accept C:\outside\a.zip. A root that already ends in a separator,
            // such as the drive root C:\, is left unchanged.
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()) && !root.EndsWith(Path.AltDirectorySeparatorChar.ToString()))
                root += Path.DirectorySeparatorChar;
            var full = Path.GetFullPath(path);
            // The comparison is ordinal and ignores case, so C:\OUT\in\a.zip counts as inside
            // C:\out.
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Runs the download step for one trigger. customQueryFilter is passed by ref, so script
        /// edits and the final file list reach the caller, and a null filter is replaced with a new
        /// one before anything is written to it. All failures end in the catch at the bottom. That
        /// catch marks queryService.RunTriggerFailed and rethrows only when the trigger has
        /// StopIfError or a script asked to stop the query. Otherwise the failure is only logged
        /// and the caller continues.
        /// </summary>
        private void ExecuteTriggerDownloadGCP(TriggerInfoModel trigger, QueryViewModel query,
            QueryServiceInfomation queryService, ExecTriggerData execTriggerData, ref CustomQueryFilter customQueryFilter)
        {
            // Single-slot argument array handed to every script. Its element is created lazily by
            // GetBeforeDownloadActionParam the first time a script with content needs it. It is
            // then reused by all later before, error and after scripts, so keys written in one
            // phase (downloadFile, outputFile, error, success, unzipFiles) remain present in the
            // next unless they are overwritten or removed.
            object[] param = new object[1];
            // Set just before each exception that a script requested, whether a stop or a rerun
            // with StopQuery. The per-object exception filter and the outer catch read it, so
            // these exceptions are neither absorbed per object nor merely logged.
            bool isNeedStopQuery = false;
            try
            {
                var trigDownload = trigger.TriggerDownloadGCP;
                string bucketName, gcpFiles, gcpOutputFolder, fileName;
                // Prepoprocess derives the starting bucket, object list, output folder and local
                // file name from the trigger settings, execTriggerData and the query's
                // LastOrderValue. All four are locals that scripts may overwrite further down.
                trigger.TriggerDownloadGCP.Prepoprocess(execTriggerData, query.LastOrderValue, out bucketName, out gcpFiles, out gcpOutputFolder, out fileName);
                // The service is bound to the starting bucket. Whenever a script returns a new
                // bucketName, the code calls SetBucketName, so later listing and downloads use the
                // new bucket.
                var gcpService = new GCPRestApiService(bucketName, trigger.TriggerDownloadGCP.GCPKey);

                // Before-download phase. Only enabled actions with Mode 1 and non-blank content
                // run, in list order, and each one sees the locals left by the previous one.
                if(trigDownload.ActionList != null)
                    foreach (var acSetting in trigDownload.ActionList)
                    {
                        // Blank content skips the action in this phase. In the after-download
                        // phase, by contrast, a blank action can still perform its unzip step.
                        if (!acSetting.IsEnabled || acSetting.Mode != 1 || string.IsNullOrWhiteSpace(acSetting.Content))
                            continue;

                        // The parameter object is built from the values current when the first
                        // qualifying script runs. Later scripts get that same object rather than a
                        // rebuilt one, so overrides an earlier script made to the locals are not
                        // copied into it by this method.
                        if (param[0] == null)
                            param[0] = trigDownload.GetBeforeDownloadActionParam(gcpService, acSetting.Content, execTriggerData, bucketName, gcpFiles, gcpOutputFolder, fileName);

                        // Each run gets a new Guid and a label naming the phase and the action id.
                        // Whatever the script returns is classified by the chain below.
                        var res = CSharpScriptEngine.ExecuteTrigger(
                                Guid.NewGuid(), trigger, queryService, acSetting.Content, param, $"Before Download GCP Action {acSetting.Id} ");

                        // Result handling is a first-match chain. A plain string replaces the
                        // object list outright: a script returning "in/a.zip,in/b.zip" switches
                        // the step to list mode below because of the comma. A List<string> is
                        // joined with commas to the same effect. Since a string result always
                        // stops at this first test, the marker tests further down only match other
                        // result types whose ToString text contains a marker.
                        if (res != null && res is string)
                            gcpFiles = res.ToString();
                        else if (res != null && res is List<string>)
                            gcpFiles = String.Join(",", res as List<string>);
                        else if (res != null && res is ExpandoObject)
                        {
                            // A dynamic object returned by the script is read as a set of optional
                            // overrides. Keys that are absent leave the current value untouched.
                            var dic = res as IDictionary<string, object>;
                            if (dic.ContainsKey("bucketName"))
                            {
                                // Changing the bucket also retargets the service; otherwise later
                                // downloads would still use the old bucket.
                                bucketName = dic["bucketName"].ToString();
                                gcpService.SetBucketName(bucketName);
                            }

                            // Both downloadFile and files set the object list. When a result
                            // carries both, files wins because it is applied second. The files
                            // value must be a List<string>: another collection type makes the as
                            // cast yield null, and String.Join then throws ArgumentNullException,
                            // which ends in the outer catch.
                            if (dic.ContainsKey("downloadFile"))
                                gcpFiles = dic["downloadFile"].ToString();
                            if (dic.ContainsKey("files"))
                                gcpFiles = String.Join(",", (dic["files"] as List<string>));

                            if (dic.ContainsKey("outputFolder"))
                                gcpOutputFolder = dic["outputFolder"].ToString();

                            if (dic.ContainsKey("fileName"))
                                fileName = dic["fileName"].ToString();

                            // The whole dictionary is logged as JSON, so the applied overrides are
                            // visible in the query log.
                            query.AddLog(LogItem.Success($"CSharp script result: {JsonConvert.SerializeObject(dic)}"));
                        }
                        else if (res != null && !(res is IList) && res.ToString().Contains("fdgsdfsd45fsssas"))
                        {
                            // A result whose text contains this marker is parsed as
                            // RunTriggerData. Its Parameters are merged into
                            // execTriggerData.ResponseDatas, and the trigger named by Name then
                            // runs through ExecuteTrigger with the same query, service and filter.
                            // After that the action loop continues.
                            var d = JsonConvert.DeserializeObject<RunTriggerData>(res.ToString());
                            if (d.Parameters != null)
                            {
                                // execTriggerData may be null on entry. It is created here so the
                                // merged values have somewhere to live and are handed to the
                                // chained trigger.
                                if (execTriggerData == null)
                                    execTriggerData = new ExecTriggerData();
                                if (execTriggerData.ResponseDatas == null)
                                    execTriggerData.ResponseDatas = new Dictionary<string, object>();

                                // Merge rule: keys already present are overwritten and new keys
                                // are added. For ResponseDatas {a:1} and Parameters {a:2, b:3},
                                // the result is {a:2, b:3}.
                                foreach (var p in d.Parameters)
                                {
                                    if (execTriggerData.ResponseDatas.ContainsKey(p.Key))
                                        execTriggerData.ResponseDatas[p.Key] = p.Value;
                                    else
                                        execTriggerData.ResponseDatas.Add(p.Key, p.Value);
                                }
                            }

                            // The chained trigger runs synchronously on this thread. It can
                            // replace customQueryFilter through the ref argument before this
                            // method goes on.
                            ExecuteTrigger(d.Name, query, queryService, execTriggerData, ref customQueryFilter);
                        }
                        else if (res != null && !(res is IList) && res.ToString().Contains("jjjjkkffdfr"))
                        {
                            // This marker asks to stop the query. The flag is set before throwing,
                            // so the outer catch rethrows instead of only logging. A Message in
                            // the result becomes the exception text; otherwise a fixed text is
                            // used.
                            var s = JsonConvert.DeserializeObject<StopQuery>(res.ToString());
                            if (s != null)
                            {
                                isNeedStopQuery = true;
                                if (s.Message != null)
                                    throw new Exception(s.Message);
                                throw new Exception("Stop query by trigger");
                            }
                        }
                        else if (res != null && !(res is IList) && res.ToString().Contains("sddfsdfdfsdfsdf"))
                        {
                            // This marker schedules a rerun of the current query with the
                            // deserialized filter. SleepTime is in milliseconds, as Thread.Sleep
                            // takes it. Values above 3000 are counted down here on the calling
                            // thread; smaller ones are handed to a new thread.
                            var resumeQuery = JsonConvert.DeserializeObject<CustomQueryFilter>(res.ToString());
                            if (resumeQuery.SleepTime > 3 * 1000)
                            {
                                query.AddLog(LogItem.Info($"Query resume after {resumeQuery.SleepTime / 1000} seconds"));
                                query.UpdateQueryStatusText($"Query resume after {resumeQuery.SleepTime / 1000} seconds", false, false);
                                // Countdown in one-second steps that also refreshes the status
                                // text. The decrement follows the stop check, and the exit test
                                // follows the decrement. So SleepTime 5000 passes through 4000,
                                // 3000, 2000, 1000, 0 and -1000, leaving after six sleeps, about
                                // six seconds. The countdown exits early when the query is
                                // stopping or no longer syncing.
                                while (true)
                                {
                                    Thread.Sleep(1000);
                                    // The query flags are read on this thread once per second, so
                                    // a stop during the wait ends the countdown within about a
                                    // second.
                                    if (query.IsStoping || !query.IsSyncing) break;
                                    resumeQuery.SleepTime -= 1000;
                                    query.UpdateQueryStatusText($"Query resume after {resumeQuery.SleepTime / 1000} seconds...", false, false);
                                    if (resumeQuery.SleepTime < 0) break;
                                }
                                // If the query stopped during the countdown, no rerun is scheduled
                                // and only a log entry is written.
                                if (query.IsStoping || !query.IsSyncing)
                                {
                                    query.AddLog(LogItem.Info("Query has stopped!"));
                                }
                                else
                                {
                                    // The rerun waits on a background thread until the current run
                                    // has finished syncing, then starts the query again by id. As
                                    // a background thread, it does not keep the process alive at
                                    // exit.
                                    new Thread(() =>
                                    {
                                        while (query.IsSyncing)
                                        {
                                            Thread.Sleep(1000);
                                            query.UpdateQueryStatusText($"Wait for query stoped...", false, false);
                                        }
                                        // resumeQuery is captured by the lambda, so the rerun
                                        // receives the same filter object, whose SleepTime has
                                        // been counted down to a negative value.
                                        Global.LayoutViewModel.RunQueryById(query.Query.Id, resumeQuery);
                                    })
                                    { IsBackground = true }.Start();
                                    // With StopQuery set, the current run is aborted right after
                                    // the rerun is scheduled. The throw reaches the outer catch,
                                    // which rethrows because isNeedStopQuery is set.
                                    if (resumeQuery.StopQuery)
                                    {
                                        isNeedStopQuery = true;
                                        throw new Exception("Stop query by trigger");
                                    }
                                }
                            }
                            else
                            {
                                // Short delays take this path. A new foreground thread
                                // (IsBackground keeps its default of false) raises SleepTime to at
                                // least 3000, so 1000 becomes 3000. It sleeps that long, waits
                                // while the query is still syncing, and then reruns the query by
                                // id.
                                new Thread(() =>
                                {
                                    if (resumeQuery.SleepTime < 3 * 1000) resumeQuery.SleepTime = 3 * 1000;
                                    query.AddLog(LogItem.Info($"Query resume after {resumeQuery.SleepTime / 1000} seconds, click here if you want to stop"));
                                    Thread.Sleep(resumeQuery.SleepTime);
                                    // IsNeedStopAutoResumeQuery ends this wait early. The rerun
                                    // call after the loop still runs, whichever condition ended
                                    // the loop.
                                    while (query.IsSyncing && !query.IsNeedStopAutoResumeQuery)
                                    {
                                        Thread.Sleep(1000);
                                        query.UpdateQueryStatusText($"Wait for query stopped...", false, false);
                                    }
                                    Global.LayoutViewModel.RunQueryById(query.Query.Id, resumeQuery);
                                })
                                .Start();

                                // The thread has already started, so the rerun still happens even
                                // though this run is aborted here.
                                if (resumeQuery.StopQuery)
                                {
                                    isNeedStopQuery = true;
                                    throw new Exception("Stop query by trigger");
                                }
                            }
                        }
                        else if (res != null && !(res is IList) && res.ToString().Contains("hjkdfgdetercvgd"))
                        {
                            // This marker runs another query after at least three seconds, on its
                            // own thread. The query is found by QueryName, and a null name is
                            // looked up as an empty one. If no query of that name exists, the
                            // result is only logged.
                            var runQuery = JsonConvert.DeserializeObject<CustomQueryFilter>(res.ToString());
                            var qr = Global.LayoutViewModel.FindQueryByName(runQuery.QueryName ?? "");
                            if (qr != null)
                            {
                                new Thread(() =>
                                {
                                    // The clamp is applied inside the thread, so SleepTime 500
                                    // becomes 3000 before both the log entry and the sleep.
                                    if (runQuery.SleepTime < 3 * 1000) runQuery.SleepTime = 3 * 1000;
                                    query.AddLog(LogItem.Info($"Run query {qr.Query.Name} after {runQuery.SleepTime / 1000} seconds, click here if you want to stop"));
                                    Thread.Sleep(runQuery.SleepTime);
                                    Global.LayoutViewModel.RunQueryById(qr.Query.Id, runQuery);
                                })
                                .Start();
                            }
                            else
                            {
                                query.AddLog(LogItem.Success($"CSharp script result: {res.ToString()}"));
                            }

                            // StopQuery is honoured whether or not the named query was found, so a
                            // result can stop this run without starting anything.
                            if (runQuery.StopQuery)
                            {
                                isNeedStopQuery = true;
                                throw new Exception("Stop query by trigger");
                            }
                        }
                        else if (res != null && !(res is IList) && res.ToString().Contains("custsdf3bgnbg"))
                        {
                            // The caller's filter may still be null. Creating it here is visible
                            // to the caller through ref.
                            if (customQueryFilter == null)
                                customQueryFilter = new CustomQueryFilter();
                            var d = JsonConvert.DeserializeObject<CustomQueryFilter>(res.ToString());
                            // Only non-empty string fields overwrite. A result with just
                            // CustomQuery set keeps the earlier CustomBody, ApiUrl, File, CallerId
                            // and QueryName, and an empty value cannot clear a field.
                            if (!string.IsNullOrEmpty(d.CustomQuery))
                                customQueryFilter.CustomQuery = d.CustomQuery;
                            if (!string.IsNullOrEmpty(d.CustomBody))
                                customQueryFilter.CustomBody = d.CustomBody;
                            if (!string.IsNullOrEmpty(d.ApiUrl))
                                customQueryFilter.ApiUrl = d.ApiUrl;
                            if (!string.IsNullOrEmpty(d.File))
                                customQueryFilter.File = d.File;
                            if (!string.IsNullOrEmpty(d.CallerId))
                                customQueryFilter.CallerId = d.CallerId;
                            if (!string.IsNullOrEmpty(d.QueryName))
                                customQueryFilter.QueryName = d.QueryName;
                            query.AddLog(LogItem.Success($"CSharp script result: {res.ToString()}"));
                        }
                        else if (res != null && !(res is IList) && res.ToString().Contains("syddfdg345g"))
                        {
                            // This marker copies Files, AddFileNameField and LimitFile as they
                            // arrive, including null or default values, and always resets
                            // SyncToFiles to 0.
                            if (customQueryFilter == null)
                                customQueryFilter = new CustomQueryFilter();
                            var d = JsonConvert.DeserializeObject<CustomQueryFilter>(res.ToString());
                            customQueryFilter.Files = d.Files;
                            customQueryFilter.AddFileNameField = d.AddFileNameField;
                            customQueryFilter.LimitFile = d.LimitFile;
                            customQueryFilter.SyncToFiles = 0;
                        }
                        else if (res != null && !(res is IList) && res.ToString().Contains("aabbccttg"))
                        {
                            // This marker copies Key, NameFormat and BySheet unconditionally, so
                            // fields missing from the result become their defaults.
                            if (customQueryFilter == null)
                                customQueryFilter = new CustomQueryFilter();
                            var d = JsonConvert.DeserializeObject<CustomQueryFilter>(res.ToString());
                            customQueryFilter.Key = d.Key;
                            customQueryFilter.NameFormat = d.NameFormat;
                            customQueryFilter.BySheet = d.BySheet;
                        }
                        else if (res != null)
                        {
                            // Any other non-null result, including a list type that no branch
                            // above accepts, is only logged.
                            query.AddLog(LogItem.Success($"CSharp script result: {res.ToString()}"));
                        }
                    }

                // The output folder, possibly changed by a before-download script, is created with
                // any missing parents before downloading. An empty value makes
                // Directory.CreateDirectory throw, which ends in the outer catch.
                if (!Directory.Exists(gcpOutputFolder))
                    Directory.CreateDirectory(gcpOutputFolder);

                // List mode is chosen in three cases: the object list is empty (allowed only for
                // folder-sync connections), it contains a comma, or it ends in a slash, backslash
                // or Path.PathSeparator. Anything else is a single object name, handled in the
                // single-file branch. For example, "a.zip,b.zip" and "in/" both give list mode,
                // while "in/a.zip" gives single mode.
                bool isFolder = false;
                if (string.IsNullOrWhiteSpace(gcpFiles))
                {
                    // An empty object list is accepted only for a folder sync, where it means the
                    // whole bucket. Any other connection fails here.
                    if(!query.SQLConnectionInfo.IsFolderSync)
                        throw new Exception("Download file name is empty!");

                    isFolder = true;
                }
                else if(gcpFiles.Contains(","))
                    isFolder = true;
                else if (gcpFiles.EndsWith("/") || gcpFiles.EndsWith("\\") || gcpFiles.EndsWith(Path.PathSeparator.ToString()))
                    isFolder = true;

                if (isFolder)
                {
                    // Running counter used with a fixed fileName. It starts at 1 and is increased
                    // in the finally block, so skipped and failed objects also consume a number.
                    // The third object gets 3, whatever happened to the first two.
                    var ldx = 1;
                    // A trailing separator lists the bucket under that prefix. This test comes
                    // before the comma split, so "a/,b/" is passed whole to ListFilesAsync. Other
                    // comma lists are split as they are, without trimming, and an empty list lists
                    // the whole bucket by passing null. The .Result calls block this thread until
                    // the listing finishes.
                    var fileNames = gcpFiles.EndsWith("/") || gcpFiles.EndsWith("\\") || gcpFiles.EndsWith(Path.PathSeparator.ToString())
                        ? gcpService.ListFilesAsync(gcpFiles).Result.ToArray()
                        : (!string.IsNullOrWhiteSpace(gcpFiles) ? gcpFiles.Split(',') : gcpService.ListFilesAsync(null).Result.ToArray());

                    // outputFiles collects the local paths of objects that were downloaded or
                    // already present, and oriFileNames maps each of those paths back to its
                    // object name for unzipping later. Dictionary.Add throws on a repeated local
                    // path, for example when the same object is listed twice. That exception is
                    // handled like a download failure of that object.
                    List<string> outputFiles = new List<string>();
                    var oriFileNames = new Dictionary<string, string>();
                    foreach (var gcpf in fileNames)
                    {
                        // Declared outside the try so the error handlers can report the intended
                        // local path. It stays empty if the failure happens before the path is
                        // built.
                        var phyFileName = "";
                        try
                        {
                            // Without a fixed file name, the object name becomes the relative
                            // local path and keeps its bucket folders: in/a.zip under C:\out
                            // becomes C:\out\in\a.zip. A name that leaves the folder, such as
                            // ../a.zip, is rejected, and so is a rooted name that Path.Combine
                            // returns unchanged; either is treated as a failed download of that
                            // object. With a fixed fileName, the path comes from
                            // AddNumberToFileName with the counter ldx.
                            if (string.IsNullOrWhiteSpace(fileName))
                            {
                                var combinedFileName = Path.Combine(gcpOutputFolder, gcpf);
                                if (!IsGcpPathInOutputFolder(gcpOutputFolder, combinedFileName))
                                    throw new Exception($"GCP file name {gcpf} resolves outside the output folder");
                                phyFileName = combinedFileName;
                            }
                            else
                                phyFileName = gcpService.AddNumberToFileName(Path.Combine(gcpOutputFolder, fileName), ldx);
                            // The log names the object, not the local path.
                            query.AddLog(LogItem.Normal($"Downloading GCP file: {gcpf}"));

                            // With Ignore set, an existing local file counts as downloaded. It is
                            // logged as a success and recorded without contacting the bucket. The
                            // continue still runs the finally block, so ldx advances.
                            if(trigDownload.Ignore && File.Exists(phyFileName))
                            {
                                query.AddLog(LogItem.Success($"Download GCP file {gcpf} -> {phyFileName} successfuly!"));

                                outputFiles.Add(phyFileName);
                                oriFileNames.Add(phyFileName, gcpf);
                                continue;
                            }

                            // DownloadFileAsync can report failure by returning false, and
                            // exceptions thrown instead go to the catch below. Both paths run the
                            // Mode 2 error scripts, each with its own error text.
                            if (gcpService.DownloadFileAsync(gcpf, phyFileName).Result)
                            {
                                query.AddLog(LogItem.Success($"Download GCP file {gcpf} -> {phyFileName} successfuly!"));

                                outputFiles.Add(phyFileName);
                                oriFileNames.Add(phyFileName, gcpf);
                            }
                            else
                            {
                                // A false result does not throw. The object is left out of
                                // outputFiles, and after the error scripts the loop moves on to
                                // the next object.
                                query.AddLog(LogItem.Error($"Download GCP file {gcpf} failed!"));

                                // Error phase for a false download. Enabled Mode 2 actions with
                                // content run in order, with downloadFile, outputFile and error
                                // set for this object in the shared parameter dictionary.
                                if (trigDownload.ActionList != null)
                                    foreach (var acSetting in trigDownload.ActionList)
                                    {
                                        if (!acSetting.IsEnabled || acSetting.Mode != 2 || string.IsNullOrWhiteSpace(acSetting.Content))
                                            continue;
                                        // If no earlier script built the parameter object, it is
                                        // built now with this object's name in place of the full
                                        // object list.
                                        if (param[0] == null)
                                            param[0] = trigDownload.GetBeforeDownloadActionParam(gcpService, acSetting.Content, execTriggerData, bucketName, gcpf, gcpOutputFolder, fileName);
                                        var dicParam = param[0] as IDictionary<string, object>;
                                        // The indexer adds or replaces the key, so downloadFile
                                        // always names the object that just failed.
                                        dicParam["downloadFile"] = gcpf;
                                        if (!dicParam.ContainsKey("outputFile")) dicParam.Add("outputFile", phyFileName); else dicParam["outputFile"] = phyFileName;
                                        // The Add and the assignment are two separate statements.
                                        // The key is added empty when missing and then always
                                        // overwritten with this object's message.
                                        if (!dicParam.ContainsKey("error")) dicParam.Add("error", ""); dicParam["error"] = $"Download GCP file {gcpf} failed";

                                        var res = CSharpScriptEngine.ExecuteTrigger(
                                            Guid.NewGuid(), trigger, queryService, acSetting.Content, param, $"Download GCP Error Action {acSetting.Id} ");
                                        // A dynamic result here can change the bucket, output
                                        // folder and file name for the objects still to come,
                                        // since each later iteration builds its path from these
                                        // locals. downloadFile only changes gcpFiles: the
                                        // fileNames array already built does not reread it, but
                                        // the after-download parameters do. This phase has no
                                        // handling for a files key.
                                        if (res != null && res is ExpandoObject)
                                        {
                                            var dic = res as IDictionary<string, object>;
                                            if (dic.ContainsKey("bucketName"))
                                            {
                                                bucketName = dic["bucketName"].ToString();
                                                gcpService.SetBucketName(bucketName);
                                            }

                                            if (dic.ContainsKey("downloadFile"))
                                                gcpFiles = dic["downloadFile"].ToString();

                                            if (dic.ContainsKey("outputFolder"))
                                                gcpOutputFolder = dic["outputFolder"].ToString();

                                            if (dic.ContainsKey("fileName"))
                                                fileName = dic["fileName"].ToString();

                                            query.AddLog(LogItem.Success($"CSharp script result: {JsonConvert.SerializeObject(dic)}"));
                                        }
                                        else if (res != null && !(res is IList) && res.ToString().Contains("sddfsdfdfsdfsdf"))
                                        {
                                            // In the error phases, the rerun marker is tested
                                            // before the chained-trigger marker, the reverse of
                                            // the before phase. The order only matters for a
                                            // result that contains both markers, where the earlier
                                            // test wins.
                                            var resumeQuery = JsonConvert.DeserializeObject<CustomQueryFilter>(res.ToString());
                                            if (resumeQuery.SleepTime > 3 * 1000)
                                            {
                                                query.AddLog(LogItem.Info($"Query resume after {resumeQuery.SleepTime / 1000} seconds"));
                                                query.UpdateQueryStatusText($"Query resume after {resumeQuery.SleepTime / 1000} seconds", false, false);
                                                // The countdown blocks the whole download loop, so
                                                // the remaining objects wait until it ends.
                                                while (true)
                                                {
                                                    Thread.Sleep(1000);
                                                    if (query.IsStoping || !query.IsSyncing) break;
                                                    resumeQuery.SleepTime -= 1000;
                                                    query.UpdateQueryStatusText($"Query resume after {resumeQuery.SleepTime / 1000} seconds...", false, false);
                                                    if (resumeQuery.SleepTime < 0) break;
                                                }
                                                if (query.IsStoping || !query.IsSyncing)
                                                {
                                                    query.AddLog(LogItem.Info("Query has stopped!"));
                                                }
                                                else
                                                {
                                                    // This thread starts only after the countdown, so a
                                                    // rerun scheduled for a failed object still waits
                                                    // until this run, with all its remaining objects,
                                                    // stops syncing.
                                                    new Thread(() =>
                                                    {
                                                        while (query.IsSyncing)
                                                        {
                                                            Thread.Sleep(1000);
                                                            query.UpdateQueryStatusText($"Wait for query stoped...", false, false);
                                                        }
                                                        Global.LayoutViewModel.RunQueryById(query.Query.Id, resumeQuery);
                                                    })
                                                    { IsBackground = true }.Start();
                                                    // Because isNeedStopQuery is already true, this
                                                    // throw is not caught by the exception filter on the
                                                    // per-object catch. No further objects are tried,
                                                    // and the outer catch rethrows.
                                                    if (resumeQuery.StopQuery)
                                                    {
                                                        isNeedStopQuery = true;
                                                        throw new Exception("Stop query by trigger");
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                // The loop continues with the next object while this
                                                // thread sleeps.
                                                new Thread(() =>
                                                {
                                                    if (resumeQuery.SleepTime < 3 * 1000) resumeQuery.SleepTime = 3 * 1000;
                                                    query.AddLog(LogItem.Info($"Query resume after {resumeQuery.SleepTime / 1000} seconds, click here if you want to stop"));
                                                    Thread.Sleep(resumeQuery.SleepTime);
                                                    while (query.IsSyncing && !query.IsNeedStopAutoResumeQuery)
                                                    {
                                                        Thread.Sleep(1000);
                                                        query.UpdateQueryStatusText($"Wait for query stopped...", false, false);
                                                    }
                                                    Global.LayoutViewModel.RunQueryById(query.Query.Id, resumeQuery);
                                                })
                                                .Start();

                                                if (resumeQuery.StopQuery)
                                                {
                                                    isNeedStopQuery = true;
                                                    throw new Exception("Stop query by trigger");
                                                }
                                            }
                                        }
                                        else if (res != null && !(res is IList) && res.ToString().Contains("fdgsdfsd45fsssas"))
                                        {
                                            // A trigger chained from an error script runs before
                                            // the next object is downloaded. The values it merges
                                            // into ResponseDatas are still there when this method
                                            // later adds its own keys.
                                            var d = JsonConvert.DeserializeObject<RunTriggerData>(res.ToString());
                                            if (d.Parameters != null)
                                            {
                                                if (execTriggerData == null)
                                                    execTriggerData = new ExecTriggerData();
                                                if (execTriggerData.ResponseDatas == null)
                                                    execTriggerData.ResponseDatas = new Dictionary<string, object>();

                                                foreach (var p in d.Parameters)
                                                {
                                                    if (execTriggerData.ResponseDatas.ContainsKey(p.Key))
                                                        execTriggerData.ResponseDatas[p.Key] = p.Value;
                                                    else
                                                        execTriggerData.ResponseDatas.Add(p.Key, p.Value);
                                                }
                                            }

                                            ExecuteTrigger(d.Name, query, queryService, execTriggerData, ref customQueryFilter);
                                        }
                                        else if (res != null && !(res is IList) && res.ToString().Contains("jjjjkkffdfr"))
                                        {
                                            // A stop request from an error script ends the whole
                                            // step, not just this object, because the flag lets
                                            // the exception pass the per-object filter.
                                            var s = JsonConvert.DeserializeObject<StopQuery>(res.ToString());
                                            if (s != null)
                                            {
                                                isNeedStopQuery = true;
                                                if (s.Message != null)
                                                    throw new Exception(s.Message);
                                                throw new Exception("Stop query by trigger");
                                            }
                                        }
                                        else if (res != null && !(res is IList) && res.ToString().Contains("hjkdfgdetercvgd"))
                                        {
                                            // Starting another query does not interrupt this loop
                                            // unless StopQuery is set.
                                            var runQuery = JsonConvert.DeserializeObject<CustomQueryFilter>(res.ToString());
                                            var qr = Global.LayoutViewModel.FindQueryByName(runQuery.QueryName ?? "");
                                            if (qr != null)
                                            {
                                                new Thread(() =>
                                                {
                                                    if (runQuery.SleepTime < 3 * 1000) runQuery.SleepTime = 3 * 1000;
                                                    query.AddLog(LogItem.Info($"Run query {qr.Query.Name} after {runQuery.SleepTime / 1000} seconds, click here if you want to stop"));
                                                    Thread.Sleep(runQuery.SleepTime);
                                                    Global.LayoutViewModel.RunQueryById(qr.Query.Id, runQuery);
                                                })
                                                .Start();
                                            }
                                            else
                                            {
                                                query.AddLog(LogItem.Success($"CSharp script result: {res.ToString()}"));
                                            }

                                            if (runQuery.StopQuery)
                                            {
                                                isNeedStopQuery = true;
                                                throw new Exception("Stop query by trigger");
                                            }
                                        }
                                        else if (res != null && !(res is IList) && res.ToString().Contains("custsdf3bgnbg"))
                                        {
                                            // Filter edits from error scripts apply at once.
                                            // However, File is overwritten with the joined output
                                            // files at the end of list mode, so a File set here
                                            // does not survive.
                                            if (customQueryFilter == null)
                                                customQueryFilter = new CustomQueryFilter();
                                            var d = JsonConvert.DeserializeObject<CustomQueryFilter>(res.ToString());
                                            if (!string.IsNullOrEmpty(d.CustomQuery))
                                                customQueryFilter.CustomQuery = d.CustomQuery;
                                            if (!string.IsNullOrEmpty(d.CustomBody))
                                                customQueryFilter.CustomBody = d.CustomBody;
                                            if (!string.IsNullOrEmpty(d.ApiUrl))
                                                customQueryFilter.ApiUrl = d.ApiUrl;
                                            if (!string.IsNullOrEmpty(d.File))
                                                customQueryFilter.File = d.File;
                                            if (!string.IsNullOrEmpty(d.CallerId))
                                                customQueryFilter.CallerId = d.CallerId;
                                            if (!string.IsNullOrEmpty(d.QueryName))
                                                customQueryFilter.QueryName = d.QueryName;
                                            query.AddLog(LogItem.Success($"CSharp script result: {res.ToString()}"));
                                        }
                                        else if (res != null && !(res is IList) && res.ToString().Contains("syddfdg345g"))
                                        {
                                            if (customQueryFilter == null)
                                                customQueryFilter = new CustomQueryFilter();
                                            var d = JsonConvert.DeserializeObject<CustomQueryFilter>(res.ToString());
                                            customQueryFilter.Files = d.Files;
                                            customQueryFilter.AddFileNameField = d.AddFileNameField;
                                            customQueryFilter.LimitFile = d.LimitFile;
                                            customQueryFilter.SyncToFiles = 0;
                                        }
                                        else if (res != null && !(res is IList) && res.ToString().Contains("aabbccttg"))
                                        {
                                            if (customQueryFilter == null)
                                                customQueryFilter = new CustomQueryFilter();
                                            var d = JsonConvert.DeserializeObject<CustomQueryFilter>(res.ToString());
                                            customQueryFilter.Key = d.Key;
                                            customQueryFilter.NameFormat = d.NameFormat;
                                            customQueryFilter.BySheet = d.BySheet;
                                        }
                                        else if (res != null)
                                        {
                                            // Unrecognised results are logged and do not change
                                            // the download.
                                            query.AddLog(LogItem.Success($"CSharp script result: {res.ToString()}"));
                                        }
                                    }
                            }
                        }
                        catch (Exception ex) when (!isNeedStopQuery)
                        {
                            // The exception filter on this catch excludes stop requests. Only
                            // ordinary failures of this object land here, such as a path outside
                            // the folder, a repeated local path, a download exception, or an
                            // exception thrown by the false-result error scripts themselves. In
                            // that last case the error scripts run a second time. When .Result
                            // wraps an error, the inner message is logged.
                            query.AddLog(LogItem.Error($"Download GCP file {gcpf} failed: {(ex.InnerException == null ? ex.Message : ex.InnerException.Message)}"));

                            // Runs the same Mode 2 scripts as for a false result, but error
                            // carries the exception message. phyFileName may still be empty if the
                            // path could not be built.
                            if (trigDownload.ActionList != null)
                                foreach (var acSetting in trigDownload.ActionList)
                                {
                                    if (!acSetting.IsEnabled || acSetting.Mode != 2 || string.IsNullOrWhiteSpace(acSetting.Content))
                                        continue;
                                    if (param[0] == null)
                                        param[0] = trigDownload.GetBeforeDownloadActionParam(gcpService, acSetting.Content, execTriggerData, bucketName, gcpf, gcpOutputFolder, fileName);
                                    var dicParam = param[0] as IDictionary<string, object>;
                                    dicParam["downloadFile"] = gcpf;
                                    if (!dicParam.ContainsKey("outputFile")) dicParam.Add("outputFile", phyFileName); else dicParam["outputFile"] = phyFileName;
                                    if (!dicParam.ContainsKey("error")) dicParam.Add("error", ""); dicParam["error"] = $"Download GCP file {gcpf} failed: {(ex.InnerException == null ? ex.Message : ex.InnerException.Message)}";

                                    var res = CSharpScriptEngine.ExecuteTrigger(
                                        Guid.NewGuid(), trigger, queryService, acSetting.Content, param, $"Download GCP Error Action {acSetting.Id} ");
                                    // Overrides here affect the remaining objects in the same way
                                    // as in the false-result handler.
                                    if (res != null && res is ExpandoObject)
                                    {
                                        var dic = res as IDictionary<string, object>;
                                        if (dic.ContainsKey("bucketName"))
                                        {
                                            bucketName = dic["bucketName"].ToString();
                                            gcpService.SetBucketName(bucketName);
                                        }

                                        if (dic.ContainsKey("downloadFile"))
                                            gcpFiles = dic["downloadFile"].ToString();

                                        if (dic.ContainsKey("outputFolder"))
                                            gcpOutputFolder = dic["outputFolder"].ToString();

                                        if (dic.ContainsKey("fileName"))
                                            fileName = dic["fileName"].ToString();

                                        query.AddLog(LogItem.Success($"CSharp script result: {JsonConvert.SerializeObject(dic)}"));
                                    }
                                    else if (res != null && !(res is IList) && res.ToString().Contains("fdgsdfsd45fsssas"))
                                    {
                                        var d = JsonConvert.DeserializeObject<RunTriggerData>(res.ToString());
                                        if (d.Parameters != null)
                                        {
                                            if (execTriggerData == null)
                                                execTriggerData = new ExecTriggerData();
                                            if (execTriggerData.ResponseDatas == null)
                                                execTriggerData.ResponseDatas = new Dictionary<string, object>();

                                            foreach (var p in d.Parameters)
                                            {
                                                if (execTriggerData.ResponseDatas.ContainsKey(p.Key))
                                                    execTriggerData.ResponseDatas[p.Key] = p.Value;
                                                else
                                                    execTriggerData.ResponseDatas.Add(p.Key, p.Value);
                                            }
                                        }

                                        // An exception thrown inside this catch block is not
                                        // caught by it again. A failing chained trigger therefore
                                        // leaves the loop through the finally block and reaches
                                        // the outer catch.
                                        ExecuteTrigger(d.Name, query, queryService, execTriggerData, ref customQueryFilter);
                                    }
                                    else if (res != null && !(res is IList) && res.ToString().Contains("jjjjkkffdfr"))
                                    {
                                        // For the same reason, a stop requested here exits the
                                        // loop straight to the outer catch.
                                        var s = JsonConvert.DeserializeObject<StopQuery>(res.ToString());
                                        if (s != null)
                                        {
                                            isNeedStopQuery = true;
                                            if (s.Message != null)
                                                throw new Exception(s.Message);
                                            throw new Exception("Stop query by trigger");
                                        }
                                    }
                                    else if (res != null && !(res is IList) && res.ToString().Contains("sddfsdfdfsdfsdf"))
                                    {
                                        var resumeQuery = JsonConvert.DeserializeObject<CustomQueryFilter>(res.ToString());
                                        if (resumeQuery.SleepTime > 3 * 1000)
                                        {
                                            query.AddLog(LogItem.Info($"Query resume after {resumeQuery.SleepTime / 1000} seconds"));
                                            query.UpdateQueryStatusText($"Query resume after {resumeQuery.SleepTime / 1000} seconds", false, false);
                                            while (true)
                                            {
                                                Thread.Sleep(1000);
                                                if (query.IsStoping || !query.IsSyncing) break;
                                                resumeQuery.SleepTime -= 1000;
                                                query.UpdateQueryStatusText($"Query resume after {resumeQuery.SleepTime / 1000} seconds...", false, false);
                                                if (resumeQuery.SleepTime < 0) break;
                                            }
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
                                                        query.UpdateQueryStatusText($"Wait for query stoped...", false, false);
                                                    }
                                                    Global.LayoutViewModel.RunQueryById(query.Query.Id, resumeQuery);
                                                })
                                                { IsBackground = true }.Start();
                                                if (resumeQuery.StopQuery)
                                                {
                                                    isNeedStopQuery = true;
                                                    throw new Exception("Stop query by trigger");
                                                }
                                            }
                                        }
                                        else
                                        {
                                            new Thread(() =>
                                            {
                                                if (resumeQuery.SleepTime < 3 * 1000) resumeQuery.SleepTime = 3 * 1000;
                                                query.AddLog(LogItem.Info($"Query resume after {resumeQuery.SleepTime / 1000} seconds, click here if you want to stop"));
                                                Thread.Sleep(resumeQuery.SleepTime);
                                                while (query.IsSyncing && !query.IsNeedStopAutoResumeQuery)
                                                {
                                                    Thread.Sleep(1000);
                                                    query.UpdateQueryStatusText($"Wait for query stopped...", false, false);
                                                }
                                                Global.LayoutViewModel.RunQueryById(query.Query.Id, resumeQuery);
                                            })
                                            .Start();

                                            if (resumeQuery.StopQuery)
                                            {
                                                isNeedStopQuery = true;
                                                throw new Exception("Stop query by trigger");
                                            }
                                        }
                                    }
                                    else if (res != null && !(res is IList) && res.ToString().Contains("hjkdfgdetercvgd"))
                                    {
                                        var runQuery = JsonConvert.DeserializeObject<CustomQueryFilter>(res.ToString());
                                        var qr = Global.LayoutViewModel.FindQueryByName(runQuery.QueryName ?? "");
                                        if (qr != null)
                                        {
                                            new Thread(() =>
                                            {
                                                if (runQuery.SleepTime < 3 * 1000) runQuery.SleepTime = 3 * 1000;
                                                query.AddLog(LogItem.Info($"Run query {qr.Query.Name} after {runQuery.SleepTime / 1000} seconds, click here if you want to stop"));
                                                Thread.Sleep(runQuery.SleepTime);
                                                Global.LayoutViewModel.RunQueryById(qr.Query.Id, runQuery);
                                            })
                                            .Start();
                                        }
                                        else
                                        {
                                            query.AddLog(LogItem.Success($"CSharp script result: {res.ToString()}"));
                                        }

                                        if (runQuery.StopQuery)
                                        {
                                            isNeedStopQuery = true;
                                            throw new Exception("Stop query by trigger");
                                        }
                                    }
                                    else if (res != null && !(res is IList) && res.ToString().Contains("custsdf3bgnbg"))
                                    {
                                        if (customQueryFilter == null)
                                            customQueryFilter = new CustomQueryFilter();
                                        var d = JsonConvert.DeserializeObject<CustomQueryFilter>(res.ToString());
                                        if (!string.IsNullOrEmpty(d.CustomQuery))
                                            customQueryFilter.CustomQuery = d.CustomQuery;
                                        if (!string.IsNullOrEmpty(d.CustomBody))
                                            customQueryFilter.CustomBody = d.CustomBody;
                                        if (!string.IsNullOrEmpty(d.ApiUrl))
                                            customQueryFilter.ApiUrl = d.ApiUrl;
                                        if (!string.IsNullOrEmpty(d.File))
                                            customQueryFilter.File = d.File;
                                        if (!string.IsNullOrEmpty(d.CallerId))
                                            customQueryFilter.CallerId = d.CallerId;
                                        if (!string.IsNullOrEmpty(d.QueryName))
                                            customQueryFilter.QueryName = d.QueryName;
                                        query.AddLog(LogItem.Success($"CSharp script result: {res.ToString()}"));
                                    }
                                    else if (res != null && !(res is IList) && res.ToString().Contains("syddfdg345g"))
                                    {
                                        if (customQueryFilter == null)
                                            customQueryFilter = new CustomQueryFilter();
                                        var d = JsonConvert.DeserializeObject<CustomQueryFilter>(res.ToString());
                                        customQueryFilter.Files = d.Files;
                                        customQueryFilter.AddFileNameField = d.AddFileNameField;
                                        customQueryFilter.LimitFile = d.LimitFile;
                                        customQueryFilter.SyncToFiles = 0;
                                    }
                                    else if (res != null && !(res is IList) && res.ToString().Contains("aabbccttg"))
                                    {
                                        if (customQueryFilter == null)
                                            customQueryFilter = new CustomQueryFilter();
                                        var d = JsonConvert.DeserializeObject<CustomQueryFilter>(res.ToString());
                                        customQueryFilter.Key = d.Key;
                                        customQueryFilter.NameFormat = d.NameFormat;
                                        customQueryFilter.BySheet = d.BySheet;
                                    }
                                    else if (res != null)
                                    {
                                        query.AddLog(LogItem.Success($"CSharp script result: {res.ToString()}"));
                                    }
                                }
                        }
                        finally
                        {
                            // Runs after every object, whether it was downloaded, skipped by
                            // Ignore, failed or rejected. So with a fixed fileName, each number
                            // stays tied to the object's position in fileNames.
                            ldx++;
                        }
                    }

                    // After-download phase for list mode. Enabled Mode 0 actions run in order even
                    // without content. An action with blank content still performs its unzip step
                    // on a throwaway dictionary but runs no script.
                    if (trigDownload.ActionList != null)
                        foreach (var acSetting in trigDownload.ActionList)
                        {
                            if (!acSetting.IsEnabled || acSetting.Mode != 0)
                                continue;
                            // The shared parameter object is built only for an action that has a
                            // script.
                            if (param[0] == null && !string.IsNullOrWhiteSpace(acSetting.Content))
                                param[0] = trigDownload.GetBeforeDownloadActionParam(gcpService, acSetting.Content, execTriggerData, bucketName, gcpFiles, gcpOutputFolder, fileName);
                            // Actions with content share param[0], while blank ones get a new
                            // dictionary, so their success and unzipFiles values do not reach the
                            // shared object.
                            var dicParam = (string.IsNullOrWhiteSpace(acSetting.Content) ? new Dictionary<string, object>() : param[0]) as IDictionary<string, object>;
                            // downloadFile carries the object list as it stands now, possibly
                            // changed by scripts. outputFile carries the comma-joined local paths,
                            // for example C:\out\a.zip,C:\out\b.zip. A leftover error key from the
                            // error phase is removed, so after-download scripts do not see a stale
                            // failure.
                            if (dicParam.ContainsKey("downloadFile")) dicParam["downloadFile"] = gcpFiles; else dicParam.Add("downloadFile", gcpFiles);
                            if (!dicParam.ContainsKey("outputFile")) dicParam.Add("outputFile", String.Join(",", outputFiles)); else dicParam["outputFile"] = String.Join(",", outputFiles);
                            if (dicParam.ContainsKey("error")) dicParam.Remove("error");

                            // Type 0 actions unzip every output file before their script runs.
                            if (acSetting.Type == 0)
                            {
                                List<string> unzipFiles = new List<string>();
                                foreach (var fn in outputFiles)
                                {
                                    try
                                    {

                                        // Each archive is extracted into the folder its object
                                        // path points to. Object in/a.zip with output folder
                                        // C:\out extracts into C:\out\in, which is created first,
                                        // and an object at the bucket root extracts into the
                                        // output folder itself. oriFileNames supplies the object
                                        // name even when a fixed fileName was used for the local
                                        // copy.
                                        var unzipDir = Path.Combine(gcpOutputFolder, oriFileNames[fn]);
                                        unzipDir = Path.GetDirectoryName(unzipDir);
                                        // The comparison is an exact string match. A folder given
                                        // with a trailing separator therefore differs from the
                                        // GetDirectoryName result, and CreateDirectory is then
                                        // called on an existing folder, where it does nothing.
                                        if (unzipDir != gcpOutputFolder)
                                            Directory.CreateDirectory(unzipDir);

                                        // UnzipFile results are accumulated across all archives.
                                        // An archive that fails to unzip is logged and skipped,
                                        // and its zip file stays in place.
                                        unzipFiles.AddRange(ZipFileHelper.Instance.UnzipFile(fn, unzipDir));

                                        try
                                        {
                                            // The archive is deleted once extracted. A failed
                                            // delete is ignored, so it is not counted as an unzip
                                            // error.
                                            File.Delete(fn);
                                        }
                                        catch
                                        {
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        query.AddLog(LogItem.Error($"Unzip file error {fn} -> {gcpOutputFolder}: {ex.Message}"));
                                    }
                                }

                                // success is true when at least one file came out of any archive.
                                // unzipFiles is written only in that case.
                                if (!dicParam.ContainsKey("success")) dicParam.Add("success", unzipFiles.Count > 0); else dicParam["success"] = unzipFiles.Count > 0;
                                if (unzipFiles.Count > 0)
                                {
                                    if (!dicParam.ContainsKey("unzipFiles")) dicParam.Add("unzipFiles", unzipFiles.ToArray()); else dicParam["unzipFiles"] = unzipFiles.ToArray();
                                }
                            }

                            // The script runs after unzipping and sees success and unzipFiles in
                            // its parameters.
                            var res = string.IsNullOrWhiteSpace(acSetting.Content) ? null : CSharpScriptEngine.ExecuteTrigger(
                                Guid.NewGuid(), trigger, queryService, acSetting.Content, param, $"After Download GCP Action {acSetting.Id} ");
                            // For a Type 0 action that extracted something, the extracted files
                            // replace the downloaded archives as the step's output, and the cast
                            // requires unzipFiles to still be a string[]. For other types, &&
                            // stops before success is read.
                            if (acSetting.Type == 0 && (bool)dicParam["success"])
                            {
                                outputFiles.Clear();
                                outputFiles.AddRange((string[])dicParam["unzipFiles"]);
                            }

                            // A List<string> result replaces outputFiles entirely. This comes
                            // after the unzip replacement, so the script's list takes precedence.
                            if (res != null && res is List<string>)
                            {
                                outputFiles.Clear();
                                outputFiles.AddRange(res as List<string>);
                            }
                            else if (res != null && res is ExpandoObject)
                            {
                                // In this phase, the files key replaces outputFiles rather than
                                // the object list. downloadFile only changes gcpFiles, which is no
                                // longer used for downloading but reaches later actions'
                                // parameters. A changed outputFolder becomes the Dir published
                                // below.
                                var dic = res as IDictionary<string, object>;
                                if (dic.ContainsKey("bucketName"))
                                {
                                    bucketName = dic["bucketName"].ToString();
                                    gcpService.SetBucketName(bucketName);
                                }
                                
                                if (dic.ContainsKey("downloadFile")) gcpFiles = dic["downloadFile"].ToString();
                                if (dic.ContainsKey("files"))
                                {
                                    outputFiles.Clear();
                                    outputFiles.AddRange(dic["files"] as List<string>);
                                }

                                if (dic.ContainsKey("outputFolder"))
                                    gcpOutputFolder = dic["outputFolder"].ToString();

                                if (dic.ContainsKey("fileName"))
                                    fileName = dic["fileName"].ToString();

                                query.AddLog(LogItem.Success($"CSharp script result: {JsonConvert.SerializeObject(dic)}"));
                            }
                            else if (res != null && !(res is IList) && res.ToString().Contains("fdgsdfsd45fsssas"))
                            {
                                // Chained triggers in the after phase run before
                                // customQueryFilter.File and Dir are set below, so this step's
                                // values for those two fields overwrite whatever the chained
                                // trigger put there.
                                var d = JsonConvert.DeserializeObject<RunTriggerData>(res.ToString());
                                if (d.Parameters != null)
                                {
                                    if (execTriggerData == null)
                                        execTriggerData = new ExecTriggerData();
                                    if (execTriggerData.ResponseDatas == null)
                                        execTriggerData.ResponseDatas = new Dictionary<string, object>();

                                    foreach (var p in d.Parameters)
                                    {
                                        if (execTriggerData.ResponseDatas.ContainsKey(p.Key))
                                            execTriggerData.ResponseDatas[p.Key] = p.Value;
                                        else
                                            execTriggerData.ResponseDatas.Add(p.Key, p.Value);
                                    }
                                }

                                ExecuteTrigger(d.Name, query, queryService, execTriggerData, ref customQueryFilter);
                            }
                            else if (res != null && !(res is IList) && res.ToString().Contains("jjjjkkffdfr"))
                            {
                                // A stop in the after phase happens after the files are on disk.
                                // They are neither recorded in the filter nor added to
                                // DelGCPFiles, because the throw skips that code.
                                var s = JsonConvert.DeserializeObject<StopQuery>(res.ToString());
                                if (s != null)
                                {
                                    isNeedStopQuery = true;
                                    if (s.Message != null)
                                        throw new Exception(s.Message);
                                    throw new Exception("Stop query by trigger");
                                }
                            }
                            else if (res != null && !(res is IList) && res.ToString().Contains("sddfsdfdfsdfsdf"))
                            {
                                var resumeQuery = JsonConvert.DeserializeObject<CustomQueryFilter>(res.ToString());
                                if (resumeQuery.SleepTime > 3 * 1000)
                                {
                                    query.AddLog(LogItem.Info($"Query resume after {resumeQuery.SleepTime / 1000} seconds"));
                                    query.UpdateQueryStatusText($"Query resume after {resumeQuery.SleepTime / 1000} seconds", false, false);
                                    while (true)
                                    {
                                        Thread.Sleep(1000);
                                        if (query.IsStoping || !query.IsSyncing) break;
                                        resumeQuery.SleepTime -= 1000;
                                        query.UpdateQueryStatusText($"Query resume after {resumeQuery.SleepTime / 1000} seconds...", false, false);
                                        if (resumeQuery.SleepTime < 0) break;
                                    }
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
                                                query.UpdateQueryStatusText($"Wait for query stoped...", false, false);
                                            }
                                            Global.LayoutViewModel.RunQueryById(query.Query.Id, resumeQuery);
                                        })
                                        { IsBackground = true }.Start();
                                        if (resumeQuery.StopQuery)
                                        {
                                            isNeedStopQuery = true;
                                            throw new Exception("Stop query by trigger");
                                        }
                                    }
                                }
                                else
                                {
                                    new Thread(() =>
                                    {
                                        if (resumeQuery.SleepTime < 3 * 1000) resumeQuery.SleepTime = 3 * 1000;
                                        query.AddLog(LogItem.Info($"Query resume after {resumeQuery.SleepTime / 1000} seconds, click here if you want to stop"));
                                        Thread.Sleep(resumeQuery.SleepTime);
                                        while (query.IsSyncing && !query.IsNeedStopAutoResumeQuery)
                                        {
                                            Thread.Sleep(1000);
                                            query.UpdateQueryStatusText($"Wait for query stopped...", false, false);
                                        }
                                        Global.LayoutViewModel.RunQueryById(query.Query.Id, resumeQuery);
                                    })
                                    .Start();

                                    if (resumeQuery.StopQuery)
                                    {
                                        isNeedStopQuery = true;
                                        throw new Exception("Stop query by trigger");
                                    }
                                }
                            }
                            else if (res != null && !(res is IList) && res.ToString().Contains("hjkdfgdetercvgd"))
                            {
                                var runQuery = JsonConvert.DeserializeObject<CustomQueryFilter>(res.ToString());
                                var qr = Global.LayoutViewModel.FindQueryByName(runQuery.QueryName ?? "");
                                if (qr != null)
                                {
                                    new Thread(() =>
                                    {
                                        if (runQuery.SleepTime < 3 * 1000) runQuery.SleepTime = 3 * 1000;
                                        query.AddLog(LogItem.Info($"Run query {qr.Query.Name} after {runQuery.SleepTime / 1000} seconds, click here if you want to stop"));
                                        Thread.Sleep(runQuery.SleepTime);
                                        Global.LayoutViewModel.RunQueryById(qr.Query.Id, runQuery);
                                    })
                                    .Start();
                                }
                                else
                                {
                                    query.AddLog(LogItem.Success($"CSharp script result: {res.ToString()}"));
                                }

                                if (runQuery.StopQuery)
                                {
                                    isNeedStopQuery = true;
                                    throw new Exception("Stop query by trigger");
                                }
                            }
                            else if (res != null && !(res is IList) && res.ToString().Contains("custsdf3bgnbg"))
                            {
                                if (customQueryFilter == null)
                                    customQueryFilter = new CustomQueryFilter();
                                var d = JsonConvert.DeserializeObject<CustomQueryFilter>(res.ToString());
                                if (!string.IsNullOrEmpty(d.CustomQuery))
                                    customQueryFilter.CustomQuery = d.CustomQuery;
                                if (!string.IsNullOrEmpty(d.CustomBody))
                                    customQueryFilter.CustomBody = d.CustomBody;
                                if (!string.IsNullOrEmpty(d.ApiUrl))
                                    customQueryFilter.ApiUrl = d.ApiUrl;
                                if (!string.IsNullOrEmpty(d.File))
                                    customQueryFilter.File = d.File;
                                if (!string.IsNullOrEmpty(d.CallerId))
                                    customQueryFilter.CallerId = d.CallerId;
                                if (!string.IsNullOrEmpty(d.QueryName))
                                    customQueryFilter.QueryName = d.QueryName;
                                query.AddLog(LogItem.Success($"CSharp script result: {res.ToString()}"));
                            }
                            else if (res != null && !(res is IList) && res.ToString().Contains("syddfdg345g"))
                            {
                                if (customQueryFilter == null)
                                    customQueryFilter = new CustomQueryFilter();
                                var d = JsonConvert.DeserializeObject<CustomQueryFilter>(res.ToString());
                                customQueryFilter.Files = d.Files;
                                customQueryFilter.AddFileNameField = d.AddFileNameField;
                                customQueryFilter.LimitFile = d.LimitFile;
                                customQueryFilter.SyncToFiles = 0;
                            }
                            else if (res != null && !(res is IList) && res.ToString().Contains("aabbccttg"))
                            {
                                if (customQueryFilter == null)
                                    customQueryFilter = new CustomQueryFilter();
                                var d = JsonConvert.DeserializeObject<CustomQueryFilter>(res.ToString());
                                customQueryFilter.Key = d.Key;
                                customQueryFilter.NameFormat = d.NameFormat;
                                customQueryFilter.BySheet = d.BySheet;
                            }
                            else if (res != null)
                            {
                                query.AddLog(LogItem.Success($"CSharp script result: {res.ToString()}"));
                            }
                        }

                    // Publishes the result of list mode. File is the comma-joined list of final
                    // local paths, after any unzip or script replacement, and Dir is the output
                    // folder as scripts left it. Two downloads give "C:\out\a.csv,C:\out\b.csv",
                    // and an empty list gives an empty string.
                    if (customQueryFilter == null)
                        customQueryFilter = new CustomQueryFilter();
                    customQueryFilter.File = String.Join(",", outputFiles);
                    customQueryFilter.Dir = gcpOutputFolder;

                    // execTriggerData is created on demand so the result has a place in
                    // ResponseDatas.
                    if (execTriggerData == null)
                        execTriggerData = new ExecTriggerData();
                    if (execTriggerData.ResponseDatas == null)
                        execTriggerData.ResponseDatas = new Dictionary<string, object>();

                    // Each list-mode run appends one joined string to the gcpFiles list, so
                    // running the step twice yields two entries rather than one flat list of
                    // paths. This key is different from gcpFile, which single mode uses.
                    if (!execTriggerData.ResponseDatas.ContainsKey("gcpFiles"))
                        execTriggerData.ResponseDatas.Add("gcpFiles", new List<string>());

                    (execTriggerData.ResponseDatas["gcpFiles"] as List<string>).Add(customQueryFilter.File);

                    // With Delete set, every final path in outputFiles is queued on
                    // query.DelGCPFiles. These are local paths, after any unzip or script
                    // replacement, not object names.
                    if (trigDownload.Delete)
                    {
                        query.DelGCPFiles.AddRange(outputFiles);
                    }
                }
                else
                {
                    // Single mode, where gcpFiles names one object. phyFileName and
                    // errorActionsHandled are declared outside the try so the catch can report the
                    // path and know whether the error scripts already ran.
                    string phyFileName = "";
                    bool errorActionsHandled = false;
                    try
                    {
                        // Without a configured file name, the object name is reused, so in/a.zip
                        // goes to C:\out\in\a.zip. This method creates only the output folder
                        // itself, not subfolders taken from the object name.
                        if (string.IsNullOrWhiteSpace(fileName))
                            fileName = gcpFiles;

                        phyFileName = Path.Combine(gcpOutputFolder, fileName);
                        query.AddLog(LogItem.Normal($"Downloading GCP file: {gcpFiles}"));

                        // justAdd is true when the file already exists and Ignore is set, or when
                        // the download reports success. A false download goes to the error branch
                        // below.
                        bool justAdd = false;
                        if (trigDownload.Ignore && File.Exists(phyFileName))
                        {
                            justAdd = true;
                        }
                        else
                        {
                            justAdd = gcpService.DownloadFileAsync(gcpFiles, phyFileName).Result;
                        }

                        if (justAdd)
                        {
                            query.AddLog(LogItem.Success($"Download GCP file {gcpFiles} -> {phyFileName} successfuly!"));

                            // After-download actions in single mode mirror list mode but work on
                            // one path. phyFileName starts as the downloaded file and can be
                            // replaced by unzip results, a list result or a files key.
                            if (trigDownload.ActionList != null)
                                foreach (var acSetting in trigDownload.ActionList)
                                {
                                    if (!acSetting.IsEnabled || acSetting.Mode != 0)
                                        continue;
                                    if (param[0] == null && !string.IsNullOrWhiteSpace(acSetting.Content))
                                        param[0] = trigDownload.GetBeforeDownloadActionParam(gcpService, acSetting.Content, execTriggerData, bucketName, gcpFiles, gcpOutputFolder, fileName);
                                    var dicParam = (string.IsNullOrWhiteSpace(acSetting.Content) ? new Dictionary<string, object>() : param[0]) as IDictionary<string, object>;
                                    // Here outputFile is the single local path, not a joined list.
                                    if (dicParam.ContainsKey("downloadFile")) dicParam["downloadFile"] = gcpFiles; else dicParam.Add("downloadFile", gcpFiles);
                                    if (!dicParam.ContainsKey("outputFile")) dicParam.Add("outputFile", phyFileName); else dicParam["outputFile"] = phyFileName;
                                    if (dicParam.ContainsKey("error")) dicParam.Remove("error");

                                    // Unlike list mode, an unzip failure here can abort the step.
                                    // With StopIfError the exception is rethrown, reaches this
                                    // branch's catch and runs the error scripts there.
                                    if (acSetting.Type == 0)
                                    {
                                        try
                                        {

                                            // Extraction goes into the folder part of the object
                                            // name under the output folder, as in list mode, even
                                            // when a different fileName was used for the local
                                            // copy.
                                            var unzipDir = Path.Combine(gcpOutputFolder, gcpFiles);
                                            unzipDir = Path.GetDirectoryName(unzipDir);
                                            if (unzipDir != gcpOutputFolder)
                                                Directory.CreateDirectory(unzipDir);
                                            var unzipFiles = ZipFileHelper.Instance.UnzipFile(phyFileName, unzipDir);
                                            // success is set to true whenever UnzipFile does not
                                            // throw, even if it yields no files. In that case
                                            // unzipFiles holds an empty array, and phyFileName
                                            // below becomes an empty string.
                                            if (!dicParam.ContainsKey("success")) dicParam.Add("success", true); else dicParam["success"] = true;
                                            if (!dicParam.ContainsKey("unzipFiles")) dicParam.Add("unzipFiles", unzipFiles.ToArray()); else dicParam["unzipFiles"] = unzipFiles.ToArray();

                                            try
                                            {
                                                File.Delete(phyFileName);
                                            }
                                            catch
                                            {
                                            }

                                            query.AddLog(LogItem.Success($"Unzip file success to {phyFileName} -> {unzipDir}"));
                                        }
                                        catch (Exception ex)
                                        {
                                            // Without StopIfError, the failure is only logged,
                                            // success stays false and phyFileName keeps pointing
                                            // at the archive.
                                            if (!dicParam.ContainsKey("success")) dicParam.Add("success", false); else dicParam["success"] = false;
                                            if (trigger.StopIfError)
                                                throw ex;
                                            query.AddLog(LogItem.Error($"Unzip file error {phyFileName} -> {gcpOutputFolder}: {ex.InnerException?.Message ?? ex.Message}"));
                                        }
                                    }

                                    var res = string.IsNullOrWhiteSpace(acSetting.Content) ? null : CSharpScriptEngine.ExecuteTrigger(
                                        Guid.NewGuid(), trigger, queryService, acSetting.Content, param, $"After Download GCP Action {acSetting.Id} ");
                                    // After a successful unzip, the extracted paths joined with
                                    // commas become the step's output, for example
                                    // C:\out\in\x.csv,C:\out\in\y.csv.
                                    if (acSetting.Type == 0 && (bool)dicParam["success"])
                                    {
                                        phyFileName = String.Join(",", (string[])dicParam["unzipFiles"]);
                                    }

                                    // Any IList result with at least one item replaces the output,
                                    // with each item converted to text through ToString. An empty
                                    // list leaves the output unchanged.
                                    if (res != null && res is IList)
                                    {
                                        IList l = res as IList;
                                        if (l.Count > 0)
                                            phyFileName = String.Join(",", l.Cast<object>());
                                    }
                                    else if (res != null && res is ExpandoObject)
                                    {
                                        // As in list mode, files sets the output paths here.
                                        // downloadFile and outputFolder only change the locals
                                        // used by later actions; the file already downloaded is
                                        // not moved.
                                        var dic = res as IDictionary<string, object>;
                                        if (dic.ContainsKey("bucketName"))
                                        {
                                            bucketName = dic["bucketName"].ToString();
                                            gcpService.SetBucketName(bucketName);
                                        }

                                        if (dic.ContainsKey("downloadFile"))
                                            gcpFiles = dic["downloadFile"].ToString();

                                        if (dic.ContainsKey("files"))
                                            phyFileName = String.Join(",", (dic["files"] as List<string>));

                                        if (dic.ContainsKey("outputFolder"))
                                            gcpOutputFolder = dic["outputFolder"].ToString();

                                        if (dic.ContainsKey("fileName"))
                                            fileName = dic["fileName"].ToString();

                                        query.AddLog(LogItem.Success($"CSharp script result: {JsonConvert.SerializeObject(dic)}"));
                                    }
                                    else if (res != null && !(res is IList) && res.ToString().Contains("fdgsdfsd45fsssas"))
                                    {
                                        var d = JsonConvert.DeserializeObject<RunTriggerData>(res.ToString());
                                        if (d.Parameters != null)
                                        {
                                            if (execTriggerData == null)
                                                execTriggerData = new ExecTriggerData();
                                            if (execTriggerData.ResponseDatas == null)
                                                execTriggerData.ResponseDatas = new Dictionary<string, object>();

                                            foreach (var p in d.Parameters)
                                            {
                                                if (execTriggerData.ResponseDatas.ContainsKey(p.Key))
                                                    execTriggerData.ResponseDatas[p.Key] = p.Value;
                                                else
                                                    execTriggerData.ResponseDatas.Add(p.Key, p.Value);
                                            }
                                        }

                                        ExecuteTrigger(d.Name, query, queryService, execTriggerData, ref customQueryFilter);
                                    }
                                    else if (res != null && !(res is IList) && res.ToString().Contains("jjjjkkffdfr"))
                                    {
                                        // A stop thrown here is caught by this branch's catch.
                                        // That catch skips nothing for stops: it runs the error
                                        // scripts and rethrows with the stop message appended to
                                        // the "Download GCP file ... failed: " text.
                                        // isNeedStopQuery still makes the outer catch rethrow it.
                                        var s = JsonConvert.DeserializeObject<StopQuery>(res.ToString());
                                        if (s != null)
                                        {
                                            isNeedStopQuery = true;
                                            if (s.Message != null)
                                                throw new Exception(s.Message);
                                            throw new Exception("Stop query by trigger");
                                        }
                                    }
                                    else if (res != null && !(res is IList) && res.ToString().Contains("sddfsdfdfsdfsdf"))
                                    {
                                        var resumeQuery = JsonConvert.DeserializeObject<CustomQueryFilter>(res.ToString());
                                        if (resumeQuery.SleepTime > 3 * 1000)
                                        {
                                            query.AddLog(LogItem.Info($"Query resume after {resumeQuery.SleepTime / 1000} seconds"));
                                            query.UpdateQueryStatusText($"Query resume after {resumeQuery.SleepTime / 1000} seconds", false, false);
                                            while (true)
                                            {
                                                Thread.Sleep(1000);
                                                if (query.IsStoping || !query.IsSyncing) break;
                                                resumeQuery.SleepTime -= 1000;
                                                query.UpdateQueryStatusText($"Query resume after {resumeQuery.SleepTime / 1000} seconds...", false, false);
                                                if (resumeQuery.SleepTime < 0) break;
                                            }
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
                                                        query.UpdateQueryStatusText($"Wait for query stoped...", false, false);
                                                    }
                                                    Global.LayoutViewModel.RunQueryById(query.Query.Id, resumeQuery);
                                                })
                                                { IsBackground = true }.Start();
                                                if (resumeQuery.StopQuery)
                                                {
                                                    isNeedStopQuery = true;
                                                    throw new Exception("Stop query by trigger");
                                                }
                                            }
                                        }
                                        else
                                        {
                                            new Thread(() =>
                                            {
                                                if (resumeQuery.SleepTime < 3 * 1000) resumeQuery.SleepTime = 3 * 1000;
                                                query.AddLog(LogItem.Info($"Query resume after {resumeQuery.SleepTime / 1000} seconds, click here if you want to stop"));
                                                Thread.Sleep(resumeQuery.SleepTime);
                                                while (query.IsSyncing && !query.IsNeedStopAutoResumeQuery)
                                                {
                                                    Thread.Sleep(1000);
                                                    query.UpdateQueryStatusText($"Wait for query stopped...", false, false);
                                                }
                                                Global.LayoutViewModel.RunQueryById(query.Query.Id, resumeQuery);
                                            })
                                            .Start();

                                            if (resumeQuery.StopQuery)
                                            {
                                                isNeedStopQuery = true;
                                                throw new Exception("Stop query by trigger");
                                            }
                                        }
                                    }
                                    else if (res != null && !(res is IList) && res.ToString().Contains("hjkdfgdetercvgd"))
                                    {
                                        var runQuery = JsonConvert.DeserializeObject<CustomQueryFilter>(res.ToString());
                                        var qr = Global.LayoutViewModel.FindQueryByName(runQuery.QueryName ?? "");
                                        if (qr != null)
                                        {
                                            new Thread(() =>
                                            {
                                                if (runQuery.SleepTime < 3 * 1000) runQuery.SleepTime = 3 * 1000;
                                                query.AddLog(LogItem.Info($"Run query {qr.Query.Name} after {runQuery.SleepTime / 1000} seconds, click here if you want to stop"));
                                                Thread.Sleep(runQuery.SleepTime);
                                                Global.LayoutViewModel.RunQueryById(qr.Query.Id, runQuery);
                                            })
                                            .Start();
                                        }
                                        else
                                        {
                                            query.AddLog(LogItem.Success($"CSharp script result: {res.ToString()}"));
                                        }

                                        if (runQuery.StopQuery)
                                        {
                                            isNeedStopQuery = true;
                                            throw new Exception("Stop query by trigger");
                                        }
                                    }
                                    else if (res != null && !(res is IList) && res.ToString().Contains("custsdf3bgnbg"))
                                    {
                                        if (customQueryFilter == null)
                                            customQueryFilter = new CustomQueryFilter();
                                        var d = JsonConvert.DeserializeObject<CustomQueryFilter>(res.ToString());
                                        if (!string.IsNullOrEmpty(d.CustomQuery))
                                            customQueryFilter.CustomQuery = d.CustomQuery;
                                        if (!string.IsNullOrEmpty(d.CustomBody))
                                            customQueryFilter.CustomBody = d.CustomBody;
                                        if (!string.IsNullOrEmpty(d.ApiUrl))
                                            customQueryFilter.ApiUrl = d.ApiUrl;
                                        if (!string.IsNullOrEmpty(d.File))
                                            customQueryFilter.File = d.File;
                                        if (!string.IsNullOrEmpty(d.CallerId))
                                            customQueryFilter.CallerId = d.CallerId;
                                        if (!string.IsNullOrEmpty(d.QueryName))
                                            customQueryFilter.QueryName = d.QueryName;
                                        query.AddLog(LogItem.Success($"CSharp script result: {res.ToString()}"));
                                    }
                                    else if (res != null && !(res is IList) && res.ToString().Contains("syddfdg345g"))
                                    {
                                        if (customQueryFilter == null)
                                            customQueryFilter = new CustomQueryFilter();
                                        var d = JsonConvert.DeserializeObject<CustomQueryFilter>(res.ToString());
                                        customQueryFilter.Files = d.Files;
                                        customQueryFilter.AddFileNameField = d.AddFileNameField;
                                        customQueryFilter.LimitFile = d.LimitFile;
                                        customQueryFilter.SyncToFiles = 0;
                                    }
                                    else if (res != null && !(res is IList) && res.ToString().Contains("aabbccttg"))
                                    {
                                        if (customQueryFilter == null)
                                            customQueryFilter = new CustomQueryFilter();
                                        var d = JsonConvert.DeserializeObject<CustomQueryFilter>(res.ToString());
                                        customQueryFilter.Key = d.Key;
                                        customQueryFilter.NameFormat = d.NameFormat;
                                        customQueryFilter.BySheet = d.BySheet;
                                    }
                                    else if (res != null)
                                    {
                                        query.AddLog(LogItem.Success($"CSharp script result: {res.ToString()}"));
                                    }
                                }

                            // Publishes single-mode output. File is the final path string, which
                            // may be a comma-joined list after unzipping or script changes.
                            if (customQueryFilter == null)
                                customQueryFilter = new CustomQueryFilter();
                            customQueryFilter.File = phyFileName;

                            if (execTriggerData == null)
                                execTriggerData = new ExecTriggerData();
                            if (execTriggerData.ResponseDatas == null)
                                execTriggerData.ResponseDatas = new Dictionary<string, object>();

                            // Single mode appends to its own gcpFile list, one entry per run of
                            // the step.
                            if (!execTriggerData.ResponseDatas.ContainsKey("gcpFile"))
                                execTriggerData.ResponseDatas.Add("gcpFile", new List<string>());

                            (execTriggerData.ResponseDatas["gcpFile"] as List<string>).Add(customQueryFilter.File);

                            // The queued entry is the same string as File.
                            if (trigDownload.Delete)
                                query.DelGCPFiles.Add(customQueryFilter.File);
                        }
                        else
                        {
                            // Set before the error scripts run, so that neither the throw below
                            // nor a failure inside those scripts makes the catch run them a second
                            // time.
                            errorActionsHandled = true;
                            if (trigDownload.ActionList != null)
                                foreach (var acSetting in trigDownload.ActionList)
                                {
                                    if (!acSetting.IsEnabled || acSetting.Mode != 2 || string.IsNullOrWhiteSpace(acSetting.Content))
                                        continue;
                                    if (param[0] == null)
                                        param[0] = trigDownload.GetBeforeDownloadActionParam(gcpService, acSetting.Content, execTriggerData, bucketName, gcpFiles, gcpOutputFolder, fileName);
                                    var dicParam = param[0] as IDictionary<string, object>;
                                    // outputFile is the path the download was meant to write.
                                    dicParam["downloadFile"] = gcpFiles;
                                    if (!dicParam.ContainsKey("outputFile")) dicParam.Add("outputFile", phyFileName); else dicParam["outputFile"] = phyFileName;
                                    if (!dicParam.ContainsKey("error")) dicParam.Add("error", ""); dicParam["error"] = $"Download GCP file {gcpFiles} failed";

                                    var res = CSharpScriptEngine.ExecuteTrigger(
                                        Guid.NewGuid(), trigger, queryService, acSetting.Content, param, $"Download GCP Error Action {acSetting.Id} ");
                                    // Overrides from these scripts only change the locals used in
                                    // the failure message thrown below. For example, a new
                                    // downloadFile value appears in that text.
                                    if (res != null && res is ExpandoObject)
                                    {
                                        var dic = res as IDictionary<string, object>;
                                        if (dic.ContainsKey("bucketName"))
                                        {
                                            bucketName = dic["bucketName"].ToString();
                                            gcpService.SetBucketName(bucketName);
                                        }

                                        if (dic.ContainsKey("downloadFile"))
                                            gcpFiles = dic["downloadFile"].ToString();

                                        if (dic.ContainsKey("outputFolder"))
                                            gcpOutputFolder = dic["outputFolder"].ToString();

                                        if (dic.ContainsKey("fileName"))
                                            fileName = dic["fileName"].ToString();

                                        query.AddLog(LogItem.Success($"CSharp script result: {JsonConvert.SerializeObject(dic)}"));
                                    }
                                    else if (res != null && !(res is IList) && res.ToString().Contains("fdgsdfsd45fsssas"))
                                    {
                                        var d = JsonConvert.DeserializeObject<RunTriggerData>(res.ToString());
                                        if (d.Parameters != null)
                                        {
                                            if (execTriggerData == null)
                                                execTriggerData = new ExecTriggerData();
                                            if (execTriggerData.ResponseDatas == null)
                                                execTriggerData.ResponseDatas = new Dictionary<string, object>();

                                            foreach (var p in d.Parameters)
                                            {
                                                if (execTriggerData.ResponseDatas.ContainsKey(p.Key))
                                                    execTriggerData.ResponseDatas[p.Key] = p.Value;
                                                else
                                                    execTriggerData.ResponseDatas.Add(p.Key, p.Value);
                                            }
                                        }

                                        ExecuteTrigger(d.Name, query, queryService, execTriggerData, ref customQueryFilter);
                                    }
                                    else if (res != null && !(res is IList) && res.ToString().Contains("jjjjkkffdfr"))
                                    {
                                        // A stop requested by these scripts is thrown inside the
                                        // try, so it passes through the catch below. That catch
                                        // does not rerun the error scripts and rethrows the stop
                                        // wrapped in the download failure text.
                                        var s = JsonConvert.DeserializeObject<StopQuery>(res.ToString());
                                        if (s != null)
                                        {
                                            isNeedStopQuery = true;
                                            if (s.Message != null)
                                                throw new Exception(s.Message);
                                            throw new Exception("Stop query by trigger");
                                        }
                                    }
                                    else if (res != null && !(res is IList) && res.ToString().Contains("sddfsdfdfsdfsdf"))
                                    {
                                        var resumeQuery = JsonConvert.DeserializeObject<CustomQueryFilter>(res.ToString());
                                        if (resumeQuery.SleepTime > 3 * 1000)
                                        {
                                            query.AddLog(LogItem.Info($"Query resume after {resumeQuery.SleepTime / 1000} seconds"));
                                            query.UpdateQueryStatusText($"Query resume after {resumeQuery.SleepTime / 1000} seconds", false, false);
                                            while (true)
                                            {
                                                Thread.Sleep(1000);
                                                if (query.IsStoping || !query.IsSyncing) break;
                                                resumeQuery.SleepTime -= 1000;
                                                query.UpdateQueryStatusText($"Query resume after {resumeQuery.SleepTime / 1000} seconds...", false, false);
                                                if (resumeQuery.SleepTime < 0) break;
                                            }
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
                                                        query.UpdateQueryStatusText($"Wait for query stoped...", false, false);
                                                    }
                                                    Global.LayoutViewModel.RunQueryById(query.Query.Id, resumeQuery);
                                                })
                                                { IsBackground = true }.Start();
                                                if (resumeQuery.StopQuery)
                                                {
                                                    isNeedStopQuery = true;
                                                    throw new Exception("Stop query by trigger");
                                                }
                                            }
                                        }
                                        else
                                        {
                                            new Thread(() =>
                                            {
                                                if (resumeQuery.SleepTime < 3 * 1000) resumeQuery.SleepTime = 3 * 1000;
                                                query.AddLog(LogItem.Info($"Query resume after {resumeQuery.SleepTime / 1000} seconds, click here if you want to stop"));
                                                Thread.Sleep(resumeQuery.SleepTime);
                                                while (query.IsSyncing && !query.IsNeedStopAutoResumeQuery)
                                                {
                                                    Thread.Sleep(1000);
                                                    query.UpdateQueryStatusText($"Wait for query stopped...", false, false);
                                                }
                                                Global.LayoutViewModel.RunQueryById(query.Query.Id, resumeQuery);
                                            })
                                            .Start();

                                            if (resumeQuery.StopQuery)
                                            {
                                                isNeedStopQuery = true;
                                                throw new Exception("Stop query by trigger");
                                            }
                                        }
                                    }
                                    else if (res != null && !(res is IList) && res.ToString().Contains("hjkdfgdetercvgd"))
                                    {
                                        var runQuery = JsonConvert.DeserializeObject<CustomQueryFilter>(res.ToString());
                                        var qr = Global.LayoutViewModel.FindQueryByName(runQuery.QueryName ?? "");
                                        if (qr != null)
                                        {
                                            new Thread(() =>
                                            {
                                                if (runQuery.SleepTime < 3 * 1000) runQuery.SleepTime = 3 * 1000;
                                                query.AddLog(LogItem.Info($"Run query {qr.Query.Name} after {runQuery.SleepTime / 1000} seconds, click here if you want to stop"));
                                                Thread.Sleep(runQuery.SleepTime);
                                                Global.LayoutViewModel.RunQueryById(qr.Query.Id, runQuery);
                                            })
                                            .Start();
                                        }
                                        else
                                        {
                                            query.AddLog(LogItem.Success($"CSharp script result: {res.ToString()}"));
                                        }

                                        if (runQuery.StopQuery)
                                        {
                                            isNeedStopQuery = true;
                                            throw new Exception("Stop query by trigger");
                                        }
                                    }
                                    else if (res != null && !(res is IList) && res.ToString().Contains("custsdf3bgnbg"))
                                    {
                                        if (customQueryFilter == null)
                                            customQueryFilter = new CustomQueryFilter();
                                        var d = JsonConvert.DeserializeObject<CustomQueryFilter>(res.ToString());
                                        if (!string.IsNullOrEmpty(d.CustomQuery))
                                            customQueryFilter.CustomQuery = d.CustomQuery;
                                        if (!string.IsNullOrEmpty(d.CustomBody))
                                            customQueryFilter.CustomBody = d.CustomBody;
                                        if (!string.IsNullOrEmpty(d.ApiUrl))
                                            customQueryFilter.ApiUrl = d.ApiUrl;
                                        if (!string.IsNullOrEmpty(d.File))
                                            customQueryFilter.File = d.File;
                                        if (!string.IsNullOrEmpty(d.CallerId))
                                            customQueryFilter.CallerId = d.CallerId;
                                        if (!string.IsNullOrEmpty(d.QueryName))
                                            customQueryFilter.QueryName = d.QueryName;
                                        query.AddLog(LogItem.Success($"CSharp script result: {res.ToString()}"));
                                    }
                                    else if (res != null && !(res is IList) && res.ToString().Contains("syddfdg345g"))
                                    {
                                        if (customQueryFilter == null)
                                            customQueryFilter = new CustomQueryFilter();
                                        var d = JsonConvert.DeserializeObject<CustomQueryFilter>(res.ToString());
                                        customQueryFilter.Files = d.Files;
                                        customQueryFilter.AddFileNameField = d.AddFileNameField;
                                        customQueryFilter.LimitFile = d.LimitFile;
                                        customQueryFilter.SyncToFiles = 0;
                                    }
                                    else if (res != null && !(res is IList) && res.ToString().Contains("aabbccttg"))
                                    {
                                        if (customQueryFilter == null)
                                            customQueryFilter = new CustomQueryFilter();
                                        var d = JsonConvert.DeserializeObject<CustomQueryFilter>(res.ToString());
                                        customQueryFilter.Key = d.Key;
                                        customQueryFilter.NameFormat = d.NameFormat;
                                        customQueryFilter.BySheet = d.BySheet;
                                    }
                                    else if (res != null)
                                    {
                                        query.AddLog(LogItem.Success($"CSharp script result: {res.ToString()}"));
                                    }
                                }

                            // After the error scripts have run, the step still fails. The catch
                            // below wraps the message once more, so the log reads "Download GCP
                            // file x failed: Download GCP file x failed!".
                            throw new Exception($"Download GCP file {gcpFiles} failed!");
                        }
                        
                    }
                    catch (Exception ex)
                    {
                        // Error scripts run here only for failures the branch above did not
                        // already handle. Examples are a download exception, an unzip failure with
                        // StopIfError, and a failing after-download script.
                        if (!errorActionsHandled && trigDownload.ActionList != null)
                            foreach (var acSetting in trigDownload.ActionList)
                            {
                                if (!acSetting.IsEnabled || acSetting.Mode != 2 || string.IsNullOrWhiteSpace(acSetting.Content))
                                    continue;
                                if (param[0] == null)
                                    param[0] = trigDownload.GetBeforeDownloadActionParam(gcpService, acSetting.Content, execTriggerData, bucketName, gcpFiles, gcpOutputFolder, fileName);
                                var dicParam = param[0] as IDictionary<string, object>;
                                dicParam["downloadFile"] = gcpFiles;
                                if (!dicParam.ContainsKey("outputFile")) dicParam.Add("outputFile", phyFileName); else dicParam["outputFile"] = phyFileName;
                                // error holds the inner exception's message when there is one,
                                // which is where a failure from a blocking .Result call is found.
                                if (!dicParam.ContainsKey("error")) dicParam.Add("error", ""); dicParam["error"] = $"Download GCP file {gcpFiles} failed: {(ex.InnerException == null ? ex.Message : ex.InnerException.Message)}";

                                var res = CSharpScriptEngine.ExecuteTrigger(
                                    Guid.NewGuid(), trigger, queryService, acSetting.Content, param, $"Download GCP Error Action {acSetting.Id} ");
                                // Overrides from a script here can only change the text of the
                                // exception thrown at the end of this catch, for example through a
                                // new downloadFile value.
                                if (res != null && res is ExpandoObject)
                                {
                                    var dic = res as IDictionary<string, object>;
                                    if (dic.ContainsKey("bucketName"))
                                    {
                                        bucketName = dic["bucketName"].ToString();
                                        gcpService.SetBucketName(bucketName);
                                    }

                                    if (dic.ContainsKey("downloadFile"))
                                        gcpFiles = dic["downloadFile"].ToString();

                                    if (dic.ContainsKey("outputFolder"))
                                        gcpOutputFolder = dic["outputFolder"].ToString();

                                    if (dic.ContainsKey("fileName"))
                                        fileName = dic["fileName"].ToString();

                                    query.AddLog(LogItem.Success($"CSharp script result: {JsonConvert.SerializeObject(dic)}"));
                                }
                                else if (res != null && !(res is IList) && res.ToString().Contains("fdgsdfsd45fsssas"))
                                {
                                    var d = JsonConvert.DeserializeObject<RunTriggerData>(res.ToString());
                                    if (d.Parameters != null)
                                    {
                                        if (execTriggerData == null)
                                            execTriggerData = new ExecTriggerData();
                                        if (execTriggerData.ResponseDatas == null)
                                            execTriggerData.ResponseDatas = new Dictionary<string, object>();

                                        foreach (var p in d.Parameters)
                                        {
                                            if (execTriggerData.ResponseDatas.ContainsKey(p.Key))
                                                execTriggerData.ResponseDatas[p.Key] = p.Value;
                                            else
                                                execTriggerData.ResponseDatas.Add(p.Key, p.Value);
                                        }
                                    }

                                    // The chained trigger runs even though this step is about to
                                    // fail, and the failure is still thrown afterwards.
                                    ExecuteTrigger(d.Name, query, queryService, execTriggerData, ref customQueryFilter);
                                }
                                else if (res != null && !(res is IList) && res.ToString().Contains("jjjjkkffdfr"))
                                {
                                    // A stop requested here is thrown from inside a catch block.
                                    // It goes straight to the outer catch and skips the wrapping
                                    // throw at the end.
                                    var s = JsonConvert.DeserializeObject<StopQuery>(res.ToString());
                                    if (s != null)
                                    {
                                        isNeedStopQuery = true;
                                        if (s.Message != null)
                                            throw new Exception(s.Message);
                                        throw new Exception("Stop query by trigger");
                                    }
                                }
                                else if (res != null && !(res is IList) && res.ToString().Contains("sddfsdfdfsdfsdf"))
                                {
                                    var resumeQuery = JsonConvert.DeserializeObject<CustomQueryFilter>(res.ToString());
                                    if (resumeQuery.SleepTime > 3 * 1000)
                                    {
                                        query.AddLog(LogItem.Info($"Query resume after {resumeQuery.SleepTime / 1000} seconds"));
                                        query.UpdateQueryStatusText($"Query resume after {resumeQuery.SleepTime / 1000} seconds", false, false);
                                        while (true)
                                        {
                                            Thread.Sleep(1000);
                                            if (query.IsStoping || !query.IsSyncing) break;
                                            resumeQuery.SleepTime -= 1000;
                                            query.UpdateQueryStatusText($"Query resume after {resumeQuery.SleepTime / 1000} seconds...", false, false);
                                            if (resumeQuery.SleepTime < 0) break;
                                        }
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
                                                    query.UpdateQueryStatusText($"Wait for query stoped...", false, false);
                                                }
                                                Global.LayoutViewModel.RunQueryById(query.Query.Id, resumeQuery);
                                            })
                                            { IsBackground = true }.Start();
                                            if (resumeQuery.StopQuery)
                                            {
                                                isNeedStopQuery = true;
                                                throw new Exception("Stop query by trigger");
                                            }
                                        }
                                    }
                                    else
                                    {
                                        new Thread(() =>
                                        {
                                            if (resumeQuery.SleepTime < 3 * 1000) resumeQuery.SleepTime = 3 * 1000;
                                            query.AddLog(LogItem.Info($"Query resume after {resumeQuery.SleepTime / 1000} seconds, click here if you want to stop"));
                                            Thread.Sleep(resumeQuery.SleepTime);
                                            while (query.IsSyncing && !query.IsNeedStopAutoResumeQuery)
                                            {
                                                Thread.Sleep(1000);
                                                query.UpdateQueryStatusText($"Wait for query stopped...", false, false);
                                            }
                                            Global.LayoutViewModel.RunQueryById(query.Query.Id, resumeQuery);
                                        })
                                        .Start();

                                        if (resumeQuery.StopQuery)
                                        {
                                            isNeedStopQuery = true;
                                            throw new Exception("Stop query by trigger");
                                        }
                                    }
                                }
                                else if (res != null && !(res is IList) && res.ToString().Contains("hjkdfgdetercvgd"))
                                {
                                    var runQuery = JsonConvert.DeserializeObject<CustomQueryFilter>(res.ToString());
                                    var qr = Global.LayoutViewModel.FindQueryByName(runQuery.QueryName ?? "");
                                    if (qr != null)
                                    {
                                        new Thread(() =>
                                        {
                                            if (runQuery.SleepTime < 3 * 1000) runQuery.SleepTime = 3 * 1000;
                                            query.AddLog(LogItem.Info($"Run query {qr.Query.Name} after {runQuery.SleepTime / 1000} seconds, click here if you want to stop"));
                                            Thread.Sleep(runQuery.SleepTime);
                                            Global.LayoutViewModel.RunQueryById(qr.Query.Id, runQuery);
                                        })
                                        .Start();
                                    }
                                    else
                                    {
                                        query.AddLog(LogItem.Success($"CSharp script result: {res.ToString()}"));
                                    }

                                    if (runQuery.StopQuery)
                                    {
                                        isNeedStopQuery = true;
                                        throw new Exception("Stop query by trigger");
                                    }
                                }
                                else if (res != null && !(res is IList) && res.ToString().Contains("custsdf3bgnbg"))
                                {
                                    if (customQueryFilter == null)
                                        customQueryFilter = new CustomQueryFilter();
                                    var d = JsonConvert.DeserializeObject<CustomQueryFilter>(res.ToString());
                                    if (!string.IsNullOrEmpty(d.CustomQuery))
                                        customQueryFilter.CustomQuery = d.CustomQuery;
                                    if (!string.IsNullOrEmpty(d.CustomBody))
                                        customQueryFilter.CustomBody = d.CustomBody;
                                    if (!string.IsNullOrEmpty(d.ApiUrl))
                                        customQueryFilter.ApiUrl = d.ApiUrl;
                                    if (!string.IsNullOrEmpty(d.File))
                                        customQueryFilter.File = d.File;
                                    if (!string.IsNullOrEmpty(d.CallerId))
                                        customQueryFilter.CallerId = d.CallerId;
                                    if (!string.IsNullOrEmpty(d.QueryName))
                                        customQueryFilter.QueryName = d.QueryName;
                                    query.AddLog(LogItem.Success($"CSharp script result: {res.ToString()}"));
                                }
                                else if (res != null && !(res is IList) && res.ToString().Contains("syddfdg345g"))
                                {
                                    if (customQueryFilter == null)
                                        customQueryFilter = new CustomQueryFilter();
                                    var d = JsonConvert.DeserializeObject<CustomQueryFilter>(res.ToString());
                                    customQueryFilter.Files = d.Files;
                                    customQueryFilter.AddFileNameField = d.AddFileNameField;
                                    customQueryFilter.LimitFile = d.LimitFile;
                                    customQueryFilter.SyncToFiles = 0;
                                }
                                else if (res != null && !(res is IList) && res.ToString().Contains("aabbccttg"))
                                {
                                    if (customQueryFilter == null)
                                        customQueryFilter = new CustomQueryFilter();
                                    var d = JsonConvert.DeserializeObject<CustomQueryFilter>(res.ToString());
                                    customQueryFilter.Key = d.Key;
                                    customQueryFilter.NameFormat = d.NameFormat;
                                    customQueryFilter.BySheet = d.BySheet;
                                }
                                else if (res != null)
                                {
                                    query.AddLog(LogItem.Success($"CSharp script result: {res.ToString()}"));
                                }
                            }

                        // The new exception carries only the message and no inner exception, so
                        // the outer catch rethrows or logs it as it is.
                        throw new Exception($"Download GCP file {gcpFiles} failed: {(ex.InnerException == null ? ex.Message : ex.InnerException.Message)}");
                    }
                }
            }
            catch (Exception ex)
            {
                // Every failure of the step marks the query service, whether or not it is
                // rethrown.
                queryService.RunTriggerFailed = true;

                // The exception is rethrown when the trigger is set to stop on error or a script
                // asked to stop; otherwise it is only logged and the caller carries on. The inner
                // exception is preferred when there is one. That unwraps the AggregateException
                // from a blocking .Result call in list mode.
                if (trigger.StopIfError || isNeedStopQuery)
                {
                    if (ex.InnerException != null)
                        throw ex.InnerException;
                    throw ex;
                }

                // Failures that do not stop the query are recorded only in the query log.
                query.AddLog(LogItem.Error(ex));
            }
        }
    }
}
