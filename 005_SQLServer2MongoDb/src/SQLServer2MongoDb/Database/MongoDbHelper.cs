/*
 * Connects to MongoDB from connection settings, tests connections by listing collections, infers a
 * field list from one document, and runs the mongo shell and mongoexport as child processes.
 * ConnectMongoDb builds the connection string with GetMongoConnectionString. When a query is
 * given, it caches one MongoDb per connection string, database and query id in a static dictionary
 * that both overloads share. TestConnection and ReadFields call it with a null query, so they get
 * an uncached instance. ExecScript and ExportData send the child's output to callbacks or to the
 * query log, and ExportData pairs with HandleProcess so that a stopped query kills the export.
 */
using MongoDB.Bson;
using MongoDB.Driver;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using SQLServer2MongoDb.Base.Enum;
using SQLServer2MongoDb.Models;
using SQLServer2MongoDb.Services;
using SQLServer2MongoDb.Settings;
using SQLServer2MongoDb.Util;
using SQLServer2MongoDb.ViewModels;

namespace SQLServer2MongoDb.Database
{
    public class MongoDbHelper
    {
        #region MongoDB
        /// <summary>
        /// Guards _dbDict for both ConnectMongoDb overloads, since Dictionary is not thread-safe on
        /// its own.
        /// </summary>
        private static readonly object _lock = new object();
        /// <summary>
        /// Entries are only ever added, so each cached MongoDb stays in the dictionary for the rest
        /// of the process.
        /// </summary>
        private static Dictionary<string, MongoDb> _dbDict = new Dictionary<string, MongoDb>();
        /// <summary>
        /// With a null query, each call connects a fresh MongoDb that is not cached. Otherwise the
        /// lookup and the add both run under _lock, so two threads asking for the same key get the
        /// same instance.
        /// </summary>
        public static MongoDb ConnectMongoDb(MongoDBConnectionModelUI mongoDBConnectionInfo, QueryViewModel query)
        {
            string connectionString = GetMongoConnectionString(mongoDBConnectionInfo);
            if (query == null)
            {
                MongoDb mongoDb1 = new MongoDb();
                mongoDb1.Connect(connectionString, mongoDBConnectionInfo.DatabaseName);
                return mongoDb1;
            }

            lock (_lock)
            {
                string keyName = $"{connectionString}_{mongoDBConnectionInfo.DatabaseName}_{query.Query.Id}";
                if (_dbDict.ContainsKey(keyName))
                {
                    return _dbDict[keyName];
                }

                MongoDb mongoDb = new MongoDb();
                mongoDb.Connect(connectionString, mongoDBConnectionInfo.DatabaseName);
                _dbDict.Add(keyName, mongoDb);
                return mongoDb;
            }
        }

        /// <summary>
        /// Same caching as the overload above, under the same lock. This
        /// overload reads ServerName as the connection string template.
        /// </summary>
        public static MongoDb ConnectMongoDb(SQLConnectionModelUI mongoDBConnectionInfo, QueryViewModel query)
        {
            string connectionString = GetMongoConnectionString(mongoDBConnectionInfo);
            if (query == null)
            {
                MongoDb mongoDb1 = new MongoDb();
                mongoDb1.Connect(connectionString, mongoDBConnectionInfo.DatabaseName);
                return mongoDb1;
            }

            lock (_lock)
            {
                string keyName = $"{connectionString}_{mongoDBConnectionInfo.DatabaseName}_{query.Query.Id}";
                if (_dbDict.ContainsKey(keyName))
                {
                    return _dbDict[keyName];
                }

                MongoDb mongoDb = new MongoDb();
                mongoDb.Connect(connectionString, mongoDBConnectionInfo.DatabaseName);
                _dbDict.Add(keyName, mongoDb);
                return mongoDb;
            }
        }

        /// <summary>
        /// Runs on a task so the caller is not blocked, and the one-second sleep delays every
        /// result, success or failure. Building the client does not contact the server; the
        /// ListCollectionNames call does. An unreachable server or bad credentials therefore throw
        /// there and come back as ErrorMsg, with Db and CollectionList left null.
        /// </summary>
        public static Task<TestConnectResult> TestConnection(MongoDBConnectionModelUI mongoDBConnectionInfo)
        {
            return Task.Factory.StartNew(() =>
            {
                try
                {
                    Thread.Sleep(1000);
                    //connect and get collection list
                    MongoDb mongoDb = ConnectMongoDb(mongoDBConnectionInfo, null);
                    //create list collection
                    List<CustomTreeViewNode> collectionList = new List<CustomTreeViewNode>();
                    //build concrete collection list node
                    using (var collectionCursior = mongoDb.db.ListCollectionNames())
                    {
                        // MoveNext fetches the next batch from the server and Current is that
                        // whole batch, so the inner loop walks the collection names one batch at a
                        // time.
                        while (collectionCursior.MoveNext())
                        {
                            foreach (var collectionName in collectionCursior.Current)
                            {
                                //check empty collection
                                if (!string.IsNullOrEmpty(collectionName))
                                {
                                    collectionList.Add(new CustomTreeViewNode
                                    {
                                        Name = collectionName
                                    });
                                }
                            }
                        }
                    }

                    return new TestConnectResult
                    {
                        Db = mongoDb,
                        CollectionList = collectionList
                    };
                }
                catch (System.Exception ex)
                {
                    return new TestConnectResult
                    {
                        ErrorMsg = ex.Message
                    };
                }
            });
        }

        /// <summary>
        /// Same steps as the overload above, but the connection string comes from ServerName
        /// through the SQLConnectionModelUI overload of GetMongoConnectionString.
        /// </summary>
        public static Task<TestConnectResult> TestConnection(SQLConnectionModelUI mongoDBConnectionInfo)
        {
            return Task.Factory.StartNew(() =>
            {
                try
                {
                    Thread.Sleep(1000);
                    //connect and get collection list
                    MongoDb mongoDb = ConnectMongoDb(mongoDBConnectionInfo, null);
                    //create list collection
                    List<CustomTreeViewNode> collectionList = new List<CustomTreeViewNode>();
                    //build concrete collection list node
                    using (var collectionCursior = mongoDb.db.ListCollectionNames())
                    {
                        while (collectionCursior.MoveNext())
                        {
                            foreach (var collectionName in collectionCursior.Current)
                            {
                                //check empty collection
                                if (!string.IsNullOrEmpty(collectionName))
                                {
                                    collectionList.Add(new CustomTreeViewNode
                                    {
                                        Name = collectionName
                                    });
                                }
                            }
                        }
                    }

                    return new TestConnectResult
                    {
                        Db = mongoDb,
                        CollectionList = collectionList
                    };
                }
                catch (System.Exception ex)
                {
                    return new TestConnectResult
                    {
                        ErrorMsg = ex.Message
                    };
                }
            });
        }

        /// <summary>
        /// On failure only ErrorMsg is set; on success Db and CollectionList are set. Neither
        /// TestConnection method sets TableList.
        /// </summary>
        public class TestConnectResult
        {
            public string ErrorMsg { get; set; }
            public MongoDb Db { get; set; }
            public List<CustomTreeViewNode> CollectionList { get; set; }
            public List<ComboboxItem<string>> TableList { get; set; }
        }

        public static string GetMongoConnectionString(MongoDBConnectionModelUI mongoDBConnectionInfo)
        {
            return mongoDBConnectionInfo.ConnectionString
                        .Replace("[username]", mongoDBConnectionInfo.UserName)
                        .Replace("[password]", mongoDBConnectionInfo.PassWord)
                        .Replace("[dbname]", mongoDBConnectionInfo.DatabaseName)
                        .Replace("//:@", "//");
        }

        /// <summary>
        /// Same substitution as the overload above, but the template is read from ServerName.
        /// </summary>
        public static string GetMongoConnectionString(SQLConnectionModelUI mongoDBConnectionInfo)
        {
            return mongoDBConnectionInfo.ServerName
                        .Replace("[username]", mongoDBConnectionInfo.UserName)
                        .Replace("[password]", mongoDBConnectionInfo.PassWord)
                        .Replace("[dbname]", mongoDBConnectionInfo.DatabaseName)
                        .Replace("//:@", "//");
        }

        /// <summary>
        /// Quotes one command-line argument: backslashes before a quote or the end are doubled and
        /// each quote is escaped, so the program reads back the same text.
        /// </summary>
        private static string QuoteArgument(string value)
        {
            // Each run of backslashes followed by a quote or by the end of the string is doubled,
            // and the quote becomes \". For example, a\"b becomes "a\\\"b", and C:\dir\ becomes
            // "C:\dir\\" so the closing quote is not escaped. Backslashes anywhere else, as in
            // C:\dir, stay as they are.
            return "\"" + Regex.Replace(value, @"(\\*)(""|$)", m => m.Groups[1].Value + m.Groups[1].Value + (m.Groups[2].Length > 0 ? "\\\"" : "")) + "\"";
        }

        /// <summary>
        /// Runs the script through mongo.exe against the query's database. Output lines go to
        /// sucessMessage and error lines go to errorMessage. "Done!" is always sent last, even
        /// after a failure.
        /// </summary>
        public static void ExecScript(string script, QueryViewModel query, Action<string> sucessMessage,
            Action<string> errorMessage)
        {
            try
            {
                // If mongo.exe is not in MongoDbBinPath, Start throws, and the message reaches
                // errorMessage through the catch below.
                var mongoPath = Path.Combine(GeneralSetting.Instance.SettingData.MongoDbBinPath, "mongo.exe");

                // mongo.exe is started directly, not through a batch file, and the script is one
                // quoted --eval argument, so its quotes and shell characters stay in the script.
                // Newlines are flattened to spaces.
                var arguments = $"{query.MongoDBConnectionInfo.DatabaseName} --eval {QuoteArgument(script.Replace("\n", " "))}";

                var p = new Process()
                {
                    StartInfo =
                    {
                        //not shell window
                        CreateNoWindow = true,
                        //not shell render
                        UseShellExecute = false,
                        //not output stream to shell window
                        RedirectStandardOutput = true,
                        //not error stream to shell window
                        RedirectStandardError = true,
                        //file command is mongo.exe, the script its argument
                        FileName = mongoPath,
                        Arguments = arguments,
                    }
                };
                // These handlers run on thread-pool threads, not the caller's thread, so both
                // callbacks may be called from other threads and interleaved. A null Data marks
                // the end of a stream and is not forwarded.
                p.OutputDataReceived += (s, e) =>
                {
                    if (e.Data != null)
                    {
                        sucessMessage(e.Data);
                    }
                };
                p.ErrorDataReceived += (s, e) =>
                {
                    if (e.Data != null)
                    {
                        errorMessage(e.Data);
                    }
                };
                // The asynchronous reads can only begin after Start; BeginOutputReadLine and
                // BeginErrorReadLine throw if the process has not been started.
                p.Start();
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();
                // WaitForExit with no timeout also waits until both redirected streams reach end
                // of file, so every output line is delivered before the finally block sends
                // "Done!".
                p.WaitForExit();
            }
            catch (Exception ex)
            {
                // Only exceptions reach this point; the exit code of mongo.exe is not read, so a
                // failing script shows up only through its stderr lines.
                errorMessage.Invoke(ex.Message);
            }
            finally
            {
                sucessMessage("Done!");
            }
        }

        /// <summary>
        /// Builds a schema table with the columns INDEX, COLUMN_NAME and DATA_TYPE from the one
        /// document that FindOne returns for info.TableName. Fields missing from that document are
        /// not listed, and each field's type is the type of the value in that document. Indexes
        /// count fields in document order, starting at 0. An empty result gives a table with no
        /// columns at all, not just a table with no rows.
        /// </summary>
        public static DataTable ReadFields(SQLConnectionModelUI info)
        {
            var dbMongo = MongoDbHelper.ConnectMongoDb(info, null);
            //create columns
            DataTable schemaTable = new DataTable();
            try
            {
                //get one row for mapping field.
                var row = dbMongo.GetCollection(info.TableName).FindOne();
                if (row == null)
                {
                    return schemaTable;
                }

                schemaTable.Columns.Add("INDEX", typeof(string));
                schemaTable.Columns.Add("COLUMN_NAME", typeof(string));
                schemaTable.Columns.Add("DATA_TYPE", typeof(string));
                int index = 0;
                foreach (var field in row.Elements)
                {
                    var dataRow = schemaTable.NewRow();
                    dataRow["INDEX"] = index.ToString();
                    dataRow["COLUMN_NAME"] = field.Name;
                    //Mongo DB value type
                    if (field.Value.IsBoolean)
                    {
                        dataRow["DATA_TYPE"] = FieldDataType.Boolean;
                    }
                    else if (field.Value.IsBsonArray)
                    {
                        dataRow["DATA_TYPE"] = FieldDataType.ObjectArray.ToString();
                    }
                    else if (field.Value.IsBsonBinaryData)
                    {
                        dataRow["DATA_TYPE"] = FieldDataType.Binary.ToString();
                    }
                    else if (field.Value.IsBsonDateTime)
                    {
                        dataRow["DATA_TYPE"] = FieldDataType.DateTime.ToString();
                    }
                    else if (field.Value.IsBsonDocument)
                    {
                        dataRow["DATA_TYPE"] = FieldDataType.Document.ToString();
                    }
                    else if (field.Value.IsBsonJavaScript)
                    {
                        dataRow["DATA_TYPE"] = FieldDataType.BsonJavaScript.ToString();
                    }
                    else if (field.Value.IsBsonJavaScriptWithScope)
                    {
                        dataRow["DATA_TYPE"] = FieldDataType.BsonJavaScriptWithScope.ToString();
                    }
                    else if (field.Value.IsBsonMaxKey)
                    {
                        dataRow["DATA_TYPE"] = FieldDataType.MaxKey.ToString();
                    }
                    else if (field.Value.IsBsonMinKey)
                    {
                        dataRow["DATA_TYPE"] = FieldDataType.MinKey.ToString();
                    }
                    else if (field.Value.IsBsonNull)
                    {
                        dataRow["DATA_TYPE"] = FieldDataType.Null.ToString();
                    }
                    else if (field.Value.IsBsonRegularExpression)
                    {
                        dataRow["DATA_TYPE"] = FieldDataType.BsonRegularExpression.ToString();
                    }
                    else if (field.Value.IsBsonSymbol)
                    {
                        dataRow["DATA_TYPE"] = FieldDataType.BsonSymbol.ToString();
                    }
                    else if (field.Value.IsBsonTimestamp)
                    {
                        dataRow["DATA_TYPE"] = FieldDataType.Timestamp.ToString();
                    }
                    else if (field.Value.IsBsonUndefined)
                    {
                        dataRow["DATA_TYPE"] = FieldDataType.Undefined.ToString();
                    }
                    else if (field.Value.IsValidDateTime)
                    {
                        dataRow["DATA_TYPE"] = FieldDataType.DateTime.ToString();
                    }
                    else if (field.Value.IsInt32)
                    {
                        dataRow["DATA_TYPE"] = FieldDataType.Int32.ToString();
                    }
                    else if (field.Value.IsInt64)
                    {
                        dataRow["DATA_TYPE"] = FieldDataType.Int64.ToString();
                    }
                    else if (field.Value.IsObjectId)
                    {
                        dataRow["DATA_TYPE"] = FieldDataType.ObjectId.ToString();
                    }
                    else if (field.Value.IsGuid)
                    {
                        dataRow["DATA_TYPE"] = FieldDataType.Guid.ToString();
                    }
                    else if (field.Value.IsDecimal128)
                    {
                        dataRow["DATA_TYPE"] = FieldDataType.Decimal128.ToString();
                    }
                    else if (field.Value.IsDouble)
                    {
                        dataRow["DATA_TYPE"] = FieldDataType.Double.ToString();
                    }
                    else
                    {
                        // Fallback for every type not tested above, including BSON strings.
                        dataRow["DATA_TYPE"] = FieldDataType.String.ToString();
                    }

                    schemaTable.Rows.Add(dataRow);
                    index++;
                }
            }
            finally
            {
                dbMongo.Close();
            }

            return schemaTable;
        }

        #endregion

        /// <summary>
        /// Runs mongoexport to write the given fields of a collection to a CSV file and logs each
        /// line to the query view. It returns true only if an "exported N record" line appeared on
        /// stderr. The call blocks until the process exits, which also happens when HandleProcess
        /// kills it after the query stops running.
        /// </summary>
        public static bool ExportData(QueryServiceInfomation queryService, string mongoExportPath, string uri, string dbName, string collection, string queryJson,
            string fieldsCsv,
            string outputFile)
        {
            // Quotes inside the JSON are escaped with backslashes so the query survives being
            // wrapped in double quotes; for example, {"age":30} is passed as
            // --query="{\"age\":30}". With a null or empty query, the branch without --query is
            // taken.
            string queryArgumentLog = queryJson?.Replace("\"", "\\\"");
            var commandLine = string.IsNullOrEmpty(queryJson)
                ? $@"--uri=""{uri}"" --db=""{dbName}"" --collection=""{collection}"" --type=csv --fields=""{fieldsCsv}"" --out=""{outputFile}"""
                : $@"--uri=""{uri}"" --db=""{dbName}"" --collection=""{collection}"" --type=csv --query=""{queryArgumentLog}"" --fields=""{fieldsCsv}"" --out=""{outputFile}""";
            // Same command line, but the URI is replaced by a fixed label, so the connection
            // string and any credentials in it stay out of the log.
            var commandHidenLine = string.IsNullOrEmpty(queryJson)
                ? $@"--uri=""[Connection string]"" --db=""{dbName}"" --collection=""{collection}"" --type=csv --fields=""{fieldsCsv}"" --out=""{outputFile}"""
                : $@"--uri=""[Connection string]"" --db=""{dbName}"" --collection=""{collection}"" --type=csv --query=""{queryArgumentLog}"" --fields=""{fieldsCsv}"" --out=""{outputFile}""";
            queryService.QueryV.AddLog(LogItem.Info($"Execute mongoexport script: mongoexport.exe {commandHidenLine}"));
            queryService.QueryV.UpdateQueryStatusText($"Export data...");
            bool success = false;
            // Both streams are decoded as UTF-8, so non-ASCII text in mongoexport's messages and
            // in file paths is read correctly.
            var process = new System.Diagnostics.Process
            {
                StartInfo = new ProcessStartInfo()
                {
                    FileName = mongoExportPath,
                    Arguments = commandLine,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true,
                    StandardOutputEncoding = Encoding.UTF8,
                    StandardErrorEncoding = Encoding.UTF8
                },
                EnableRaisingEvents = true
            };
            process.OutputDataReceived += (sender, e) =>
            {
                if (!string.IsNullOrEmpty(e.Data))
                {
                    queryService.QueryV.AddLog(LogItem.Normal(e.Data));
                }
            };
            // Once any stderr line contains "error", every later stderr line is logged as an error
            // too, so a multi-line error message stays together.
            bool hasErrorLog = false;
            process.ErrorDataReceived += (sender, e) =>
            {
                if (!string.IsNullOrEmpty(e.Data))
                {
                    // A count line such as "exported 120 records" sets success. It is tested
                    // before the error flag, so it still counts when it comes after an error line.
                    var rg = Regex.Match(e.Data, @"exported\s+(\d+)\s+record");
                    if (rg.Success)
                    {
                        queryService.QueryV.AddLog(LogItem.Success(e.Data));
                        success = true;
                    }
                    else if (hasErrorLog) // support log multiline
                    {
                        queryService.QueryV.AddLog(LogItem.Error(e.Data));
                    }
                    else if (e.Data.Contains("error")) // support log multiline
                    {
                        hasErrorLog = true;
                        queryService.QueryV.AddLog(LogItem.Error(e.Data));
                    }
                    else
                    {
                        queryService.QueryV.AddLog(LogItem.Normal(e.Data));
                    }
                }
            };
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            // The cancellation watcher starts before this thread blocks on WaitForExit, so a
            // stopped query can end the export while the caller waits.
            HandleProcess(process, queryService);
            process.WaitForExit();
            // success is written from the stderr handler; WaitForExit with no timeout waits for
            // both streams to drain, so the final count line has already been seen when success is
            // returned.
            return success;
        }

        /// <summary>
        /// Polls every 10 ms on a thread-pool task until the process exits. If
        /// querySerice.IsRunning turns false first, the process is killed and the loop stops. Kill
        /// can throw if the process exits between the check and the call, and that exception is
        /// swallowed. The task is not awaited, so ExportData relies on its own WaitForExit to
        /// block.
        /// </summary>
        private static void HandleProcess(Process process, QueryServiceInfomation querySerice)
        {
            System.Threading.Tasks.Task.Run(() =>
            {
                while (!process.HasExited)
                {
                    System.Threading.Thread.Sleep(10);
                    //detect query is cancel
                    if (!querySerice.IsRunning)
                    {
                        try
                        {
                            process.Kill();
                        }
                        catch
                        {
                            // ignored
                        }

                        break;
                    }
                }
            });
        }
    }
}
