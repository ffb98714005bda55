/*
 * Builds the destination lookup condition from a user-written custom query template by filling its
 * bracketed placeholders with values from one source row, and lists which mapped source columns
 * that template needs. FormatCustomDestinationQuery scans the template with the regex from
 * GetCustomDestinationPattern, which consumes string literals and comments so that only real
 * placeholders are replaced. For SQL Server and MySQL the values become @customDst parameters, and
 * IsCustomSqlValuePosition with GetCustomSqlTokens tells value placeholders from bracketed
 * identifiers. For MongoDB they become unique quoted markers that are typed, pruned and then
 * swapped for BSON JSON, and other server types get an inline JSON body. Each filled value is
 * sorted into an empty or a non-empty key set, so conditions on empty keys can be pruned and a
 * query left with no non-empty key is refused.
 */
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SQLServer2MongoDb.Base.Enum;
using SQLServer2MongoDb.Models;
using SQLServer2MongoDb.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace SQLServer2MongoDb.Services
{
    public partial class QueryServiceInfomation
    {
        /// <summary>
        /// Returns the filled condition. The parameters dictionary receives the SQL parameter
        /// values and stays empty for other server types. Throws ArgumentException on an empty
        /// template, an unknown placeholder, or an empty key while AllowKeyValueNull is off. For
        /// SQL and MongoDB it also throws when no non-empty key remains.
        /// </summary>
        private string FormatCustomDestinationQuery(RowInfo row, out Dictionary<string, object> parameters)
        {
            parameters = new Dictionary<string, object>();
            string template = _query.InsertAndUpdateInfo.CustomDestinationQuery;
            if (string.IsNullOrWhiteSpace(template)) {
                throw new ArgumentException("Custom destination query is empty");
            }
            int serverType = _query.MongoDBConnectionInfo.ServerType;
            bool isSql = serverType == (int)ServerTypeEnum.SQLServer || serverType == (int)ServerTypeEnum.MySQL;
            bool isMongo = serverType == (int)ServerTypeEnum.MongoDB;
            bool hasField = false, hasEmptyField = false;
            // These sets hold SQL parameter names or Mongo markers. Each name or marker is filed
            // by whether any row field behind that one value was empty.
            var emptyKeys = new HashSet<string>(StringComparer.Ordinal);
            var validKeys = new HashSet<string>(StringComparer.Ordinal);
            var mongoValues = new Dictionary<string, string>();
            // The Guid makes every marker unique to this call, so it cannot clash with text
            // already in the template. The trailing underscore keeps marker _1_ from being a
            // prefix of marker _10_.
            string keyPrefix = "customKey" + Guid.NewGuid().ToString("N") + "_";
            // Read once, so now, date and toDate agree within one query.
            var now = DateTime.Now;
            // A lambda cannot capture an out parameter, so the dictionary is reached through this
            // local.
            var queryParameters = parameters;
            // Resolves a placeholder name to a row value. A time: prefix skips the field lookup,
            // and a plain name falls back to the time names only when no mapped field has that
            // name. Time values are local day boundaries turned into UTC: at 14:30 local, date
            // gives 00:00 and toDate gives 23:59:59 of that day.
            Func<string, object> getValue = name => {
                name = name.Trim();
                if (name.Length == 0) {
                    throw new ArgumentException("Custom destination placeholder field name is empty");
                }
                bool forcedTime = name.StartsWith("time:", StringComparison.Ordinal);
                var field = forcedTime ? null : row.GetMongoField(name);
                if (field == null) {
                    // The prefix time: is five characters long, so Substring(5) leaves the bare
                    // time name.
                    string timeName = forcedTime ? name.Substring(5).Trim() : name;
                    if (timeName == "now") {
                        return now.ToUniversalTime();
                    }
                    if (timeName == "date" || timeName == "fromDate") {
                        return now.Date.ToUniversalTime();
                    }
                    if (timeName == "toDate") {
                        return now.Date.AddDays(1).AddSeconds(-1).ToUniversalTime();
                    }
                    throw new ArgumentException("Custom destination field [" + name + "] is not selected in mapping");
                }
                object value = field.MongoDataValue;
                // Only real fields count as keys. Time values return before hasField is set, so a
                // value made only of time placeholders goes into neither key set.
                if (isSql || isMongo) {
                    hasField = true;
                    // Null, DBNull, BsonNull and empty strings count as empty; whitespace and zero
                    // do not.
                    bool empty = value == null || value == DBNull.Value ||
                                value is BsonNull ||
                                (value is string && (string)value == string.Empty) ||
                                (value is BsonString && ((BsonString)value).Value == string.Empty);
                    if (empty && !_query.InsertAndUpdateInfo.AllowKeyValueNull) {
                        throw new ArgumentException("Key field " + name + " is null or empty");
                    }
                    // This flag is OR-ed because one literal may hold several placeholders, and
                    // any empty one marks the whole value as empty.
                    hasEmptyField |= empty;
                }
                return value;
            };
            // Turns a value into template text. SQL gets the next numbered parameter, so the third
            // value becomes @customDst2. Mongo gets a quoted marker whose BSON JSON is stored for
            // the final swap, and other types get inline JSON. The value is filed as empty or
            // valid only when a row field fed it, using the flags getValue set for the current
            // match.
            Func<object, string> serializeValue = value => {
                if (isSql) {
                    string parameter = "@customDst" + queryParameters.Count;
                    queryParameters.Add(parameter, value ?? DBNull.Value);
                    if (hasField) {
                        (hasEmptyField ? emptyKeys : validKeys).Add(parameter);
                    }
                    return parameter;
                }
                if (isMongo) {
                    string json = (value == null || value == DBNull.Value
                        ? BsonNull.Value : BsonValue.Create(value)).ToJson();
                    string key = keyPrefix + mongoValues.Count + "_";
                    mongoValues.Add(key, json);
                    if (hasField) {
                        (hasEmptyField ? emptyKeys : validKeys).Add(key);
                    }
                    return JsonConvert.SerializeObject(key);
                }
                return JsonConvert.SerializeObject(value);
            };
            // Decides whether a bracket inside a string literal is a placeholder: a blank name, a
            // time: name, a time name or a mapped field. Blank names count, so getValue refuses
            // them instead of leaving them as text.
            Func<string, bool> isPlaceholder = name => string.IsNullOrWhiteSpace(name) ||
                name.Trim().StartsWith("time:", StringComparison.Ordinal) ||
                IsCustomTimeName(name.Trim()) || row.GetMongoField(name.Trim()) != null;
            string pattern = GetCustomDestinationPattern(serverType);
            // Alternatives are tried left to right at each position. Literals and comments are
            // therefore consumed whole, and brackets inside them are never taken as fields.
            string query = Regex.Replace(template, pattern, match => {
                // The flags are reset for each match, so emptiness is judged per replaced value.
                hasField = false;
                hasEmptyField = false;
                if (match.Groups["ignored"].Success) {
                    // Mongo comments become a space, so the BSON parser never sees them and the
                    // text on each side stays apart. Other ignored text, such as SQL comments or
                    // backtick identifiers, is kept.
                    return isMongo && (match.Value.StartsWith("//") || match.Value.StartsWith("/*")) ? " " : match.Value;
                }
                if (match.Groups["field"].Success) {
                    string rawField = match.Groups["field"].Value.Trim();
                    // A bracket outside a value position is a SQL identifier. In [Id] = [Id], only
                    // the right-hand one becomes a parameter.
                    if (isSql && !IsCustomSqlValuePosition(template, match.Index, match.Length)) {
                        return match.Value;
                    }
                    // Tokens such as [1], [true] or [] are JSON arrays, not placeholders.
                    if (!isSql && IsCustomJsonArrayToken(rawField)) {
                        return match.Value;
                    }
                    return serializeValue(getValue(rawField));
                }
                // A literal with no bracket cannot hold a placeholder.
                if (!match.Value.Contains("[")) {
                    return match.Value;
                }
                string wrapper = match.Value;
                // Drops the N prefix, so the first character is the quote.
                if (isSql && (wrapper[0] == 'N' || wrapper[0] == 'n')) {
                    wrapper = wrapper.Substring(1);
                }
                // SQL literals are unquoted by taking the inner text and collapsing doubled
                // quotes, so 'O''Brien [x]' gives O'Brien [x]. JSON strings are decoded by
                // Json.NET.
                string content = isSql
                    ? wrapper.Substring(1, wrapper.Length - 2).Replace(
                        wrapper[0] == '\'' ? "''" : "\"\"", wrapper[0].ToString())
                    : JsonConvert.DeserializeObject<string>(match.Value);
                if (serverType == (int)ServerTypeEnum.MySQL) {
                    // MySQL backslash escapes are decoded: \n, \r, \t, \0, \b and \Z become
                    // control characters, and any other escaped character stands for itself. \%
                    // and \_ keep their backslash because they escape LIKE wildcards.
                    content = Regex.Replace(content, "\\\\(.)", escape =>
                        escape.Groups[1].Value == "n" ? "\n" :
                        escape.Groups[1].Value == "r" ? "\r" :
                        escape.Groups[1].Value == "t" ? "\t" :
                        escape.Groups[1].Value == "0" ? "\0" :
                        escape.Groups[1].Value == "b" ? "\b" :
                        escape.Groups[1].Value == "Z" ? "\x1A" :
                        escape.Groups[1].Value == "%" || escape.Groups[1].Value == "_"
                            ? escape.Value : escape.Groups[1].Value);
                }
                // A literal that is exactly one placeholder, such as '[Id]', is replaced by a
                // single value carrying the raw row value, so its type is kept.
                var whole = Regex.Match(content, @"^\[([^\[\]]+)\]$");
                if (whole.Success) {
                    if (!isPlaceholder(whole.Groups[1].Value)) {
                        return match.Value;
                    }
                    return serializeValue(getValue(whole.Groups[1].Value));
                }
                bool replaced = false;
                // Mixed text is filled in as a string: '[Code]-A' with Code 7 becomes the value
                // 7-A. Dates use the round-trip format, and other values use invariant culture.
                content = Regex.Replace(content, @"\[([^\[\]]+)\]", token => {
                    if (!isPlaceholder(token.Groups[1].Value)) {
                        return token.Value;
                    }
                    replaced = true;
                    object value = getValue(token.Groups[1].Value);
                    return value is DateTime ? ((DateTime)value).ToString("o") :
                        Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
                });
                // If no bracket was a placeholder, the literal is left exactly as written.
                return replaced ? serializeValue(content) : match.Value;
            }).Trim();
            if (isSql) {
                // The template may begin with WHERE; the result keeps only the condition.
                query = Regex.Replace(query, "^WHERE\\s+", "", RegexOptions.IgnoreCase).Trim();
                // A semicolon anywhere in the text is refused, even inside a literal that was left
                // as written.
                if (query.Length == 0 || query.Contains(";")) {
                    throw new ArgumentException("Custom destination query must be a WHERE condition");
                }
                // Literal and comment tokens are matched first, so SELECT inside a string does not
                // trip this check.
                if (GetCustomSqlTokens(query).Any(token => token.Value.Equals("SELECT", StringComparison.OrdinalIgnoreCase))) {
                    throw new ArgumentException("Custom destination key conditions cannot contain SQL subqueries");
                }
                // Conditions on parameters in emptyKeys are pruned, and what remains must still
                // mention a parameter from validKeys.
                query = PruneCustomSqlKeys(query, emptyKeys);
                if (query == null || !ContainsCustomKey(query, validKeys)) {
                    throw new ArgumentException("Custom destination query requires at least one non-empty key field");
                }
                // Parameters whose conditions were pruned are dropped, so the dictionary matches
                // the parameters left in the text.
                foreach (string parameter in parameters.Keys.ToList()) {
                    if (!ContainsCustomKey(query, new[] { parameter })) {
                        parameters.Remove(parameter);
                    }
                }
                query += Environment.NewLine;
            } else if (isMongo) {
                // Each marker is first stripped of any type wrapper around it, and its stored JSON
                // is converted to that type. An empty value is left unconverted so it can still be
                // pruned.
                foreach (string key in mongoValues.Keys.ToList()) {
                    string marker = JsonConvert.SerializeObject(key);
                    MatchEvaluator replace = wrapper => {
                        if (!emptyKeys.Contains(key)) {
                            var wrapped = BsonDocument.Parse("{value:" + mongoValues[key] + "}")["value"];
                            mongoValues[key] = ConvertCustomMongoWrapper(wrapper.Groups["type"].Value, wrapped).ToJson();
                        }
                        return marker;
                    };
                    // Shell forms such as ObjectId([Id]) or NumberLong([Count]) are matched once
                    // the marker is in place.
                    query = Regex.Replace(query,
                        @"\b(?<type>ObjectId|ISODate|NumberInt|NumberLong|NumberDecimal)\s*\(\s*" + Regex.Escape(marker) + @"\s*\)",
                        replace);
                    string jsonWrapperPattern = @"\{\s*(?:(?<quote>['""])(?<type>\$(?:oid|date|numberInt|numberLong|numberDecimal))\k<quote>|(?<type>\$(?:oid|date|numberInt|numberLong|numberDecimal)))\s*:\s*" + Regex.Escape(marker) + @"\s*\}";
                    // Extended JSON forms such as {$oid: marker} are matched, with the key quoted
                    // or not. The second pass handles one level of nesting: in {$date:
                    // {$numberLong: marker}} the inner wrapper collapses first, and the outer one
                    // then matches. The value thus goes to Int64 and then to a date in
                    // milliseconds.
                    query = Regex.Replace(query, jsonWrapperPattern, replace);
                    query = Regex.Replace(query, jsonWrapperPattern, replace);
                }
                bool hasValidKey = false;
                // A leading bracket means an aggregation pipeline. Otherwise the text is a filter,
                // optionally written as a single $match stage, which is unwrapped for pruning and
                // wrapped again afterwards.
                if (query.StartsWith("[")) {
                    var pipeline = BsonSerializer.Deserialize<BsonArray>(query);
                    hasValidKey = PruneCustomMongoPipeline(
                        pipeline, emptyKeys, validKeys, false);
                    query = pipeline.ToJson();
                } else {
                    var document = BsonDocument.Parse(query);
                    bool wrappedMatch = document.ElementCount == 1 && document.Contains("$match");
                    var filter = PruneCustomMongoKeys(
                        wrappedMatch ? document["$match"].AsBsonDocument : document,
                        emptyKeys);
                    hasValidKey = HasCustomMongoKey(filter, validKeys);
                    query = wrappedMatch ? new BsonDocument("$match", filter).ToJson() : filter.ToJson();
                }
                if (!hasValidKey) {
                    throw new ArgumentException("Custom destination query requires at least one non-empty key field");
                }
                // Last, each quoted marker, quotes included, is replaced by its stored BSON JSON,
                // so a numeric value ends up as a bare number.
                foreach (var pair in mongoValues) {
                    query = query.Replace(JsonConvert.SerializeObject(pair.Key), pair.Value);
                }
            } else {
                // DateParseHandling.None keeps date-like strings as written instead of parsing and
                // reformatting them.
                var body = JsonConvert.DeserializeObject<JToken>(query, new JsonSerializerSettings {
                    DateParseHandling = DateParseHandling.None
                });
                if (body.Type != JTokenType.Object && body.Type != JTokenType.Array) {
                    throw new ArgumentException("Custom API body must be a JSON object or array");
                }
                query = body.ToString(Formatting.None);
            }
            return query;
        }

        private bool IsCustomTimeName(string name) {
            return name == "now" || name == "date" || name == "fromDate" || name == "toDate";
        }

        /// <summary>
        /// True for an empty name or a JSON or JavaScript literal such as 1, -2.5e3, true, null or
        /// NaN, so [1] stays an array.
        /// </summary>
        private bool IsCustomJsonArrayToken(string name) {
            return name.Length == 0 || Regex.IsMatch(name, @"^(?:true|false|null|undefined|NaN|[+-]?Infinity|[+-]?(?:\d+(?:\.\d*)?|\.\d+)(?:[eE][+-]?\d+)?)$");
        }

        /// <summary>
        /// Builds one regex with the named groups literal, ignored and field. SQL literals escape a
        /// quote by doubling it and allow an N prefix. MongoDB and API literals use backslash
        /// escapes, and MySQL allows both. A SQL field may hold anything, with ]] as an escaped
        /// bracket. Other fields exclude brackets, braces, quotes, commas, colons, parentheses and
        /// slashes, so JSON structure is never read as a field name.
        /// </summary>
        private string GetCustomDestinationPattern(int serverType) {
            bool isSql = serverType == (int)ServerTypeEnum.SQLServer || serverType == (int)ServerTypeEnum.MySQL;
            string pattern = isSql
                ? @"(?<literal>[nN]?'(?:''|[^'])*'|""(?:""""|[^""])*"")"
                : @"(?<literal>""(?:\\.|[^""\\])*""|'(?:\\.|[^'\\])*')";
            if (serverType == (int)ServerTypeEnum.MySQL) {
                pattern = @"(?<literal>[nN]?'(?:''|\\.|[^'\\])*'|""(?:""""|\\.|[^""\\])*"")";
            }
            pattern += @"|(?<ignored>//[^\r\n]*|/\*[\s\S]*?\*/";
            if (isSql) {
                pattern += @"|--[^\r\n]*|`(?:``|[^`])*`";
            }
            if (serverType == (int)ServerTypeEnum.MySQL) {
                pattern += @"|#[^\r\n]*";
            }
            if (serverType == (int)ServerTypeEnum.MongoDB) {
                pattern += @"|/(?:\\.|[^/\\\r\n])+/[a-z]*";
            }
            return pattern + (isSql ? @")|\[(?<field>(?:\]\]|[^\]])*)\]" : @")|\[(?<field>(?:time:)?[^\[\]{}""',:()/]+)\]");
        }

        /// <summary>
        /// Converts a stored value to the type named by a shell or extended JSON wrapper. An
        /// ObjectId or a date already of that type is returned unchanged, and an integer date is
        /// taken as milliseconds since the Unix epoch. Date strings without a zone are read as UTC,
        /// and parse failures throw.
        /// </summary>
        private BsonValue ConvertCustomMongoWrapper(string type, BsonValue value) {
            string raw = value.IsString ? value.AsString :
                Convert.ToString(value.RawValue, System.Globalization.CultureInfo.InvariantCulture);
            switch (type) {
                case "ObjectId":
                case "$oid": return value.IsObjectId ? value : new BsonObjectId(ObjectId.Parse(raw));
                case "ISODate":
                case "$date":
                    if (value.IsBsonDateTime) { return value; }
                    if (value.IsInt32 || value.IsInt64) { return new BsonDateTime(value.ToInt64()); }
                    return new BsonDateTime(DateTime.Parse(raw, System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal));
                case "NumberInt":
                case "$numberInt": return new BsonInt32(int.Parse(raw, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture));
                case "NumberLong":
                case "$numberLong": return new BsonInt64(long.Parse(raw, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture));
                case "NumberDecimal":
                case "$numberDecimal": return new BsonDecimal128(Decimal128.Parse(raw));
                default: throw new ArgumentException("Unsupported custom MongoDB wrapper " + type);
            }
        }

        /// <summary>
        /// Prunes empty-key conditions from every $match stage, and from pipelines nested in
        /// $lookup, $unionWith and $facet. A $match left with no conditions is removed. Returns
        /// whether a $match at this level still holds a valid key; results from nested pipelines
        /// are not counted. It loops over a copy so that stages can be removed during the loop.
        /// </summary>
        private bool PruneCustomMongoPipeline(BsonArray pipeline,
            HashSet<string> emptyKeys, HashSet<string> validKeys, bool nested) {
            bool hasValidKey = false;
            bool nestedHadQuery = false;
            foreach (BsonValue item in pipeline.ToList()) {
                var stage = item.AsBsonDocument;
                // Each stage must be a document with a single operator, and $out and $merge are
                // refused.
                if (stage.ElementCount != 1 || stage.Contains("$out") || stage.Contains("$merge")) {
                    throw new ArgumentException("Custom destination pipeline must contain read stages");
                }
                if (stage.Contains("$match")) {
                    var filter = stage["$match"].AsBsonDocument;
                    // Records that this level had a condition on an empty key before pruning.
                    nestedHadQuery |= ContainsCustomKey(filter.ToJson(), emptyKeys);
                    var pruned = PruneCustomMongoKeys(filter, emptyKeys);
                    if (pruned.ElementCount == 0) {
                        pipeline.Remove(item);
                    } else {
                        stage["$match"] = pruned;
                        hasValidKey |= HasCustomMongoKey(pruned, validKeys);
                    }
                } else if (stage.Contains("$lookup") || stage.Contains("$unionWith")) {
                    var operation = stage.GetElement(0).Value;
                    if (operation.IsBsonDocument && operation.AsBsonDocument.Contains("pipeline")) {
                        PruneCustomMongoPipeline(operation.AsBsonDocument["pipeline"].AsBsonArray, emptyKeys, validKeys, true);
                    }
                } else if (stage.Contains("$facet")) {
                    foreach (var facet in stage["$facet"].AsBsonDocument) {
                        PruneCustomMongoPipeline(facet.Value.AsBsonArray, emptyKeys, validKeys, true);
                    }
                }
            }
            // A nested pipeline that had empty-key conditions but kept no valid key is an error.
            // The top-level call passes nested as false and leaves its own check to the caller.
            if (nested && nestedHadQuery && !hasValidKey) {
                throw new ArgumentException("Custom destination nested pipeline lost all non-empty key fields");
            }
            return hasValidKey;
        }

        /// <summary>
        /// Lists the checked, non-custom mapping columns whose values the destination key needs.
        /// Without a custom key, these are the selected key columns, matched by display text. With
        /// one, the template is scanned with the same pattern and skip rules as
        /// FormatCustomDestinationQuery, collecting named fields in first-seen order without
        /// duplicates.
        /// </summary>
        private List<MappingColumnInfo> GetRequiredSourceMappingColumns()
        {
            var mappings = _query.MappingInfo.MappingColumnInfos;
            if (!_query.InsertAndUpdateInfo.UseCustomKey)
            {
                return _query.InsertAndUpdateInfo.KeyColumnSelecteds
                    .Select(key => mappings.Find(column => column.IsChecked && column.SelectedFieldItemText == key.Text))
                    .Where(column => column != null && !column.IsCustomColumn)
                    .ToList();
            }
            int serverType = _query.MongoDBConnectionInfo.ServerType;
            bool isSql = serverType == (int)ServerTypeEnum.SQLServer || serverType == (int)ServerTypeEnum.MySQL;
            // A null template is treated as empty.
            string query = _query.InsertAndUpdateInfo.CustomDestinationQuery ?? "";
            var result = new List<MappingColumnInfo>();
            foreach (Match wrapper in Regex.Matches(query, GetCustomDestinationPattern(serverType))) {
                if (wrapper.Groups["ignored"].Success) {
                    continue;
                }
                string content;
                if (wrapper.Groups["field"].Success) {
                    if ((isSql && !IsCustomSqlValuePosition(query, wrapper.Index, wrapper.Length)) ||
                        (!isSql && IsCustomJsonArrayToken(wrapper.Groups["field"].Value.Trim()))) {
                        continue;
                    }
                    // The match keeps its brackets, so the placeholder search below still finds
                    // it.
                    content = wrapper.Value;
                } else {
                    string text = wrapper.Value;
                    if (isSql && (text[0] == 'N' || text[0] == 'n')) {
                        text = text.Substring(1);
                    }
                    content = isSql
                        ? text.Substring(1, text.Length - 2).Replace(text[0] == '\'' ? "''" : "\"\"", text[0].ToString())
                        : JsonConvert.DeserializeObject<string>(text);
                }
                foreach (Match placeholder in Regex.Matches(content, @"\[([^\[\]]+)\]")) {
                    string name = placeholder.Groups[1].Value.Trim();
                    if (name.StartsWith("time:", StringComparison.Ordinal)) {
                        continue;
                    }
                    var column = mappings.Find(mapping => mapping.IsChecked && !mapping.IsCustomColumn &&
                                                          mapping.SelectedFieldItemText == name);
                    if (column != null && !result.Contains(column)) {
                        result.Add(column);
                    }
                }
            }
            // If no named field was found, every checked non-custom column is required.
            if (result.Count == 0) {
                result = mappings.Where(column => column.IsChecked && !column.IsCustomColumn).ToList();
            }
            // The list is still empty only when no such column is checked, which is refused when
            // the file has headers and columns are detected automatically.
            if (result.Count == 0 && !_query.SQLConnectionInfo.NoFileHeader &&
                _query.SQLConnectionInfo.AutoFindColumn) {
                throw new ArgumentException("Custom header detection requires at least one selected source column");
            }
            return result;
        }

        private bool ContainsCustomKey(string condition, IEnumerable<string> keys) {
            // SQL parameters use an "@" marker. Blank out quoted and commented
            // text first so it cannot be counted as a key.
            if (keys.Any(key => key.StartsWith("@"))) {
                var characters = condition.ToCharArray();
                foreach (Match token in GetCustomSqlTokens(condition)) {
                    if ("'\"`[#".IndexOf(token.Value[0]) >= 0 ||
                        token.Value.StartsWith("--") || token.Value.StartsWith("/*")) {
                        for (int i = token.Index; i < token.Index + token.Length; i++) { characters[i] = ' '; }
                    }
                }
                condition = new string(characters);
            }
            return keys.Any(key => Regex.IsMatch(condition,
                @"(?<![\w@$#])" + Regex.Escape(key) + @"(?![\w@$#])"));
        }

        /// <summary>
        /// Splits SQL into the tokens that matter for placement: literals, backtick and bracket
        /// identifiers, comments, the listed keywords and single punctuation characters. Literals
        /// are tried first, so keywords inside them are not seen. Matching ignores case, and != or
        /// &lt;&gt; arrive as two single-character tokens.
        /// </summary>
        private List<Match> GetCustomSqlTokens(string condition) {
            string pattern = (_query.MongoDBConnectionInfo.ServerType == (int)ServerTypeEnum.MySQL
                ? @"'(?:''|\\.|[^'\\])*'|""(?:""""|\\.|[^""\\])*"""
                : @"'(?:''|[^'])*'|""(?:""""|[^""])*""")
                + @"|`(?:``|[^`])*`|\[(?:\]\]|[^\]])*\]|--[^\r\n]*|/\*[\s\S]*?\*/|" +
                  @"\b(?:BETWEEN|AND|OR|CASE|END|IIF|IF|AS|CONVERT|TRY_CONVERT|SELECT|IN|LIKE|IS)\b|[(),=<>!]";
            if (_query.MongoDBConnectionInfo.ServerType == (int)ServerTypeEnum.MySQL) {
                pattern += @"|#[^\r\n]*";
            }
            return Regex.Matches(condition, pattern, RegexOptions.IgnoreCase).Cast<Match>().ToList();
        }

        /// <summary>
        /// Decides whether a SQL [field] is a value rather than an identifier by replaying the
        /// tokens before it. Lists indexed by parenthesis depth track whether a value is expected,
        /// the state on entry, any pending BETWEEN and whether the depth is inside IIF or IF. In Id
        /// = [Id], the = sets the flag; after AND it is cleared, so [Name] in AND [Name] = x is an
        /// identifier.
        /// </summary>
        private bool IsCustomSqlValuePosition(string template, int index, int length) {
            string before = template.Substring(0, index);
            // A qualified identifier (for example row.[sourceField]) is an
            // identifier placeholder, not a right-hand value.
            if (before.TrimEnd().EndsWith(".") ||
                template.Substring(index + length).TrimStart().StartsWith(".")) {
                return false;
            }
            var value = new List<bool> { false };
            var lastIdentifier = new List<bool> { false };
            var betweenBound = new List<bool> { false };
            var conditionalDepth = new List<bool> { false };
            // The state at CASE is saved and restored at END, and a placeholder inside an open
            // CASE is never a value.
            var caseStates = new Stack<Tuple<bool, bool>>();
            bool pendingConditional = false;
            bool pendingConversion = false;
            foreach (Match token in GetCustomSqlTokens(before)) {
                int depth = value.Count - 1;
                string word = token.Value.ToUpperInvariant();
                if (word == "CASE") {
                    caseStates.Push(Tuple.Create(value[depth], betweenBound[depth]));
                } else if (word == "END" && caseStates.Count > 0) {
                    var caseState = caseStates.Pop();
                    value[depth] = caseState.Item1;
                    betweenBound[depth] = caseState.Item2;
                } else if (word == "IIF" || word == "IF") {
                    pendingConditional = true;
                } else if ((word == "CONVERT" || word == "TRY_CONVERT") &&
                           _query.MongoDBConnectionInfo.ServerType == (int)ServerTypeEnum.SQLServer) {
                    pendingConversion = true;
                } else if (word == "(") {
                    // A parenthesis after CONVERT starts with no value expected, because its first
                    // argument is a type. The state saved for the comma makes the next argument a
                    // value, as in x = CONVERT(int, [v]).
                    value.Add(!pendingConversion && value[depth]);
                    lastIdentifier.Add(value[depth]);
                    betweenBound.Add(false);
                    conditionalDepth.Add(conditionalDepth[depth] || pendingConditional);
                    pendingConditional = false;
                    pendingConversion = false;
                } else if (word == ")" && depth > 0) {
                    value.RemoveAt(depth);
                    lastIdentifier.RemoveAt(depth);
                    betweenBound.RemoveAt(depth);
                    conditionalDepth.RemoveAt(depth);
                } else if (word == ",") {
                    // After a comma, the argument takes the state saved at the parenthesis. Every
                    // item of IN ([a], [b]) is therefore a value, while the arguments of
                    // ISNULL([x], 0) outside a comparison are not.
                    value[depth] = lastIdentifier[depth];
                    betweenBound[depth] = false;
                } else if (word == "AS") {
                    // A type or alias follows AS, not a value.
                    value[depth] = false;
                } else if (word == "AND") {
                    // The first AND after BETWEEN separates the two bounds and keeps the value
                    // state; any other AND starts a new predicate.
                    if (betweenBound[depth]) { betweenBound[depth] = false; } else { value[depth] = false; }
                } else if (word == "OR") {
                    value[depth] = false;
                    betweenBound[depth] = false;
                } else if (word == "BETWEEN") {
                    // A BETWEEN literal can already be the predicate value. Its
                    // AND operator is then a range separator, not a new SQL
                    // predicate position that requires a field.
                    value[depth] = true; betweenBound[depth] = true;
                } else if (word == "IN" || word == "LIKE" || word == "IS" || word == "=" || word == "<" || word == ">" || word == "!") {
                    value[depth] = true;
                }
            }
            // It is a value only when no CASE is open, the current depth is not inside IIF or IF,
            // and a value is expected at that depth.
            return caseStates.Count == 0 && !conditionalDepth[value.Count - 1] && value[value.Count - 1];
        }

    }
}
