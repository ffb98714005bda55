/*
 * Data carriers for assistant routing, log evidence and proposed changes. The constructors make
 * every list and dictionary non-null and give the string labels defaults. Members without a
 * default start as null, false or zero.
 */
using System.Collections.Generic;

namespace ObdeNix.CrossSync.AI.Contracts
{
    public class AssistantExecutionPlan
    {
        /// <summary>
        /// A new plan starts read-only with an empty source list, while Status, Route and
        /// ClarificationQuestion start null.
        /// </summary>
        public AssistantExecutionPlan()
        {
            RequiredSources = new List<string>();
            Permission = "ReadOnly";
        }

        public string Status { get; set; }
        public string Route { get; set; }
        public List<string> RequiredSources { get; set; }
        public string Permission { get; set; }
        public string ClarificationQuestion { get; set; }
    }

    public class AssistantQuestionRoute
    {
        /// <summary>
        /// Labels default to fallback values such as "Other" and "Application", and the collections
        /// start empty. The flags start false and Confidence at 0, and the implementation and
        /// diagnosis strings are null until set.
        /// </summary>
        public AssistantQuestionRoute()
        {
            Intent = "Other";
            Module = "Application";
            Operation = "Other";
            AnswerMode = "Adaptive";
            Language = "unknown";
            ImplementationDecision = "None";
            RequiredSources = new List<string>();
            MissingInformation = new List<string>();
            CodeCapabilities = new List<string>();
            CollectedInformation = new Dictionary<string, string>();
        }

        public string Intent { get; set; }
        public string Module { get; set; }
        public string Operation { get; set; }
        public string AnswerMode { get; set; }
        public string Language { get; set; }
        public string ExplicitQueryName { get; set; }
        public bool IsDiagnostic { get; set; }
        public bool ContainsLog { get; set; }
        public bool RequiresQueryContext { get; set; }
        public bool RequiresSourceDiscovery { get; set; }
        public bool ContinuesActiveWorkflow { get; set; }
        public string RequestedImplementation { get; set; }
        public string RecommendedImplementation { get; set; }
        public string ImplementationDecision { get; set; }
        public string RecommendationReason { get; set; }
        public string DiagnosisRemedy { get; set; }
        public string DiagnosisRemedyTriggerTime { get; set; }
        public double Confidence { get; set; }
        public List<string> RequiredSources { get; set; }
        public List<string> MissingInformation { get; set; }
        public List<string> CodeCapabilities { get; set; }
        public Dictionary<string, string> CollectedInformation { get; set; }
    }

    /// <summary>
    /// There is no constructor, so the strings start null, IsComplete false and the counts zero.
    /// </summary>
    public class LogEvidenceBundle
    {
        public System.Guid QueryId { get; set; }
        public string AccessState { get; set; }
        public string RedactedContent { get; set; }
        public bool IsComplete { get; set; }
        public int OriginalCharacterCount { get; set; }
    }

    public class AssistantChangeSet
    {
        /// <summary>
        /// Confirmation is on by default; a caller must set it to false explicitly to apply a
        /// change set without a prompt.
        /// </summary>
        public AssistantChangeSet()
        {
            RequiresConfirmation = true;
        }

        public string TargetKind { get; set; }
        public string TargetId { get; set; }
        public string TargetFingerprint { get; set; }
        public string Preview { get; set; }
        public bool RequiresConfirmation { get; set; }
    }
}
