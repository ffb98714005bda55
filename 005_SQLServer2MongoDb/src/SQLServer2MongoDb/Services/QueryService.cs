/*
 * Keeps one QueryServiceInfomation per query id in a dictionary guarded by _lockCS and forwards
 * run, sub-query, reset, update, stop and schedule calls to it. Run, RunSubQuery and AutoRun
 * create the entry on first use. StopAutoRun, Reset and StopAsync do nothing when no entry exists.
 * The constructor subscribes to the static QueryViewModel.Added and Deleted events. A newly added
 * main query with an enabled schedule therefore starts auto-running about a second later, and a
 * deleted query has its auto run stopped. Start is given the loaded queries so that scheduled main
 * queries begin auto-running.
 */
using Newtonsoft.Json;
using SQLServer2MongoDb.Base;
using SQLServer2MongoDb.Base.Enum;
using SQLServer2MongoDb.Models;
using SQLServer2MongoDb.Util;
using SQLServer2MongoDb.ViewModels;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using ObdeNix.CrossSync.Models;

namespace SQLServer2MongoDb.Services
{
    public class QueryService
    {
        #region Singleton Implementation

        /// <summary>
        /// Created lazily by Instance on first access.
        /// </summary>
        private static QueryService _instance;

        public QueryService()
        {
            // These are static events, so the subscription keeps this instance reachable for as
            // long as the events exist.
            QueryViewModel.Added += QueryViewModel_Added;
            QueryViewModel.Deleted += QueryViewModel_Deleted;
        }

        private void QueryViewModel_Added(object sender, QueryViewModel e)
        {
            // The work runs on its own thread so that the code raising the event is not held up by
            // this one-second sleep or the further sleep inside AutoRun.
            new Thread(() =>
            {
                Thread.Sleep(1000);
                // The query is looked up again by id after the wait. If it can no longer be found,
                // for example because it was removed during that second, nothing is started.
                var query = Global.LayoutViewModel.FindQueryById(e.Query.Id);
                if (query == null)
                {
                    return;
                }
                if (query.Query.QueryType == QueryTypeEnum.Main && query.Query.Schedule.Enable)
                {
                    // isForceAdded drops any existing dictionary entry for this id, so the auto
                    // run is started on a freshly built QueryServiceInfomation with runOnStart
                    // set.
                    AutoRun(query, false, true, true);
                }
            }).Start();
            
        }

        private void QueryViewModel_Deleted(object sender, QueryViewModel e)
        {
            StopAutoRun(e);
        }

        /// <summary>
        /// Lazily creates the shared instance on first access. The check and assignment are not
        /// under a lock.
        /// </summary>
        public static QueryService Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new QueryService();
                }
                return _instance;
            }
        }

        #endregion

        #region Private

        /// <summary>
        /// Maps a query id to its runtime object. Every read and write of the dictionary happens
        /// under _lockCS, but the calls into the looked-up object are made after the lock is
        /// released, so a long run does not block lookups for other queries.
        /// </summary>
        private Dictionary<Guid, QueryServiceInfomation> _queryDict = new Dictionary<Guid, QueryServiceInfomation>();
        private object _lockCS = new object();
        #endregion

        /// <summary>
        /// Only main queries with an enabled schedule are scheduled, each with runOnStart true.
        /// Other queries get no entry here.
        /// </summary>
        public void Start(List<QueryViewModel> queries) {

            foreach (var query in queries)
            {
                if (query.Query.QueryType == QueryTypeEnum.Main && query.Query.Schedule.Enable)
                {
                    AutoRun(query, false, true);
                }
            }
        }

        /// <summary>
        /// Called with (query, false, true, true) from the Added handler: the old entry is removed,
        /// the thread waits one second, a new entry is created and info.AutoRun(false, true) is
        /// called. Update passes isChangeSchedule as update, and the other arguments keep their
        /// false defaults.
        /// </summary>
        private void AutoRun(QueryViewModel query, bool update, bool runOnStart = false, bool isForceAdded = false)
        {
            if (isForceAdded)
            {
                lock (_lockCS)
                {
                    _queryDict.Remove(query.Query.Id);
                }
                Thread.Sleep(1000);
            }
            QueryServiceInfomation info = null;
            lock (_lockCS)
            {
                if (!_queryDict.ContainsKey(query.Query.Id))
                {
                    _queryDict.Add(query.Query.Id, new QueryServiceInfomation(query));
                }
                info = _queryDict[query.Query.Id];
            }
            if (info != null)
            {
                info.AutoRun(update, runOnStart);
            }

        }

        private void StopAutoRun(QueryViewModel query)
        {
            QueryServiceInfomation info = null;
            lock (_lockCS)
            {
                if (!_queryDict.ContainsKey(query.Query.Id))
                {
                    return;
                }
                info = _queryDict[query.Query.Id];
            }
            if (info != null)
            {
                info.StopAutoRun();
            }

        }

        /// <summary>
        /// Creates the entry if missing, then runs it synchronously on the caller's thread.
        /// </summary>
        public void Run(QueryViewModel query, bool isRunByUser, bool isRunByApi, CustomQueryFilter customFilter = null)
        {
            QueryServiceInfomation info = null;
            lock (_lockCS)
            {
                if (!_queryDict.ContainsKey(query.Query.Id))
                {
                    _queryDict.Add(query.Query.Id, new QueryServiceInfomation(query));
                }
                info = _queryDict[query.Query.Id];
            }

            if (info != null)
            {
                info.Run(isRunByUser, isRunByApi, customFilter);
            }
        }

        /// <summary>
        /// Any exception thrown by Run is caught and discarded, so the returned task always
        /// completes without a fault.
        /// </summary>
        public Task RunAsync(QueryViewModel query, bool isRunByUser, bool isRunByApi, CustomQueryFilter customFilter = null)
        {
            return Task.Factory.StartNew(() =>
            {
                try
                {
                    Run(query, isRunByUser, isRunByApi, customFilter);
                }
                catch
                {

                }
            });
        }

        public List<string> WaitGroupQuerysFinished = new List<string>();
        public object LockWaitGroupQuerysFinished = new object();
        /// <summary>
        /// Uses the same lookup-or-create as Run. The sub-query's own runtime object receives the
        /// parent's runtime object, the mapping column, the session id and the selected column
        /// names.
        /// </summary>
        public void RunSubQuery(QueryViewModel query, QueryServiceInfomation parentQuery, MappingColumnInfo columnInfo, Guid sessionId, SortedSet<string> selectColumnNames)
        {

            
            QueryServiceInfomation info = null;
            lock (_lockCS)
            {
                if (!_queryDict.ContainsKey(query.Query.Id))
                {
                    _queryDict.Add(query.Query.Id, new QueryServiceInfomation(query));
                }
                info = _queryDict[query.Query.Id];
            }

            if (info != null)
            {
                info.RunSubQuery(parentQuery, columnInfo, sessionId, selectColumnNames);
            }
        }

        /// <summary>
        /// A query that has never been run or scheduled has no entry, so there is nothing to reset.
        /// </summary>
        public void Reset(QueryViewModel query)
        {
            QueryServiceInfomation info = null;
            lock (_lockCS)
            {
                if (!_queryDict.ContainsKey(query.Query.Id))
                {
                    return;
                }
                info = _queryDict[query.Query.Id];
            }

            if (info != null)
            {
                info.Reset();
            }
        }

        /// <summary>
        /// An existing entry is re-initialised and its cached script converter is cleared before
        /// the schedule is reapplied. A main query with an enabled schedule is auto-run with update
        /// = isChangeSchedule. A main query with a disabled schedule is stopped. Non-main queries
        /// are left unscheduled.
        /// </summary>
        public void Update(QueryViewModel query, bool isChangeSchedule)
        {
            QueryServiceInfomation info = null;
            lock (_lockCS)
            {
                if (_queryDict.ContainsKey(query.Query.Id))
                {
                    info = _queryDict[query.Query.Id];
                }
            }
            if (info != null)
            {
                info.Init();
                CSharpScriptEngine.ClearQueryConverter(query);
            }

            if (query.Query.QueryType == QueryTypeEnum.Main && query.Query.Schedule.Enable)
            {
                AutoRun(query, isChangeSchedule);
            }
            else if (query.Query.QueryType == QueryTypeEnum.Main && !query.Query.Schedule.Enable)
            {
                StopAutoRun(query);
            }

        }

        /// <summary>
        /// Returns an already completed task when the query has no entry. Otherwise it returns the
        /// task from the entry's Stop.
        /// </summary>
        public Task StopAsync(QueryViewModel query)
        {
            
            QueryServiceInfomation info = null;
            lock (_lockCS)
            {
                if (!_queryDict.ContainsKey(query.Query.Id))
                {
                    return Task.CompletedTask;
                }
                info = _queryDict[query.Query.Id];
            }

            if (info != null)
            {
                return info.Stop();
            }

            return Task.CompletedTask;

        }

        /// <summary>
        /// Checks the IsSyncing flag of the open query tabs in the layout, not the dictionary, and
        /// returns true at the first tab found syncing.
        /// </summary>
        public bool IsHasQueryRunning()
        {
            foreach(var query in Global.LayoutViewModel.QueryTabs)
            {
                if (query.IsSyncing)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
