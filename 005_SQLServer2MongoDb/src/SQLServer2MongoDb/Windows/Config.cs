/*
 * Holds one saved configuration. num_config gives its query count until is_get_full_config is set
 * and QuerySetting holds the loaded queries. type defaults to 1.
 */
namespace SQLServer2MongoDb.Windows
{
    public class Config
    {
        public string id { get; set; }
        public string name { get; set; }
        public string config { get; set; }
        public string created_at { get; set; }
        public int num_config { get; set; }
        public bool is_get_full_config { get; set; }
        public Settings.QuerySettingInfo QuerySetting { get; set; }
        public int NumOfQuery { get; set; }
        public int type { get; set; } = 1;
    }
}
