/*
 * Carries the URL, token, export path and response values for a trigger call.
 */
namespace ObdeNix.CrossSync.Models
{
    using System.Collections.Generic;
    public class ExecTriggerData
    {
        public string Url { get; set; }
        public string Token { get; set; }
        public string ExportFilePath { get; set; }
        public Dictionary<string, object> ResponseDatas { get; set; }

        public ExecTriggerData()
        {
        }

        public ExecTriggerData(CustomQueryFilter customQueryFilter)
        {
            // Only this constructor creates ResponseDatas, seeding it with the filter's CallerId
            // under "callerID".
            ResponseDatas = new Dictionary<string, object>();
            ResponseDatas.Add("callerID", customQueryFilter.CallerId);
        }
    }
}
