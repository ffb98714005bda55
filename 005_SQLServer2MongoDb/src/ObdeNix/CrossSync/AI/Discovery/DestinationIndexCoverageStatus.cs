/*
 * Four states for destination index coverage, including not applicable and unknown.
 */
namespace ObdeNix.CrossSync.AI.Discovery
{
    public enum DestinationIndexCoverageStatus
    {
        NotApplicable,
        Present,
        Missing,
        Unknown
    }
}
