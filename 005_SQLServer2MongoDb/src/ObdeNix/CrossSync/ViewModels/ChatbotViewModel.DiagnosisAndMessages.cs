/*
 * Helpers of the chatbot view model that bound and redact text before it goes to a provider,
 * remember a diagnosis so a follow-up can act on it, and reset or append chat messages.
 * RememberDiagnosis stores the current query, target, and redacted question and answer in the
 * _activeDiagnosis fields. BuildActiveDiagnosisContext and BuildTriggerRequestedChange later read
 * those fields back into prompt text. ApplyDiagnosisRemedyChoice rewrites the route and question
 * when the user picks the proposed new-trigger remedy. ClearActiveDiagnosis and NewChat reset that
 * state, while Close only cancels the running operation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Threading;
using ObdeNix.CrossSync.AI;
using ObdeNix.CrossSync.AI.Apply;
using ObdeNix.CrossSync.AI.Chat;
using ObdeNix.CrossSync.AI.Context;
using ObdeNix.CrossSync.AI.Contracts;
using ObdeNix.CrossSync.AI.Discovery;
using ObdeNix.CrossSync.AI.Models;
using ObdeNix.CrossSync.AI.Rag;
using ObdeNix.CrossSync.AI.Security;
using static ObdeNix.CrossSync.Models.TriggerModel;
using SQLServer2MongoDb.Windows;
using SQLServer2MongoDb.Models;
using SQLServer2MongoDb.ViewModels;

namespace ObdeNix.CrossSync.ViewModels
{
    public partial class ChatbotViewModel : BaseViewModel
    {
        /// <summary>
        /// The non-blank connection values found in the text are handed to the redactor together
        /// with the detected file path.
        /// </summary>
        private static IList<string> GetDetectedConnectionValues(string text)
        {
            var values = new List<string>();
            foreach (var detected in ConnectionDetectionService.Find(text))
                if (!string.IsNullOrWhiteSpace(detected.Value))
                    values.Add(detected.Value);
            return values;
        }
        /// <summary>
        /// The text is bounded with LimitTail before redacting, but file paths and connection
        /// values are searched in the untrimmed text.
        /// </summary>
        private static string RedactForProvider(string text, int limit)
        {
            if (string.IsNullOrEmpty(text))
                return text;
            return AiRedactor.Redact(
                LimitTail(text, limit),
                LocalSchemaDiscoveryService.FindFilePath(text),
                GetDetectedConnectionValues(text));
        }
        /// <summary>
        /// The header is written once, before the first message. Each message is cut to 300
        /// characters, and the loop stops once the summary reaches 2200, so the last line can
        /// overshoot. With sanitized assistant messages of 300 or more characters, each line is 313
        /// characters including the newline; after the 42-character header, the loop stops after
        /// the seventh message (42 + 7 × 313 = 2233).
        /// </summary>
        private static string BuildConversationSummary(IEnumerable<ChatMessageModel> messages)
        {
            var summary = new StringBuilder();
            foreach (var message in messages)
            {
                if (summary.Length == 0)
                    summary.AppendLine("BOUNDED SUMMARY OF EARLIER CONVERSATION:");
                var redactedPreview = SanitizeConversationMessage(message.Content);
                if (redactedPreview.Length > 300)
                    redactedPreview = redactedPreview.Substring(0, 300);
                summary.AppendLine(message.Role + ": " + redactedPreview);
                if (summary.Length >= 2200)
                    break;
            }
            return summary.ToString();
        }
        private static string BuildMutationContinuationContext(
            IEnumerable<ChatMessageModel> messages)
        {
            // Keeps the last six non-empty messages, each capped at 3000 characters, and stops
            // once the text reaches 6000. For example, with ten messages, Skip(4) leaves the final
            // six.
            var source = (messages ?? Enumerable.Empty<ChatMessageModel>())
                .Where(x => x != null && !string.IsNullOrWhiteSpace(x.Content))
                .ToList();
            source = source.Skip(Math.Max(0, source.Count - 6)).ToList();
            var context = new StringBuilder();
            foreach (var message in source)
            {
                var content = SanitizeConversationMessage(message.Content);
                if (content.Length > 3000)
                    content = content.Substring(0, 3000);
                context.AppendLine(message.Role + ": " + content);
                if (context.Length >= 6000)
                    break;
            }
            return context.ToString();
        }

        private static readonly TimeSpan ModelFallbackTimeBudget =
            TimeSpan.FromMinutes(5);

        private void ApplyDiagnosisRemedyChoice(
            AssistantQuestionRoute route,
            ref string mutationQuestion)
        {
            // Applies only when the route continues the active workflow and its diagnosis remedy
            // is CreateTrigger, compared case-insensitively.
            if (route == null || !IsCreateTriggerRemedy(route))
                return;
            var proposedTime = (route.DiagnosisRemedyTriggerTime ?? "").Trim();
            // The answer is bounded to 1600 characters with LimitTail and reused for both the
            // requirements entry and the rewritten question.
            var diagnosisAnswer = LimitTail(_activeDiagnosisAnswer, 1600);

            // The route becomes a trigger-create request whatever the router classified, and the
            // rewritten question says not to modify the diagnosed trigger.
            route.Intent = "ModifyQuery";
            route.Module = "Trigger";
            route.Operation = "Create";
            route.ContinuesActiveWorkflow = true;
            if (route.CollectedInformation == null)
                route.CollectedInformation =
                    new Dictionary<string, string>();
            route.CollectedInformation["TriggerType"] = "CSharpScript";
            if (proposedTime.Length > 0)
                route.CollectedInformation["TriggerTime"] =
                    proposedTime;
            if (!string.IsNullOrWhiteSpace(diagnosisAnswer))
                route.CollectedInformation["TriggerRequirements"] =
                    "Implement the remedy this diagnosis proposed. "
                    + "Diagnosis finding: " + diagnosisAnswer;
            // All three items are dropped from MissingInformation, even when the proposed time or
            // the diagnosis text was empty and was not filled above.
            route.MissingInformation.RemoveAll(x =>
                x == "TriggerType" || x == "TriggerTime"
                || x == "TriggerRequirements");

            // Only the target is cleared; the rest of the remembered diagnosis stays for later
            // prompts.
            _activeDiagnosisTarget = null;
            // The user's text is wrapped, not replaced, and comes back through the ref parameter.
            // For example, a proposed time of Nightly makes it read add a new Nightly Trigger.
            mutationQuestion =
                "The user chose the remedy this diagnosis proposed: add a "
                + "new " + (proposedTime.Length > 0 ? proposedTime + " " : "")
                + "Trigger. Implement that new Trigger. Do not modify the "
                + "Trigger that was diagnosed." + Environment.NewLine
                + "Diagnosis finding: " + diagnosisAnswer + Environment.NewLine
                + "User request: " + mutationQuestion;
        }

        private static bool IsCreateTriggerRemedy(AssistantQuestionRoute route)
        {
            return route.ContinuesActiveWorkflow
                && string.Equals(route.DiagnosisRemedy, "CreateTrigger",
                    StringComparison.OrdinalIgnoreCase);
        }

        private List<MappingColumnInfo>
            ResolvePendingConverterChoice(string reply)
        {
            // Returns a one-item list when exactly one candidate is named, or null when there are
            // no candidates, no match, or more than one match.
            if (_pendingConverterCandidates == null
                || _pendingConverterCandidates.Count == 0)
                return null;
            var matches = new List<MappingColumnInfo>();
            foreach (var candidate in _pendingConverterCandidates)
                if (NamesConverter(candidate, reply))
                    matches.Add(candidate);
            return matches.Count == 1 ? matches : null;
        }
        private static bool NamesConverter(
            MappingColumnInfo candidate,
            string reply)
        {
            if (candidate == null || string.IsNullOrWhiteSpace(reply))
                return false;
            // Matches either the selected field text or the SQL column name as a case-insensitive
            // substring, so a reply naming OrderId also matches a candidate called Id.
            return ContainsName(reply, candidate.SelectedFieldItemText)
                || ContainsName(reply, candidate.SQLColumnName);
        }
        private static bool ContainsName(string reply, string name)
        {
            return !string.IsNullOrWhiteSpace(name)
                && reply.IndexOf(
                    name,
                    StringComparison.OrdinalIgnoreCase) >= 0;
        }
        private void ClearPendingConverterChoice()
        {
            _pendingConverterCandidates = null;
            _pendingConverterQuestion = null;
        }

        private bool IsActiveDiagnosisContinuation(AssistantQuestionRoute route)
        {
            // A follow-up continues a diagnosis only when the router says so and a diagnosed query
            // with a non-null Query is still remembered.
            return route != null && route.ContinuesActiveWorkflow
                && _activeDiagnosisRoute != null
                && _activeDiagnosisQuery != null
                && _activeDiagnosisQuery.Query != null;
        }

        private void RememberDiagnosis(string question, AssistantQuestionRoute route, string answer)
        {
            // Only diagnostic routes (the IsDiagnostic flag, or a Diagnose intent compared
            // case-sensitively) that have a current query and a non-blank answer are remembered;
            // otherwise the previous diagnosis stays in place.
            if (route == null || (!route.IsDiagnostic
                && !string.Equals(route.Intent, "Diagnose"))
                || _context == null || _context.Query == null
                || _context.Query.Query == null
                || string.IsNullOrWhiteSpace(answer))
                return;
            _activeDiagnosisRoute = route;
            // With a target, the module is narrowed to Trigger if exactly one diagnostic candidate
            // has the target's name, else to Converter if exactly one converter candidate is
            // found; otherwise the router's module stays. The route object itself is stored, so
            // the caller's route sees this change.
            if (!string.IsNullOrWhiteSpace(_context.Target))
            {
                var triggers = CreateTriggerCodeGenerationService
                    .FindDiagnosticCandidates(
                        _context.Query,
                        _context,
                        _context.Target);
                if (triggers.Count == 1
                    && string.Equals(
                        triggers[0].TriggerName,
                        _context.Target,
                        StringComparison.OrdinalIgnoreCase))
                    _activeDiagnosisRoute.Module = "Trigger";
                else if (ModifyQueryDraftService.FindConverterCandidates(
                        _context.Query,
                        _context,
                        _context.Target,
                        false).Count == 1)
                    _activeDiagnosisRoute.Module = "Converter";
            }
            _activeDiagnosisQuery = _context.Query;
            // The question and answer are stored already bounded and redacted, so later prompts
            // reuse them without the raw text.
            _activeDiagnosisQuestion = RedactForProvider(question, 3000);
            _activeDiagnosisAnswer = RedactForProvider(answer, 4000);
            _activeDiagnosisTarget = _context.Target;
            _activeDiagnosisContext = _context;
        }

        private string BuildActiveDiagnosisContext(string latestQuestion)
        {
            // Returns null rather than empty when nothing is remembered;
            // BuildTriggerRequestedChange relies on that to fall back to its own text.
            if (_activeDiagnosisRoute == null || _activeDiagnosisQuery == null
                || _activeDiagnosisQuery.Query == null)
                return null;
            var text = new StringBuilder();
            text.AppendLine("Owner Query: " + _activeDiagnosisQuery.Query.Name
                + " (" + _activeDiagnosisQuery.Query.Id + ")");
            text.AppendLine("Diagnosed module: " + _activeDiagnosisRoute.Module);
            if (!string.IsNullOrWhiteSpace(_activeDiagnosisTarget))
                text.AppendLine("Diagnosed target: " + _activeDiagnosisTarget);
            text.AppendLine("Original question/error:");
            text.AppendLine(LimitTail(_activeDiagnosisQuestion, 3000));
            text.AppendLine("Previous diagnostic finding:");
            text.AppendLine(LimitTail(_activeDiagnosisAnswer, 4000));
            text.AppendLine("Latest requested action:");
            text.AppendLine(RedactForProvider(latestQuestion, 1000));
            return text.ToString();
        }

        private string BuildTriggerRequestedChange(string latestQuestion,
            AssistantQuestionRoute route)
        {
            var diagnosisContext = BuildActiveDiagnosisContext(latestQuestion);
            if (!string.IsNullOrWhiteSpace(diagnosisContext))
                return diagnosisContext;
            var text = new StringBuilder();
            text.AppendLine("Latest requested action:");
            text.AppendLine(RedactForProvider(latestQuestion, 1000));
            if (route != null && route.ContinuesActiveWorkflow)
            {
                // Leaves out the newest message and takes the latest non-empty assistant message
                // before it.
                var previousAssistant = Messages.Take(Math.Max(0,
                        Messages.Count - 1))
                    .LastOrDefault(x => x != null
                        && x.Role == "assistant"
                        && !string.IsNullOrWhiteSpace(x.Content));
                if (previousAssistant != null)
                {
                    text.AppendLine("Previous assistant analysis to implement safely under the active editor contract:");
                    // Redact is called here without a file path or connection values, unlike in
                    // RedactForProvider.
                    text.AppendLine(AiRedactor.Redact(
                        LimitTail(previousAssistant.Content, 3000)));
                }
            }
            return text.ToString();
        }

        private static string GetMappingIdentity(MappingColumnInfo mapping)
        {
            if (mapping == null)
                return "Unknown";
            return mapping.IsCustomColumn ? mapping.SelectedFieldItemText
                : mapping.SQLColumnName;
        }

        private void ClearActiveDiagnosis()
        {
            _activeDiagnosisRoute = null;
            _activeDiagnosisQuery = null;
            _activeDiagnosisQuestion = null;
            _activeDiagnosisAnswer = null;
            _activeDiagnosisTarget = null;
            _activeDiagnosisContext = null;
        }

        private void HandleStop()
        {
            // Only signals cancellation; it does not wait for the running work to end.
            if (_cancellation != null)
                _cancellation.Cancel();
        }
        public void Close()
        {
            // Called by ChatbotWindowManager when the window closes; messages and other state are
            // left as they are.
            HandleStop();
        }
        private void NewChat()
        {
            // Cancels first, then resets every per-conversation field, including cloud consent in
            // both directions and the notification language back to en. It then posts the greeting
            // and, if knowledge is missing, a warning.
            HandleStop();
            Messages.Clear();
            NeedsLogChoice = false;
            LogAccessState = "Not requested";
            _pendingQuestion = null;
            _pendingRoute = null;
            _pendingDiscoveryEvidence = null;
            _lastDiscoveredPath = null;
            _lastDiscoveryEvidence = null;
            _destinationIndexEvidence = null;
            _createQueryConnectionOptions = null;
            _createQueryState.Clear();
            ClearCreateTriggerWorkflow();
            ClearModifyClarification();
            ClearImplementationChoice();
            ClearActiveDiagnosis();
            ClearCreateQueryPreview();
            ClearModifyQueryPreview();
            ClearCreateTriggerPreview();
            ClearTriggerScriptFieldPreview();
            ClearGlobalFunctionPreview();
            _cloudConsentGranted = false;
            _cloudConsentDenied = false;
            ClearPendingConverterChoice();
            _unavailableProfileIds.Clear();
            _autoDiscoveredProfile = null;
            _localDiscoveryAttempted = false;
            _notificationLanguage = "en";
            ProgressText = "";
            AddAssistant("Hello! How can I help you?");
            WarnWhenKnowledgeIsMissing();
        }
        private void AddUserMessage(string question)
        {
            // The context shown at send time is stored on the message, or null when that display
            // is blank.
            Messages.Add(new ChatMessageModel
            {
                Role = "user",
                Content = question,
                SentContext = string.IsNullOrWhiteSpace(ContextDisplay) ? null : ContextDisplay,
                SentAt = DateTime.Now
            });
        }
        private void WarnWhenKnowledgeIsMissing()
        {
            if (KnowledgeAutoUpdater.KnowledgeIsPresent)
                return;
            AddAssistant(UiText("KnowledgeUnavailable"));
        }
        private void AddAssistant(string content)
        {
            // Assistant messages carry no SentAt or SentContext, unlike user messages.
            Messages.Add(new ChatMessageModel { Role = "assistant", Content = content });
        }
    }
}
