/*
 * Shows sample script text. Each radio handler overwrites exampleCodeTxt.Text with one fixed
 * verbatim snippet, so the radio checked last decides what is on screen. The constructor flag is
 * read twice: right after InitializeComponent to change which radios are visible, and again in
 * Window_Loaded to pick the radio checked on open. The snippets are only assigned as text and
 * never run here, which is why a single snippet can hold several return statements one after
 * another.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using ICSharpCode.AvalonEdit.CodeCompletion;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;
using ICSharpCode.AvalonEdit.Highlighting;
using ICSharpCode.AvalonEdit.Highlighting.Xshd;

namespace ObdeNix.CrossSync.Windows
{
    /// <summary>
    /// Interaction logic for ExampleCodeWindow.xaml
    /// </summary>
    public partial class ExampleCodeWindow : Window
    {
        /// <summary>
        /// Kept for Window_Loaded, which runs after the constructor has returned and has no other
        /// way to learn which mode the window was opened in.
        /// </summary>
        private bool _fromConvertFunction;
        public ExampleCodeWindow(bool fromConvertFunction = false)
        {
            _fromConvertFunction = fromConvertFunction;
            // Must come before the visibility changes below, because the named radios exist only
            // once InitializeComponent has built the markup.
            InitializeComponent();

            if (fromConvertFunction)
            {
                // Hidden, unlike Collapsed, keeps each radio's layout slot, so the radios that
                // stay shown keep their positions. Only these four are hidden; the Mongo, variable
                // and log radios are left as they are.
                BeforeSyncRadio.Visibility = Visibility.Hidden;
                BeforeExportRadio.Visibility = Visibility.Hidden;
                ResumeQueryRadio.Visibility = Visibility.Hidden;
                SyncFolderRadio.Visibility = Visibility.Hidden;
                // Made visible only in convert-function mode; the other mode does not touch it
                // here.
                ConvertFunctionRadio.Visibility = Visibility.Visible;
            }
        }

        private void ConvertFunctionRadioButton_Checked(object sender, RoutedEventArgs e)
        {
            // In a verbatim string a doubled quote yields one quote character and line breaks are
            // kept, so the snippet appears exactly as laid out. This one shows reading a value's
            // runtime type, mapping a BsonValue with BsonTypeMapper.MapToDotNetValue, and turning
            // a List of BsonValue into a List<object> item by item.
            exampleCodeTxt.Text =  @"

//Lấy kiểu dữ liệu của value
Type objectType = value.GetType();
throw new Exception(objectType.FullName);

//chuyển đổi BsonValue thành object

object genericValue = BsonTypeMapper.MapToDotNetValue(value); 

//Chuyển đổi List BsonValue qua List object
var ret = new List<object>();
	
if(value is List<MongoDB.Bson.BsonValue>)
{
	var items = value as List<MongoDB.Bson.BsonValue>;
	
	foreach(var item in items)
	{
		object genericValue = BsonTypeMapper.MapToDotNetValue(item); 
		ret.Add(genericValue);
	
	}
	
}

return ret;
";
        }

        private void BeforeSyncRadioButton_Checked(object sender, RoutedEventArgs e)
        {
            // Sample that edits each entry of data.items through IDictionary<string, object>,
            // removes the entry at index 0, appends a new ExpandoObject and returns the list.
            exampleCodeTxt.Text =  @"

//Chỉnh sửa dữ liệu của item
foreach(var item in data.items)
{
    var dict = item as IDictionary<string, object>;

    //EX: chỉnh sửa dữ liệu column Data
    dict[""Data""] = ""New Data"";
}

//xóa item
data.items.RemoveAt(0);

//thêm 1 item
var newItem = new ExpandoObject();
newItem.Data = ""Data"";
data.items.Add(newItem);

return data.items;
";
        }

        private void ResumeQueryRadioButton_Checked(object sender, RoutedEventArgs e)
        {
            // Several alternative blocks, each ending in its own return: ResumeQuery and RunQuery
            // with optional SleepTime, CustomQuery, ApiUrl or File; ExecuteTrigger with a
            // parameter dictionary; ordering data.files by updated and keeping names ending in
            // .zip; and building a list of file paths. A reader copies one block.
            exampleCodeTxt.Text =  @"

/* RESUME QUERY */

//chạy lại query sau 3s
return new ResumeQuery();

//chạy lại query sau 10s
return new ResumeQuery() { SleepTime = 10000 };


//chạy lại query với custom query filter
return new ResumeQuery() { CustomQuery = ""WHERE Id = 1"" };

//chạy lại query với api url(Dùng cho Src server là API)
return new ResumeQuery() { ApiUrl = ""http://api.com/abc"" };

//chạy lại query để đọc 1 file bất kỳ(Dùng cho Src server là Excel hoặc CSV)
return new ResumeQuery() { File = ""[Path To File]"" };




/* RUN QUERY */

//chạy 1 query khác sau 3s
return new RunQuery(){ QueryName = ""[Name Of Query]"" }

//chạy 1 query khác sau 10s
return new RunQuery(){ QueryName = ""[Name Of Query]"", SleepTime = 10000 }

//chạy 1 query với custom query filter
return new RunQuery() { QueryName = ""[Name Of Query]"", CustomQuery = ""WHERE Id = 1"" };

//chạy 1 query với api url(Dùng cho Src server là API)
return new RunQuery() { QueryName = ""[Name Of Query]"", ApiUrl = ""http://api.com/abc"" };

//chạy 1 query RunQuery đọc 1 file bất kỳ(Dùng cho Src server là Excel hoặc CSV)
return new RunQuery() { QueryName = ""[Name Of Query]"", File = ""[Path To File]"" };

/* EXECUTE TRIGGER */

var parameters = new Dictionary<string, string>();
parameters.Add(""id"", ""234"");
return new ExecuteTrigger()
{
 	Name = ""api"",
 	Parameters = parameters
};

/* ORDER FILE BEFORE DOWNLOAD GCP */

var files = data.files as List<dynamic>;
files = files.OrderByDescending(x => (DateTime?)x.updated).Where(x => x.name.ToString().EndsWith("".zip"")).ToList();
//hoặc
files = files.OrderBy(x => (DateTime?)x.updated).Where(x => x.name.ToString().EndsWith("".zip"")).ToList();

return files[0].name;


/* BEFORE UPLOAD GCP */

var listFileZip = new List<string>();
listFileZip.Add(""D:/abc.csv"");
listFileZip.Add(""D:/def.csv"");
listFileZip.Add(data.uploadFile.ToString());

return listFileZip;


";
        }

        private void SyncFolderRadioButton_Checked(object sender, RoutedEventArgs e)
        {
            // GroupFiles over data.files, with LimitFile to cap how many files form one group and
            // AddFileNameField to add the file name as a field.
            exampleCodeTxt.Text =  @"

//group tất cả file
return new GroupFiles(data.files); 

//group 1000 file 1 lần
return new GroupFiles(data.files) { LimitFile = 1000  }; 

//group 1000 file 1 lần và add tên file vào field
return new GroupFiles(data.files) { LimitFile = 1000, AddFileNameField = true  }; 


";
        }

        private void BeforeExportRadioButton_Checked(object sender, RoutedEventArgs e)
        {
            // Covers GroupExportData by a field name, a file name pattern containing {key}, and
            // BySheet. The manual grouping block builds a Dictionary<string, List<dynamic>> in
            // which "free" and "adviser" share one key while every other position gets its own.
            // For example, items with free, adviser and manager give the two keys free_adviser and
            // manager. The last blocks return a string or an ExpandoObject as a custom export.
            exampleCodeTxt.Text =
@"

//group dữ liệu theo field Position
return new GroupExportData(""Position""); 

//group dữ liệu theo field Position và custom tên file
return new GroupExportData(""Position"", ""Staff_{key}""); 

//group dữ liệu theo field Position và export vào chung 1 file với mỗi Position là 1 sheet
return new GroupExportData(""Position"") { BySheet = true  }; 

//nếu group theo điều kiện phức tạp(so sánh nhiều field)
var dict = new Dictionary<string, List<dynamic>>();

foreach(var item in data.items)
{
	var d = item as IDictionary<string, object>;     
	string positionKey = d[""T221_F005_STAFF_POSITION_KEY""].ToString();
	if(positionKey == ""free"" || positionKey == ""adviser"")
	{
	     if(!dict.ContainsKey(""free_adviser""))
	     {
	     	dict.Add(""free_adviser"",new List<dynamic>());
	     }
	     
	     dict[""free_adviser""].Add(item);
	}
	else
	{
		if(!dict.ContainsKey(positionKey))
	     {
	     	dict.Add(positionKey,new List<dynamic>());
	     }
	     
	     dict[positionKey].Add(item);
	}
}

return dict;

//custom export format(chi dùng cho server type là json)

return ""{statusCode: 200, data: [data]}"";

//custom export data(chi dùng cho server type là json)

var expo = new ExpandoObject();
var dict = expo as IDictionary<string, object>;

dict.Add(""statusCode"", 200);
dict.Add(""data"", data.items);

return expo;

";
        }


        private void ConnectMongoRadioButton_Checked(object sender, RoutedEventArgs e)
        {
            // Driver usage: connect and get a collection; insert an ExpandoObject converted to
            // BsonDocument; upsert with UpdateOptions.IsUpsert, combining one Update.Set per
            // document element; delete by filter; and aggregate with a $match stage followed by
            // $limit 1.
            exampleCodeTxt.Text =
@"

/* CONNECT MONGO */

MongoClient client = new MongoClient(""[Connection String]"");
IMongoDatabase database = client.GetDatabase(""[Db Name]"");
var collection = database.GetCollection<BsonDocument>(""[Collection Name]"");




/* INSERT */

//tạo dữ liệu
dynamic data =  new ExpandoObject();
data.CODE = ""123"";
data.NAME = ""abc"";

//chuyển đổi qua BsonDocument
var doc = new BsonDocument((IDictionary<string, object>)data);
//insert
collection.InsertOne(doc);

/* UPDATE */

//tạo dữ liệu
dynamic data =  new ExpandoObject();
data.CODE = ""123"";
data.NAME = ""abc"";

//chuyển đổi qua BsonDocument
var doc = new BsonDocument((IDictionary<string, object>)data);

//tạo lệnh filter
var builder = Builders<BsonDocument>.Filter;
var filter = builder.Eq(""CODE"",data.CODE);

//options
var options = new UpdateOptions { IsUpsert = true };

//chuyển đổi qua Builder
var updateDocData = Builders<BsonDocument>.Update.Combine(
	doc.Elements.Select(e => Builders<BsonDocument>.Update.Set(e.Name, e.Value))
);
var upResult = collection.UpdateOne(filter,updateDocData,options);

/* DELETE */

var delete_filter = Builders<BsonDocument>.Filter.Eq(""CODE"", ""123"");
collection.DeleteMany(delete_filter);


/* FIND */ 

var pipeline = new BsonDocument[]
    {
        new BsonDocument
        {
            { ""$match"", new BsonDocument
                {
                    {""LOC_CD"", code },
                    {""使用フラグ"", ""〇"" },
                    {""拠点種別"",""4""}
                }
            }
        },
        new BsonDocument
        {
            { ""$limit"", 1 }
        }
    };

var items = collection.Aggregate<BsonDocument>(pipeline).ToList();
if(items.Count > 0)
{
    foreach(var item in items)
    {
        if(item.Contains(""BRC_CD""))
        {
            string BRC_CD = item[""BRC_CD""].ToString();
        }
    }
}

";
        }

        private void VariableRadioButton_Checked(object sender, RoutedEventArgs e)
        {
            // Set and Get usage for GlobalVars and QueryVars, including the generic type argument
            // and the optional default value returned when the name has not been set.
            exampleCodeTxt.Text =
@"

/* GLOBAL VAR: Tạo biến dùng ở mọi query */

//Set dữ liệu cho Global Var, [data] là kiểu object truyền gì cũng được, [name] là kiểu string là tên của biến
GlobalVars.Set(""[name]"", [data]);
//Ex: tạo 1 global var file có dữ liệu là abc
GlobalVars.Set(""file"", ""abc"");

//Get dữ liệu từ Global Var, [name] là tên của biến muốn lấy, [defaultValue] là dữ liệu trả về nếu biến chưa được set(mặc định là null), DataType là kiểu dữ liệu của biến
string data = GlobalVars.Get<DataType>(""[name]"", [defaultValue]);
//Ex:
string file = GlobalVars.Get<string>(""file""); //trả về abc




/* QUERY VAR: Tạo biến dùng trong query đó */

//Set dữ liệu cho Query Var, [data] là kiểu object truyền gì cũng được, [name] là kiểu string là tên của biến
QueryVars.Set(""[name]"", [data]);
//Ex: tạo 1 global var file có dữ liệu là abc
QueryVars.Set(""file"", ""abc"");

//Get dữ liệu từ Global Var, [name] là tên của biến muốn lấy, [defaultValue] là dữ liệu trả về nếu biến chưa được set(mặc định là null), DataType là kiểu dữ liệu của biến
string data = QueryVars.Get<DataType>(""[name]"", [defaultValue]);
//Ex:
string file = QueryVars.Get<string>(""file""); //trả về abc


";
        }


        private void LogRadio_Checked(object sender, RoutedEventArgs e)
        {
            // LogInfo with plain text and with data serialized by JsonConvert.SerializeObject,
            // followed by a return of an ordinary value.
            exampleCodeTxt.Text =
@"
//Print Text Log
LogInfo(""Log Content 1"");
int a = 10;
//Print Json Log
LogInfo(JsonConvert.SerializeObject(data));
return a;
";
        }

        /// <summary>
        /// Checking a radio raises its Checked event. With the handlers above attached to it, this
        /// fills exampleCodeTxt, so the window opens with a sample already shown.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (_fromConvertFunction)
            {
                // In convert-function mode the variable sample is preselected instead of
                // BeforeSyncRadio, which the constructor hid.
                VariableRadio.IsChecked = true;
            }
            else
            {
                BeforeSyncRadio.IsChecked = true;
            }
        }
    }
}
