/*
 * Answers a chat question by building a prompt and streaming a reply from the first usable AI
 * model profile. AskModelAsync gets documentation chunks through SearchKnowledgeAsync and
 * SearchCorpusAsync, builds a system prompt plus a trimmed conversation history, and passes the
 * request to ExecuteModelWithFallbackAsync. That method walks the candidates from
 * GetModelCandidates, then one locally discovered Ollama endpoint, streaming deltas into the
 * assistant bubble under one shared time budget. CanFallback and ShouldRepairDraft sort each
 * failure into moving on, one repair retry or a rethrow. Failed profiles are recorded in
 * _unavailableProfileIds, so later calls skip them too.
 */
using Newtonsoft.Json;
using ObdeNix.CrossSync.AI;
using ObdeNix.CrossSync.AI.Apply;
using ObdeNix.CrossSync.AI.Chat;
using ObdeNix.CrossSync.AI.Contracts;
using ObdeNix.CrossSync.AI.Models;
using ObdeNix.CrossSync.AI.Providers;
using ObdeNix.CrossSync.AI.Rag;
using ObdeNix.CrossSync.AI.Security;
using SQLServer2MongoDb.Settings;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace ObdeNix.CrossSync.ViewModels
{
    public partial class ChatbotViewModel : SQLServer2MongoDb.ViewModels.BaseViewModel
    {
        private async Task AskModelAsync(string question, string logEvidence, bool noLogByUser, AssistantQuestionRoute route, string discoveryEvidence, CancellationToken token)
        {
            // With the assistant switched off in settings, a localized notice is posted and no
            // bubble, retrieval or model call happens.
            if (!GeneralSetting.Instance.SettingData.EnableAiAssistant)
            {
                AddAssistant(UiText("AiDisabled"));
                return;
            }

            // Whether any log text was supplied; it feeds both the cloud-consent check for each
            // profile and the way the question is sanitized.
            var includesLog = !string.IsNullOrWhiteSpace(logEvidence);
            // Add the assistant bubble before model selection. Discovering a localhost model can take
            // time, and the user must not perceive the application as frozen while waiting.
            var responseMessage = new ChatMessageModel
            {
                Role = "assistant",
                Content = ""
            };
            Messages.Add(responseMessage);

            try
            {
                // The first progress label depends on whether documentation is an explicit source;
                // once retrieval returns, the label is reset to context preparation either way.
                if (route != null && route.RequiredSources.Contains("Documentation"))
                {
                    SetProgress("ProgressSearchingDocumentation");
                }
                else
                {
                    SetProgress("ProgressPreparingContext");
                }
                var knowledgeMatches = await SearchKnowledgeAsync(question, route, token);
                // Raised so the UI re-reads RetrievalBadge once retrieval has finished.
                OnPropertyChanged(nameof(RetrievalBadge));
                SetProgress("ProgressPreparingContext");

                var systemPrompt = BuildSystemPrompt(
                    knowledgeMatches,
                    logEvidence,
                    noLogByUser,
                    route,
                    discoveryEvidence,
                    question);
                // Converter and trigger diagnostics are appended only when non-blank, each on a
                // new line, so an empty builder result leaves the prompt unchanged.
                var converterContext = BuildDiagnosticConverterEvidence(question, logEvidence, route);
                if (!string.IsNullOrWhiteSpace(converterContext))
                {
                    systemPrompt += Environment.NewLine + converterContext;
                }
                var triggerContext = BuildDiagnosticTriggerEvidence(question, logEvidence, route);
                if (!string.IsNullOrWhiteSpace(triggerContext))
                {
                    systemPrompt += Environment.NewLine + triggerContext;
                }
                var requestMessages = new List<AiChatRequestMessage>
                {
                    new AiChatRequestMessage
                    {
                        Role = "system",
                        Content = systemPrompt
                    }
                };
                // Keep recent turns in strict chronological order. The just-added assistant placeholder
                // is not useful history, and the current user question is appended once after this loop.
                var priorMessages = Messages.Where(x => x != responseMessage).ToList();
                // Dropping a trailing user turn keeps the question from appearing twice; if the
                // last entry is not from the user, nothing is removed.
                if (priorMessages.Count > 0
                    && priorMessages[priorMessages.Count - 1].Role == "user")
                {
                    priorMessages.RemoveAt(priorMessages.Count - 1);
                }
                // Everything except the six most recent turns is condensed into one extra system
                // message. For example, 10 prior turns give a summary of the first 4 and verbatim
                // copies of the last 6, while 4 prior turns give Math.Max(0, -2) = 0, so nothing
                // is summarized and all 4 are sent.
                var olderSummary = BuildConversationSummary(
                    priorMessages.Take(Math.Max(0, priorMessages.Count - 6)));
                // A blank summary adds no message.
                if (!string.IsNullOrWhiteSpace(olderSummary))
                {
                    requestMessages.Add(new AiChatRequestMessage
                    {
                        Role = "system",
                        Content = olderSummary
                    });
                }
                // The Skip count matches the Take count above, so each prior turn goes either into
                // the summary or into the verbatim tail, never both.
                foreach (var item in priorMessages.Skip(Math.Max(0, priorMessages.Count - 6)))
                {
                    requestMessages.Add(new AiChatRequestMessage
                    {
                        Role = item.Role,
                        Content = SanitizeConversationMessage(item.Content)
                    });
                }
                requestMessages.Add(new AiChatRequestMessage
                {
                    Role = "user",
                    Content = SanitizeQuestion(question, includesLog)
                });

                // A GenerateCode intent or Code answer mode sets codeTask, which goes to the
                // candidate selector and into the failure message; a null route always counts as
                // chat.
                var codeTask = route != null
                               && (route.Intent == "GenerateCode"
                                   || route.AnswerMode == "Code");
                SetProgress("ProgressWaitingForAi");
                // No response validator is passed, so a plain chat reply is accepted as streamed
                // and cannot set off a validator-driven draft repair.
                responseMessage.Content = await ExecuteModelWithFallbackAsync(
                    requestMessages, responseMessage, includesLog, token, codeTask, null, true);
                // Only Diagnose answers are remembered, and only after the model call has returned
                // a reply.
                if (route != null && route.Intent == "Diagnose")
                {
                    RememberDiagnosis(question, route, responseMessage.Content);
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown without writing an error text into the bubble.
                throw;
            }
            catch (Exception ex)
            {
                // Other failures are logged in full but shown to the user only as a redacted
                // message inside the same bubble.
                ChatbotLogWriter.Write("ModelCall", ex.ToString());
                responseMessage.Content = UiText("UnableCallModel",
                    AiRedactor.Redact(ex.Message));
            }
        }

        /// <summary>
        /// Returns the first non-empty reply, after the optional validator has accepted or
        /// rewritten it, and tries the candidates in order. It throws InvalidOperationException
        /// when every candidate fails or is skipped, rethrows the caller's cancellation and
        /// rethrows any error that CanFallback rejects; reportFallbackProgress only controls the
        /// "trying another model" label.
        /// </summary>
        private async Task<string> ExecuteModelWithFallbackAsync(
            IList<AiChatRequestMessage> requestMessages,
            ChatMessageModel responseMessage,
            bool includesLog,
            CancellationToken token,
            bool codeTask,
            Func<string, string> responseValidator,
            bool reportFallbackProgress = true)
        {
            // --- Bounded, graceful model fallback ----------------------------
            //
            // Try each enabled profile in order, then a discovered local
            // Ollama, and move on when one is merely unavailable. The
            // 10-minute budget bounds the whole fallback sequence.
            using (var fallbackBudget = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                // The linked source fires on either the caller's token or the budget; the code
                // tells the two apart later by checking each token on its own.
                fallbackBudget.CancelAfter(ModelFallbackTimeBudget);
                var executionToken = fallbackBudget.Token;
                var candidates = GetModelCandidates(codeTask);
                // currentMessages is replaced only by a copy made for draft repair, so the
                // caller's list is never appended to.
                var currentMessages = requestMessages;
                var draftRepairAttempted = false;
                // An InvalidDataException from a role that only drafts an
                // internal artefact can mean the artefact was unrecoverable
                // from THAT model — not that the model is down. It must never
                // mark the model unavailable.
                Exception lastError = null;
                var budgetExpired = false;
                var attempted = false;
                // Bumped whenever an attempt is abandoned; dispatcher callbacks compare it with
                // the value captured when their attempt began and drop stale text.
                var streamGeneration = 0;
                // The loop has no exit condition; it ends by a successful return, a break or a
                // throw, and an index-- before continue makes the loop's own increment land on the
                // same slot again.
                for (var index = 0; ; index++)
                {
                    token.ThrowIfCancellationRequested();
                    // The budget is checked before each attempt, so an expired budget stops the
                    // sequence even after an ordinary failure.
                    if (fallbackBudget.IsCancellationRequested)
                    {
                        budgetExpired = true;
                        if (lastError == null)
                        {
                            lastError = new TimeoutException(
                                "The AI model fallback time budget expired after "
                                + (int)ModelFallbackTimeBudget.TotalMinutes + " minutes.");
                        }
                        break;
                    }
                    if (index >= candidates.Count)
                    {
                        // The flag is a field and is not reset here, so discovery runs once; on a
                        // later call an exhausted candidate list breaks straight away.
                        if (_localDiscoveryAttempted) break;
                        _localDiscoveryAttempted = true;
                        // Discovery listens to the caller's token rather than the budget token,
                        // but it has its own three-second limit.
                        _autoDiscoveredProfile = await DiscoverLocalOllamaAsync(token);
                        if (_autoDiscoveredProfile == null
                            || _unavailableProfileIds.Contains(
                                _autoDiscoveredProfile.Id))
                        {
                            break;
                        }
                        // After appending, index-- plus the loop increment targets the new last
                        // slot, which holds the discovered profile.
                        candidates.Add(_autoDiscoveredProfile);
                        index--;
                        continue;
                    }

                    var profile = candidates[index];

                    // A profile refused by cloud consent is skipped without being marked
                    // unavailable or counted as attempted.
                    if (!EnsureCloudConsent(profile, includesLog))
                    {
                        continue;
                    }

                    attempted = true;
                    SelectedProfile = profile;
                    ShowCurrentProgressForProfile(profile);
                    // Interlocked is used because the dispatcher callbacks read streamGeneration
                    // on the UI thread.
                    var currentGeneration = Interlocked.Increment(ref streamGeneration);
                    var streamedResponse = new StringBuilder();
                    var streamLock = new object();
                    var updateScheduled = 0;
                    var lastRenderTicks = 0L;
                    // UI updates are throttled to at most one every 200 milliseconds.
                    const long RenderIntervalTicks = 2000000;
                    try
                    {
                        // The secret is fetched for each attempt, so every profile is called with
                        // its own credential.
                        var apiKey = AiSecretStore.Instance.GetSecret(profile.CredentialId);
                        await new OpenAiCompatibleClient().ChatAsync(
                            profile,
                            apiKey,
                            currentMessages,
                            (delta) =>
                            {
                                lock (streamLock)
                                {
                                    streamedResponse.Append(delta);
                                }
                                // A delta arriving within 2,000,000 ticks (100 ns each) of the
                                // last render is only buffered; for example, deltas 0.05 s and
                                // 0.15 s after a render are held, and one at 0.21 s may render. A
                                // zero timestamp means nothing has rendered yet, so the first
                                // delta renders.
                                var now = DateTime.UtcNow.Ticks;
                                var previous = Interlocked.Read(ref lastRenderTicks);
                                if (previous != 0L && now - previous < RenderIntervalTicks)
                                {
                                    return;
                                }
                                // The compare-exchange lets only one concurrent callback claim
                                // this render slot; a callback that loses returns, and its text
                                // shows up with a later render or with the final assignment of the
                                // returned content.
                                if (Interlocked.CompareExchange(
                                    ref lastRenderTicks, now, previous) != previous)
                                {
                                    return;
                                }
                                // updateScheduled stops a second dispatcher update from being
                                // queued while one is pending; it is cleared only after the
                                // pending update has copied the buffer.
                                if (responseMessage == null
                                    || Interlocked.Exchange(ref updateScheduled, 1) != 0)
                                {
                                    return;
                                }
                                // Background priority keeps these renders below input and layout
                                // work.
                                Application.Current.Dispatcher.BeginInvoke(
                                    new Action(() =>
                                {
                                    // Without this check, a queued callback from an abandoned
                                    // attempt would overwrite the cleared bubble with rejected
                                    // text.
                                    if (currentGeneration != streamGeneration)
                                    {
                                        return;
                                    }
                                    SetProgress("ProgressGeneratingResponse");
                                    lock (streamLock)
                                    {
                                        responseMessage.Content = streamedResponse.ToString();
                                    }
                                    Interlocked.Exchange(ref updateScheduled, 0);
                                }), System.Windows.Threading.DispatcherPriority.Background);
                            },
                            executionToken);

                        string finalContent;
                        lock (streamLock)
                        {
                            finalContent = streamedResponse.ToString();
                        }
                        // Empty output is raised as a 502 provider error, which CanFallback treats
                        // as a server failure, so the next candidate is tried.
                        if (string.IsNullOrWhiteSpace(finalContent))
                        {
                            throw new AiProviderException(
                                502,
                                "The model returned no content.");
                        }
                        if (responseValidator != null)
                        {
                            try
                            {
                                finalContent = responseValidator(finalContent);
                            }
                            catch (Exception validationError)
                            {
                                // These exception types are rethrown as they are instead of being
                                // logged and wrapped as an invalid draft.
                                if (IsPassThroughFailure(validationError))
                                {
                                    throw;
                                }
                                ChatbotLogWriter.Write("RejectedDraft",
                                    validationError.Message,
                                    finalContent);
                                // Wrapping in InvalidDataException sends the rejection to
                                // ShouldRepairDraft, which gives the same profile one corrective
                                // retry.
                                throw new InvalidDataException(
                                    "The model returned an invalid response: "
                                    + validationError.Message,
                                    validationError);
                            }
                        }
                        return finalContent;
                    }
                    catch (OperationCanceledException cancellationException)
                    {
                        // The user's own cancel must propagate; only the
                        // 10-minute fallback budget downgrades to a friendly
                        // "no model available" outcome.
                        if (token.IsCancellationRequested)
                        {
                            throw;
                        }
                        // With no cancellation from the caller and the budget fired, the time
                        // limit ended this attempt, so the sequence stops instead of trying more
                        // profiles.
                        if (fallbackBudget.IsCancellationRequested)
                        {
                            budgetExpired = true;
                            if (lastError == null)
                            {
                                lastError = new TimeoutException(
                                    "The AI model fallback time budget expired after "
                                    + (int)ModelFallbackTimeBudget.TotalMinutes + " minutes.",
                                    cancellationException);
                            }
                            break;
                        }
                        // A TaskCanceledException not caused by either token falls back to the
                        // next profile; any other cancellation is rethrown.
                        if (!CanFallback(cancellationException, token))
                        {
                            throw;
                        }
                        lastError = cancellationException;
                    }
                    catch (Exception modelError)
                    {
                        // The first InvalidDataException in this call starts a repair: the
                        // rejected text is sent back with an instruction, the same profile is
                        // retried, and the bubble is cleared. The flag covers the whole call, so a
                        // later profile gets no repair of its own.
                        if (ShouldRepairDraft(modelError, draftRepairAttempted))
                        {
                            draftRepairAttempted = true;
                            string rejectedContent;
                            lock (streamLock)
                            {
                                rejectedContent = streamedResponse.ToString();
                            }
                            currentMessages = BuildDraftRepairMessages(
                                currentMessages, rejectedContent, modelError);
                            index--;
                            Interlocked.Increment(ref streamGeneration);
                            if (responseMessage != null)
                            {
                                responseMessage.Content = "";
                            }
                            continue;
                        }
                        // A second InvalidDataException, an unlisted HTTP status or an unknown
                        // error type is rethrown and ends the whole sequence.
                        if (!CanFallback(modelError, token))
                        {
                            throw;
                        }
                        lastError = modelError;
                    }

                    // InvalidDataException means there was no connectivity
                    // failure. It can therefore never mark a profile permanently
                    // unavailable.
                    if (!(lastError is InvalidDataException))
                    {
                        // The set is a field, so later calls also leave out this profile through
                        // GetModelCandidates.
                        _unavailableProfileIds.Add(profile.Id);
                    }
                    if (reportFallbackProgress)
                    {
                        SetProgress("ProgressTryingAnotherModel");
                    }
                    // Bumping the generation discards any render still queued from the failed
                    // attempt before the bubble is cleared.
                    Interlocked.Increment(ref streamGeneration);
                    if (responseMessage != null)
                    {
                        responseMessage.Content = "";
                    }
                }

                // The consent-specific message applies only when no profile was tried at all and
                // cloud consent had been declined.
                if (!attempted && _cloudConsentDenied)
                {
                    throw new InvalidOperationException(
                        "Cloud data transfer was declined and no local model is available.");
                }
                throw new InvalidOperationException(BuildNoModelAvailableMessage(
                    budgetExpired, codeTask, lastError));
            }
        }

        internal static string BuildNoModelAvailableMessage(
            bool budgetExpired, bool codeTask, Exception lastError)
        {
            // The minutes are cast to int, which truncates, so a budget of 2.5 minutes would print
            // 2; codeTask changes the named model kinds from "Chat" to "Code and Chat".
            var reason = budgetExpired
                ? "The AI models did not finish within "
                  + (int)ModelFallbackTimeBudget.TotalMinutes
                  + " minutes, so the remaining ones were not tried."
                : "All enabled " + (codeTask ? "Code and Chat" : "Chat")
                  + " models were tried.";
            // The last error's message is redacted before it is shown; with no error the detail is
            // empty.
            var detail = lastError == null
                ? ""
                : " Last error: " + AiRedactor.Redact(lastError.Message);
            return "No AI model is currently available. " + reason + detail;
        }

        private List<AiProviderProfileModel> GetModelCandidates(bool codeTask)
        {
            RefreshProfiles();
            var candidates = AiProviderCandidateSelector.Select(
                    // Profiles that failed this session are dropped for the rest
                    // of the session by Id, so a bad account is not tried again.
                    GeneralSetting.Instance.SettingData.AiProviderProfiles
                    ?? new System.Collections.ObjectModel.ObservableCollection<
                        AiProviderProfileModel>(), codeTask)
                .Where(x => !_unavailableProfileIds.Contains(x.Id)).ToList();
            // The auto-discovered Ollama profile is appended after the configured profiles, unless
            // it has failed before or a configured profile already has its Id.
            if (_autoDiscoveredProfile != null
                && !_unavailableProfileIds.Contains(_autoDiscoveredProfile.Id)
                && candidates.All(x => x.Id != _autoDiscoveredProfile.Id))
            {
                candidates.Add(_autoDiscoveredProfile);
            }
            return candidates;
        }

        /// <summary>
        /// Finds the local Ollama instance without revealing unsent user
        /// content. The discovery request contains only the provider's model
        /// list endpoint and a strict three-second timeout, which keeps startup
        /// and cancellation responsive when no localhost service is running.
        /// </summary>
        private async Task<AiProviderProfileModel> DiscoverLocalOllamaAsync(
            CancellationToken cancellationToken)
        {
            // The probe profile has no credential and targets Ollama's OpenAI-compatible endpoint
            // on its default localhost port.
            var profile = new AiProviderProfileModel
            {
                Id = "auto-local-ollama",
                DisplayName = "Local Ollama",
                Provider = "Ollama",
                Type = "Chat",
                BaseUrl = "http://localhost:11434/v1",
                IsDefault = true,
                Enabled = true
            };

            using (var discovery = CancellationTokenSource.CreateLinkedTokenSource(
                cancellationToken))
            {
                discovery.CancelAfter(TimeSpan.FromSeconds(3));
                try
                {
                    var models = await new OpenAiCompatibleClient().GetModelsAsync(
                        profile, null, discovery.Token);
                    // The first model the server lists becomes the model name; a server with no
                    // models yields null, as if nothing were running.
                    profile.ModelName = models.FirstOrDefault();
                    return string.IsNullOrWhiteSpace(profile.ModelName)
                        ? null
                        : profile;
                }
                catch (OperationCanceledException)
                {
                    // Only the caller's cancellation propagates; hitting the three-second timeout
                    // is reported as no local model.
                    if (cancellationToken.IsCancellationRequested) throw;
                    return null;
                }
                catch (System.Net.Http.HttpRequestException)
                {
                    // Connection, provider, parsing and I/O failures all mean no usable local
                    // model; any other exception type propagates to the caller.
                    return null;
                }
                catch (AiProviderException)
                {
                    return null;
                }
                catch (JsonException)
                {
                    return null;
                }
                catch (IOException)
                {
                    return null;
                }
            }
        }

        private async Task<List<KnowledgeChunk>> SearchKnowledgeAsync(
            string question,
            AssistantQuestionRoute route,
            CancellationToken cancellationToken)
        {
            if (!ShouldSearchDocumentation(route))
            {
                return new List<KnowledgeChunk>();
            }
            // Five chunks when documentation is an explicit source or there is no route, otherwise
            // three.
            var topK = route == null || route.RequiredSources.Contains("Documentation")
                ? 5 : 3;
            // The question goes through RedactForProvider with a 4000 limit before it can reach an
            // embedding provider.
            var safeQuestion = RedactForProvider(question, 4000);
            var direct = await SearchCorpusAsync(safeQuestion, topK, cancellationToken);
            // The route-based query is a second attempt, run only when the direct search found
            // nothing and a route exists.
            if (direct.Count > 0 || route == null)
            {
                return direct;
            }
            // For a Help route with Module "Export" and Operation "Run", the query becomes "UI
            // action Export Run", a newline and "User goal: " plus the question; other intents add
            // "Canonical route: " followed by Intent, Module and Operation after the question.
            var moduleName = route.Intent == "Help" ? "UI action " + route.Module : route.Module;
            var requestRetrievalQuery = route.Intent == "Help"
                ? moduleName + " " + route.Operation + Environment.NewLine
                    + "User goal: " + safeQuestion
                : safeQuestion + Environment.NewLine + "Canonical route: " + route.Intent
                    + " " + route.Module + " " + route.Operation;
            return await SearchCorpusAsync(requestRetrievalQuery, topK, cancellationToken);
        }

        private async Task<List<KnowledgeChunk>> SearchCorpusAsync(
            string retrievalQuestion, int topK, CancellationToken cancellationToken)
        {
            // Only enabled embedding profiles are considered, default ones first; a null profile
            // list counts as none.
            var profiles = GeneralSetting.Instance.SettingData.AiProviderProfiles == null
                ? Enumerable.Empty<AiProviderProfileModel>()
                : GeneralSetting.Instance.SettingData.AiProviderProfiles
                    .Where(x => x.Enabled && x.Type == "Embedding")
                    .OrderByDescending(x => x.IsDefault);
            List<KnowledgeChunk> result = null;
            foreach (var profile in profiles)
            {
                // Ollama embedding profiles are always eligible; any other provider is used only
                // once cloud consent has been granted.
                if (profile.Provider == "Ollama" || _cloudConsentGranted)
                {
                    // Bearer materialised only for a local or consented embedding profile.
                    var apiKey = AiSecretStore.Instance.GetSecret(profile.CredentialId);
                    // The checks below read the service's Status right after this call, so they
                    // describe this profile's search or rebuild.
                    result = await AiKnowledgeService.Instance.SearchAsync(
                        retrievalQuestion, profile, apiKey, topK, cancellationToken);
                    // A plain "Keyword-only" means no semantic index was built with this profile
                    // (unlike "Keyword-only (semantic index unavailable)", a failed embedding of
                    // the question): it is built now and searched again. A failed build leaves the
                    // keyword result.
                    if (AiKnowledgeService.Instance.Status == "Keyword-only")
                    {
                        try
                        {
                            await AiKnowledgeService.Instance.BuildSemanticIndexAsync(profile, apiKey, cancellationToken);
                            result = await AiKnowledgeService.Instance.SearchAsync(
                                retrievalQuestion, profile, apiKey, topK, cancellationToken);
                        }
                        catch (OperationCanceledException) { throw; }
                        catch (Exception ex) { ChatbotLogWriter.Write("SemanticIndex", ex.ToString()); }
                    }
                    // Stop at the first profile that yields a semantic search.
                    if (AiKnowledgeService.Instance.Status.StartsWith(
                        "Semantic"))
                    {
                        return result;
                    }
                }
            }
            // Without a semantic hit, the result from the last eligible profile is returned; only
            // when no profile was eligible does a keyword search with no profile or key run.
            return result
                ?? await AiKnowledgeService.Instance.SearchAsync(
                    retrievalQuestion, null, null, topK, cancellationToken);
        }

        private static bool ShouldSearchDocumentation(AssistantQuestionRoute route)
        {
            if (route == null)
            {
                return true;
            }
            // Documentation as a required source takes precedence over the intent check below, so
            // even a CreateQuery route then searches.
            if (route.RequiredSources.Contains("Documentation"))
            {
                return true;
            }
            // Query construction without a documentation source skips retrieval.
            return route.Intent != "CreateQuery";
        }

        private static bool IsPassThroughFailure(Exception exception)
        {
            // These exception types skip the logging and wrapping of rejected drafts in
            // ExecuteModelWithFallbackAsync.
            return exception is ModifyQueryClarificationRequiredException
                || exception is ConverterOptimizationNoChangeException
                || exception is NotSupportedException;
        }

        private static bool ShouldRepairDraft(
            Exception exception, bool alreadyAttempted)
        {
            // One correction is sufficient; a second malformed draft is reported.
            return !alreadyAttempted
                && exception is InvalidDataException;
        }

        private static List<AiChatRequestMessage> BuildDraftRepairMessages(
            IList<AiChatRequestMessage> messages,
            string rejectedContent,
            Exception error)
        {
            // A copy is built so the caller's message list stays unchanged; a null list starts
            // empty.
            var repaired = messages == null
                ? new List<AiChatRequestMessage>()
                : new List<AiChatRequestMessage>(messages);
            // The rejected draft is replayed as an assistant turn, cut by LimitTail to 4000, so
            // the model sees what it produced.
            repaired.Add(new AiChatRequestMessage
            {
                Role = "assistant",
                Content = LimitTail(rejectedContent, 4000)
            });
            // A null error still gives the instruction, just without a stated reason.
            repaired.Add(new AiChatRequestMessage
            {
                Role = "user",
                Content = "The application rejected the previous response: "
                    + (error == null ? "" : error.Message)
                    + " Return one corrected JSON object that satisfies the schema "
                    + "and removes that exact rejection reason. Do not repeat the "
                    + "rejected output and do not add any text outside the JSON object."
            });
            return repaired;
        }

        private static bool CanFallback(
            Exception exception,
            CancellationToken cancellationToken)
        {
            // Once the caller has cancelled, no exception leads to a fallback.
            if (cancellationToken.IsCancellationRequested)
            {
                return false;
            }
            // An invalid draft is no reason to change models; it is either repaired or rethrown.
            if (exception is InvalidDataException)
            {
                return false;
            }
            if (exception is AiProviderException providerException)
            {
                var status = providerException.StatusCode;
                // Auth, payment, not-found, timeout, conflict, rate-limit and all 5xx statuses
                // move on; for example 400 or 422 is rethrown, while 429 or 503 tries the next
                // profile.
                return status == 401
                    || status == 402
                    || status == 403
                    || status == 404
                    || status == 408
                    || status == 409
                    || status == 429
                    || status >= 500;
            }
            // Transport failures, I/O errors and task cancellations that reach this point, where
            // the caller's token has not fired, also fall back.
            return exception is System.Net.Http.HttpRequestException
                || exception is IOException
                || exception is TaskCanceledException;
        }
    }
}
