/*
 * Holds fixed C# example snippets as text constants and, for a routed assistant question, picks
 * the ones that fit and returns them as one text block. Select first rejects intents and modules
 * that take no examples. It then works out, from the route module and the context module text,
 * whether the question concerns a converter, a check function, a global function or a trigger. It
 * adds example kinds in a fixed priority order, with Add dropping repeats, and renders at most the
 * first three through Get under a header. Nothing is stored between calls: every member is static
 * and the snippets are constants.
 */
using ObdeNix.CrossSync.AI.Contracts;
using ObdeNix.CrossSync.AI.Context;
using System.Collections.Generic;
using System.Linq;

namespace ObdeNix.CrossSync.AI.Chat
{
    public static class AssistantCodeExampleCatalog
    {
        /// <summary>
        /// Snippet for EachItem and BeforeEachItem triggers, returned word for word by Get. Its
        /// inner comments are part of the example text, so editing them changes what readers of
        /// Select's output are told. Quotes are doubled because this is a verbatim string.
        /// </summary>
        const string PerItem = @"

// Both per-item hooks run BEFORE the item is written to the destination.
// By the time BeforeEachItem runs the row Converters have ALREADY produced their values: every
// Converter except the ones ticked ""Use Mongo Value"", which need the existing destination row and
// therefore run later. BeforeEachItem runs before that destination lookup, so it cannot know whether
// the item will be inserted or updated and dst_ values are not filled in yet.
// EachItem runs last, after the ""Use Mongo Value"" Converters and the key lookup, so it knows insert from update and
// sees the final destination values. It is the last point at which what gets written can change.
// A change is saved only when the item itself is returned; any other return value leaves the row
// exactly as CrossSync built it.
data.dst_Status = ""OK"";
return data;
// Both hooks are skipped entirely, without an error, when the destination does not write one row
// at a time: Sync Threads > 1 on a MongoDB, SQL Server or MySQL destination, or MongoDB batching
// with NumDataSave > 1. Say so when the requested behaviour depends on them.
";

        /// <summary>
        /// BeforeSyncing example: edits each item through IDictionary, removes the first item,
        /// appends a new ExpandoObject and returns the changed list.
        /// </summary>
        const string BeforeSync = @"

// Edit item data
foreach(var item in data.items)
{
    var dict = item as IDictionary<string, object>;
    dict[""Data""] = ""New Data"";
}

data.items.RemoveAt(0);

var newItem = new ExpandoObject();
newItem.Data = ""Data"";
data.items.Add(newItem);

return data.items;
";

        /// <summary>
        /// Query control example: the return lines are separate alternatives listed one after
        /// another, not one sequence, covering resuming, running another Query and executing a
        /// trigger with parameters.
        /// </summary>
        const string QueryControl = @"

// Resume the current Query
return new ResumeQuery();
return new ResumeQuery() { SleepTime = 10000 };
return new ResumeQuery() { CustomQuery = ""WHERE Id = 1"" };
return new ResumeQuery() { ApiUrl = ""http://api.com/abc"" };
return new ResumeQuery() { File = ""[Path To File]"" };

// Run another Query
return new RunQuery() { QueryName = ""[Name Of Query]"" };
return new RunQuery() { QueryName = ""[Name Of Query]"", SleepTime = 10000 };
return new RunQuery() { QueryName = ""[Name Of Query]"", CustomQuery = ""WHERE Id = 1"" };
return new RunQuery() { QueryName = ""[Name Of Query]"", ApiUrl = ""http://api.com/abc"" };
return new RunQuery() { QueryName = ""[Name Of Query]"", File = ""[Path To File]"" };

var parameters = new Dictionary<string, string>();
parameters.Add(""id"", ""234"");
return new ExecuteTrigger() { Name = ""api"", Parameters = parameters };
";

        /// <summary>
        /// Download example: sorts the files by their updated time, newest first, keeps only names
        /// ending in .zip and returns the first name.
        /// </summary>
        const string GcpDownload = @"

var files = data.files as List<dynamic>;
files = files.OrderByDescending(x => (DateTime?)x.updated)
    .Where(x => x.name.ToString().EndsWith("".zip"")).ToList();
return files[0].name;
";

        /// <summary>
        /// Upload example: returns a list of local paths that includes the uploadFile value.
        /// </summary>
        const string GcpUpload = @"

var listFileZip = new List<string>();
listFileZip.Add(""D:/abc.csv"");
listFileZip.Add(""D:/def.csv"");
listFileZip.Add(data.uploadFile.ToString());
return listFileZip;
";

        /// <summary>
        /// Folder-sync example: three alternative GroupFiles returns, with increasing numbers of
        /// options set.
        /// </summary>
        const string SyncFolder = @"

return new GroupFiles(data.files);
return new GroupFiles(data.files) { LimitFile = 1000 };
return new GroupFiles(data.files) { LimitFile = 1000, AddFileNameField = true };
";

        /// <summary>
        /// Export example: GroupExportData alternatives, then the same grouping written by hand as
        /// a dictionary keyed by each row's Position value.
        /// </summary>
        const string BeforeExport = @"

return new GroupExportData(""Position"");
return new GroupExportData(""Position"", ""Staff_{key}"");
return new GroupExportData(""Position"") { BySheet = true };

var dict = new Dictionary<string, List<dynamic>>();
foreach(var item in data.items)
{
    var row = item as IDictionary<string, object>;
    string key = row[""Position""].ToString();
    if(!dict.ContainsKey(key)) dict.Add(key, new List<dynamic>());
    dict[key].Add(item);
}
return dict;

// JSON export can also return a formatted string or ExpandoObject.
";

        /// <summary>
        /// Holds only guidance comments and no code; Select adds it first whenever the question is
        /// about a converter.
        /// </summary>
        const string ConverterRuntime = @"

// Converter runtime services are already injected by CrossSync:
// Collection: current MongoDB collection when applicable.
// MongoDb: current MongoDB database when applicable.
// SrcConnection / DstConnection: current connection strings.
// QueryVars: state/cache for this Query. GlobalVars: intentional cross-Query state only.
// LogInfo(string): write a message to the CrossSync Query log.
//   Console, Debug and Trace do not reach that log and must not be used.
// Preserve the exact Required signature and return only the value for this destination field.
// Use rowData.normalField for normal source names; cast rowData to
// IDictionary<string, object> only for names with spaces or special characters.
";

        /// <summary>
        /// Comment-only guidance for Check Insert and Check Update functions.
        /// </summary>
        const string CheckFunction = @"

// Check Insert/Update functions preserve the exact editor signature and return bool.
// Return true to allow the operation and false to skip it.
// The same injected Collection, MongoDb, SrcConnection, DstConnection,
// QueryVars, GlobalVars and GlobalFunction APIs available to converters can be used here.
";

        /// <summary>
        /// Shows the declaration form a Global Function must take and how callers refer to it.
        /// </summary>
        const string GlobalFunction = @"

// Declare a Global Function with its return type and name only, never public/static:
string NormalizeName(string value) { return (value ?? """").Trim(); }
// Call an existing shared function as GlobalFunction.FunctionName(...).
// CrossSync expands referenced Global Functions when compiling the caller.
// Reuse a supplied existing function signature; do not invent a function name.
";

        /// <summary>
        /// Used when the MongoDB target is the injected Collection and MongoDb. Select adds it
        /// before the MongoDb snippet only for converters and check functions.
        /// </summary>
        const string InjectedMongoDb = @"

// When the requested MongoDB target is the current injected target, reuse it:
IMongoCollection<BsonDocument> collection = Collection;
IMongoDatabase database = MongoDb;
// Build strongly typed filters before calling driver extension methods.
string code = System.Convert.ToString(rowData.CODE);
FilterDefinition<BsonDocument> filter =
    Builders<BsonDocument>.Filter.Eq(""CODE"", code);
BsonDocument existing = collection.Find(filter).FirstOrDefault();
";

        /// <summary>
        /// External-target example: the cache key joins the connection string, database name and
        /// collection name, so each distinct target is built once and then reused from QueryVars
        /// for the rest of the Query.
        /// </summary>
        const string MongoDb = @"

// Use this QueryVars cache only for a different/external MongoDB target.
string connectionString = ""[Connection String]"";
string collectionCacheKey = ""mongo_collection|"" + connectionString +
    ""|[Db Name]|[Collection Name]"";
IMongoCollection<BsonDocument> collection =
    QueryVars.Get<IMongoCollection<BsonDocument>>(collectionCacheKey);
if(collection == null)
{
    MongoClient client = new MongoClient(connectionString);
    IMongoDatabase database = client.GetDatabase(""[Db Name]"");
    collection = database.GetCollection<BsonDocument>(""[Collection Name]"");
    QueryVars.Set(collectionCacheKey, collection);
}

string code = Convert.ToString(data.src_CODE);
FilterDefinition<BsonDocument> filter =
    Builders<BsonDocument>.Filter.Eq(""CODE"", code);
BsonDocument existing = collection.Find(filter).FirstOrDefault();

BsonDocument doc = new BsonDocument
{
    { ""CODE"", code },
    { ""NAME"", ""abc"" }
};
collection.InsertOne(doc);

var options = new UpdateOptions { IsUpsert = true };
var update = Builders<BsonDocument>.Update.Combine(
    doc.Elements.Select(e => Builders<BsonDocument>.Update.Set(e.Name, e.Value)));
collection.UpdateOne(filter, update, options);

collection.DeleteMany(Builders<BsonDocument>.Filter.Eq(""CODE"", ""123""));

var pipeline = new BsonDocument[]
{
    new BsonDocument(""$match"", new BsonDocument(""CODE"", ""123"")),
    new BsonDocument(""$limit"", 1)
};
var items = collection.Aggregate<BsonDocument>(pipeline).ToList();
";

        /// <summary>
        /// Shows the same key set and read back in both GlobalVars and QueryVars, to contrast the
        /// two scopes.
        /// </summary>
        const string Variables = @"

GlobalVars.Set(""file"", ""abc"");
string globalFile = GlobalVars.Get<string>(""file"");

QueryVars.Set(""file"", ""abc"");
string queryFile = QueryVars.Get<string>(""file"");
";

        const string Log = @"

LogInfo(""Log Content 1"");
LogInfo(JsonConvert.SerializeObject(data));
";

        /// <summary>
        /// Returns an empty string when route is null, when the intent or module is not accepted,
        /// or when no example kind matches. Otherwise it returns the header followed by up to three
        /// snippets.
        /// </summary>
        public static string Select(AssistantQuestionRoute route, AssistantContextInfo context)
        {
            if (route == null) return "";
            // Four intents always qualify. ModifyQuery qualifies only with one of the listed
            // modules. For example, Intent "ModifyQuery" with Module "Source" gives false, so the
            // result is "".
            bool can = route.Intent == "GenerateCode" || route.Intent == "ExplainCode"
                || route.Intent == "ManageMapping" || route.Intent == "OptimizeQuery"
                || (route.Intent == "ModifyQuery" &&
                    (route.Module == "Mapping" || route.Module == "Converter" || route.Module == "Trigger"
                     || route.Module == "CheckInsert" || route.Module == "CheckUpdate"
                     || route.Module == "GlobalFunction" || route.Module == "MongoScript"
                     || route.Module == "DataIntegrity"));
            if (!can) return "";
            var selected = new List<AssistantCodeExampleKind>();
            string routeModule = route.Module ?? "";
            // Trigger detection uses only the context module, as a case-insensitive substring
            // match, never the route module. A null or blank context.Module means not a trigger.
            bool isTrigger = context != null && !string.IsNullOrWhiteSpace(context.Module)
                && context.Module.IndexOf("Trigger", System.StringComparison.OrdinalIgnoreCase) >= 0;
            bool isConverter = routeModule == "Converter"
                || (context != null && !string.IsNullOrWhiteSpace(context.Module)
                && context.Module.IndexOf("Converter", System.StringComparison.OrdinalIgnoreCase) >= 0);
            // The search text "Check " ends with a space, so the context module must contain
            // "Check" followed by a space to count as a check function.
            bool isCheck = routeModule == "CheckInsert" || routeModule == "CheckUpdate"
                || (context != null && !string.IsNullOrWhiteSpace(context.Module)
                && context.Module.IndexOf("Check ", System.StringComparison.OrdinalIgnoreCase) >= 0);
            bool isGlobalFunction = routeModule == "GlobalFunction" || (context != null && !string.IsNullOrWhiteSpace(context.Module)
                && context.Module.IndexOf("Global function", System.StringComparison.OrdinalIgnoreCase) >= 0);
            // The order of these Add calls sets priority. Only the first three kinds are rendered,
            // so kinds added later can be dropped.
            if (isConverter) Add(selected, AssistantCodeExampleKind.ConverterRuntime);
            if (isCheck) Add(selected, AssistantCodeExampleKind.CheckFunction);
            if (isGlobalFunction) Add(selected, AssistantCodeExampleKind.GlobalFunction);
            // If isTrigger is true, context is not null, so reading TriggerType here cannot fail.
            // Only CSharpScript triggers get a trigger-time example.
            if (isTrigger && string.Equals(context.TriggerType, "CSharpScript",
                System.StringComparison.OrdinalIgnoreCase))
            {
                // Exactly one snippet is chosen per trigger time. Any other TriggerTime value adds
                // nothing here.
                if (string.Equals(context.TriggerTime, "EachItem", System.StringComparison.OrdinalIgnoreCase)
                    || string.Equals(context.TriggerTime, "BeforeEachItem", System.StringComparison.OrdinalIgnoreCase))
                    Add(selected, AssistantCodeExampleKind.PerItem);
                else if (string.Equals(context.TriggerTime, "BeforeSyncing", System.StringComparison.OrdinalIgnoreCase))
                    Add(selected, AssistantCodeExampleKind.BeforeSync);
                else if (string.Equals(context.TriggerTime, "SyncFolder", System.StringComparison.OrdinalIgnoreCase))
                    Add(selected, AssistantCodeExampleKind.SyncFolder);
                else if (string.Equals(context.TriggerTime, "BeforeExport", System.StringComparison.OrdinalIgnoreCase))
                    Add(selected, AssistantCodeExampleKind.BeforeExport);
            }
            // A null capability list becomes an empty set. Matching is case-insensitive, so
            // "mongodb" also matches "MongoDB".
            var capabilities = new HashSet<string>(route.CodeCapabilities ?? new List<string>(),
                System.StringComparer.OrdinalIgnoreCase);
            // With MongoDB on a converter or check function, both InjectedMongoDb and MongoDb are
            // added, injected first.
            if (capabilities.Contains("MongoDB") && (isConverter || isCheck))
                Add(selected, AssistantCodeExampleKind.InjectedMongoDb);
            if (capabilities.Contains("MongoDB"))
                Add(selected, AssistantCodeExampleKind.MongoDb);
            if (capabilities.Contains("Variables"))
                Add(selected, AssistantCodeExampleKind.Variables);
            if (capabilities.Contains("Logging"))
                Add(selected, AssistantCodeExampleKind.Log);
            // These trigger capabilities need only isTrigger, not the CSharpScript check above.
            // SyncFolder or BeforeExport may already be in the list, and Add then ignores the
            // repeat.
            if (isTrigger && capabilities.Contains("QueryControl"))
                Add(selected, AssistantCodeExampleKind.QueryControl);
            if (isTrigger && capabilities.Contains("FileGrouping"))
                Add(selected, AssistantCodeExampleKind.SyncFolder);
            if (isTrigger && capabilities.Contains("ExportGrouping"))
                Add(selected, AssistantCodeExampleKind.BeforeExport);
            if (isTrigger && capabilities.Contains("GcpDownload"))
                Add(selected, AssistantCodeExampleKind.GcpDownload);
            if (isTrigger && capabilities.Contains("GcpUpload"))
                Add(selected, AssistantCodeExampleKind.GcpUpload);
            if (selected.Count == 0) return "";

            var sb = new System.Text.StringBuilder();
            sb.AppendLine("RELEVANT APPLICATION CODE EXAMPLES (API contracts only):");
            sb.AppendLine("Use only APIs that fit the active editor signature and current request. Do not copy unrelated operations or placeholder secrets.");
            // Only the first three kinds are rendered. For example, a converter question with
            // MongoDB, Variables and Logging selects ConverterRuntime, InjectedMongoDb, MongoDb,
            // Variables and Log, and renders only the first three.
            foreach (var kind in selected.Take(3))
            {
                // The enum name is the section label, giving for example "--- ConverterRuntime
                // ---".
                sb.AppendLine("--- " + kind + " ---");
                sb.AppendLine(Get(kind));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Joins three trigger snippets with no separator. Each begins with line breaks, so they
        /// still appear as separate blocks.
        /// </summary>
        public static string GetTriggerDisplayExample()
        {
            return Get(AssistantCodeExampleKind.QueryControl)
                + Get(AssistantCodeExampleKind.GcpDownload)
                + Get(AssistantCodeExampleKind.GcpUpload);
        }

        /// <summary>
        /// Maps each kind to its constant. A kind with no case returns an empty string rather than
        /// throwing.
        /// </summary>
        public static string Get(AssistantCodeExampleKind kind)
        {
            switch (kind)
            {
                case AssistantCodeExampleKind.BeforeSync: return BeforeSync;
                case AssistantCodeExampleKind.PerItem: return PerItem;
                case AssistantCodeExampleKind.QueryControl: return QueryControl;
                case AssistantCodeExampleKind.GcpDownload: return GcpDownload;
                case AssistantCodeExampleKind.GcpUpload: return GcpUpload;
                case AssistantCodeExampleKind.SyncFolder: return SyncFolder;
                case AssistantCodeExampleKind.BeforeExport: return BeforeExport;
                case AssistantCodeExampleKind.ConverterRuntime: return ConverterRuntime;
                case AssistantCodeExampleKind.CheckFunction: return CheckFunction;
                case AssistantCodeExampleKind.GlobalFunction: return GlobalFunction;
                case AssistantCodeExampleKind.InjectedMongoDb: return InjectedMongoDb;
                case AssistantCodeExampleKind.MongoDb: return MongoDb;
                case AssistantCodeExampleKind.Variables: return Variables;
                case AssistantCodeExampleKind.Log: return Log;
                default: return "";
            }
        }

        /// <summary>
        /// Skips kinds already in the list, so each kind appears once and keeps the position of its
        /// first Add, which decides whether it falls inside the three rendered by Select.
        /// </summary>
        static void Add(System.Collections.Generic.ICollection<AssistantCodeExampleKind> selected,
            AssistantCodeExampleKind kind)
        {
            if (!selected.Contains(kind)) selected.Add(kind);
        }
    }
}
