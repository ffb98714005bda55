using Newtonsoft.Json;

namespace SQLServer2MongoDb.Models
{
    /// <summary>
    /// A C# function written by the user: the generated header and the body typed under it (the
    /// check-insert / check-update / has-update functions).
    /// </summary>
    public class SimpleConvertInfo
    {
        public string Header { get; set; }
        public string Content { get; set; }

        /// <summary>
        /// The function has a body to run.
        /// </summary>
        [JsonIgnore]
        public bool IsValid { get { return !string.IsNullOrWhiteSpace(Content); } }

        public SimpleConvertInfo()
        {
        }

        public SimpleConvertInfo(SimpleConvertInfo src)
        {
            Header = src.Header;
            Content = src.Content;
        }
    }
}
