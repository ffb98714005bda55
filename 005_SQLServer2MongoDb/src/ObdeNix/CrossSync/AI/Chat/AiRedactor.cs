/*
 * Masks credentials and local Windows paths in free text by running a fixed chain of regex
 * replacements. The three Redact overloads nest. The connection overload swaps caller-supplied
 * connection strings for numbered placeholders, then hands off to the path overload. That one
 * replaces a single known path and then runs the generic chain. Within the chain, the secret
 * patterns run before the path patterns, and the file-path pattern runs before the broader
 * directory pattern.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace ObdeNix.CrossSync.AI.Chat
{
    public static class AiRedactor
    {
        /// <summary>
        /// Group 1 keeps the "bearer " prefix (with or without an authorization key), and only the
        /// token after it is replaced, up to whitespace, a comma or a semicolon.
        /// </summary>
        private static readonly Regex Bearer = new Regex(@"(?i)(authorization\s*[:=]\s*bearer\s+|bearer\s+)[^\s,;]+", RegexOptions.Compiled);
        /// <summary>
        /// Group 1 keeps the key name, and the replacement always writes "=", so "token: abc"
        /// becomes "token=[REDACTED]".
        /// </summary>
        private static readonly Regex Password = new Regex(@"(?i)(password|pwd|api[_-]?key|token|secret)\s*[:=]\s*([^\s,;]+)", RegexOptions.Compiled);
        /// <summary>
        /// Unlike the pattern above, this one runs on past spaces to the next semicolon or line
        /// break, so passwords containing spaces are covered too.
        /// </summary>
        private static readonly Regex ConnectionPassword = new Regex(@"(?i)(Password|Pwd)\s*=\s*[^;\r\n]+", RegexOptions.Compiled);
        private static readonly Regex UrlSecret = new Regex(@"(?i)([?&](?:token|key|api_key|access_token)=)[^&\s]+", RegexOptions.Compiled);
        private static readonly Regex UriCredential = new Regex(@"(?i)\b([a-z][a-z0-9+.\-]*://)(?:[^\s""']*:[^\s""']*|[^\s""'@/]+)@", RegexOptions.Compiled);
        /// <summary>
        /// The lazy match stops at the first extension followed by the end or by whitespace or
        /// closing punctuation, so "C:\My Docs\a.txt, next" becomes "[LOCAL_PATH], next".
        /// </summary>
        private static readonly Regex LocalFilePath = new Regex(@"(?i)[A-Z]:\\[^\r\n\""']*?\.[A-Za-z0-9]{1,10}(?=$|[\s,;:)\]}\""'])", RegexOptions.Compiled);
        /// <summary>
        /// A space or tab is allowed only when a later backslash follows, so directory names with
        /// spaces are taken whole while trailing prose is left alone.
        /// </summary>
        private static readonly Regex LocalPath = new Regex(@"(?i)[A-Z]:\\(?:[^\s\r\n\""']|[ \t](?=[^\s\r\n\""']*\\))*", RegexOptions.Compiled);

        public static string Redact(string value)
        {
            if (string.IsNullOrEmpty(value)) return value;
            var result = Bearer.Replace(value, "$1[REDACTED]");
            result = Password.Replace(result, "$1=[REDACTED]");
            result = ConnectionPassword.Replace(result, "$1=[REDACTED]");
            result = UrlSecret.Replace(result, "$1[REDACTED]");
            result = UriCredential.Replace(result, "$1[REDACTED]@");
            // Runs before LocalPath so that file paths with spaces in the file name are replaced
            // as one piece; LocalPath then catches directory-only paths.
            result = LocalFilePath.Replace(result, "[LOCAL_PATH]");
            return LocalPath.Replace(result, "[LOCAL_PATH]");
        }

        public static string Redact(string value, string knownLocalPath)
        {
            // A blank known path falls through to the generic chain alone.
            if (string.IsNullOrEmpty(value) || string.IsNullOrWhiteSpace(knownLocalPath)) return Redact(value);
            // The path is escaped so it matches literally, and case is ignored as in Windows
            // paths.
            var result = Regex.Replace(value, Regex.Escape(knownLocalPath), "[LOCAL_PATH]", RegexOptions.IgnoreCase);
            return Redact(result);
        }

        public static string Redact(string value, string knownLocalPath, IList<string> knownConnections)
        {
            if (string.IsNullOrEmpty(value)) return value;
            string result = value;

            if (knownConnections != null)
            {
                var indexes = new List<int>();
                for (int i = 0; i < knownConnections.Count; i++)
                    indexes.Add(i);
                // Longest first, so a connection string that contains a shorter one is replaced
                // before the shorter one can split it. Null entries sort as length 0. The
                // placeholder number stays the original position plus one, so the entry at index 2
                // becomes "[CONNECTION_3]" whatever its sort rank.
                indexes.Sort((left, right) =>
                {
                    int leftLength = knownConnections[left] == null ? 0 : knownConnections[left].Length;
                    int rightLength = knownConnections[right] == null ? 0 : knownConnections[right].Length;
                    return rightLength.CompareTo(leftLength);
                });

                foreach (int index in indexes)
                {
                    string connection = knownConnections[index];
                    // Blank entries are skipped, but their number is still used up, so later
                    // placeholders keep their list position.
                    if (string.IsNullOrWhiteSpace(connection)) continue;
                    result = Regex.Replace(
                        result,
                        Regex.Escape(connection),
                        "[CONNECTION_" + (index + 1) + "]",
                        RegexOptions.IgnoreCase);
                }
            }

            return Redact(result, knownLocalPath);
        }
    }
}
