/*
 * Saves an edited query over its stored version and announces the update. The two views must both
 * exist and share a query Id before anything is saved. After a successful save, a change of order
 * column (compared case-insensitively, with null treated as "") resets LastOrderValue to the start
 * value from InsertAndUpdateInfo and saves the query's detail. OnQueryUpdated is raised only after
 * saving succeeds.
 */
using SQLServer2MongoDb.Settings;
using SQLServer2MongoDb.ViewModels;
using System;

namespace ObdeNix.CrossSync.AI.Apply
{
    public sealed class CrossSyncModifyQueryMutationGateway : IModifyQueryMutationGateway
    {
        public void Persist(QueryViewModel original, QueryViewModel updated, bool scheduleChanged)
        {
            if (original == null || updated == null || original.Query == null || updated.Query == null || original.Query.Id != updated.Query.Id)
                throw new InvalidOperationException("The Query update target is invalid.");

            // A false result from SaveSetting becomes an exception, so the order value and the
            // notification are never reached for an unsaved query.
            if (!AppSetting.Instance.SaveSetting(updated))
                throw new InvalidOperationException("The Query configuration could not be persisted.");

            var originalOrder = original.InsertAndUpdateInfo.OrderColumnSelected == null ? "" : original.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName;
            var newOrder = updated.InsertAndUpdateInfo.OrderColumnSelected == null ? "" : updated.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName;
            // Example: moving from no order column ("") to "UpdatedAt" counts as a change, while
            // "updatedat" to "UpdatedAt" does not.
            if (!string.Equals(originalOrder, newOrder, StringComparison.OrdinalIgnoreCase))
            {
                updated.LastOrderValue = updated.InsertAndUpdateInfo.GetStartOrderValue();
                AppSetting.Instance.SaveDetailQuery(updated.Query.Id);
            }
            QueryViewModel.OnQueryUpdated(updated);
        }

        public void RunQuery(Guid queryId)
        {
            throw new NotSupportedException("AI Modify Query Apply does not run Queries.");
        }

        public void TestQuery(QueryViewModel query)
        {
            throw new NotSupportedException("AI Modify Query Apply does not test Queries.");
        }
    }
}
