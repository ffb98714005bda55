using System;

namespace SQLServer2MongoDb.Base.Enum
{
    // The enums the code uses. Most are stored as int (or byte/short) in the settings and compared
    // through a cast, so each value below is the number the code compares with.

    /// <summary>
    /// Source and destination server type (SQLConnectionInfo/MongoDBConnectionInfo.ServerType):
    /// file sources are 2, 3 and 7; sub-queries read 0, 1 and 6 as SQL; 5 is MongoDB.
    /// </summary>
    public enum ServerTypeEnum
    {
        SQLServer = 0,
        Oracle = 1,
        Excel = 2,
        CSV = 3,
        API = 4,
        MongoDB = 5,
        MySQL = 6,
        JSON = 7
    }

    /// <summary>
    /// The destination field type of a mapped column; matched by name as well (MappingModelUI).
    /// </summary>
    public enum FieldDataType
    {
        Auto,
        String,
        Int32,
        Int64,
        Double,
        Decimal,
        Decimal128,
        Boolean,
        DateTime,
        Date,
        Guid,
        ObjectId,
        Binary,
        Object,
        Document,
        BsonValue,
        BsonJavaScript,
        BsonJavaScriptWithScope,
        BsonRegularExpression,
        Regex,
        BsonSymbol,
        Timestamp,
        MaxKey,
        MinKey,
        Null,
        Undefined,
        ObjectArray,
        Int32Array,
        Int64Array,
        StringArray,
        ObjectIdArray,
        DoubleArray,
        DateTimeArray,
        BooleanArray
    }

    /// <summary>
    /// Main queries (0) run on their schedule; Sub and Data queries are read by the converters of
    /// other queries.
    /// </summary>
    public enum QueryTypeEnum
    {
        Main = 0,
        Sub = 1,
        Data = 2
    }

    /// <summary>
    /// TriggerInfoModel.TriggerType; its int value is the combo box index (TriggerTypeSelectedIndex).
    /// </summary>
    public enum TriggerTypeEnum
    {
        API,
        CSharpScript,
        File,
        SendMail,
        DownloadGCP,
        UploadGCP,
        ZipAndUnzip
    }

    /// <summary>
    /// TriggerInfoModel.TriggerTime (a byte), in the numbers of TriggerTimeName and TriggerModel.
    /// </summary>
    public enum TriggerTimeEnum
    {
        None = 0,
        BeforeQueryStart = 1,
        AfterQueryFinished = 2,
        BeforeSyncing = 3,
        AfterSyncing = 4,
        EachItem = 5,
        GetSyncDataError = 6,
        AllError = 7,
        SyncFolder = 8,
        BeforeEachItem = 9,
        BeforeExport = 10
    }

    public enum SaveStatusEnum
    {
        None,
        Insert,
        Update,
        Error,
        InsertError,
        UpdateError
    }

    public enum LogTypeEnum
    {
        Normal,
        Info,
        Success,
        Warning,
        Error
    }

    public enum LogColorEnum
    {
        Empty,
        Black,
        Blue,
        Green,
        Red,
        DeepPink,
        DarkOrange
    }

    /// <summary>
    /// ConvertInfo.Type: a C# function or a sub-query lookup.
    /// </summary>
    public enum ConvertFieldValueTypeEnum
    {
        Function = 0,
        SubQuery = 1
    }

    /// <summary>
    /// ConvertInfo.ReferencesType of a sub-query converter; the default, OneToOne, needs no
    /// reference column.
    /// </summary>
    public enum ReferencesTypeEnum
    {
        OneToOne = 0,
        OneToMany = 1,
        ManyToOne = 2
    }

    public enum SQLOperatorEnum
    {
        AND,
        OR
    }

    public enum ConverterCheckChangeType
    {
        All,
        Insert,
        Update
    }

    public enum FrequencyTypeEnum
    {
        Dialy = 0,
        Weekly = 1,
        Monthly = 2
    }

    public enum OccursFrequencyTypeEnum
    {
        OccursOnceAt = 0,
        OccursEvery = 1
    }

    /// <summary>
    /// Bit flags of QueryScheduleModel.FrequencyWeeklyDays.
    /// </summary>
    [Flags]
    public enum FrequencyWeeklyEnum
    {
        Monday = 1,
        Tuesday = 2,
        Wednesday = 4,
        Thursday = 8,
        Friday = 16,
        Saturday = 32,
        Sunday = 64
    }

    /// <summary>
    /// Bit flags of QueryScheduleModel.FrequencyMonthlyDays.
    /// </summary>
    [Flags]
    public enum FrequencyMonthlyEnum
    {
        January = 1,
        February = 2,
        March = 4,
        April = 8,
        May = 16,
        June = 32,
        July = 64,
        August = 128,
        September = 256,
        October = 512,
        November = 1024,
        December = 2048
    }

    /// <summary>
    /// QueryModel.WriteLogIdx: 0 writes no log file (QueryViewModel.WriteLogToFile).
    /// </summary>
    public enum WriteLogTypeEnum
    {
        Disable = 0,
        AllLog = 1,
        ErrorLog = 2,
        InfoAndErrorLog = 3,
        SuccessAndErrorLog = 4,
        InfoAndSuccessAndErrorLog = 5
    }

    /// <summary>
    /// QueryModel.RunAfterQueryCase (QueryServiceInfomation.RunQueryAfter).
    /// </summary>
    public enum RunAfterQueryTypeEnum
    {
        AlwaysRunning = 0,
        GetSyncDataError = 1,
        SyncError = 2,
        AllError = 3
    }

    /// <summary>
    /// FileEncoding of a file source or destination (CSVHelper.GetEncodingCodePage).
    /// </summary>
    public enum FileEncodingTypeEnum
    {
        UTF8 = 0,
        UTF16 = 1,
        Unicode = 2,
        ShiftJIS = 3,
        UTF8WithoutBOM = 4
    }

    /// <summary>
    /// Delimiter of a CSV file (CSVHelper.GetDelimiter); 4 reads fixed-width columns by byte size.
    /// </summary>
    public enum DelimiterTypeEnum
    {
        Comma = 0,
        Tab = 1,
        Semicolon = 2,
        Pipe = 3,
        FloppyBitce2 = 4
    }

    public enum NewLineTypeEnum
    {
        CRLF = 0,
        LF = 1
    }

    /// <summary>
    /// MongoDBConnectionInfo.ExportLocation of a file destination.
    /// </summary>
    public enum ExportLocationTypeEnum
    {
        LocalComputer = 0,
        UploadToAPI = 1,
        SaveToFTP = 2
    }

    /// <summary>
    /// SQLConnectionInfo.SortFileBy of a folder source: 0 sorts by name.
    /// </summary>
    public enum ProcessLogTypeEnum
    {
        Name = 0,
        CreationTime = 1,
        ModifierTime = 2
    }

    /// <summary>
    /// TriggerAPIModel.Method (a byte).
    /// </summary>
    public enum HttpMethodEnum
    {
        GET = 0,
        POST = 1,
        PUT = 2,
        PATCH = 3,
        DELETE = 4
    }

    /// <summary>
    /// TriggerSendMailModel.Security (an int).
    /// </summary>
    public enum SendMailTriggerSecurityEnum
    {
        SSL = 0,
        TLS = 1
    }
}
