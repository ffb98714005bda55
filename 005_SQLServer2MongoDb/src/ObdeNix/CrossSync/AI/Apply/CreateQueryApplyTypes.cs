/*
 * Declares a three-way apply decision and two gateways. One gateway creates a query from a draft
 * and runs it by a string id; the other saves an edited query and runs it by Guid.
 */
using SQLServer2MongoDb.ViewModels;

namespace ObdeNix.CrossSync.AI.Apply
{
    public enum CreateQueryApplyDecision
    {
        Confirm,
        Cancel,
        TextOnly
    }

    // Persists, runs and tests a Create Query draft.
    public interface ICreateQueryMutationGateway
    {
        string CreateMainQuery(CreateQueryDraft draft);
        void RunQuery(string queryId);
        void TestQuery(CreateQueryDraft draft);
    }

    public interface IModifyQueryMutationGateway
    {
        void Persist(QueryViewModel original, QueryViewModel updated, bool scheduleChanged);
        void RunQuery(System.Guid queryId);
        void TestQuery(QueryViewModel query);
    }
}
