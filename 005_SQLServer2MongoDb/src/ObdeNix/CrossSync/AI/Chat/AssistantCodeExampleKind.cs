namespace ObdeNix.CrossSync.AI.Chat
{
    /// <summary>
    /// The example texts of AssistantCodeExampleCatalog; each name is also the section label
    /// written into the prompt.
    /// </summary>
    public enum AssistantCodeExampleKind
    {
        BeforeSync,
        PerItem,
        QueryControl,
        GcpDownload,
        GcpUpload,
        SyncFolder,
        BeforeExport,
        ConverterRuntime,
        CheckFunction,
        GlobalFunction,
        InjectedMongoDb,
        MongoDb,
        Variables,
        Log
    }
}
