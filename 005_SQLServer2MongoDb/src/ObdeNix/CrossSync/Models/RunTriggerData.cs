/*
 * Names a trigger and maps its parameters to string values.
 */
using System.Collections.Generic;

namespace ObdeNix.CrossSync.Models
{
    public class RunTriggerData
    {
        public string Name { get; set; }
        public Dictionary<string, string> Parameters { get; set; }
    }
}
