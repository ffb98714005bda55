/*
 * Orders enabled, non-null profiles into the list to try. For a chat task only Chat profiles are
 * kept; for a code task Code profiles come first, then Chat ones. Within each group defaults come
 * first, and input order is otherwise kept because OrderByDescending is stable.
 */
using ObdeNix.CrossSync.AI.Models;
using System.Collections.Generic;
using System.Linq;

namespace ObdeNix.CrossSync.AI.Providers
{
    public static class AiProviderCandidateSelector
    {
        public static List<AiProviderProfileModel> Select(IEnumerable<AiProviderProfileModel> profiles, bool codeTask)
        {
            var enabled = (profiles ?? Enumerable.Empty<AiProviderProfileModel>()).Where(x => x != null && x.Enabled);
            if (!codeTask) return enabled.Where(x => x.Type == "Chat").OrderByDescending(x => x.IsDefault).ToList();
            var codeModels = enabled.Where(x => x.Type == "Code").OrderByDescending(x => x.IsDefault).ToList();
            codeModels.AddRange(enabled.Where(x => x.Type == "Chat").OrderByDescending(x => x.IsDefault));
            return codeModels;
        }
    }
}
