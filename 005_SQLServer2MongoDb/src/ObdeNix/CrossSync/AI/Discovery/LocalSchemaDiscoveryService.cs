using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using CsvHelper;
using CsvHelper.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OfficeOpenXml;

namespace ObdeNix.CrossSync.AI.Discovery {
    public sealed class LocalSchemaDiscoveryResult {
        public string SourceType { get; set; }
        public string FileName { get; set; }
        public List<string> Columns { get; set; } = new List<string>();
        public List<string> Sheets { get; set; } = new List<string>();
        public string Warning { get; set; }
    }

    /// <summary>
    /// Finds a local file path in a chat message and reads the column names of that CSV, JSON or
    /// Excel file on this machine; the path itself never leaves it.
    /// </summary>
    public static class LocalSchemaDiscoveryService {
        /// <summary>
        /// A quoted path may hold spaces; an unquoted one ends at the first extension followed by
        /// whitespace, punctuation or the end, like AiRedactor's local file pattern.
        /// </summary>
        private static readonly Regex QuotedPath = new Regex(@"[""']((?:[A-Za-z]:\\|\\\\)[^""'\r\n]*?\.[A-Za-z0-9]{1,10})[""']", RegexOptions.Compiled);
        private static readonly Regex PlainPath = new Regex(@"(?:[A-Za-z]:\\|\\\\)[^\s""'<>|*?]*?\.[A-Za-z0-9]{1,10}(?=$|[\s,;:)\]}""'])", RegexOptions.Compiled);
        private static readonly string[] AmbiguousExtensions = { "", ".txt", ".dat" };

        public static string FindFilePath(string text) {
            if (string.IsNullOrWhiteSpace(text)) return null;
            Match match = QuotedPath.Match(text);
            if (match.Success) return match.Groups[1].Value;
            match = PlainPath.Match(text);
            return match.Success ? match.Value.TrimEnd('.') : null;
        }

        /// <summary>
        /// An extension that may hold either CSV or JSON text, so the format must come from the
        /// user.
        /// </summary>
        public static bool IsAmbiguousExtension(string path) {
            return AmbiguousExtensions.Contains((Path.GetExtension(path ?? "") ?? "").ToLowerInvariant());
        }

        /// <summary>
        /// Null when the file does not exist, when its extension is ambiguous and no CSV/JSON hint
        /// was given, or when the format is not supported.
        /// </summary>
        public static LocalSchemaDiscoveryResult Discover(string path, string sourceTypeHint) {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
            string extension = Path.GetExtension(path).ToLowerInvariant();
            string type = extension == ".csv" ? "CSV" : extension == ".json" ? "JSON" : extension == ".xlsx" || extension == ".xls" ? "Excel" : null;
            if (type == null && IsAmbiguousExtension(path) && (string.Equals(sourceTypeHint, "CSV", StringComparison.OrdinalIgnoreCase) || string.Equals(sourceTypeHint, "JSON", StringComparison.OrdinalIgnoreCase)))
                type = sourceTypeHint.ToUpperInvariant();
            if (type == null) return null;
            var result = new LocalSchemaDiscoveryResult { SourceType = type, FileName = Path.GetFileName(path) };
            if (type == "CSV") ReadCsv(path, result);
            else if (type == "JSON") ReadJson(path, result);
            else ReadExcel(path, result);
            return result;
        }

        private static void ReadCsv(string path, LocalSchemaDiscoveryResult result) {
            var configuration = new CsvConfiguration(CultureInfo.InvariantCulture) { DetectDelimiter = true };
            using (var reader = new StreamReader(path, true))
            using (var csv = new CsvReader(reader, configuration)) {
                if (!csv.Read()) { result.Warning = "The file is empty."; return; }
                csv.ReadHeader();
                foreach (string name in csv.HeaderRecord ?? new string[0])
                    if (!string.IsNullOrWhiteSpace(name)) result.Columns.Add(name.Trim());
            }
        }

        /// <summary>
        /// The fields of an object, or the union of the fields of the first 100 objects of an
        /// array, in first-seen order.
        /// </summary>
        private static void ReadJson(string path, LocalSchemaDiscoveryResult result) {
            JToken root;
            using (var reader = new JsonTextReader(File.OpenText(path))) root = JToken.ReadFrom(reader);
            IEnumerable<JToken> items = root is JArray ? ((JArray)root).Take(100) : new[] { root };
            foreach (JObject item in items.OfType<JObject>())
                foreach (JProperty property in item.Properties())
                    if (!result.Columns.Contains(property.Name)) result.Columns.Add(property.Name);
            if (root is JArray && ((JArray)root).Count > 100) result.Warning = "Fields were read from the first 100 items only.";
        }

        private static void ReadExcel(string path, LocalSchemaDiscoveryResult result) {
            if (Path.GetExtension(path).ToLowerInvariant() == ".xls")
                throw new InvalidOperationException("Column names of a .xls workbook cannot be read here; save it as .xlsx.");
            using (var package = new ExcelPackage(new FileInfo(path))) {
                foreach (ExcelWorksheet sheet in package.Workbook.Worksheets) result.Sheets.Add(sheet.Name);
                ExcelWorksheet first = package.Workbook.Worksheets.FirstOrDefault();
                if (first == null || first.Dimension == null) { result.Warning = "The first sheet is empty."; return; }
                for (int column = first.Dimension.Start.Column; column <= first.Dimension.End.Column; column++) {
                    string name = first.Cells[first.Dimension.Start.Row, column].Text;
                    if (!string.IsNullOrWhiteSpace(name)) result.Columns.Add(name.Trim());
                }
                if (result.Sheets.Count > 1) result.Warning = "Columns were read from the first sheet '" + first.Name + "'.";
            }
        }
    }
}
