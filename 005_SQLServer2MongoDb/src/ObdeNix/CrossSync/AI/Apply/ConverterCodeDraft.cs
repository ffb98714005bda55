using System.Text.RegularExpressions;

namespace ObdeNix.CrossSync.AI.Apply
{
    /// <summary>
    /// A converter method proposed by the model: the application owns Kind, FieldName and Header,
    /// the model supplies only Content (the method body).
    /// </summary>
    public sealed class ConverterCodeDraft
    {
        public string Kind { get; set; }
        public string FieldName { get; set; }
        public string Header { get; set; }
        public string Content { get; set; }

        /// <summary>
        /// Every part feeds the draft and query fingerprints, so an edit of any of them after
        /// preview is caught at apply.
        /// </summary>
        public string FingerprintValue()
        {
            return (Kind ?? "") + "|" + (FieldName ?? "") + "|" + (Header ?? "") + "|" + (Content ?? "");
        }
    }

    /// <summary>
    /// A converter's rowData is an ExpandoObject at run time, which has no indexer: a plain field
    /// is read as rowData.name, any other name through IDictionary.
    /// </summary>
    public static class ConverterRowDataAccessPolicy
    {
        public static string BuildAccessExpression(string fieldName)
        {
            var name = fieldName ?? "";
            if (Regex.IsMatch(name, "^[A-Za-z_][A-Za-z0-9_]*$"))
                return "rowData." + name;
            return "((System.Collections.Generic.IDictionary<string, object>)rowData)[\"" + name.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"]";
        }

        /// <summary>
        /// True for rowData["x"] written straight on the dynamic value; the form
        /// "((IDictionary&lt;string, object&gt;)rowData)[" indexes the cast and does not count.
        /// </summary>
        public static bool ContainsDirectIndexer(string content)
        {
            return !string.IsNullOrEmpty(content) && Regex.IsMatch(content, @"(?<![\w.])rowData\s*\[");
        }
    }
}
