/*
 * Adds nothing to BindableBase; DataIntegrityModel and ExecuteScriptModel derive from it.
 */
using SQLServer2MongoDb.Base;

namespace SQLServer2MongoDb.Models
{
    public class BaseModel : BindableBase
    {
    }
}
