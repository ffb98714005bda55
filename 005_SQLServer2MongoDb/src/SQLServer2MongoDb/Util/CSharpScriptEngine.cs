/*
 * Compiles C# snippets at runtime with CSharpCodeProvider into in-memory assemblies and calls them
 * by reflection, for column converters, insert and update checks, query-level update checks,
 * trigger handlers, mail handlers, status handlers and response formatting. Each path wraps the
 * snippet in generated source: the fixed using header, a class with GlobalVars/QueryVars helpers,
 * optional Mongo fields and logger, and any referenced global functions. It then compiles under
 * _lockCS, creates one instance and, except for formatting, caches the method set so later calls
 * skip compilation. Around every invocation the host copies Global.GlobalVars and the query's
 * QueryVars into the instance, and afterwards upserts back whatever the script changed. Initialize
 * must run before the first compile; ClearQueryConverter, UpdateTrigger and ResetAll evict cached
 * entries so edited scripts compile again.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using Microsoft.CSharp;
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Options;
using MongoDB.Bson.Serialization.Serializers;
using MongoDB.Driver;
using static ObdeNix.CrossSync.Models.TriggerModel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using SQLServer2MongoDb.Base;
using SQLServer2MongoDb.Base.Enum;
using SQLServer2MongoDb.Database;
using SQLServer2MongoDb.Exceptions;
using SQLServer2MongoDb.Models;
using SQLServer2MongoDb.Services;
using SQLServer2MongoDb.Settings;
using SQLServer2MongoDb.ViewModels;

namespace SQLServer2MongoDb.Util
{
    /// <summary>
    /// Everything here is static and shared by all threads. The four caches, the compiler and the
    /// global-variable merges are all coordinated through the single _lockCS object.
    /// </summary>
    public class CSharpScriptEngine
    {
        /// <summary>
        /// Null until Initialize assigns it. Every compile path passes these parameters to
        /// CompileAssemblyFromSource, so a first compile before Initialize fails with a
        /// NullReferenceException.
        /// </summary>
        private static CompilerParameters _compilerParameters = null;
        /// <summary>
        /// One provider, created in Initialize for compiler version v4.0, serves every compile in
        /// the process; each call to it is made inside a lock on _lockCS.
        /// </summary>
        private static CSharpCodeProvider _iCodeCompiler = null;
        /// <summary>
        /// Prepended to every generated source, so snippets can use these namespaces without
        /// writing their own usings; ExecuteFormatString adds one more using after it. A namespace
        /// added here also needs its assembly in the Initialize reference list (System.Drawing
        /// relies on system.drawing.dll there), or every generated source stops compiling.
        /// </summary>
        private const string _converterFunctionHeader = @"
                using System;
                using System.Text;
                using System.Linq;
                using System.Threading;
                using System.Threading.Tasks;
                using MongoDB.Bson;
                using MongoDB.Driver;
                using System.Collections.Generic;
                using System.Collections.ObjectModel;
                using Newtonsoft.Json;
                using System.Xml;
                using System.Dynamic;
                using System.Drawing;
        ";

        /// <summary>
        /// Cache for converters and checks, keyed by generated class name. Item1 is the entry
        /// method (Convert, IsValid or HasUpdate), Item2 the single instance all later calls reuse,
        /// Item3 Set__Mongo__Db, Item4 Set__GQ_Vars, Item5 Get__GQ_Vars, Item6 whether the source
        /// reads or writes shared variables, Item7 the Logger property or null when the snippet
        /// never mentions LogInfo.
        /// </summary>
        private static Dictionary<string, Tuple<MethodInfo, object, MethodInfo, MethodInfo, MethodInfo, bool, PropertyInfo>>
        _queryMethodInfoDict = new Dictionary<string, Tuple<MethodInfo, object, MethodInfo, MethodInfo, MethodInfo, bool, PropertyInfo>>();
        /// <summary>
        /// Trigger cache keyed by the caller's Guid. Item1 is Handle, Item2 the instance, Item3
        /// Set__GQ_Vars, Item4 Get__GQ_Vars, Item5 the shared-variable flag, Item6 the Logger
        /// property or null. There is no Set__Mongo__Db here, because trigger classes carry no
        /// Mongo fields.
        /// </summary>
        private static Dictionary<Guid, Tuple<MethodInfo, object, MethodInfo, MethodInfo, bool, PropertyInfo>>
        _triggerScriptMethodInfoDict = new Dictionary<Guid, Tuple<MethodInfo, object, MethodInfo, MethodInfo, bool, PropertyInfo>>();
        /// <summary>
        /// Cache used by ExecuteTriggerMail, keyed by the sanitized key string. Its tuple has the
        /// same first five items as the trigger cache and no logger slot, since the generated class
        /// declares no Logger.
        /// </summary>
        private static Dictionary<string, Tuple<MethodInfo, object, MethodInfo, MethodInfo, bool>>
        _triggerMailMethodInfoDict = new Dictionary<string, Tuple<MethodInfo, object, MethodInfo, MethodInfo, bool>>();
        /// <summary>
        /// Cache used only by ExecuteMailStatus, with the same tuple layout and key sanitizing as
        /// the mail cache but kept apart. The same key can therefore hold a Handle(dynamic) in one
        /// cache and a Handle(dynamic, bool, string) in the other.
        /// </summary>
        private static Dictionary<string, Tuple<MethodInfo, object, MethodInfo, MethodInfo, bool>>
        _triggerAPIMethodInfoDict = new Dictionary<string, Tuple<MethodInfo, object, MethodInfo, MethodInfo, bool>>();
        /// <summary>
        /// Guards the four dictionaries, every compile, the copy of shared variables into an
        /// instance, and every upsert into Global.GlobalVars and QueryVars. Script bodies
        /// themselves run outside it.
        /// </summary>
        private static object _lockCS = new object();

        /// <summary>
        /// Connection strings handed to a converter instance through Set__Mongo__Db. Snippets then
        /// read them as the SrcConnection and DstConnection fields.
        /// </summary>
        public class ExtParam
        {
            public string SrcConnection;
            public string DestConnection;
        }

        #region Query Converter
        /// <summary>
        /// Builds the positional argument array for the Convert method and forwards it to the core
        /// overload. Reflection matches arguments by position, so each array must agree with the
        /// parameter list in ConverterFunction.Header, or Invoke fails with a parameter-count or
        /// argument-type error.
        /// </summary>
        public static object ExcuteQueryConverter(
            MongoDbCollection mongoDbCollection,
            ExtParam extParam,
            QueryViewModel query,
            MappingColumnInfo columnInfo,
            ColumnDataObj columnData,
            Dictionary<string, object> mongoData,
            object sqlServerRowData,
            object subQueryData,
            QueryServiceInfomation queryService
        ){

            object[] pars = null;
            // Custom columns have no SQL value of their own. With mongo values enabled the call is
            // Convert(oldMongoValue, mongoData, rowData); otherwise it is Convert(rowData) alone.
            if (columnInfo.IsCustomColumn)
            {
                if (columnData != null && columnInfo.ConverterFunction.UseMongoValue)
                    pars = new object[] { columnData.OldMongoDataValue, mongoData, sqlServerRowData };
                else
                    pars = new object[] { sqlServerRowData };
            }
            else
            {
                // Mapped columns always pass columnData.SQLDataValue first, so here columnData
                // must be non-null. A SubQuery converter adds subQueryData as the last argument.
                // Example: UseMongoValue on gives (sqlValue, oldMongoValue, mongoData, rowData,
                // subQueryData); off gives (sqlValue, rowData, subQueryData).
                if (columnInfo.ConverterFunction.Type != ConvertFieldValueTypeEnum.SubQuery)
                {
                    if (columnData != null && columnInfo.ConverterFunction.UseMongoValue)
                        pars = new object[] { columnData.SQLDataValue, columnData.OldMongoDataValue, mongoData, sqlServerRowData };
                    else
                        pars = new object[] { columnData.SQLDataValue, sqlServerRowData };
                }
                else
                {
                    if (columnData != null && columnInfo.ConverterFunction.UseMongoValue)
                        pars = new object[] { columnData.SQLDataValue, columnData.OldMongoDataValue, mongoData, sqlServerRowData, subQueryData };
                    else
                        pars = new object[] { columnData.SQLDataValue, sqlServerRowData, subQueryData };
                }
            }

            return ExcuteQueryConverter(mongoDbCollection, extParam, query, columnInfo, queryService, pars);
        }

        /// <summary>
        /// Same argument selection as the overload above, for callers that have no subquery result.
        /// A SubQuery-type converter on a mapped column cannot be served this way and throws before
        /// any compile.
        /// </summary>
        public static object ExcuteQueryConverter(
            MongoDbCollection mongoDbCollection,
            ExtParam extParam,
            QueryViewModel query,
            MappingColumnInfo columnInfo,
            ColumnDataObj columnData,
            Dictionary<string, object> mongoData,
            object sqlServerRowData,
            QueryServiceInfomation queryService
        )
        {

            object[] pars = null;
            if (columnInfo.IsCustomColumn)
            {
                if (columnData != null && columnInfo.ConverterFunction.UseMongoValue)
                    pars = new object[] { columnData.OldMongoDataValue, mongoData, sqlServerRowData };
                else
                    pars = new object[] { sqlServerRowData };
            }
            else
            {
                if (columnInfo.ConverterFunction.Type != ConvertFieldValueTypeEnum.SubQuery)
                {
                    if (columnData != null && columnInfo.ConverterFunction.UseMongoValue)
                        pars = new object[] { columnData.SQLDataValue, columnData.OldMongoDataValue, mongoData, sqlServerRowData };
                    else
                        pars = new object[] { columnData.SQLDataValue, sqlServerRowData };
                }
                else
                    throw new Exception($"ExcuteQueryConverter: not found subQueryData");
            }

            return ExcuteQueryConverter(mongoDbCollection, extParam, query, columnInfo, queryService, pars);
        }
        #endregion

        #region IsInValid
        /// <summary>
        /// Runs a column's validity check, with entry method IsValid. A non-null mongoData means a
        /// document already exists, so the update check runs with (rowData, mongoFieldValue,
        /// mongoData) and prefix "u". Otherwise the insert check runs with (rowData,
        /// mongoFieldValue) and prefix "i".
        /// </summary>
        public static object ExcuteInValidFun(
            MongoDbCollection mongoDbCollection,
            ExtParam extParam,
            QueryViewModel query,
            MappingColumnInfo columnInfo,
            object mongoFieldValue,
            object sqlServerRowData,
            Dictionary<string, object> mongoData,
            QueryServiceInfomation queryService
        )
        {
            object[] pars = null; 
            if (mongoData != null)
            {
                pars = new object[] { sqlServerRowData, mongoFieldValue, mongoData };
                // The prefix goes into the generated class name, so the update and insert checks
                // of one column compile and cache separately from each other and from the column's
                // converter.
                return ExcuteQueryConverter(mongoDbCollection, extParam, query, columnInfo, queryService, pars, columnInfo.CheckUpdateFunction.Header, columnInfo.CheckUpdateFunction.Content, "u", "IsValid");
            }
            else
            {
                pars = new object[] { sqlServerRowData, mongoFieldValue };
                return ExcuteQueryConverter(mongoDbCollection, extParam, query, columnInfo, queryService, pars, columnInfo.CheckInsertFunction.Header, columnInfo.CheckInsertFunction.Content, "i", "IsValid");
            }
        }
        #endregion

        #region Update on mongodb
        /// <summary>
        /// Runs the query-level HasUpdate snippet with (rowData, mongoData). Passing a null column
        /// selects the column-less naming in the core overload, which yields one cache entry per
        /// query under "gu" + query id + "_".
        /// </summary>
        public static object ExcuteInValidFun(
            MongoDbCollection mongoDbCollection,
            ExtParam extParam,
            QueryViewModel query,
            SimpleConvertInfo simpleConvert,
            object sqlServerRowData,
            Dictionary<string, object> mongoData,
            QueryServiceInfomation queryService
        )
        {
            object[] pars = new object[] { sqlServerRowData, mongoData };
            return ExcuteQueryConverter(mongoDbCollection, extParam, query, null, queryService, pars, simpleConvert.Header, simpleConvert.Content, "gu", "HasUpdate");
        }
        #endregion

        #region Core Func
        /// <summary>
        /// Core path for Convert snippets. It derives a class name from the query id and column
        /// text, reuses the cached instance when that name exists, and otherwise generates,
        /// compiles, runs and caches it. The name must be a valid C# identifier because it becomes
        /// the class name.
        /// </summary>
        private static object ExcuteQueryConverter(
            MongoDbCollection mongoDbCollection,
            ExtParam extParam,
            QueryViewModel query,
            MappingColumnInfo columnInfo,
            QueryServiceInfomation queryService,
            object[] par
            )
        {
            #region Compile and Excute CSharp code
            // Example: column text " Order Date (UTC)" trims and lowercases to "order date (utc)",
            // loses spaces to "orderdate(utc)", and has its parentheses turned to underscores,
            // giving "orderdate_utc_". The leading "a" keeps the name from starting with a Guid
            // digit. Characters outside the replaced set pass through and can make the class name
            // fail to compile.
            string converterFunctionName = "a" + query.Query.Id.ToString().Replace("-", "_") + "_" + columnInfo.SelectedFieldItemText.Trim().ToLower().Replace(" ", "").Replace("-", "_").Replace(".", "").Replace("\"", "").Replace("'", "").Replace("(", "_").Replace(")", "_");
            // The existence check and the read below each take the lock briefly; the entry is only
            // added after a successful first run further down.
            bool isExist = false;
            lock (_lockCS)
                isExist = _queryMethodInfoDict.ContainsKey(converterFunctionName);

            if (isExist)
            {
                Tuple<MethodInfo, object, MethodInfo, MethodInfo, MethodInfo, bool, PropertyInfo> methodInfo = null;
                lock (_lockCS)
                    methodInfo = _queryMethodInfoDict[converterFunctionName];

                try
                {
                    // The cached instance is shared by every call, so its Mongo fields are
                    // re-bound each time. When both mongoDbCollection and extParam are null, the
                    // instance keeps whatever the previous call set.
                    if (mongoDbCollection != null)
                        methodInfo.Item3.Invoke(methodInfo.Item2, new object[] { mongoDbCollection.collection, mongoDbCollection.db.db, extParam?.SrcConnection, extParam?.DestConnection });
                    else if (extParam != null)
                        methodInfo.Item3.Invoke(methodInfo.Item2, new object[] { null, null, extParam?.SrcConnection, extParam?.DestConnection });
                    // Set__GQ_Vars clears the instance's copies and re-reads both host
                    // dictionaries. It runs under the lock because other threads upsert into
                    // Global.GlobalVars under the same lock.
                    if (methodInfo.Item6 && queryService != null)
                    {
                        lock (_lockCS)
                            methodInfo.Item4.Invoke(methodInfo.Item2, new object[] { Global.GlobalVars, queryService.QueryVars });
                    }

                    // The Logger was bound to the query of the call that compiled the snippet;
                    // re-binding it here sends LogInfo messages to the current query.
                    if (methodInfo.Item7 != null)
                    {
                        methodInfo.Item7.SetValue(methodInfo.Item2, new Action<string>((msg) =>
                        {
                            query.AddLog(LogItem.Info(msg));
                        }), null);
                    }

                    // An exception thrown inside the snippet reaches this point wrapped in a
                    // TargetInvocationException by reflection; the catch below unwraps it.
                    var result = methodInfo.Item1.Invoke(methodInfo.Item2, par);

                    // Get__GQ_Vars returns null when the script called neither Set, and otherwise
                    // the whole changed dictionary (copied entries included). Entries are upserted
                    // into the host, so keys are added or overwritten but never removed.
                    if (methodInfo.Item6 && queryService != null)
                    {
                        var outVars = methodInfo.Item5.Invoke(methodInfo.Item2, null) as Tuple<object, object>;
                        if (outVars != null)
                        {
                            if (outVars.Item1 is Dictionary<string, object> vars1)
                            {
                                lock (_lockCS)
                                {
                                    foreach (var vars in vars1)
                                    {
                                        if (Global.GlobalVars.ContainsKey(vars.Key))
                                            Global.GlobalVars[vars.Key] = vars.Value;
                                        else
                                            Global.GlobalVars.Add(vars.Key, vars.Value);
                                    }
                                }
                            }

                            if (outVars.Item2 is Dictionary<string, object> vars2)
                            {
                                lock (_lockCS)
                                {
                                    foreach (var vars in vars2)
                                    {
                                        if (queryService.QueryVars.ContainsKey(vars.Key))
                                            queryService.QueryVars[vars.Key] = vars.Value;
                                        else
                                            queryService.QueryVars.Add(vars.Key, vars.Value);
                                    }
                                }
                            }
                        }
                    }

                    return result;
                }
                catch (Exception e)
                {
                    // Variables set before the failure are still written back, so a script's
                    // partial progress persists. Any error during this merge is swallowed, so the
                    // original exception is what gets reported.
                    try
                    {
                        if (methodInfo.Item6 && queryService != null)
                        {
                            var outVars = methodInfo.Item5.Invoke(methodInfo.Item2, null) as Tuple<object, object>;
                            if (outVars != null)
                            {
                                if (outVars.Item1 is Dictionary<string, object> vars1)
                                {
                                    lock (_lockCS)
                                    {
                                        foreach (var vars in vars1)
                                        {
                                            if (Global.GlobalVars.ContainsKey(vars.Key))
                                                Global.GlobalVars[vars.Key] = vars.Value;
                                            else
                                                Global.GlobalVars.Add(vars.Key, vars.Value);
                                        }
                                    }
                                }

                                if (outVars.Item2 is Dictionary<string, object> vars2)
                                {
                                    lock (_lockCS)
                                    {
                                        foreach (var vars in vars2)
                                        {
                                            if (queryService.QueryVars.ContainsKey(vars.Key))
                                                queryService.QueryVars[vars.Key] = vars.Value;
                                            else
                                                queryService.QueryVars.Add(vars.Key, vars.Value);
                                        }
                                    }

                                }
                            }
                        }
                    }
                    catch { }

                    // A message starting with "{" or matching either listed invocation text
                    // becomes a DebugException carrying the inner message, which is usually the
                    // snippet's own exception text. Anything else becomes a plain Exception naming
                    // the field, or the class name when there is no column.
                    if (e.Message.StartsWith("{") ||
                        e.Message.Contains("呼び出しのターゲットが例外をスローしま") ||
                        e.Message.Contains("Exception has been thrown by the target of an invocation")
                        )
                    {
                        if (e.InnerException != null)
                            throw new DebugException(e.InnerException.Message);
                        else
                            throw new DebugException(e.Message);
                    }
                    else
                    {
                        var msg = $"ExcuteQueryConverter field {(columnInfo != null ? columnInfo.SelectedFieldItemText : converterFunctionName)} ERROR: ";

                        msg += e.Message + "\n";
                        if (e.InnerException != null)
                            msg += e.InnerException.Message + "\n";

                        throw new Exception(msg);
                    }
                }
            }
            else
            {
                bool hasLogger = false;
                // The global-function code is collected before the "GlobalFunction." prefixes are
                // stripped. Example: "return GlobalFunction.Pad(x);" becomes "return Pad(x);", and
                // Pad's code is appended below as a member of the same class.
                string globalFun = CheckGlobalFun(columnInfo.ConverterFunction.Content, out bool hasGlobalFun);

                string func = hasGlobalFun ? RemoveGlobalFun(columnInfo.ConverterFunction.Content) : columnInfo.ConverterFunction.Content;
                StringBuilder code = new StringBuilder(_converterFunctionHeader);
                code.Append("namespace FunctionConverter{\n");
                code.Append("public class " + converterFunctionName + "{\n");
                // A plain substring test, so LogInfo inside a comment or string literal also adds
                // the Logger property; hasLogger later decides whether the property is looked up
                // and bound.
                if (func.Contains("LogInfo"))
                {
                    code.Append("public Action<string> Logger { get; set; }");
                    code.Append("public void LogInfo(string msg) { Logger.Invoke(msg); }");
                    hasLogger = true;
                }
                // Fields the snippet reads directly. They stay null until Set__Mongo__Db runs,
                // which happens only when a collection or an ExtParam was supplied.
                code.Append("private IMongoCollection<BsonDocument> Collection = null;");
                code.Append("private IMongoDatabase MongoDb = null;");
                code.Append("private string SrcConnection = null;");
                code.Append("private string DstConnection = null;");
                code.Append("public void Set__Mongo__Db(IMongoCollection<BsonDocument> _collection, IMongoDatabase _db, string srcConnect, string dstConnect){");
                code.Append("Collection = _collection;MongoDb = _db;SrcConnection=srcConnect;DstConnection=dstConnect;");
                code.Append("}");

                // Generated helper: Set ignores blank keys and marks IsChanged on every accepted
                // write. Get<T> returns default(T) for a blank or missing key and casts otherwise,
                // so a stored value of another type throws InvalidCastException inside the script.
                code.Append("private class MyDict { public Dictionary<string, object> Dict = new Dictionary<string, object>(); public bool IsChanged = false;");
                code.Append("public void Set(string key, object val) { if(string.IsNullOrWhiteSpace(key)) {return;} IsChanged = true; if(Dict.ContainsKey(key)) { Dict[key] = val; } else { Dict.Add(key, val); } }");
                code.Append("public T Get<T>(string key){ if(string.IsNullOrWhiteSpace(key)) {return default(T);} if (Dict.ContainsKey(key)){return (T)Dict[key];}return default(T);}");
                code.Append("}");
                code.Append("private MyDict GlobalVars = new MyDict();");
                code.Append("private MyDict QueryVars = new MyDict();");
                // Clears both copies and resets IsChanged before copying. Without this, a reused
                // cached instance would report changes left over from an earlier call.
                code.Append("public void Set__GQ_Vars(Dictionary<string, object> gvar, Dictionary<string, object> qvar){");
                code.Append("GlobalVars.IsChanged = false; QueryVars.IsChanged = false; GlobalVars.Dict.Clear(); QueryVars.Dict.Clear(); foreach(var item in gvar) { GlobalVars.Dict.Add(item.Key, item.Value); }foreach(var item in qvar) { QueryVars.Dict.Add(item.Key, item.Value); }");
                code.Append("}");
                // Example: a script that only calls QueryVars.Set("n", 1) gets back Tuple(null,
                // QueryVars.Dict); a script that only reads gets null, and the host merges
                // nothing.
                code.Append("public Tuple<object, object> Get__GQ_Vars(){");
                code.Append("return GlobalVars.IsChanged || QueryVars.IsChanged ? new Tuple<object, object>(GlobalVars.IsChanged ? GlobalVars.Dict : null, QueryVars.IsChanged ? QueryVars.Dict : null) : null;");
                code.Append("}");
                if (hasGlobalFun)
                    code.Append(globalFun);

                // The generated assembly does not reference the host's own types, so the host
                // types in the header are rewritten to dynamic. The match is exact text: a header
                // with other spacing or other parameter names keeps the host type and fails to
                // compile.
                code.Append(columnInfo.ConverterFunction.Header.Replace(", SQLServerRowData rowData)", ", dynamic rowData)")
                                                                .Replace(", SQLServerRowData rowData,", ", dynamic rowData,")
                                                                .Replace("(SQLServerRowData rowData)", "(dynamic rowData)")
                                                                .Replace(", SubQueryData subQuery)", ", dynamic subQuery)")
                                                                .Replace(", DataQueryData dataQuery)", ", dynamic dataQuery)")
                                                                .Replace(", List<DataQueryData> dataQueries)", ", List<dynamic> dataQueries)")
                                                                .Replace(", List<SubQueryData> subQueries)", ", List<dynamic> subQueries)"));
                // Closes the method, the class and the namespace in that order. The header is
                // expected to declare a public method named Convert, which is looked up after
                // compiling.
                code.Append("\n{\n");
                code.Append(func + "\n");
                code.Append("}\n");
                code.Append("}\n");
                code.Append("}\n");
                var txtData = code.ToString();

                Type type = null;
                MethodInfo method = null;
                MethodInfo method4Set = null;
                MethodInfo method4SetGQVars = null;
                MethodInfo method4GetGQVars = null;
                bool isNeedGQVars = false;
                object dataCS = null;
                PropertyInfo logPropertyInfo = null;

                // Compiling and the first instance setup stay under the lock so that concurrent
                // first calls do not share the compiler or read the host dictionaries while they
                // are being upserted.
                lock (_lockCS)
                {
                    var compileResult = _iCodeCompiler.CompileAssemblyFromSource(_compilerParameters, txtData);
                    // Every compiler message is collected into one exception. Nothing is cached,
                    // so the next call with the same name compiles again.
                    if (compileResult.Errors.Count > 0)
                    {
                        var msg = string.Format("ExcuteQueryConverter field {0} ERROR: ", columnInfo.SelectedFieldItemText);

                        for (int i = 0; i < compileResult.Errors.Count; i++)
                        {
                            msg += compileResult.Errors[i].ErrorText + "\n";
                        }

                        throw new Exception(msg);
                    }

                    // The name given to CreateInstance must match the namespace and class emitted
                    // above exactly, or CreateInstance returns null and the following GetType
                    // fails.
                    dataCS = compileResult.CompiledAssembly.CreateInstance("FunctionConverter." + converterFunctionName);

                    //Executing The Code
                    type = dataCS.GetType();
                    // Type.GetMethod without binding flags finds only public members, which is why
                    // every generated helper is declared public.
                    method = type.GetMethod("Convert");
                    method4Set = type.GetMethod("Set__Mongo__Db");
                    method4SetGQVars = type.GetMethod("Set__GQ_Vars");
                    method4GetGQVars = type.GetMethod("Get__GQ_Vars");
                    // Tested on the full generated source, appended global functions included. The
                    // boilerplate itself only contains GlobalVars.Dict and GlobalVars.IsChanged,
                    // so only snippet code can turn this flag on.
                    isNeedGQVars = txtData.Contains("GlobalVars.Set") || txtData.Contains("GlobalVars.Get") || txtData.Contains("QueryVars.Set") || txtData.Contains("QueryVars.Get");
                    if (mongoDbCollection != null)
                        method4Set.Invoke(dataCS, new object[] { mongoDbCollection.collection, mongoDbCollection.db.db, extParam?.SrcConnection, extParam?.DestConnection });
                    else if (extParam != null)
                        method4Set.Invoke(dataCS, new object[] { null, null, extParam?.SrcConnection, extParam?.DestConnection });
                    // Without a queryService there is no QueryVars to copy, so variable exchange
                    // is skipped entirely and the script sees empty dictionaries.
                    if (isNeedGQVars && queryService != null)
                    {
                        method4SetGQVars.Invoke(dataCS, new object[] { Global.GlobalVars, queryService.QueryVars });
                    }
                }
                // Bound outside the lock; the cached path re-binds it on every later call.
                if (hasLogger)
                {
                    logPropertyInfo = type.GetProperty("Logger");
                    logPropertyInfo.SetValue(dataCS, new Action<string>((msg) =>
                    {
                        query.AddLog(LogItem.Info(msg));
                    }), null);
                }

                // The entry is cached only after the first run succeeds, so a snippet that throws
                // is compiled again on its next call. The finally block merges variables in both
                // outcomes. Exceptions here leave unclassified, still wrapped by reflection.
                try
                {
                    var result = method.Invoke(dataCS, par);

                    lock (_lockCS)
                        _queryMethodInfoDict.Add(converterFunctionName, new Tuple<MethodInfo, object, MethodInfo, MethodInfo, MethodInfo, bool, PropertyInfo>(method, dataCS, method4Set, method4SetGQVars, method4GetGQVars, isNeedGQVars, logPropertyInfo));

                    return result;
                }
                finally
                {
                    // Same write-back as in the cached path. Because it sits in finally, it also
                    // runs after a failed first invocation.
                    if (isNeedGQVars && queryService != null)
                    {
                        var outVars = method4GetGQVars.Invoke(dataCS, null) as Tuple<object, object>;
                        if (outVars != null)
                        {
                            if (outVars.Item1 is Dictionary<string, object> vars1)
                            {
                                lock (_lockCS)
                                {
                                    foreach (var vars in vars1)
                                    {
                                        if (Global.GlobalVars.ContainsKey(vars.Key))
                                            Global.GlobalVars[vars.Key] = vars.Value;
                                        else
                                            Global.GlobalVars.Add(vars.Key, vars.Value);
                                    }
                                }
                            }

                            if (outVars.Item2 is Dictionary<string, object> vars2)
                            {
                                lock (_lockCS)
                                {
                                    foreach (var vars in vars2)
                                    {
                                        if (queryService.QueryVars.ContainsKey(vars.Key))
                                            queryService.QueryVars[vars.Key] = vars.Value;
                                        else
                                            queryService.QueryVars.Add(vars.Key, vars.Value);
                                    }
                                }

                            }
                        }
                    }
                }
            }
            #endregion
        }

        /// <summary>
        /// Core path for IsValid and HasUpdate snippets, where the caller supplies the header,
        /// body, name prefix and entry method name. It follows the same cache-or-compile sequence
        /// as the Convert path, with a narrower header rewrite.
        /// </summary>
        private static object ExcuteQueryConverter(
            MongoDbCollection mongoDbCollection,
            ExtParam extParam,
            QueryViewModel query,
            MappingColumnInfo columnInfo,
            QueryServiceInfomation queryService,
            object[] par,
            string header,
            string content,
            string prefix,
            string functionName
        )
        {
            // Example: prefix "u" with column "Unit-Price" gives "a" + id + "_uunit_price". A null
            // column with prefix "gu" gives "gu" + id + "_". ClearQueryConverter removes both
            // forms by their leading text.
            string converterFunctionName = columnInfo == null
                ? prefix + query.Query.Id.ToString().Replace("-", "_") + "_"
                : "a" + query.Query.Id.ToString().Replace("-", "_") + "_" + prefix + columnInfo.SelectedFieldItemText.Trim().ToLower().Replace(" ", "").Replace("-", "_").Replace(".", "").Replace("\"", "").Replace("'", "").Replace("(", "_").Replace(")", "_");
            bool isExist = false;
            lock (_lockCS)
                isExist = _queryMethodInfoDict.ContainsKey(converterFunctionName);

            if (isExist)
            {
                Tuple<MethodInfo, object, MethodInfo, MethodInfo, MethodInfo, bool, PropertyInfo> methodInfo = null;
                lock (_lockCS)
                    methodInfo = _queryMethodInfoDict[converterFunctionName];

                try
                {
                    // Re-binds the Mongo fields and connection strings exactly as the Convert path
                    // does. This keeps the shared instance pointing at the current call's
                    // collection.
                    if (mongoDbCollection != null)
                        methodInfo.Item3.Invoke(methodInfo.Item2, new object[] { mongoDbCollection.collection, mongoDbCollection.db.db, extParam?.SrcConnection, extParam?.DestConnection });
                    else if (extParam != null)
                        methodInfo.Item3.Invoke(methodInfo.Item2, new object[] { null, null, extParam?.SrcConnection, extParam?.DestConnection });
                    if (methodInfo.Item6 && queryService != null)
                    {
                        lock (_lockCS)
                            methodInfo.Item4.Invoke(methodInfo.Item2, new object[] { Global.GlobalVars, queryService.QueryVars });
                    }

                    if (methodInfo.Item7 != null)
                    {
                        methodInfo.Item7.SetValue(methodInfo.Item2, new Action<string>((msg) =>
                        {
                            query.AddLog(LogItem.Info(msg));
                        }), null);
                    }

                    // par comes from ExcuteInValidFun and must match the parameter list of the
                    // caller's header, or reflection rejects the call.
                    var result = methodInfo.Item1.Invoke(methodInfo.Item2, par);

                    if (methodInfo.Item6 && queryService != null)
                    {
                        var outVars = methodInfo.Item5.Invoke(methodInfo.Item2, null) as Tuple<object, object>;
                        if (outVars != null)
                        {
                            if (outVars.Item1 is Dictionary<string, object> vars1)
                            {
                                lock (_lockCS)
                                {
                                    foreach (var vars in vars1)
                                    {
                                        if (Global.GlobalVars.ContainsKey(vars.Key))
                                            Global.GlobalVars[vars.Key] = vars.Value;
                                        else
                                            Global.GlobalVars.Add(vars.Key, vars.Value);
                                    }
                                }
                            }

                            if (outVars.Item2 is Dictionary<string, object> vars2)
                            {
                                lock (_lockCS)
                                {
                                    foreach (var vars in vars2)
                                    {
                                        if (queryService.QueryVars.ContainsKey(vars.Key))
                                            queryService.QueryVars[vars.Key] = vars.Value;
                                        else
                                            queryService.QueryVars.Add(vars.Key, vars.Value);
                                    }
                                }
                            }
                        }
                    }

                    return result;
                }
                catch (Exception e)
                {
                    try
                    {
                        // Partial variable changes made before a failure are still written back,
                        // and errors during this merge are swallowed.
                        if (methodInfo.Item6 && queryService != null)
                        {
                            var outVars = methodInfo.Item5.Invoke(methodInfo.Item2, null) as Tuple<object, object>;
                            if (outVars != null)
                            {
                                if (outVars.Item1 is Dictionary<string, object> vars1)
                                {
                                    lock (_lockCS)
                                    {
                                        foreach (var vars in vars1)
                                        {
                                            if (Global.GlobalVars.ContainsKey(vars.Key))
                                                Global.GlobalVars[vars.Key] = vars.Value;
                                            else
                                                Global.GlobalVars.Add(vars.Key, vars.Value);
                                        }
                                    }
                                }

                                if (outVars.Item2 is Dictionary<string, object> vars2)
                                {
                                    lock (_lockCS)
                                    {
                                        foreach (var vars in vars2)
                                        {
                                            if (queryService.QueryVars.ContainsKey(vars.Key))
                                                queryService.QueryVars[vars.Key] = vars.Value;
                                            else
                                                queryService.QueryVars.Add(vars.Key, vars.Value);
                                        }
                                    }

                                }
                            }
                        }
                    }
                    catch { }

                    // Classification matches the Convert path; only the fallback message prefix
                    // differs, naming the field when there is a column and the class name
                    // otherwise.
                    if (e.Message.StartsWith("{") ||
                        e.Message.Contains("呼び出しのターゲットが例外をスローしま") ||
                        e.Message.Contains("Exception has been thrown by the target of an invocation")
                        )
                    {
                        if (e.InnerException != null)
                            throw new DebugException(e.InnerException.Message);
                        else
                            throw new DebugException(e.Message);
                    }
                    else
                    {
                        var msg = $"ExcuteInvalidQueryConverter field {(columnInfo != null ? columnInfo.SelectedFieldItemText : converterFunctionName)} ERROR: ";

                        msg += e.Message + "\n";
                        if (e.InnerException != null)
                            msg += e.InnerException.Message + "\n";

                        throw new Exception(msg);
                    }
                }
            }
            else
            {
                bool hasLogger = false;
                // content is reassigned here, so the stripped body is what gets appended and what
                // the LogInfo and shared-variable tests see.
                string globalFun = CheckGlobalFun(content, out bool hasGlobalFun);
                if (hasGlobalFun)
                    content = RemoveGlobalFun(content);

                StringBuilder code = new StringBuilder(_converterFunctionHeader);
                code.Append("namespace FunctionConverter{\n");
                code.Append("public class " + converterFunctionName + "{\n");
                // Only the body is tested for LogInfo, not the header, so a logger call must
                // appear in the snippet body to get a Logger property.
                if (content.Contains("LogInfo"))
                {
                    code.Append("public Action<string> Logger { get; set; }");
                    code.Append("public void LogInfo(string msg) { Logger.Invoke(msg); }");
                    hasLogger = true;
                }
                code.Append("private IMongoCollection<BsonDocument> Collection = null;");
                code.Append("private IMongoDatabase MongoDb = null;");
                code.Append("private string SrcConnection = null;");
                code.Append("private string DstConnection = null;");
                code.Append("public void Set__Mongo__Db(IMongoCollection<BsonDocument> _collection, IMongoDatabase _db, string srcConnect, string dstConnect){");
                code.Append("Collection = _collection;MongoDb = _db;SrcConnection=srcConnect;DstConnection=dstConnect;");
                code.Append("}");

                code.Append("private class MyDict { public Dictionary<string, object> Dict = new Dictionary<string, object>(); public bool IsChanged = false;");
                code.Append("public void Set(string key, object val) { if(string.IsNullOrWhiteSpace(key)) {return;} IsChanged = true; if(Dict.ContainsKey(key)) { Dict[key] = val; } else { Dict.Add(key, val); } }");
                code.Append("public T Get<T>(string key){ if(string.IsNullOrWhiteSpace(key)) {return default(T);} if (Dict.ContainsKey(key)){return (T)Dict[key];}return default(T);}");
                code.Append("}");
                code.Append("private MyDict GlobalVars = new MyDict();");
                code.Append("private MyDict QueryVars = new MyDict();");
                code.Append("public void Set__GQ_Vars(Dictionary<string, object> gvar, Dictionary<string, object> qvar){");
                code.Append("GlobalVars.IsChanged = false; QueryVars.IsChanged = false; GlobalVars.Dict.Clear(); QueryVars.Dict.Clear(); foreach(var item in gvar) { GlobalVars.Dict.Add(item.Key, item.Value); }foreach(var item in qvar) { QueryVars.Dict.Add(item.Key, item.Value); }");
                code.Append("}");
                code.Append("public Tuple<object, object> Get__GQ_Vars(){");
                code.Append("return GlobalVars.IsChanged || QueryVars.IsChanged ? new Tuple<object, object>(GlobalVars.IsChanged ? GlobalVars.Dict : null, QueryVars.IsChanged ? QueryVars.Dict : null) : null;");
                code.Append("}");
                if (hasGlobalFun)
                    code.Append(globalFun);

                // Only a first parameter written exactly as "(SQLServerRowData sqlData" becomes
                // dynamic. Any other spelling keeps the host type, which the generated assembly
                // cannot resolve.
                code.Append(header.Replace("(SQLServerRowData sqlData", "(dynamic sqlData"));
                code.Append("\n{\n");
                code.Append(content + "\n");
                code.Append("}\n");
                code.Append("}\n");
                code.Append("}\n");
                var txtData = code.ToString();

                Type type = null;
                MethodInfo method = null;
                MethodInfo method4Set = null;
                MethodInfo method4SetGQVars = null;
                MethodInfo method4GetGQVars = null;
                bool isNeedGQVars = false;
                object dataCS = null;
                PropertyInfo logPropertyInfo = null;

                lock (_lockCS)
                {
                    var compileResult = _iCodeCompiler.CompileAssemblyFromSource(_compilerParameters, txtData);
                    if (compileResult.Errors.Count > 0)
                    {
                        // With a column, the message names the field. Without one (the HasUpdate
                        // case) it quotes the header, since there is no field text.
                        if (columnInfo != null)
                        {
                            var msg = string.Format("ExcuteInvalidQueryConverter field {0} ERROR: ", columnInfo.SelectedFieldItemText);

                            for (int i = 0; i < compileResult.Errors.Count; i++)
                            {
                                msg += compileResult.Errors[i].ErrorText + "\n";
                            }

                            throw new Exception(msg);
                        }
                        else
                        {
                            var msg = string.Format("ExcuteQueryConverter {0} ERROR: ", header);

                            for (int i = 0; i < compileResult.Errors.Count; i++)
                            {
                                msg += compileResult.Errors[i].ErrorText + "\n";
                            }

                            throw new Exception(msg);
                        }
                    }

                    dataCS = compileResult.CompiledAssembly.CreateInstance("FunctionConverter." + converterFunctionName);

                    //Executing The Code
                    type = dataCS.GetType();
                    // functionName is "IsValid" or "HasUpdate", as chosen by the public callers;
                    // the header must declare a public method of that name.
                    method = type.GetMethod(functionName);
                    method4Set = type.GetMethod("Set__Mongo__Db");
                    method4SetGQVars = type.GetMethod("Set__GQ_Vars");
                    method4GetGQVars = type.GetMethod("Get__GQ_Vars");
                    isNeedGQVars = txtData.Contains("GlobalVars.Set") || txtData.Contains("GlobalVars.Get") || txtData.Contains("QueryVars.Set") || txtData.Contains("QueryVars.Get");
                    if (mongoDbCollection != null)
                        method4Set.Invoke(dataCS, new object[] { mongoDbCollection.collection, mongoDbCollection.db.db, extParam?.SrcConnection, extParam?.DestConnection });
                    else if (extParam != null)
                        method4Set.Invoke(dataCS, new object[] { null, null, extParam?.SrcConnection, extParam?.DestConnection });
                    if (isNeedGQVars && queryService != null)
                    {
                        method4SetGQVars.Invoke(dataCS, new object[] { Global.GlobalVars, queryService.QueryVars });
                    }
                }
                if (hasLogger)
                {
                    logPropertyInfo = type.GetProperty("Logger");
                    logPropertyInfo.SetValue(dataCS, new Action<string>((msg) =>
                    {
                        query.AddLog(LogItem.Info(msg));
                    }), null);
                }

                // Same ordering as the Convert path: run first, cache only on success, and merge
                // variables in finally.
                try
                {
                    var result = method.Invoke(dataCS, par);

                    lock (_lockCS)
                        _queryMethodInfoDict.Add(converterFunctionName, new Tuple<MethodInfo, object, MethodInfo, MethodInfo, MethodInfo, bool, PropertyInfo>(method, dataCS, method4Set, method4SetGQVars, method4GetGQVars, isNeedGQVars, logPropertyInfo));

                    return result;
                }
                finally
                {
                    if (isNeedGQVars && queryService != null)
                    {
                        var outVars = method4GetGQVars.Invoke(dataCS, null) as Tuple<object, object>;
                        if (outVars != null)
                        {
                            if (outVars.Item1 is Dictionary<string, object> vars1)
                            {
                                lock (_lockCS)
                                {
                                    foreach (var vars in vars1)
                                    {
                                        if (Global.GlobalVars.ContainsKey(vars.Key))
                                            Global.GlobalVars[vars.Key] = vars.Value;
                                        else
                                            Global.GlobalVars.Add(vars.Key, vars.Value);
                                    }
                                }
                            }

                            if (outVars.Item2 is Dictionary<string, object> vars2)
                            {
                                lock (_lockCS)
                                {
                                    foreach (var vars in vars2)
                                    {
                                        if (queryService.QueryVars.ContainsKey(vars.Key))
                                            queryService.QueryVars[vars.Key] = vars.Value;
                                        else
                                            queryService.QueryVars.Add(vars.Key, vars.Value);
                                    }
                                }

                            }
                        }
                    }
                }
            }
        }
        #endregion

        #region New Trigger Script
        /// <summary>
        /// Runs a trigger snippet as Handle(dynamic data). With an empty prefix the compiled
        /// instance is cached under kid; with any other prefix it is compiled on every call and
        /// never cached. The prefix is also put in front of the trigger name in error messages.
        /// </summary>
        public static object ExecuteTrigger(
            Guid kid,
            TriggerInfoModel trigger,
            QueryServiceInfomation queryService,
            string content,
            object[] par,
            string prefix = ""
            )
        {
            // Only the cache is consulted here; content is not compared, so an edited script keeps
            // running its old compiled form until UpdateTrigger or ResetAll evicts kid.
            bool isExist = false;
            lock (_lockCS)
                isExist = _triggerScriptMethodInfoDict.ContainsKey(kid);

            if (isExist)
            {
                Tuple<MethodInfo, object, MethodInfo, MethodInfo, bool, PropertyInfo> methodInfo = null;
                lock (_lockCS)
                    methodInfo = _triggerScriptMethodInfoDict[kid];

                try
                {
                    // Copies the host variables into the cached instance before it runs, under the
                    // lock, as the converter paths do.
                    if (methodInfo.Item5 && queryService != null)
                    {
                        lock (_lockCS)
                            methodInfo.Item3.Invoke(methodInfo.Item2, new object[] { Global.GlobalVars, queryService.QueryVars });
                    }
                    // The logger writes through queryService.QueryV.AddLog, so a trigger that uses
                    // LogInfo needs a non-null queryService whenever a message is logged.
                    if (methodInfo.Item6 != null)
                    {
                        methodInfo.Item6.SetValue(methodInfo.Item2, new Action<string>((msg) =>
                        {
                            queryService.QueryV.AddLog(LogItem.Info(msg));
                        }), null);
                    }

                    // par must hold exactly one element, the data for Handle(dynamic data).
                    var result = methodInfo.Item1.Invoke(methodInfo.Item2, par);

                    if (methodInfo.Item5 && queryService != null)
                    {
                        var outVars = methodInfo.Item4.Invoke(methodInfo.Item2, null) as Tuple<object, object>;
                        if (outVars != null)
                        {
                            if (outVars.Item1 is Dictionary<string, object> vars1)
                            {
                                lock (_lockCS)
                                {
                                    foreach (var vars in vars1)
                                    {
                                        if (Global.GlobalVars.ContainsKey(vars.Key))
                                            Global.GlobalVars[vars.Key] = vars.Value;
                                        else
                                            Global.GlobalVars.Add(vars.Key, vars.Value);
                                    }
                                }
                            }

                            if (outVars.Item2 is Dictionary<string, object> vars2)
                            {
                                lock (_lockCS)
                                {
                                    foreach (var vars in vars2)
                                    {
                                        if (queryService.QueryVars.ContainsKey(vars.Key))
                                            queryService.QueryVars[vars.Key] = vars.Value;
                                        else
                                            queryService.QueryVars.Add(vars.Key, vars.Value);
                                    }
                                }
                            }
                        }
                    }

                    return result;
                }
                catch (Exception e)
                {
                    try
                    {
                        // Write-back of variables set before the failure; errors in it are
                        // swallowed.
                        if (methodInfo.Item5 && queryService != null)
                        {
                            var outVars = methodInfo.Item4.Invoke(methodInfo.Item2, null) as Tuple<object, object>;
                            if (outVars != null)
                            {
                                if (outVars.Item1 is Dictionary<string, object> vars1)
                                {
                                    lock (_lockCS)
                                    {
                                        foreach (var vars in vars1)
                                        {
                                            if (Global.GlobalVars.ContainsKey(vars.Key))
                                                Global.GlobalVars[vars.Key] = vars.Value;
                                            else
                                                Global.GlobalVars.Add(vars.Key, vars.Value);
                                        }
                                    }
                                }

                                if (outVars.Item2 is Dictionary<string, object> vars2)
                                {
                                    lock (_lockCS)
                                    {
                                        foreach (var vars in vars2)
                                        {
                                            if (queryService.QueryVars.ContainsKey(vars.Key))
                                                queryService.QueryVars[vars.Key] = vars.Value;
                                            else
                                                queryService.QueryVars.Add(vars.Key, vars.Value);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch { }

                    // Classified like the converter paths; the fallback message starts with the
                    // prefix and trigger name.
                    if (e.Message.StartsWith("{") ||
                        e.Message.Contains("呼び出しのターゲットが例外をスローしま") ||
                        e.Message.Contains("Exception has been thrown by the target of an invocation")
                        )
                    {
                        if (e.InnerException != null)
                            throw new DebugException(e.InnerException.Message);
                        else
                            throw new DebugException(e.Message);
                    }
                    else
                    {
                        var msg = "Execute Trigger Error: " + prefix + trigger.Name + "\n";
                        msg += e.Message + "\n";
                        if (e.InnerException != null)
                            msg += e.InnerException.Message + "\n";

                        throw new Exception(msg);
                    }
                }
            }
            else
            {
                // dataCS and the variable accessors live outside the try so that the catch can
                // still merge variables from an instance that ran and then threw.
                object dataCS = null;
                MethodInfo method4GetGQVars = null;
                bool isNeedGQVars = false;

                try
                {
                    bool hasLogger;
                    // A fresh Guid with hyphens removed (32 hex digits) gives each compile unique
                    // namespace and class names, so recompiling the same trigger never reuses a
                    // type name already loaded in the process.
                    var namespaceId = Guid.NewGuid().ToString().Replace("-", "");
                    var triggerName = "trigger_" + namespaceId.ToString();
                    // BuildTriggerSource reports through hasLogger whether it emitted the Logger
                    // property, which decides below whether the property is looked up and bound.
                    var txtData = BuildTriggerSource(content, namespaceId, triggerName, out hasLogger);

                    MethodInfo method = null;
                    MethodInfo method4SetGQVars = null;
                    Type type = null;
                    PropertyInfo property = null;

                    // Compile errors are thrown inside the try, so they reach the catch below and
                    // are rethrown with the "ExecuteTrigger: " prefix.
                    lock (_lockCS)
                    {
                        var compileResult = _iCodeCompiler.CompileAssemblyFromSource(_compilerParameters, txtData);
                        if (compileResult.Errors.Count > 0)
                        {
                            var msg = string.Format($"Execute Trigger " + prefix + trigger.Name + " CSharpScript ERROR: ");

                            for (int i = 0; i < compileResult.Errors.Count; i++)
                            {
                                msg += compileResult.Errors[i].ErrorText + "\n";
                            }

                            throw new Exception(msg);
                        }

                        // The namespace is "Trigger_" + id while the class is "trigger_" + id,
                        // matching the two names BuildTriggerSource emitted.
                        dataCS = compileResult.CompiledAssembly.CreateInstance("Trigger_" + namespaceId + "." + triggerName);

                        //Executing The Code
                        type = dataCS.GetType();
                        // Handle is the only entry method looked up; the helper classes
                        // BuildTriggerSource may add sit beside the trigger class and are used by
                        // the snippet itself.
                        method = type.GetMethod("Handle");
                        method4SetGQVars = type.GetMethod("Set__GQ_Vars");
                        method4GetGQVars = type.GetMethod("Get__GQ_Vars");
                        isNeedGQVars = txtData.Contains("GlobalVars.Set") || txtData.Contains("GlobalVars.Get") || txtData.Contains("QueryVars.Set") || txtData.Contains("QueryVars.Get");
                        if (isNeedGQVars && queryService != null)
                        {
                            method4SetGQVars.Invoke(dataCS, new object[] { Global.GlobalVars, queryService.QueryVars });
                        }
                    }
                    if (hasLogger)
                    {
                        property = type.GetProperty("Logger");
                        property.SetValue(dataCS, new Action<string>((msg) =>
                        {
                            queryService.QueryV.AddLog(LogItem.Info(msg));
                        }), null);
                    }

                    // The first run happens before caching, so a trigger that throws on its first
                    // call is not cached and compiles again next time.
                    var result = method.Invoke(dataCS, par);

                    if (isNeedGQVars && queryService != null)
                    {
                        var outVars = method4GetGQVars.Invoke(dataCS, null) as Tuple<object, object>;
                        if (outVars != null)
                        {
                            if (outVars.Item1 is Dictionary<string, object> vars1)
                            {
                                lock (_lockCS)
                                {
                                    foreach (var vars in vars1)
                                    {
                                        if (Global.GlobalVars.ContainsKey(vars.Key))
                                            Global.GlobalVars[vars.Key] = vars.Value;
                                        else
                                            Global.GlobalVars.Add(vars.Key, vars.Value);
                                    }
                                }
                            }

                            if (outVars.Item2 is Dictionary<string, object> vars2)
                            {
                                lock (_lockCS)
                                {
                                    foreach (var vars in vars2)
                                    {
                                        if (queryService.QueryVars.ContainsKey(vars.Key))
                                            queryService.QueryVars[vars.Key] = vars.Value;
                                        else
                                            queryService.QueryVars.Add(vars.Key, vars.Value);
                                    }
                                }
                            }
                        }
                    }

                    // Only unprefixed calls are cached. Because kid is the key, a prefixed call
                    // that shared kid with a cached entry could otherwise replace a different
                    // script.
                    if (prefix == "")
                    {
                        lock (_lockCS)
                            _triggerScriptMethodInfoDict.Add(kid, new Tuple<MethodInfo, object, MethodInfo, MethodInfo, bool, PropertyInfo>(method, dataCS, method4SetGQVars, method4GetGQVars, isNeedGQVars, property));
                    }
                    return result;
                }
                catch (Exception e)
                {
                    // method4GetGQVars is null when compiling failed, which this guard checks
                    // before any write-back.
                    try
                    {
                        if (method4GetGQVars != null && isNeedGQVars && queryService != null)
                        {
                            var outVars = method4GetGQVars.Invoke(dataCS, null) as Tuple<object, object>;
                            if (outVars != null)
                            {
                                if (outVars.Item1 is Dictionary<string, object> vars1)
                                {
                                    lock (_lockCS)
                                    {
                                        foreach (var vars in vars1)
                                        {
                                            if (Global.GlobalVars.ContainsKey(vars.Key))
                                                Global.GlobalVars[vars.Key] = vars.Value;
                                            else
                                                Global.GlobalVars.Add(vars.Key, vars.Value);
                                        }
                                    }
                                }

                                if (outVars.Item2 is Dictionary<string, object> vars2)
                                {
                                    lock (_lockCS)
                                    {
                                        foreach (var vars in vars2)
                                        {
                                            if (queryService.QueryVars.ContainsKey(vars.Key))
                                                queryService.QueryVars[vars.Key] = vars.Value;
                                            else
                                                queryService.QueryVars.Add(vars.Key, vars.Value);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch { }

                    // The inner exception's message and stack trace are reported when present, so
                    // the trace points into the snippet rather than into the reflection call;
                    // compile errors carry no inner exception, so their own message is used.
                    var stackTrace = e.InnerException != null ? e.InnerException.StackTrace : e.StackTrace;
                    throw new Exception("ExecuteTrigger: " + (e.InnerException != null ? e.InnerException.Message : e.Message) + "\nStackTrace: " + stackTrace);
                }
            }
        }

        /// <summary>
        /// The C# source a trigger script compiles to: the body inside Handle(dynamic data), with
        /// the result helper classes it names, its global functions, the variables and the
        /// logger. ExecuteTrigger runs it, ValidateTriggerCode only compiles it.
        /// </summary>
        private static string BuildTriggerSource(string content, string namespaceId, string triggerName, out bool hasLogger)
        {
            hasLogger = false;
            bool doGlobalFun;
            string globalFun = CheckGlobalFun(content, out doGlobalFun);
            if (doGlobalFun)
                content = RemoveGlobalFun(content);

            StringBuilder code = new StringBuilder(_converterFunctionHeader);
            code.Append("namespace Trigger_" + namespaceId + "{\n");
            // Each helper class is emitted only when the body contains its name as a substring;
            // otherwise referring to it would not compile. ToString serializes every public field
            // to JSON, the byte field included.
            if (content.Contains("ExecuteTrigger"))
            {
                code.Append("public class ExecuteTrigger{\n");
                code.Append("public string Name = null;\n");
                code.Append("public Dictionary<string, string> Parameters = null;\n");
                code.Append("public byte fdgsdfsd45fsssas = 0;\n");
                code.Append("public override string ToString() { return JsonConvert.SerializeObject(this); }\n");
                code.Append("}\n");
            }
            // SleepTime defaults to 3000 and StopQuery to false unless the snippet sets them after
            // construction.
            if (content.Contains("ResumeQuery"))
            {
                code.Append("public class ResumeQuery{\n");
                code.Append("public string CustomQuery = null;\n");
                code.Append("public string CustomBody = null;\n");
                code.Append("public string ApiUrl = null;\n");
                code.Append("public string File = null;\n");
                code.Append("public int SleepTime = 3000;\n");
                code.Append("public bool StopQuery = false;\n");
                code.Append("public byte sddfsdfdfsdfsdf = 0;\n");
                code.Append("public override string ToString() { return JsonConvert.SerializeObject(this); }\n");
                code.Append("}\n");
            }
            // Same fields as ResumeQuery plus QueryName, with the same defaults.
            if (content.Contains("RunQuery"))
            {
                code.Append("public class RunQuery{\n");
                code.Append("public string QueryName = null;\n");
                code.Append("public string CustomQuery = null;\n");
                code.Append("public string CustomBody = null;\n");
                code.Append("public string ApiUrl = null;\n");
                code.Append("public string File = null;\n");
                code.Append("public int SleepTime = 3000;\n");
                code.Append("public bool StopQuery = false;\n");
                code.Append("public byte hjkdfgdetercvgd = 0;\n");
                code.Append("public override string ToString() { return JsonConvert.SerializeObject(this); }\n");
                code.Append("}\n");
            }
            if (content.Contains("ChangeQuery"))
            {
                code.Append("public class ChangeQuery{\n");
                code.Append("public string CustomQuery = null;\n");
                code.Append("public string CustomBody = null;\n");
                code.Append("public string ApiUrl = null;\n");
                code.Append("public string File = null;\n");
                code.Append("public byte custsdf3bgnbg = 0;\n");
                code.Append("public override string ToString() { return JsonConvert.SerializeObject(this); }\n");
                code.Append("}\n");
            }
            // The only constructor takes the file list, so the snippet must write new
            // GroupFiles(list); LimitFile defaults to 0.
            if (content.Contains("GroupFiles"))
            {
                code.Append("public class GroupFiles{\n");
                code.Append("public List<string> Files = null;\n");
                code.Append("public bool AddFileNameField = false;\n");
                code.Append("public int LimitFile = 0;\n");
                code.Append("public byte syddfdg345g = 0;\n");
                code.Append("public GroupFiles(List<string> files) { Files = files; }\n");
                code.Append("public override string ToString() { return JsonConvert.SerializeObject(this); }\n");
                code.Append("}\n");
            }
            // Two constructors: key only, or key with a name format. BySheet defaults to false.
            if (content.Contains("GroupExportData"))
            {
                code.Append("public class GroupExportData{\n");
                code.Append("public string Key;\n");
                code.Append("public string NameFormat = null;\n");
                code.Append("public bool BySheet = false;\n");
                code.Append("public byte aabbccttg = 0;\n");
                code.Append("public GroupExportData(string key) { Key = key; }\n");
                code.Append("public GroupExportData(string key, string name) {Key = key; NameFormat = name; }\n");
                code.Append("public override string ToString() { return JsonConvert.SerializeObject(this); }\n");
                code.Append("}\n");
            }
            // The test is on the body text, so a body that only sets a StopQuery field of
            // ResumeQuery or RunQuery also gets this class emitted.
            if (content.Contains("StopQuery"))
            {
                code.Append("public class StopQuery{\n");
                code.Append("public string Message = null;\n");
                code.Append("public byte jjjjkkffdfr = 0;\n");
                code.Append("public override string ToString() { return JsonConvert.SerializeObject(this); }\n");
                code.Append("}\n");
            }
            // The trigger class has no Mongo fields or Set__Mongo__Db, unlike the converter
            // classes.
            code.Append("public class " + triggerName + "{\n");
            if (content.Contains("LogInfo"))
            {
                code.Append("public Action<string> Logger { get; set; }");
                code.Append("public void LogInfo(string msg) { Logger.Invoke(msg); }");
                hasLogger = true;
            }
            // The same MyDict and variable exchange helpers as the converter classes, so
            // ExecuteTrigger can copy variables in and out the same way.
            code.Append("private class MyDict { public Dictionary<string, object> Dict = new Dictionary<string, object>(); public bool IsChanged = false;");
            code.Append("public void Set(string key, object val) { if(string.IsNullOrWhiteSpace(key)) {return;} IsChanged = true; if(Dict.ContainsKey(key)) { Dict[key] = val; } else { Dict.Add(key, val); } }");
            code.Append("public T Get<T>(string key){ if(string.IsNullOrWhiteSpace(key)) {return default(T);} if (Dict.ContainsKey(key)){return (T)Dict[key];}return default(T);}");
            code.Append("}");
            code.Append("private MyDict GlobalVars = new MyDict();");
            code.Append("private MyDict QueryVars = new MyDict();");
            code.Append("public void Set__GQ_Vars(Dictionary<string, object> gvar, Dictionary<string, object> qvar){");
            code.Append("GlobalVars.IsChanged = false; QueryVars.IsChanged = false; GlobalVars.Dict.Clear(); QueryVars.Dict.Clear(); foreach(var item in gvar) { GlobalVars.Dict.Add(item.Key, item.Value); }foreach(var item in qvar) { QueryVars.Dict.Add(item.Key, item.Value); }");
            code.Append("}");
            code.Append("public Tuple<object, object> Get__GQ_Vars(){");
            code.Append("return GlobalVars.IsChanged || QueryVars.IsChanged ? new Tuple<object, object>(GlobalVars.IsChanged ? GlobalVars.Dict : null, QueryVars.IsChanged ? QueryVars.Dict : null) : null;");
            code.Append("}");
            // Referenced global functions become members of the trigger class, which is why the
            // body's calls work after their prefix is stripped.
            if (doGlobalFun)
                code.Append(globalFun);

            // Handle returns object, so the body must return a value on every path; an empty body
            // fails with a not-all-code-paths-return-a-value error.
            code.Append("public object Handle(dynamic data) {\n");
            code.Append(content);
            code.Append("\n}\n");
            code.Append("}\n");
            code.Append("}\n");
            return code.ToString();
        }

        /// <summary>
        /// Compiles a trigger body without running it; returns the compiler errors, or null when it
        /// compiles.
        /// </summary>
        public static string ValidateTriggerCode(string content)
        {
            var namespaceId = Guid.NewGuid().ToString().Replace("-", "");
            bool hasLogger;
            // A null body is treated as empty, and an empty body fails compilation for lack of a
            // return, so it yields an error message rather than null. hasLogger is not used
            // because nothing is run.
            var txtData = BuildTriggerSource(content ?? "", namespaceId, "trigger_" + namespaceId, out hasLogger);
            lock (_lockCS)
            {
                var compileResult = _iCodeCompiler.CompileAssemblyFromSource(_compilerParameters, txtData);
                // Nothing is cached or instantiated; only the compiler messages matter.
                if (compileResult.Errors.Count == 0)
                    return null;
                var msg = new StringBuilder();
                for (int i = 0; i < compileResult.Errors.Count; i++)
                    msg.Append(compileResult.Errors[i].ErrorText + "\n");
                return msg.ToString();
            }
        }

        /// <summary>
        /// Runs a Handle(dynamic data) snippet cached by a sanitized key. The generated class has
        /// no Logger and no Mongo fields, so a snippet calling LogInfo, Collection or MongoDb fails
        /// to compile.
        /// </summary>
        public static object ExecuteTriggerMail(
            string k,
            string content,
            QueryServiceInfomation queryService,
            object[] par
            )
        {
            // Example: "ab12-cd34 (x)" becomes "ab12_cd34__x_". UpdateTrigger evicts keys
            // beginning with the trigger id with hyphens turned to underscores, so keys that start
            // with the trigger id are evicted when it changes.
            k = k.Replace("-", "_").Replace("(", "_").Replace(")", "_").Replace(" ", "_");
            bool isExist = false;
            lock (_lockCS)
                isExist = _triggerMailMethodInfoDict.ContainsKey(k);

            // A hit reuses the instance compiled from whatever content was first passed with this
            // key; content is ignored until the entry is evicted.
            if (isExist)
            {
                Tuple<MethodInfo, object, MethodInfo, MethodInfo, bool> methodInfo = null;
                lock (_lockCS)
                    methodInfo = _triggerMailMethodInfoDict[k];

                try
                {
                    // Unlike triggers, no logger is re-bound here; only the variables are copied
                    // in before the call.
                    if (methodInfo.Item5 && queryService != null)
                    {
                        lock (_lockCS)
                            methodInfo.Item3.Invoke(methodInfo.Item2, new object[] { Global.GlobalVars, queryService.QueryVars });
                    }

                    var result = methodInfo.Item1.Invoke(methodInfo.Item2, par);

                    if (methodInfo.Item5 && queryService != null)
                    {
                        var outVars = methodInfo.Item4.Invoke(methodInfo.Item2, null) as Tuple<object, object>;
                        if (outVars != null)
                        {
                            if (outVars.Item1 is Dictionary<string, object> vars1)
                            {
                                lock (_lockCS)
                                {
                                    foreach (var vars in vars1)
                                    {
                                        if (Global.GlobalVars.ContainsKey(vars.Key))
                                            Global.GlobalVars[vars.Key] = vars.Value;
                                        else
                                            Global.GlobalVars.Add(vars.Key, vars.Value);
                                    }
                                }
                            }

                            if (outVars.Item2 is Dictionary<string, object> vars2)
                            {
                                lock (_lockCS)
                                {
                                    foreach (var vars in vars2)
                                    {
                                        if (queryService.QueryVars.ContainsKey(vars.Key))
                                            queryService.QueryVars[vars.Key] = vars.Value;
                                        else
                                            queryService.QueryVars.Add(vars.Key, vars.Value);
                                    }
                                }
                            }
                        }
                    }

                    return result;
                }
                catch (Exception e)
                {
                    // Variables the snippet set before failing are still written back; errors in
                    // that merge are swallowed.
                    try
                    {
                        if (methodInfo.Item5 && queryService != null)
                        {
                            var outVars = methodInfo.Item4.Invoke(methodInfo.Item2, null) as Tuple<object, object>;
                            if (outVars != null)
                            {
                                if (outVars.Item1 is Dictionary<string, object> vars1)
                                {
                                    lock (_lockCS)
                                    {
                                        foreach (var vars in vars1)
                                        {
                                            if (Global.GlobalVars.ContainsKey(vars.Key))
                                                Global.GlobalVars[vars.Key] = vars.Value;
                                            else
                                                Global.GlobalVars.Add(vars.Key, vars.Value);
                                        }
                                    }
                                }

                                if (outVars.Item2 is Dictionary<string, object> vars2)
                                {
                                    lock (_lockCS)
                                    {
                                        foreach (var vars in vars2)
                                        {
                                            if (queryService.QueryVars.ContainsKey(vars.Key))
                                                queryService.QueryVars[vars.Key] = vars.Value;
                                            else
                                                queryService.QueryVars.Add(vars.Key, vars.Value);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch { }

                    // Same classification as the other cached paths; the fallback message names
                    // the sanitized key.
                    if (e.Message.StartsWith("{") ||
                        e.Message.Contains("呼び出しのターゲットが例外をスローしま") ||
                        e.Message.Contains("Exception has been thrown by the target of an invocation")
                        )
                    {
                        if (e.InnerException != null)
                            throw new DebugException(e.InnerException.Message);
                        else
                            throw new DebugException(e.Message);
                    }
                    else
                    {
                        var msg = "Execute Trigger Mail: " + k + "\n";
                        msg += e.Message + "\n";
                        if (e.InnerException != null)
                            msg += e.InnerException.Message + "\n";

                        throw new Exception(msg);
                    }
                }
            }
            else
            {
                // Kept outside the try so the catch can merge variables after a failed first run.
                object dataCS = null;
                MethodInfo method4GetGQVars = null;
                bool isNeedGQVars = false;

                try
                {
                    bool doGlobalFun;
                    string globalFun = CheckGlobalFun(content, out doGlobalFun);
                    if (doGlobalFun)
                        content = RemoveGlobalFun(content);

                    // A fresh Guid for every compile keeps names unique even when the same key is
                    // compiled again after eviction.
                    var namespaceId = Guid.NewGuid().ToString().Replace("-", "");
                    var triggerName = "sendmail_" + namespaceId.ToString();
                    StringBuilder code = new StringBuilder(_converterFunctionHeader);
                    code.Append("namespace SendMail_" + namespaceId + "{\n");
                    // Only the variable helpers are generated, with no result helper classes and
                    // no logger.
                    code.Append("public class " + triggerName + "{\n");
                    code.Append("private class MyDict { public Dictionary<string, object> Dict = new Dictionary<string, object>(); public bool IsChanged = false;");
                    code.Append("public void Set(string key, object val) { if(string.IsNullOrWhiteSpace(key)) {return;} IsChanged = true; if(Dict.ContainsKey(key)) { Dict[key] = val; } else { Dict.Add(key, val); } }");
                    code.Append("public T Get<T>(string key){ if(string.IsNullOrWhiteSpace(key)) {return default(T);} if (Dict.ContainsKey(key)){return (T)Dict[key];}return default(T);}");
                    code.Append("}");
                    code.Append("private MyDict GlobalVars = new MyDict();");
                    code.Append("private MyDict QueryVars = new MyDict();");
                    code.Append("public void Set__GQ_Vars(Dictionary<string, object> gvar, Dictionary<string, object> qvar){");
                    code.Append("GlobalVars.IsChanged = false; QueryVars.IsChanged = false; GlobalVars.Dict.Clear(); QueryVars.Dict.Clear(); foreach(var item in gvar) { GlobalVars.Dict.Add(item.Key, item.Value); }foreach(var item in qvar) { QueryVars.Dict.Add(item.Key, item.Value); }");
                    code.Append("}");
                    code.Append("public Tuple<object, object> Get__GQ_Vars(){");
                    code.Append("return GlobalVars.IsChanged || QueryVars.IsChanged ? new Tuple<object, object>(GlobalVars.IsChanged ? GlobalVars.Dict : null, QueryVars.IsChanged ? QueryVars.Dict : null) : null;");
                    code.Append("}");
                    if (doGlobalFun)
                        code.Append(globalFun);

                    // One dynamic parameter, so par must hold a single element.
                    code.Append("public object Handle(dynamic data) {\n");
                    code.Append(content);
                    code.Append("\n}\n");
                    code.Append("}\n");
                    code.Append("}\n");
                    var txtData = code.ToString();

                    MethodInfo method = null;
                    MethodInfo method4SetGQVars = null;

                    lock (_lockCS)
                    {
                        var compileResult = _iCodeCompiler.CompileAssemblyFromSource(_compilerParameters, txtData);
                        if (compileResult.Errors.Count > 0)
                        {
                            var msg = string.Format($"Execute Trigger " + k + " Send Mail CSharpScript ERROR: ");

                            for (int i = 0; i < compileResult.Errors.Count; i++)
                            {
                                msg += compileResult.Errors[i].ErrorText + "\n";
                            }

                            throw new Exception(msg);
                        }

                        dataCS = compileResult.CompiledAssembly.CreateInstance("SendMail_" + namespaceId + "." + triggerName);

                        //Executing The Code
                        Type type = dataCS.GetType();
                        method = type.GetMethod("Handle");
                        method4SetGQVars = type.GetMethod("Set__GQ_Vars");
                        method4GetGQVars = type.GetMethod("Get__GQ_Vars");
                        isNeedGQVars = txtData.Contains("GlobalVars.Set") || txtData.Contains("GlobalVars.Get") || txtData.Contains("QueryVars.Set") || txtData.Contains("QueryVars.Get");
                        if (isNeedGQVars && queryService != null)
                        {
                            method4SetGQVars.Invoke(dataCS, new object[] { Global.GlobalVars, queryService.QueryVars });
                        }
                    }

                    var result = method.Invoke(dataCS, par);

                    if (isNeedGQVars && queryService != null)
                    {
                        var outVars = method4GetGQVars.Invoke(dataCS, null) as Tuple<object, object>;
                        if (outVars != null)
                        {
                            if (outVars.Item1 is Dictionary<string, object> vars1)
                            {
                                lock (_lockCS)
                                {
                                    foreach (var vars in vars1)
                                    {
                                        if (Global.GlobalVars.ContainsKey(vars.Key))
                                            Global.GlobalVars[vars.Key] = vars.Value;
                                        else
                                            Global.GlobalVars.Add(vars.Key, vars.Value);
                                    }
                                }
                            }

                            if (outVars.Item2 is Dictionary<string, object> vars2)
                            {
                                lock (_lockCS)
                                {
                                    foreach (var vars in vars2)
                                    {
                                        if (queryService.QueryVars.ContainsKey(vars.Key))
                                            queryService.QueryVars[vars.Key] = vars.Value;
                                        else
                                            queryService.QueryVars.Add(vars.Key, vars.Value);
                                    }
                                }

                            }
                        }
                    }

                    // Cached only after a successful first run and after variables are merged.
                    lock (_lockCS)
                        _triggerMailMethodInfoDict.Add(k, new Tuple<MethodInfo, object, MethodInfo, MethodInfo, bool>(method, dataCS, method4SetGQVars, method4GetGQVars, isNeedGQVars));

                    return result;
                }
                catch (Exception e)
                {
                    // Write-back runs only when the instance exists and uses shared variables.
                    try
                    {
                        if (method4GetGQVars != null && isNeedGQVars && queryService != null)
                        {
                            var outVars = method4GetGQVars.Invoke(dataCS, null) as Tuple<object, object>;
                            if (outVars != null)
                            {
                                if (outVars.Item1 is Dictionary<string, object> vars1)
                                {
                                    lock (_lockCS)
                                    {
                                        foreach (var vars in vars1)
                                        {
                                            if (Global.GlobalVars.ContainsKey(vars.Key))
                                                Global.GlobalVars[vars.Key] = vars.Value;
                                            else
                                                Global.GlobalVars.Add(vars.Key, vars.Value);
                                        }
                                    }
                                }

                                if (outVars.Item2 is Dictionary<string, object> vars2)
                                {
                                    lock (_lockCS)
                                    {
                                        foreach (var vars in vars2)
                                        {
                                            if (queryService.QueryVars.ContainsKey(vars.Key))
                                                queryService.QueryVars[vars.Key] = vars.Value;
                                            else
                                                queryService.QueryVars.Add(vars.Key, vars.Value);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch { }

                    // Only the inner message is kept here; compile errors arrive as their own
                    // message with the "ExecuteMailFormat: " prefix.
                    throw new Exception("ExecuteMailFormat: " + (e.InnerException != null ? e.InnerException.Message : e.Message));
                }
            }
        }

        /// <summary>
        /// Like ExecuteTriggerMail, but the entry point is Handle(dynamic data, bool status, string
        /// errorMessage) returning bool, so par needs three elements in that order. Results are
        /// cached in _triggerAPIMethodInfoDict under the same key sanitizing.
        /// </summary>
        public static object ExecuteMailStatus(
            string k,
            string content,
            QueryServiceInfomation queryService,
            object[] par
            )
        {
            // Same replacements as ExecuteTriggerMail, so UpdateTrigger can evict by the same
            // trigger-id prefix.
            k = k.Replace("-", "_").Replace("(", "_").Replace(")", "_").Replace(" ", "_");
            bool isExist = false;
            lock (_lockCS)
                isExist = _triggerAPIMethodInfoDict.ContainsKey(k);

            if (isExist)
            {
                Tuple<MethodInfo, object, MethodInfo, MethodInfo, bool> methodInfo = null;
                lock (_lockCS)
                    methodInfo = _triggerAPIMethodInfoDict[k];

                try
                {
                    if (methodInfo.Item5 && queryService != null)
                    {
                        lock (_lockCS)
                            methodInfo.Item3.Invoke(methodInfo.Item2, new object[] { Global.GlobalVars, queryService.QueryVars });
                    }

                    // The boolean returned by the snippet comes back boxed as object.
                    var result = methodInfo.Item1.Invoke(methodInfo.Item2, par);

                    if (methodInfo.Item5 && queryService != null)
                    {
                        var outVars = methodInfo.Item4.Invoke(methodInfo.Item2, null) as Tuple<object, object>;
                        if (outVars != null)
                        {
                            if (outVars.Item1 is Dictionary<string, object> vars1)
                            {
                                lock (_lockCS)
                                {
                                    foreach (var vars in vars1)
                                    {
                                        if (Global.GlobalVars.ContainsKey(vars.Key))
                                            Global.GlobalVars[vars.Key] = vars.Value;
                                        else
                                            Global.GlobalVars.Add(vars.Key, vars.Value);
                                    }
                                }
                            }

                            if (outVars.Item2 is Dictionary<string, object> vars2)
                            {
                                lock (_lockCS)
                                {
                                    foreach (var vars in vars2)
                                    {
                                        if (queryService.QueryVars.ContainsKey(vars.Key))
                                            queryService.QueryVars[vars.Key] = vars.Value;
                                        else
                                            queryService.QueryVars.Add(vars.Key, vars.Value);
                                    }
                                }
                            }
                        }
                    }

                    return result;
                }
                catch (Exception e)
                {
                    try
                    {
                        if (methodInfo.Item5 && queryService != null)
                        {
                            var outVars = methodInfo.Item4.Invoke(methodInfo.Item2, null) as Tuple<object, object>;
                            if (outVars != null)
                            {
                                if (outVars.Item1 is Dictionary<string, object> vars1)
                                {
                                    lock (_lockCS)
                                    {
                                        foreach (var vars in vars1)
                                        {
                                            if (Global.GlobalVars.ContainsKey(vars.Key))
                                                Global.GlobalVars[vars.Key] = vars.Value;
                                            else
                                                Global.GlobalVars.Add(vars.Key, vars.Value);
                                        }
                                    }
                                }

                                if (outVars.Item2 is Dictionary<string, object> vars2)
                                {
                                    lock (_lockCS)
                                    {
                                        foreach (var vars in vars2)
                                        {
                                            if (queryService.QueryVars.ContainsKey(vars.Key))
                                                queryService.QueryVars[vars.Key] = vars.Value;
                                            else
                                                queryService.QueryVars.Add(vars.Key, vars.Value);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch { }

                    // Cached-path failures are classified as elsewhere; the fallback message
                    // starts with "Execute Trigger Status: " and the key.
                    if (e.Message.StartsWith("{") ||
                        e.Message.Contains("呼び出しのターゲットが例外をスローしま") ||
                        e.Message.Contains("Exception has been thrown by the target of an invocation")
                        )
                    {
                        if (e.InnerException != null)
                            throw new DebugException(e.InnerException.Message);
                        else
                            throw new DebugException(e.Message);
                    }
                    else
                    {
                        var msg = "Execute Trigger Status: " + k + "\n";
                        msg += e.Message + "\n";
                        if (e.InnerException != null)
                            msg += e.InnerException.Message + "\n";

                        throw new Exception(msg);
                    }
                }
            }
            else
            {
                // The first-run path below rethrows differently from the cached path above.
                object dataCS = null;
                MethodInfo method4GetGQVars = null;
                bool isNeedGQVars = false;

                try
                {
                    bool doGlobalFun;
                    string globalFun = CheckGlobalFun(content, out doGlobalFun);
                    if (doGlobalFun)
                        content = RemoveGlobalFun(content);

                    var namespaceId = Guid.NewGuid().ToString().Replace("-", "");
                    var triggerName = "sendmail_" + namespaceId.ToString();
                    StringBuilder code = new StringBuilder(_converterFunctionHeader);
                    code.Append("namespace SendMail_" + namespaceId + "{\n");
                    code.Append("public class " + triggerName + "{\n");
                    code.Append("private class MyDict { public Dictionary<string, object> Dict = new Dictionary<string, object>(); public bool IsChanged = false;");
                    code.Append("public void Set(string key, object val) { if(string.IsNullOrWhiteSpace(key)) {return;} IsChanged = true; if(Dict.ContainsKey(key)) { Dict[key] = val; } else { Dict.Add(key, val); } }");
                    code.Append("public T Get<T>(string key){ if(string.IsNullOrWhiteSpace(key)) {return default(T);} if (Dict.ContainsKey(key)){return (T)Dict[key];}return default(T);}");
                    code.Append("}");
                    code.Append("private MyDict GlobalVars = new MyDict();");
                    code.Append("private MyDict QueryVars = new MyDict();");
                    code.Append("public void Set__GQ_Vars(Dictionary<string, object> gvar, Dictionary<string, object> qvar){");
                    code.Append("GlobalVars.IsChanged = false; QueryVars.IsChanged = false; GlobalVars.Dict.Clear(); QueryVars.Dict.Clear(); foreach(var item in gvar) { GlobalVars.Dict.Add(item.Key, item.Value); }foreach(var item in qvar) { QueryVars.Dict.Add(item.Key, item.Value); }");
                    code.Append("}");
                    code.Append("public Tuple<object, object> Get__GQ_Vars(){");
                    code.Append("return GlobalVars.IsChanged || QueryVars.IsChanged ? new Tuple<object, object>(GlobalVars.IsChanged ? GlobalVars.Dict : null, QueryVars.IsChanged ? QueryVars.Dict : null) : null;");
                    code.Append("}");
                    if (doGlobalFun)
                        code.Append(globalFun);

                    // The body must return a bool on every path or compilation fails.
                    code.Append("public bool Handle(dynamic data, bool status, string errorMessage) {\n");
                    code.Append(content);
                    code.Append("\n}\n");
                    code.Append("}\n");
                    code.Append("}\n");
                    var txtData = code.ToString();

                    MethodInfo method = null;
                    MethodInfo method4SetGQVars = null;

                    lock (_lockCS)
                    {
                        var compileResult = _iCodeCompiler.CompileAssemblyFromSource(_compilerParameters, txtData);
                        if (compileResult.Errors.Count > 0)
                        {
                            var msg = string.Format($"Execute Trigger " + k + " Status CSharpScript ERROR: ");

                            for (int i = 0; i < compileResult.Errors.Count; i++)
                            {
                                msg += compileResult.Errors[i].ErrorText + "\n";
                            }

                            throw new Exception(msg);
                        }

                        // The namespace and class prefixes match the mail path, but the fresh Guid
                        // keeps the two kinds of compiled types apart.
                        dataCS = compileResult.CompiledAssembly.CreateInstance("SendMail_" + namespaceId + "." + triggerName);

                        //Executing The Code
                        Type type = dataCS.GetType();
                        method = type.GetMethod("Handle");
                        method4SetGQVars = type.GetMethod("Set__GQ_Vars");
                        method4GetGQVars = type.GetMethod("Get__GQ_Vars");
                        isNeedGQVars = txtData.Contains("GlobalVars.Set") || txtData.Contains("GlobalVars.Get") || txtData.Contains("QueryVars.Set") || txtData.Contains("QueryVars.Get");
                        if (isNeedGQVars && queryService != null)
                        {
                            method4SetGQVars.Invoke(dataCS, new object[] { Global.GlobalVars, queryService.QueryVars });
                        }
                    }

                    var result = method.Invoke(dataCS, par);

                    if (isNeedGQVars && queryService != null)
                    {
                        var outVars = method4GetGQVars.Invoke(dataCS, null) as Tuple<object, object>;
                        if (outVars != null)
                        {
                            if (outVars.Item1 is Dictionary<string, object> vars1)
                            {
                                lock (_lockCS)
                                {
                                    foreach (var vars in vars1)
                                    {
                                        if (Global.GlobalVars.ContainsKey(vars.Key))
                                            Global.GlobalVars[vars.Key] = vars.Value;
                                        else
                                            Global.GlobalVars.Add(vars.Key, vars.Value);
                                    }
                                }
                            }

                            if (outVars.Item2 is Dictionary<string, object> vars2)
                            {
                                lock (_lockCS)
                                {
                                    foreach (var vars in vars2)
                                    {
                                        if (queryService.QueryVars.ContainsKey(vars.Key))
                                            queryService.QueryVars[vars.Key] = vars.Value;
                                        else
                                            queryService.QueryVars.Add(vars.Key, vars.Value);
                                    }
                                }

                            }
                        }
                    }

                    // Cached only after the first run succeeds.
                    lock (_lockCS)
                        _triggerAPIMethodInfoDict.Add(k, new Tuple<MethodInfo, object, MethodInfo, MethodInfo, bool>(method, dataCS, method4SetGQVars, method4GetGQVars, isNeedGQVars));

                    return result;
                }
                catch (Exception e)
                {
                    try
                    {
                        if (method4GetGQVars != null && isNeedGQVars && queryService != null)
                        {
                            var outVars = method4GetGQVars.Invoke(dataCS, null) as Tuple<object, object>;
                            if (outVars != null)
                            {
                                if (outVars.Item1 is Dictionary<string, object> vars1)
                                {
                                    lock (_lockCS)
                                    {
                                        foreach (var vars in vars1)
                                        {
                                            if (Global.GlobalVars.ContainsKey(vars.Key))
                                                Global.GlobalVars[vars.Key] = vars.Value;
                                            else
                                                Global.GlobalVars.Add(vars.Key, vars.Value);
                                        }
                                    }
                                }

                                if (outVars.Item2 is Dictionary<string, object> vars2)
                                {
                                    lock (_lockCS)
                                    {
                                        foreach (var vars in vars2)
                                        {
                                            if (queryService.QueryVars.ContainsKey(vars.Key))
                                                queryService.QueryVars[vars.Key] = vars.Value;
                                            else
                                                queryService.QueryVars.Add(vars.Key, vars.Value);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch { }

                    // Rethrows the reflection-wrapped exception's inner exception itself, so
                    // callers see the snippet's own exception type rather than a wrapped or
                    // re-described one; compile errors arrive as the plain Exception built above.
                    if (e.InnerException != null)
                        throw e.InnerException;

                    throw e;
                }
            }
        }

        /// <summary>
        /// Compiles the body into Format(string responseData) and runs it once, with no cache, so
        /// each call pays a full compile. data is passed as the only argument and must be a string
        /// or null for reflection to accept it.
        /// </summary>
        public static object ExecuteFormatString(string content, object data, QueryServiceInfomation queryService)
        {
            object result = null;
            MethodInfo method4GetGQVars = null;
            bool isNeedGQVars = false;
            try
            {
                bool doGlobalFun;
                string globalFun = CheckGlobalFun(content, out doGlobalFun);
                if (doGlobalFun)
                    content = RemoveGlobalFun(content);

                // result first holds the compiled instance and is only used that way; the value
                // returned to the caller is r.
                var namespaceId = Guid.NewGuid();
                var _namespaceId = namespaceId.ToString().Replace("-", "");
                var triggerName = "format_string_" + _namespaceId;
                StringBuilder code = new StringBuilder(_converterFunctionHeader);
                // The one extra using needed for Regex; it comes after the shared header and
                // before the namespace, where using directives must stand.
                code.Append("using System.Text.RegularExpressions;");
                code.Append("namespace FormatStringData_" + _namespaceId + "{\n");
                code.Append("public class " + triggerName + "{\n");
                code.Append("private class MyDict { public Dictionary<string, object> Dict = new Dictionary<string, object>(); public bool IsChanged = false;");
                code.Append("public void Set(string key, object val) { if(string.IsNullOrWhiteSpace(key)) {return;} IsChanged = true; if(Dict.ContainsKey(key)) { Dict[key] = val; } else { Dict.Add(key, val); } }");
                code.Append("public T Get<T>(string key){ if(string.IsNullOrWhiteSpace(key)) {return default(T);} if (Dict.ContainsKey(key)){return (T)Dict[key];}return default(T);}");
                code.Append("}");
                code.Append("private MyDict GlobalVars = new MyDict();");
                code.Append("private MyDict QueryVars = new MyDict();");
                code.Append("public void Set__GQ_Vars(Dictionary<string, object> gvar, Dictionary<string, object> qvar){");
                code.Append("GlobalVars.IsChanged = false; QueryVars.IsChanged = false; GlobalVars.Dict.Clear(); QueryVars.Dict.Clear(); foreach(var item in gvar) { GlobalVars.Dict.Add(item.Key, item.Value); }foreach(var item in qvar) { QueryVars.Dict.Add(item.Key, item.Value); }");
                code.Append("}");
                code.Append("public Tuple<object, object> Get__GQ_Vars(){");
                code.Append("return GlobalVars.IsChanged || QueryVars.IsChanged ? new Tuple<object, object>(GlobalVars.IsChanged ? GlobalVars.Dict : null, QueryVars.IsChanged ? QueryVars.Dict : null) : null;");
                code.Append("}");
                if (doGlobalFun)
                    code.Append(globalFun);

                // Format returns string, so the body must return a string on every path.
                code.Append("public string Format(string responseData) {\n");
                code.Append(content);
                code.Append("\n}\n");
                code.Append("}\n");
                code.Append("}\n");
                var txtData = code.ToString();

                MethodInfo fMethod = null;
                lock (_lockCS)
                {
                    var compileResult = _iCodeCompiler.CompileAssemblyFromSource(_compilerParameters, txtData);
                    if (compileResult.Errors.Count > 0)
                    {
                        var msg = string.Format($"Execute format response data ERROR: ");

                        for (int i = 0; i < compileResult.Errors.Count; i++)
                        {
                            msg += compileResult.Errors[i].ErrorText + "\n";
                        }

                        throw new Exception(msg);
                    }

                    // The fully qualified name must match the "FormatStringData_" namespace and
                    // "format_string_" class built above.
                    result = compileResult.CompiledAssembly.CreateInstance("FormatStringData_" + _namespaceId + "." + triggerName
                    );

                    //Executing The Code
                    Type type = result.GetType();
                    fMethod = type.GetMethod("Format");
                    MethodInfo method4SetGQVars = type.GetMethod("Set__GQ_Vars");
                    method4GetGQVars = type.GetMethod("Get__GQ_Vars");
                    // Same textual test as elsewhere, applied to a source that is compiled only
                    // for this single call.
                    isNeedGQVars = txtData.Contains("GlobalVars.Set") || txtData.Contains("GlobalVars.Get") || txtData.Contains("QueryVars.Set") || txtData.Contains("QueryVars.Get");
                    if (isNeedGQVars && queryService != null)
                    {
                        method4SetGQVars.Invoke(result, new object[] { Global.GlobalVars, queryService.QueryVars });
                    }
                }

                // Runs outside the lock; only compiling and the variable copy-in happened under
                // it.
                var r = fMethod.Invoke(result, new object[] { data });

                if (isNeedGQVars && queryService != null)
                {
                    var outVars = method4GetGQVars.Invoke(result, null) as Tuple<object, object>;
                    if (outVars != null)
                    {
                        if (outVars.Item1 is Dictionary<string, object> vars1)
                        {
                            lock (_lockCS)
                            {
                                foreach (var vars in vars1)
                                {
                                    if (Global.GlobalVars.ContainsKey(vars.Key))
                                        Global.GlobalVars[vars.Key] = vars.Value;
                                    else
                                        Global.GlobalVars.Add(vars.Key, vars.Value);
                                }
                            }
                        }

                        if (outVars.Item2 is Dictionary<string, object> vars2)
                        {
                            lock (_lockCS)
                            {
                                foreach (var vars in vars2)
                                {
                                    if (queryService.QueryVars.ContainsKey(vars.Key))
                                        queryService.QueryVars[vars.Key] = vars.Value;
                                    else
                                        queryService.QueryVars.Add(vars.Key, vars.Value);
                                }
                            }
                        }
                    }
                }

                return r;
            }
            catch (Exception e)
            {
                // Variables are written back even after a failure, so a format body that set
                // variables before throwing still updates the host.
                try
                {
                    if (method4GetGQVars != null && isNeedGQVars && queryService != null)
                    {
                        var outVars = method4GetGQVars.Invoke(result, null) as Tuple<object, object>;
                        if (outVars != null)
                        {
                            if (outVars.Item1 is Dictionary<string, object> vars1)
                            {
                                lock (_lockCS)
                                {
                                    foreach (var vars in vars1)
                                    {
                                        if (Global.GlobalVars.ContainsKey(vars.Key))
                                            Global.GlobalVars[vars.Key] = vars.Value;
                                        else
                                            Global.GlobalVars.Add(vars.Key, vars.Value);
                                    }
                                }
                            }

                            if (outVars.Item2 is Dictionary<string, object> vars2)
                            {
                                lock (_lockCS)
                                {
                                    foreach (var vars in vars2)
                                    {
                                        if (queryService.QueryVars.ContainsKey(vars.Key))
                                            queryService.QueryVars[vars.Key] = vars.Value;
                                        else
                                            queryService.QueryVars.Add(vars.Key, vars.Value);
                                    }
                                }
                            }
                        }
                    }
                }
                catch { }

                // Compile errors and snippet exceptions both end here, carrying only the innermost
                // message available.
                throw new Exception("ExecuteFormatString: " + (e.InnerException != null ? e.InnerException.Message : e.Message));
            }
        }
        #endregion

        /// <summary>
        /// Evicts every converter and check compiled for one query, so their next call compiles the
        /// current snippets.
        /// </summary>
        public static void ClearQueryConverter(QueryViewModel query)
        {
            // "a" + id + "_" covers Convert converters and the "u" and "i" checks, whose names all
            // begin that way.
            string converterFunctionName = "a" + query.Query.Id.ToString().Replace("-", "_") + "_";
            lock (_lockCS)
            {
                // Keys are collected first and removed afterwards, because removing from a
                // Dictionary while enumerating it throws InvalidOperationException.
                List<string> keysRemove = new List<string>();

                foreach (var key in _queryMethodInfoDict)
                {
                    if (key.Key.StartsWith(converterFunctionName))
                        keysRemove.Add(key.Key);
                }

                foreach (var key in keysRemove)
                {
                    _queryMethodInfoDict.Remove(key);
                }

            }
            // The column-less HasUpdate entry starts with "gu", not "a", so it needs its own pass.
            string converterFunctionName4U = "gu" + query.Query.Id.ToString().Replace("-", "_") + "_";
            lock (_lockCS)
            {
                List<string> keysRemove = new List<string>();

                foreach (var key in _queryMethodInfoDict)
                {
                    if (key.Key.StartsWith(converterFunctionName4U))
                        keysRemove.Add(key.Key);
                }

                foreach (var key in keysRemove)
                {
                    _queryMethodInfoDict.Remove(key);
                }
            }
        }

        /// <summary>
        /// Empties all four caches at once, so every snippet compiles again on its next call;
        /// assemblies already loaded stay in the process.
        /// </summary>
        public static void ResetAll()
        {
            lock (_lockCS)
            {
                _queryMethodInfoDict.Clear();
                _triggerAPIMethodInfoDict.Clear();
                _triggerMailMethodInfoDict.Clear();
                _triggerScriptMethodInfoDict.Clear();
            }
        }

        /// <summary>
        /// Evicts a trigger's cached mail and status entries by key prefix, and its script entry by
        /// exact Guid. Prefixed ExecuteTrigger calls are never cached, so there is nothing of
        /// theirs to remove.
        /// </summary>
        public static void UpdateTrigger(TriggerInfoModel trigger)
        {
            lock (_lockCS)
            {
                // Uses the same hyphen-to-underscore form the sanitized keys use. Example: a key
                // passed as "<id> mail" is stored as "<id with underscores>_mail" and matches this
                // prefix.
                var uid = trigger.Id.ToString().Replace("-", "_");
                List<string> removeKeys = new List<string>();

                foreach (var t in _triggerAPIMethodInfoDict)
                {
                    if (t.Key.StartsWith(uid))
                        removeKeys.Add(t.Key);
                }

                foreach (var t in removeKeys)
                {
                    _triggerAPIMethodInfoDict.Remove(t);
                }

                removeKeys = new List<string>();
                foreach (var t in _triggerMailMethodInfoDict)
                {
                    if (t.Key.StartsWith(uid))
                        removeKeys.Add(t.Key);
                }

                foreach (var t in removeKeys)
                {
                    _triggerMailMethodInfoDict.Remove(t);
                }


                // Script entries are keyed by the Guid itself, so an equality test suffices.
                var removeKeys2 = new List<Guid>();
                foreach (var t in _triggerScriptMethodInfoDict)
                {
                    if (t.Key == trigger.Id)
                        removeKeys2.Add(t.Key);
                }

                foreach (var t in removeKeys2)
                {
                    _triggerScriptMethodInfoDict.Remove(t);
                }
            }
        }

        /// <summary>
        /// Sets the compiler and parameters every compile path uses. Framework assemblies are
        /// referenced by name; MongoDB and Newtonsoft.Json are loaded from the application base
        /// directory, so those DLLs must sit beside the executable. Calling it again replaces the
        /// compiler settings but leaves the caches intact.
        /// </summary>
        public static void Initialize()
        {
            // The provider option selects the v4.0 compiler; this decides which C# language
            // features snippets may use.
            _iCodeCompiler = new CSharpCodeProvider(new Dictionary<string, string>() { { "CompilerVersion", "v4.0" } });
            _compilerParameters = new CompilerParameters();
            _compilerParameters.ReferencedAssemblies.Add("system.dll");
            _compilerParameters.ReferencedAssemblies.Add("Microsoft.CSharp.dll");
            _compilerParameters.ReferencedAssemblies.Add("System.Core.dll");
            _compilerParameters.ReferencedAssemblies.Add("system.drawing.dll");
            _compilerParameters.ReferencedAssemblies.Add("system.linq.dll");
            _compilerParameters.ReferencedAssemblies.Add("system.threading.dll");
            // Needed for the MongoDB types in the header and in the Set__Mongo__Db signature;
            // without these references every generated class fails to compile.
            _compilerParameters.ReferencedAssemblies.Add(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MongoDB.Bson.dll"));
            _compilerParameters.ReferencedAssemblies.Add(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MongoDB.Driver.dll"));
            _compilerParameters.ReferencedAssemblies.Add(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MongoDB.Driver.Core.dll"));
            _compilerParameters.ReferencedAssemblies.Add(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Newtonsoft.Json.dll"));
            _compilerParameters.ReferencedAssemblies.Add("system.xml.dll");
            // Builds a class library, since snippets have no entry point.
            _compilerParameters.CompilerOptions = "/t:library";
            // The compiled assembly is loaded straight into the current process, which is what
            // lets CompiledAssembly.CreateInstance return a live object.
            _compilerParameters.GenerateInMemory = true;
                
            // A temporary output path chosen once here and shared by all later compiles.
            var dllName = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString() + ".exe");
            _compilerParameters.OutputAssembly = dllName;
        }

        /// <summary>
        /// Captures the identifier after "GlobalFunction." when a call parenthesis follows,
        /// allowing whitespace before it. Example: "GlobalFunction.Pad (x)" captures "Pad"; a bare
        /// "GlobalFunction.Pad" without "(" is not matched.
        /// </summary>
        private static string patternGlobalFun = @"\bGlobalFunction\.([A-Za-z_][A-Za-z0-9_]*)\s*\(";

        /// <summary>
        /// Gathers the code of every configured global function the text calls, each configured
        /// entry once, with the same host-type rewrites applied to headers. Returns null when the
        /// text has no "GlobalFunction." at all; returns an empty string with hasGlobalFun false
        /// when nothing matched.
        /// </summary>
        private static string CheckGlobalFun(string content, out bool hasGlobalFun)
        {
            hasGlobalFun = false;
            // With no matches, callers leave the body unstripped, so a call to an unknown global
            // function stays as written and fails at compile time.
            if (content.Contains("GlobalFunction."))
            {
                string code = "";
                List<string> idExist = new List<string>();
                var matches = System.Text.RegularExpressions.Regex.Matches(content, patternGlobalFun);
                foreach (System.Text.RegularExpressions.Match match in matches)
                {
                    string functionName = match.Groups[1].Value;
                    // Scans every configured entry for each call found, so one entry is picked up
                    // by any of the function names it lists.
                    foreach (var item in GeneralSetting.Instance.SettingData.GlobalFunctions)
                    {
                        // idExist records ids already appended, so an entry called several times,
                        // or reached again through another function, is emitted only once and
                        // never declares its members twice.
                        if (item.Functions.Contains(functionName) && !idExist.Contains(item.Id))
                        {
                            idExist.Add(item.Id);
                            code += item.Code.Replace(", SQLServerRowData rowData)", ", dynamic rowData)")
                                            .Replace(", SQLServerRowData rowData,", ", dynamic rowData,")
                                            .Replace("(SQLServerRowData rowData)", "(dynamic rowData)")
                                            .Replace(", SubQueryData subQuery)", ", dynamic subQuery)")
                                            .Replace(", DataQueryData dataQuery)", ", dynamic dataQuery)")
                                            .Replace(", List<DataQueryData> dataQueries)", ", List<dynamic> dataQueries)")
                                            .Replace(", List<SubQueryData> subQueries)", ", List<dynamic> subQueries)")
                                    + "\n";
                        }
                    }
                }

                // When the appended code itself calls global functions, the loop resolves them
                // until nothing new is found.
                hasGlobalFun = code.Length > 0;
                if (hasGlobalFun && code.Contains("GlobalFunction."))
                    return CheckGlobalFunLoop(code, ref idExist);
                else return code;
            }

            // Null, not an empty string; callers only read the value when hasGlobalFun is true.
            return null;
        }

        /// <summary>
        /// Resolves nested calls. Example: A calls GlobalFunction.B and B calls GlobalFunction.C.
        /// The first pass holds A; this pass finds B and recurses on stripped A plus B; that pass
        /// finds C, whose code has no prefix, and returns stripped A and B plus C.
        /// </summary>
        private static string CheckGlobalFunLoop(string content, ref List<string> idExist)
        {
            if (content.Contains("GlobalFunction."))
            {
                string code = "";
                var matches = System.Text.RegularExpressions.Regex.Matches(content, patternGlobalFun);
                foreach (System.Text.RegularExpressions.Match match in matches)
                {
                    string functionName = match.Groups[1].Value;
                    foreach (var item in GeneralSetting.Instance.SettingData.GlobalFunctions)
                    {
                        if (item.Functions.Contains(functionName) && !idExist.Contains(item.Id))
                        {
                            idExist.Add(item.Id);
                            code += item.Code.Replace(", SQLServerRowData rowData)", ", dynamic rowData)")
                                            .Replace(", SQLServerRowData rowData,", ", dynamic rowData,")
                                            .Replace("(SQLServerRowData rowData)", "(dynamic rowData)")
                                            .Replace(", SubQueryData subQuery)", ", dynamic subQuery)")
                                            .Replace(", DataQueryData dataQuery)", ", dynamic dataQuery)")
                                            .Replace(", List<DataQueryData> dataQueries)", ", List<dynamic> dataQueries)")
                                            .Replace(", List<SubQueryData> subQueries)", ", List<dynamic> subQueries)")
                                    + "\n";
                        }
                    }
                }

                // Recursion stops because each pass adds only entries not yet in idExist. A pass
                // that finds no new entry leaves code empty, so it ends here.
                if (code.Contains("GlobalFunction."))
                    return CheckGlobalFunLoop(RemoveGlobalFun(content) + "\n" + code, ref idExist);
                else
                    return RemoveGlobalFun(content) + "\n" + code;
            }

            // Reached only when no "GlobalFunction." remains, so the text is returned unchanged.
            return content;
        }

        /// <summary>
        /// Plain text replacement everywhere, inside string literals and comments too.
        /// </summary>
        private static string RemoveGlobalFun(string content)
        {
            return content.Replace("GlobalFunction.", "");
        }
    }
}
