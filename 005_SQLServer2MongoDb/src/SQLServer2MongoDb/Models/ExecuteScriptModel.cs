/*
 * Stores a script and when it should run, and runs it around a query through
 * MongoDbHelper.ExecScript. ExecuteBefore and ExecuteAfter each run the trimmed script only when
 * IsNone is false, the script is not blank and the matching flag is set. The two flags are
 * independent, so the same script can run both before and after.
 */
using System;
using SQLServer2MongoDb.Base;
using SQLServer2MongoDb.Database;
using SQLServer2MongoDb.Util;
using SQLServer2MongoDb.ViewModels;

namespace SQLServer2MongoDb.Models
{
    public class ExecuteScriptModel : BaseModel
    {
        private bool _runAfterQuery;
        private bool _runBeforeQuery;
        /// <summary>
        /// Starts true, so a new model runs nothing until IsNone is cleared.
        /// </summary>
        private bool _isNone = true;
        /// <summary>
        /// Starts empty; CopyFrom can still assign null, which the blank check in ExecuteBefore and
        /// ExecuteAfter treats as no script.
        /// </summary>
        private string _script = "";

        public bool RunAfterQuery
        {
            get { return _runAfterQuery; }
            set
            {
                _runAfterQuery = value;
                OnPropertyChanged("RunAfterQuery");
            }
        }

        public bool RunBeforeQuery
        {
            get { return _runBeforeQuery; }
            set
            {
                _runBeforeQuery = value;
                OnPropertyChanged("RunBeforeQuery");
            }
        }

        public bool IsNone
        {
            get { return _isNone; }
            set
            {
                _isNone = value;
                OnPropertyChanged("IsNone");
            }
        }

        public string Script
        {
            get { return _script; }
            set
            {
                _script = value;
                OnPropertyChanged("Script");
            }
        }

        public ExecuteScriptModel Clone()
        {
            ExecuteScriptModel model = new ExecuteScriptModel();
            model.CopyFrom(this);
            return model;
        }

        public void CopyFrom(ExecuteScriptModel src)
        {
            Script = src.Script;
            RunAfterQuery = src.RunAfterQuery;
            RunBeforeQuery = src.RunBeforeQuery;
            IsNone = src.IsNone;
        }

        public void ExecuteBefore(QueryViewModel query)
        {
            if (!IsNone && !string.IsNullOrWhiteSpace(Script) && RunBeforeQuery)
                MongoDbHelper.ExecScript(Script.Trim(), query, (msg) =>
                {
                    query.AddLog(LogItem.Normal(msg));
                }, (msg) =>
                {
                    query.AddLog(LogItem.Error(msg));
                });
        }

        public void ExecuteAfter(QueryViewModel query)
        {
            if (!IsNone && !string.IsNullOrWhiteSpace(Script) && RunAfterQuery)
                MongoDbHelper.ExecScript(Script.Trim(), query, (msg) =>
                {
                    query.AddLog(LogItem.Normal(msg));
                }, (msg) =>
                {
                    query.AddLog(LogItem.Error(msg));
                });
        }
    }
}
