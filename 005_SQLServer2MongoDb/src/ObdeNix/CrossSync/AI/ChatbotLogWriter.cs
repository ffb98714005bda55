/*
 * Appends timestamped chatbot diagnostic entries to a per-day text file under the application's
 * base directory. Each entry can be followed by a delimited model response that is capped in
 * length. Write builds the whole entry first, then appends it under a shared lock so that
 * concurrent callers in this process do not interleave lines. Any failure, from creating the
 * directory to writing the file, is swallowed. GetLogPath alone decides the dated folder layout,
 * and TodayLogPath and TodayLogExists reuse it with the current local time.
 */
using System;
using System.IO;
using System.Text;

namespace ObdeNix.CrossSync.AI
{
    /// <summary>
    /// Diagnostic log for chatbot (AI) interactions, written under
    /// logs/yyyy_MM_dd/chatbot.txt next to the executable.
    /// </summary>
    public static class ChatbotLogWriter
    {
        /// <summary>
        /// Serializes appends across threads of this process; it does not coordinate with other
        /// processes writing the same file.
        /// </summary>
        private static readonly object SyncRoot = new object();
        private const string FileName = "chatbot.txt";

        /// <summary>Path of today's chatbot log, whether or not it exists yet.</summary>
        public static string TodayLogPath
        {
            get { return GetLogPath(DateTime.Now); }
        }

        /// <summary>
        /// Whether today's chatbot log already exists.
        /// </summary>
        public static bool TodayLogExists
        {
            get { try { return File.Exists(TodayLogPath); } catch (Exception) { return false; } }
        }

        public static void Write(string category, string message)
        {
            Write(category, message, null);
        }

        public static void Write(string category, string message, string content)
        {
            try
            {
                // The time is read once, so the folder date and the entry's HH:mm:ss stamp come
                // from the same instant, even at midnight.
                var now = DateTime.Now;
                var path = GetLogPath(now);
                Directory.CreateDirectory(Path.GetDirectoryName(path));

                var builder = new StringBuilder();
                builder.Append(now.ToString("HH:mm:ss")).Append(" - ")
                       .Append(category ?? "Chatbot").Append(" - ")
                       .Append(message ?? "");
                // Null or whitespace-only content counts as absent, and the entry stays on a
                // single line.
                if (!string.IsNullOrWhiteSpace(content))
                {
                    builder.AppendLine();
                    builder.AppendLine("--- model response ---");
                    // A response longer than 20000 characters keeps its first 20000, followed by a
                    // line reading [truncated].
                    builder.AppendLine(Limit(content, 20000));
                    builder.Append("--- end ---");
                }

                lock (SyncRoot)
                {
                    using (var writer = File.AppendText(path))
                    {
                        writer.WriteLine(builder.ToString());
                    }
                }
            }
            catch (Exception)
            {
                // Keep the chatbot usable even if diagnostics cannot be written.
            }
        }

        /// <summary>
        /// The date, formatted as four-digit year, month and day joined by underscores, becomes a
        /// folder under logs beside the executable, and chatbot.txt sits inside it.
        /// </summary>
        public static string GetLogPath(DateTime when)
        {
            return Path.Combine(
                AppDomain.CurrentDomain.BaseDirectory,
                Path.Combine("logs", when.ToString("yyyy_MM_dd"), FileName));
        }

        private static string Limit(string value, int maxLength)
        {
            // Null becomes an empty string; a value at or under the limit is returned unchanged.
            if (string.IsNullOrEmpty(value) || value.Length <= maxLength)
                return value ?? "";
            return value.Substring(0, maxLength)
                + Environment.NewLine + "[truncated]";
        }
    }
}
