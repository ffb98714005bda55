using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace SQLServer2MongoDb.Models
{
    /// <summary>
    /// A user script whose method signatures are pulled out of Code by UpdateFunctions. Functions
    /// holds bare names and DisplayFunctions the full signature text.
    /// </summary>
    public class GlobalFunctionModel
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Code { get; set; }

        public List<string> Functions { get; set; } = new List<string>();
        public List<string> DisplayFunctions { get; set; } = new List<string>();

        /// <summary>
        /// Caps the display at 60 characters: a 75-character list becomes its first 57 characters
        /// plus "...", giving 60 in total.
        /// </summary>
        public string ShortCode
        {
            get
            {
                var functions = string.Join(", ", DisplayFunctions);
                if (functions.Length > 60)
                {
                    return functions.Substring(0, 57) + "...";
                }

                return functions;
            }
        }

        /// <summary>
        /// Copies the lists item by item, so the clone's lists can be edited without affecting the
        /// source.
        /// </summary>
        public GlobalFunctionModel Clone()
        {
            var clone = new GlobalFunctionModel();
            clone.Id = this.Id;
            clone.Name = this.Name;
            clone.Code = this.Code;
            foreach (var f in this.Functions)
            {
                clone.Functions.Add(f);
            }

            foreach (var f in this.DisplayFunctions)
            {
                clone.DisplayFunctions.Add(f);
            }

            return clone;
        }

        /// <summary>
        /// Rebuilds both lists from Code. Throws if Code is null, because Regex.Matches does not
        /// accept null input.
        /// </summary>
        public void UpdateFunctions()
        {
            DisplayFunctions.Clear();
            Functions.Clear();

            // Multiline makes ^ match at each line start. The optional access modifier, optional
            // static, a return type (not a statement keyword such as return) and then the captured
            // name are followed by a parameter list with no nested parentheses.
            string pattern = @"^(?:\s*)?(?:public|private|protected|internal)?\s*(?:static\s+)?(?!(?:return|await|else|throw|new)\s)(?:string|void|int|float|double|bool|char|decimal|[A-Za-z_][A-Za-z0-9_<>]*)\s+([A-Za-z_][A-Za-z0-9_]*)\s*\([^)]*\)";
            var matches = Regex.Matches(this.Code, pattern, RegexOptions.Multiline);
            foreach (Match match in matches)
            {
                var displayFunction = match.Value.Trim();
                DisplayFunctions.Add(displayFunction);
                // The captured group holds the function's name, e.g. "Add" for
                // "public static int Add(int a)".
                string name = match.Groups[1].Value;

                if (name.Trim().Length > 0)
                {
                    Functions.Add(name.Trim());
                }

            }
        }
    }
}
