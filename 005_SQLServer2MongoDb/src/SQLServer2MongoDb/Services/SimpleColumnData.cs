/*
 * Holds one column's SQL name and value beside its MongoDB field name and value, plus an error
 * flag; the constructor copies its arguments to those fields in order.
 */
namespace SQLServer2MongoDb.Services
{
    public class SimpleColumnData
    {
        public string SQLColumnName;
        public string MongoFieldName;
        public object SQLValue;
        public object MongoValue;
        public bool IsError;

        public SimpleColumnData(string sn, string mn, object s, object m, bool isError)
        {
            SQLColumnName = sn;
            MongoFieldName = mn;
            SQLValue = s;
            MongoValue = m;
            IsError = isError;
        }
    }
}
