/*
 * Holds a named configuration's query list and global function list, both created empty by the
 * constructor so neither starts null.
 */
using System.Collections.Generic;
using SQLServer2MongoDb.Models;
using SQLServer2MongoDb.ViewModels;

namespace SQLServer2MongoDb.Settings;

public class QuerySettingInfo
{
    public string? ConfigName { get; set; } = string.Empty;
    public List<QueryViewModel> QueryList { get; set; }
    public List<GlobalFunctionModel> GlobalFunctions { get; set; }

    public QuerySettingInfo()
    {
        QueryList = [];
        GlobalFunctions = [];
    }
}
