using SQLServer2MongoDb.ViewModels;

namespace ObdeNix.CrossSync.AI.Apply.Adapters
{
    // Checks a Create Query draft's source and writes it into the new query's connection info.
    public interface ICreateQuerySourceAdapter
    {
        void Validate(CreateQueryDraft draft);
        void Write(QueryViewModel query, CreateQueryDraft draft);
    }

    // Checks a Create Query draft's destination and writes it into the new query's connection info.
    public interface ICreateQueryDestinationAdapter
    {
        void Validate(CreateQueryDraft draft);
        void Write(QueryViewModel query, CreateQueryDraft draft);
    }
}
