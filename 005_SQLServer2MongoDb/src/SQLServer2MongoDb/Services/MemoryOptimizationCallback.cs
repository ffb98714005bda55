/*
 * Bundles four callbacks and two flags as public fields; nothing here invokes the callbacks, and
 * both flags start false.
 */
using System;

namespace SQLServer2MongoDb.Services
{
    public class MemoryOptimizationCallback
    {
        public Func<bool, bool, bool> beforeSync;
        public Action<int> afterSync;
        public Action<QueryServiceInfomation.RowInfo> syncItem;
        public Action<QueryServiceInfomation.RowInfo> releaseItem;
        public bool hasDataSync = false;
        public bool HasCallBeforeSync = false;
    }
}
