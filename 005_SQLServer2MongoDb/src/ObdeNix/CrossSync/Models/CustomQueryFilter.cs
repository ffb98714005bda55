/*
 * Bundles the options for running a custom query and exporting its results: query text, API URL,
 * files and folder, naming, limits and the stop flag.
 */
using System.Collections.Generic;

namespace ObdeNix.CrossSync.Models
{
    public class CustomQueryFilter
    {
        /// <summary>
        /// Gives SleepTime a default of 3000 until a caller sets it.
        /// </summary>
        private int sleepTime = 3000;

        public string CustomQuery { get; set; }
        public string CustomBody { get; set; }
        public string ApiUrl { get; set; }
        public string CallerId { get; set; }
        public string QueryName { get; set; }
        public string File { get; set; }
        public List<string> Files;
        public bool AddFileNameField;
        public string Dir { get; set; }

        public bool StopQuery { get; set; }
        public string Key { get; set; }
        public int SleepTime { get => sleepTime; set => sleepTime = value; }
        public string NameFormat { get; set; }
        public int LimitFile;
        public int SyncToFiles = 0;
        public bool BySheet { get; set; }
        public object ExportData { get; set; }
    }
}
