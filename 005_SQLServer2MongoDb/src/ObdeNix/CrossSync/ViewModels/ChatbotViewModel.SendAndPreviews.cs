/*
 * Handles one chat send and turns it into either a model answer or a reviewable change preview.
 * HandleSend routes the question, then settles any pending workflow: an implementation choice, a
 * schedule-interval clarification, a create-query or create-trigger conversation, or a parked
 * diagnostic request. It resolves _context and sends the request to a preview builder, a local
 * inspection answer, or the model. Each preview builder asks the model for code through
 * ExecuteModelWithFallbackAsync, validates it in the callback, then stores draft, context, UI
 * fingerprint and change set in the _pending* fields before raising property changes. Preview
 * builders rethrow cancellation so HandleSend's catch clears every preview and reports the stop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using ObdeNix.CrossSync.AI;
using ObdeNix.CrossSync.AI.Chat;
using ObdeNix.CrossSync.AI.Apply;
using ObdeNix.CrossSync.AI.Context;
using ObdeNix.CrossSync.AI.Contracts;
using ObdeNix.CrossSync.AI.Discovery;
using SQLServer2MongoDb.ViewModels;
using static ObdeNix.CrossSync.Models.TriggerModel;

namespace ObdeNix.CrossSync.ViewModels
{
    public partial class ChatbotViewModel : SQLServer2MongoDb.ViewModels.BaseViewModel
    {
        /// <summary>
        /// Being async void, nothing awaits this method, so every failure after BeginOperation is
        /// handled by the catch blocks at the end. EndOperation in finally runs on every exit from
        /// the try, including the many early returns.
        /// </summary>
        private async void HandleSend()
        {
            // A null InputText counts as empty, and whitespace-only input is dropped after
            // trimming without echoing anything.
            if (!CanSend()) return;
            string question = (InputText ?? "").Trim();
            if (question.Length == 0) return;
            // The box is cleared and the question echoed before any checks, so even a refused
            // request shows the user's message followed by the reply.
            InputText = "";
            AddUserMessage(question);
            // While a previewed change awaits review, new requests are refused here, before
            // BeginOperation, so no operation is started and no preview is disturbed.
            if (HasPendingCreateQueryChange)
            {
                AddAssistant(UiText("PreviewPending"));
                return;
            }
            BeginOperation();
            // The token is captured once and passed to every awaited stage; the
            // ThrowIfCancellationRequested checks between stages send a stop to the
            // OperationCanceledException handler below.
            CancellationToken token = _cancellation.Token;
            try
            {
                // Leftover previews, index evidence and unavailable profile ids from an earlier
                // request are reset so the new request cannot reuse stale drafts.
                ClearCreateQueryPreview();
                ClearCreateTriggerPreview();
                ClearTriggerScriptFieldPreview();
                ClearGlobalFunctionPreview();
                _destinationIndexEvidence = null;
                _unavailableProfileIds.Clear();
                AssistantQuestionRoute route = await RouteQuestionAsync(question, token);
                // A null route ends the request quietly; the finally block still closes the
                // operation.
                if (route == null) return;
                // mutationQuestion starts as the raw question and may be rewritten by the
                // implementation-choice and diagnosis-remedy steps; only mutation preview builders
                // receive it, while discovery, local inspection and most model calls keep the raw
                // question.
                string mutationQuestion = question;
                AssistantContextInfo implementationContext;
                route = ApplyImplementationChoiceContinuation(route, ref mutationQuestion, out implementationContext);
                // A non-null context means a pending implementation choice was resolved, so the
                // context saved when the choice was offered replaces the current one.
                if (implementationContext != null) _context = implementationContext;
                // A schedule-interval clarification is pending. There are three outcomes: the
                // interval was supplied, it is still needed, or the user changed topic.
                if (!string.IsNullOrWhiteSpace(_pendingModifyClarificationQuestion))
                {
                    string scheduleInterval = GetCollectedValue(route, "ScheduleInterval");
                    if (!string.IsNullOrWhiteSpace(scheduleInterval))
                    {
                        // For example, with a saved question "Schedule the Orders query" and a
                        // collected value of "15 minutes", the text becomes that question, a
                        // newline, and "Explicit schedule repeat interval supplied by the user: 15
                        // minutes".
                        mutationQuestion = _pendingModifyClarificationQuestion
                            + Environment.NewLine
                            + "Explicit schedule repeat interval supplied by the user: "
                            + scheduleInterval;
                        // The saved route identity is copied onto the current route and the saved
                        // context is restored before the pending fields are cleared; clearing
                        // first would lose both.
                        ApplyModifyClarificationContinuation(route);
                        _context = _pendingModifyClarificationContext;
                        ClearModifyClarification();
                    }
                    else if (route.ContinuesActiveWorkflow
                        || route.MissingInformation.Contains("ScheduleInterval"))
                    {
                        // The pending clarification is kept so the next answer can complete it.
                        await AskForScheduleIntervalAsync(question, route, token);
                        return;
                    }
                    else
                    {
                        // Any other question abandons the clarification.
                        ClearModifyClarification();
                    }
                }
                SetProgress("ProgressResolvingContext");
                // An active workflow survives only if the new route belongs to it or explicitly
                // continues it; otherwise its collected state is dropped.
                if (_createQueryState.IsActive && route.Intent != "CreateQuery" && !route.ContinuesActiveWorkflow)
                    _createQueryState.Clear();
                if (_createTriggerState.IsActive && !IsCreateTriggerRoute(route) && !route.ContinuesActiveWorkflow)
                    ClearCreateTriggerWorkflow();
                // Help requests skip context resolution entirely, so ContextDisplay keeps its
                // previous value.
                if (route.Intent != "Help")
                {
                    if (IsActiveDiagnosisContinuation(route))
                    {
                        // A diagnosis continuation rebuilds context from the stored diagnosis
                        // query and target, copying trigger targets only when a stored diagnosis
                        // context exists. Module comes from the new route.
                        _context = new AssistantContextInfo
                        {
                            Query = _activeDiagnosisQuery,
                            Module = route.Module,
                            Target = _activeDiagnosisTarget,
                            TriggerCollectionTarget = _activeDiagnosisContext == null ? null : _activeDiagnosisContext.TriggerCollectionTarget,
                            TriggerEditorTarget = _activeDiagnosisContext == null ? null : _activeDiagnosisContext.TriggerEditorTarget,
                            TriggerScriptEditorTarget = _activeDiagnosisContext == null ? null : _activeDiagnosisContext.TriggerScriptEditorTarget
                        };
                    }
                    else
                    {
                        _context = AssistantContextBuilder.ResolveForRoute(route, _context, IsContextPinned);
                    }
                    // A continuing create-trigger conversation uses the context captured when it
                    // began, or a minimal Trigger context over the saved target, so a selection
                    // change in the UI does not retarget it.
                    if (IsCreateTriggerRoute(route) && route.ContinuesActiveWorkflow
                        && _createTriggerState.IsActive && _createTriggerTarget != null)
                    {
                        _context = _createTriggerContext
                            ?? new AssistantContextInfo { Query = _createTriggerTarget, Module = "Trigger" };
                    }
                    // With no context the display falls back to "Application".
                    ContextDisplay = _context == null ? "Application" : _context.DisplayText;
                }
                token.ThrowIfCancellationRequested();
                // This call receives mutationQuestion by reference, so it may replace the text
                // that later preview builders receive.
                ApplyDiagnosisRemedyChoice(route, ref mutationQuestion);
                // When the requested and recommended implementations differ, nothing is changed:
                // the choice is saved and the model is asked with the raw question so it can
                // present the options.
                if (RequiresImplementationConfirmation(route))
                {
                    BeginImplementationChoice(question, route, _context);
                    SetProgress("ProgressPreparingContext");
                    await AskModelAsync(question, null, false, route, null, token);
                    return;
                }
                // Global function mutations are checked before the trigger and query paths, and
                // none of those predicates match the GlobalFunction module.
                if (IsGlobalFunctionMutationRoute(route))
                {
                    await PrepareGlobalFunctionPreviewAsync(mutationQuestion, route, token);
                    return;
                }
                // Index evidence is gathered only for query optimization outside the Converter
                // module; a null query is passed when there is no context. The result is kept in
                // the field that is reset at the start of each send.
                if (route.Intent == "OptimizeQuery" && route.Module != "Converter")
                {
                    SetProgress("ProgressCheckingDestinationIndexes");
                    DestinationIndexInspectionResult destinationIndexes =
                        await DestinationIndexInspectionService.InspectAsync(
                            _context == null ? null : _context.Query,
                            token);
                    _destinationIndexEvidence = destinationIndexes.BuildPromptEvidence();
                }
                token.ThrowIfCancellationRequested();
                // This only updates progress; discovery evidence is built on every path that
                // reaches the next line.
                if (route.RequiresSourceDiscovery || route.RequiredSources.Contains("FileSchema")) SetProgress("ProgressReadingSchema");
                string discoveryEvidence = BuildDiscoveryEvidence(question, route);
                // The create-query state owns the missing-information list, so the route's list is
                // replaced by a copy of it. Any remaining item switches the answer to
                // Clarification, for example a single missing destination table; an empty list
                // gives Procedure.
                if (route.Intent == "CreateQuery")
                {
                    // The reset above skips CreateQuery routes, so a fresh CreateQuery request
                    // that does not continue the workflow is reset here instead.
                    if (_createQueryState.IsActive && !route.ContinuesActiveWorkflow) _createQueryState.Clear();
                    _createQueryState.BeginOrContinue(question, _lastDiscoveredPath, discoveryEvidence, route);
                    ApplyOfferedConnectionChoice(question);
                    route.MissingInformation = new List<string>(_createQueryState.MissingInformation);
                    // A file destination needs no destination connection, so connection sources
                    // and that collected value are removed from the route.
                    if (IsFileDataType(_createQueryState.GetFact("DestinationType")))
                    {
                        route.RequiredSources.Remove("Connections");
                        route.CollectedInformation.Remove("DestinationConnection");
                    }
                    route.AnswerMode = route.MissingInformation.Count > 0 ? "Clarification" : "Procedure";
                }
                if (IsCreateTriggerRoute(route))
                {
                    if (_createTriggerState.IsActive && !route.ContinuesActiveWorkflow)
                        ClearCreateTriggerWorkflow();
                    // An active workflow keeps the target saved when it began; a new one takes the
                    // query from the resolved context.
                    QueryViewModel triggerTarget = _createTriggerState.IsActive
                        ? _createTriggerTarget
                        : (_context == null ? null : _context.Query);
                    if (triggerTarget == null || triggerTarget.Query == null)
                    {
                        AddAssistant(UiText("UnableIdentifyTriggerQuery"));
                        return;
                    }
                    // Target and context are captured only at the start, so later turns keep
                    // building against the same query.
                    if (!_createTriggerState.IsActive)
                    {
                        _createTriggerTarget = triggerTarget;
                        _createTriggerContext = _context;
                    }
                    _createTriggerState.BeginOrContinue(mutationQuestion, triggerTarget.Query.Name, route);
                    route.MissingInformation = new List<string>(_createTriggerState.MissingInformation);
                    route.AnswerMode = route.MissingInformation.Count > 0 ? "Clarification" : "Procedure";
                    // An incomplete create-trigger route falls through:
                    // IsSupportedModifyQueryRoute rejects Add and Create trigger operations and
                    // the unsupported check below excludes create-trigger routes, so it ends at
                    // local inspection or a clarification answer from the model.
                    if (_createTriggerState.IsComplete)
                    {
                        await PrepareCreateTriggerPreviewAsync(route, token);
                        return;
                    }
                }
                // Order matters here: a missing interval is asked for first, then an open
                // script-field editor wins over whole-trigger repair, and every other supported
                // module goes to the general modify preview.
                if (IsSupportedModifyQueryRoute(route))
                {
                    if (route.MissingInformation.Contains("ScheduleInterval"))
                    {
                        // The question and route are saved before asking, so the next send can
                        // complete them through the clarification branch near the top.
                        BeginModifyClarification(mutationQuestion, route);
                        await AskForScheduleIntervalAsync(mutationQuestion, route, token);
                        return;
                    }
                    if (IsTriggerRepairRoute(route)
                        && _context != null
                        && _context.TriggerScriptEditorTarget != null
                        && _context.TriggerScriptEditorTarget.IsAvailable)
                    {
                        await PrepareTriggerScriptFieldPreviewAsync(mutationQuestion, route, token);
                        return;
                    }
                    if (IsTriggerRepairRoute(route))
                    {
                        await PrepareTriggerRepairPreviewAsync(mutationQuestion, route, token);
                        return;
                    }
                    await PrepareModifyQueryPreviewAsync(mutationQuestion, route, token);
                    return;
                }
                // A ManageMapping route never reaches this message because
                // IsSupportedModifyQueryRoute accepts them all. It catches ModifyQuery routes
                // matched by none of the checks above, for example Module "Trigger" with Operation
                // "Delete".
                if ((route.Intent == "ModifyQuery" || route.Intent == "ManageMapping")
                    && !IsCreateTriggerRoute(route))
                {
                    AddAssistant(UiText("UnsupportedApply"));
                    return;
                }
                // A non-empty local answer is shown directly and no model call is made.
                string deterministicResponse = AssistantContextBuilder.TryBuildLocalInspectionResponse(
                    _context,
                    route,
                    question);
                if (!string.IsNullOrWhiteSpace(deterministicResponse))
                {
                    AddAssistant(deterministicResponse);
                    return;
                }
                SetProgress("ProgressPreparingContext");
                // Log evidence is built when the router flagged a log or the text looks like a
                // structured log; the state label says the log is held in memory only.
                string logEvidence = route.ContainsLog || LooksLikeStructuredLog(question) ? BuildPastedLogEvidence(question) : null;
                if (!string.IsNullOrWhiteSpace(logEvidence)) LogAccessState = "Pasted log (memory only)";
                string effectiveQuestion = question;
                // A pasted log that answers an earlier diagnostic request resumes that request:
                // its question, route and discovery evidence replace the current ones, and the
                // parked fields are cleared.
                if (!string.IsNullOrWhiteSpace(logEvidence) && !string.IsNullOrWhiteSpace(_pendingQuestion))
                {
                    effectiveQuestion = _pendingQuestion;
                    _pendingQuestion = null;
                    route = _pendingRoute ?? route;
                    discoveryEvidence = _pendingDiscoveryEvidence ?? discoveryEvidence;
                    _pendingRoute = null;
                    _pendingDiscoveryEvidence = null;
                    NeedsLogChoice = false;
                }
                // A diagnostic request without evidence is parked and the user is asked for a log;
                // the next send that contains one resumes it through the branch above.
                if (route.IsDiagnostic && string.IsNullOrWhiteSpace(logEvidence))
                {
                    _pendingQuestion = question;
                    _pendingRoute = route;
                    _pendingDiscoveryEvidence = discoveryEvidence;
                    NeedsLogChoice = true;
                    AddAssistant(UiText("NeedDiagnosticEvidence"));
                    return;
                }
                await AskModelAsync(effectiveQuestion, logEvidence, false, route, discoveryEvidence, token);
                token.ThrowIfCancellationRequested();
                // Destination connections are offered only after the model answer, and the
                // create-query preview is built in the same operation once the state reports
                // complete.
                if (route.Intent == "CreateQuery") OfferDestinationConnections();
                if (route.Intent == "CreateQuery" && _createQueryState.IsComplete)
                    await PrepareCreateQueryPreviewAsync(token);
            }
            catch (OperationCanceledException) { ClearCreateQueryPreview(); ClearModifyQueryPreview(); ClearCreateTriggerPreview(); ClearTriggerScriptFieldPreview(); ClearGlobalFunctionPreview(); AddAssistant(UiText("Stopped")); }
            catch (Exception ex) { ChatbotLogWriter.Write("Request", ex.ToString()); AddAssistant(UiText("UnableProcess", AiRedactor.Redact(ex.Message))); }
            finally { EndOperation(); }
        }

        /// <summary>
        /// Builds the create-query preview from the collected state. Checks on the source columns
        /// and destination table can stop it early, converter code is generated only when mapping
        /// requirements exist, and the change set comes from the apply coordinator. Cancellation is
        /// rethrown for HandleSend; each other failure clears the preview and shows a matching
        /// message.
        /// </summary>
        private async Task PrepareCreateQueryPreviewAsync(CancellationToken token)
        {
            try
            {
                CreateQueryDraft draft = CreateQueryDraft.FromState(_createQueryState);
                // Either check returning false ends the preview without storing a draft.
                if (!await SourceColumnsAreKnownAsync(draft, token)) return;
                if (!await DestinationTableIsUsableAsync(draft, token)) return;
                if (!string.IsNullOrWhiteSpace(draft.MappingRequirements))
                {
                    SetProgress("ProgressGeneratingChange");
                    List<ConverterCodeDraft> converters = null;
                    // The callback parses and validates the model output and captures the
                    // converters through the closure; it returns the content unchanged. If it
                    // never assigns them, an empty list is stored below.
                    await ExecuteModelWithFallbackAsync(ConverterCodeGenerationService.BuildRequest(draft), null, false, token, true, content =>
                    {
                        SetProgress("ProgressValidatingCode");
                        converters = ConverterCodeGenerationService.ParseAllAndValidate(content, draft.Columns);
                        return content;
                    }, true);
                    draft.ConverterDrafts = converters ?? new List<ConverterCodeDraft>();
                }
                token.ThrowIfCancellationRequested();
                SetProgress("ProgressBuildingPreview");
                // Unmapped source columns only produce a warning; the preview is still built.
                List<string> missing = FindUnmappedSourceColumns(draft);
                if (missing.Count > 0)
                {
                    AddAssistant(UiText("DestinationFieldsMissing", string.Join(", ", missing), draft.DestinationObject));
                }
                // The draft is stored before Preview runs; if Preview throws, the catch clears the
                // partly set pending state.
                _pendingCreateQueryDraft = draft;
                _pendingCreateQueryChangeSet = _createQueryApplyCoordinator.Preview(draft);
                OnPropertyChanged("HasPendingCreateQueryChange"); OnPropertyChanged("CreateQueryPreview"); RaiseCommandState();
            }
            catch (OperationCanceledException) { throw; }
            catch (UnsupportedCreateQueryDatasourceException) { ClearCreateQueryPreview(); AddAssistant(UiText("UnsupportedCreateQueryDatasource")); }
            catch (NotSupportedException ex) { ClearCreateQueryPreview(); AddAssistant(UiText("UnsupportedChangeRequest", AiRedactor.Redact(ex.Message))); }
            catch (Exception ex) { ClearCreateQueryPreview(); AddAssistant(UiText("UnablePrepareConverterPreview", AiRedactor.Redact(ex.Message))); }
        }

        /// <summary>
        /// Builds a create-trigger preview from the completed workflow state. Only CSharpScript
        /// triggers involve code: an empty body is generated by the model, while a body the user
        /// supplied is normalized and validated. Other trigger types go straight to the preview.
        /// </summary>
        private async Task PrepareCreateTriggerPreviewAsync(AssistantQuestionRoute route, CancellationToken token)
        {
            try
            {
                CreateTriggerDraft draft = CreateTriggerDraft.FromState(_createTriggerState, _createTriggerTarget);
                if (string.Equals(draft.TriggerType, "CSharpScript", StringComparison.OrdinalIgnoreCase))
                {
                    if (string.IsNullOrWhiteSpace(draft.CSharpContent))
                    {
                        SetProgress("ProgressGeneratingChange");
                        string generatedContent = null;
                        await ExecuteModelWithFallbackAsync(CreateTriggerCodeGenerationService.BuildRequest(draft, route, _createTriggerContext), null, false, token, true, content =>
                        {
                            SetProgress("ProgressValidatingCode");
                            generatedContent = CreateTriggerCodeGenerationService.ParseAndValidate(content, CreateTriggerCodeGenerationService.RequiresApplicationLogging(route), draft, _createTriggerTarget);
                            return content;
                        }, true);
                        draft.CSharpContent = generatedContent;
                    }
                    else
                    {
                        SetProgress("ProgressValidatingCode");
                        draft.CSharpContent = CreateTriggerCodeGenerationService.NormalizeAndValidateBody(
                            draft.CSharpContent,
                            CreateTriggerCodeGenerationService.RequiresApplicationLogging(route),
                            draft,
                            _createTriggerTarget);
                    }
                }
                token.ThrowIfCancellationRequested();
                SetProgress("ProgressBuildingPreview");
                AssistantContextInfo previewContext = _createTriggerContext;
                // The fingerprint records the editor or collection state at preview time.
                // allowExistingEditor is false here, so an editor open on an existing trigger is
                // ignored for a create.
                string uiFingerprint = GetCreateTriggerUiFingerprint(previewContext);
                // Target, draft, context and fingerprint are stored together with the change set
                // so the pending preview describes one consistent snapshot.
                _pendingCreateTriggerTarget = _createTriggerTarget;
                _pendingCreateTriggerDraft = draft;
                _pendingCreateTriggerContext = previewContext;
                _pendingCreateTriggerUiFingerprint = uiFingerprint;
                _pendingCreateTriggerChangeSet = _createTriggerApplyCoordinator.Preview(_pendingCreateTriggerTarget, draft, uiFingerprint);
                OnPropertyChanged("HasPendingCreateQueryChange"); OnPropertyChanged("CreateQueryPreview"); RaiseCommandState();
                AddAssistant(UiText("ReviewTriggerChanges"));
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { ClearCreateTriggerPreview(); AddAssistant(UiText("UnablePrepareTriggerPreview", AiRedactor.Redact(ex.Message))); }
        }

        /// <summary>
        /// Builds a repair or optimization preview for an existing trigger of the context query.
        /// Exactly one diagnostic candidate must match; zero or several stop with a message.
        /// </summary>
        private async Task PrepareTriggerRepairPreviewAsync(string question, AssistantQuestionRoute route, CancellationToken token)
        {
            QueryViewModel target = _context == null ? null : _context.Query;
            if (target == null || target.Query == null)
            {
                AddAssistant(UiText("UnableIdentifyTriggerQuery"));
                return;
            }
            try
            {
                bool optimization = route != null && route.Operation == "Optimize";
                string changeDescription = BuildTriggerRequestedChange(question, route);
                List<TriggerInfoModel> candidates = CreateTriggerCodeGenerationService.FindDiagnosticCandidates(
                    target, _context, changeDescription);
                if (candidates.Count != 1)
                {
                    AddAssistant(UiText("UnableIdentifyTrigger"));
                    return;
                }
                TriggerInfoModel trigger = candidates[0];
                Guid triggerId = CreateTriggerCodeGenerationService.ResolveTriggerId(target, _context, trigger);
                CreateTriggerDraft draft = CreateTriggerDraft.FromExisting(target, trigger, triggerId, changeDescription);
                // When the route can be met by configuration alone, no code is generated.
                // Otherwise the current code's use of "LogInfo" decides whether the regenerated
                // code must keep logging.
                if (!draft.TryApplyConfiguration(route))
                {
                    bool requiresLogging = (draft.CSharpContent ?? "").IndexOf("LogInfo", StringComparison.Ordinal) >= 0;
                    SetProgress("ProgressGeneratingChange");
                    string proposedContent = null;
                    await ExecuteModelWithFallbackAsync(
                        optimization
                            ? CreateTriggerCodeGenerationService.BuildOptimizationRequest(
                                draft, route, _context, changeDescription)
                            : CreateTriggerCodeGenerationService.BuildRepairRequest(draft, route, _context, changeDescription),
                        null,
                        false,
                        token,
                        true,
                        content =>
                        {
                            SetProgress("ProgressValidatingCode");
                            proposedContent = CreateTriggerCodeGenerationService.ParseAndValidate(
                                content, requiresLogging, draft, target);
                            return content;
                        },
                        true);
                    // Comparison ignores surrounding whitespace, so "x;\n" and "x;" count as
                    // unchanged. An unchanged optimization is a no-op with a message; an unchanged
                    // repair throws into the catch, which clears the preview and reports the
                    // failure.
                    if (string.Equals((draft.CSharpContent ?? "").Trim(), (proposedContent ?? "").Trim(), StringComparison.Ordinal))
                    {
                        if (optimization)
                        {
                            ClearCreateTriggerPreview();
                            AddAssistant(UiText("TriggerOptimizationUnchanged"));
                            return;
                        }
                        throw new InvalidOperationException("The generated Trigger repair did not change the current code.");
                    }
                    draft.CSharpContent = proposedContent;
                }
                token.ThrowIfCancellationRequested();
                SetProgress("ProgressBuildingPreview");
                // allowExistingEditor is true because a repair edits an existing trigger, so that
                // editor's fingerprint is preferred when it is available.
                string uiFingerprint = GetCreateTriggerUiFingerprint(_context, true);
                _pendingCreateTriggerTarget = target;
                _pendingCreateTriggerDraft = draft;
                _pendingCreateTriggerContext = _context;
                _pendingCreateTriggerUiFingerprint = uiFingerprint;
                _pendingCreateTriggerChangeSet = _createTriggerApplyCoordinator.Preview(target, draft, uiFingerprint);
                OnPropertyChanged("HasPendingCreateQueryChange"); OnPropertyChanged("CreateQueryPreview"); RaiseCommandState();
                AddAssistant(UiText("ReviewTriggerChanges"));
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { ClearCreateTriggerPreview(); AddAssistant(UiText("UnablePrepareTriggerPreview", AiRedactor.Redact(ex.Message))); }
        }

        /// <summary>
        /// Builds a preview for the script field open in the trigger script editor. It is reached
        /// only after HandleSend has checked that this editor target exists and is available, and
        /// the fingerprint below relies on that.
        /// </summary>
        private async Task PrepareTriggerScriptFieldPreviewAsync(string question, AssistantQuestionRoute route, CancellationToken token)
        {
            try
            {
                bool optimization = route != null && route.Operation == "Optimize";
                TriggerScriptFieldDraft draft = TriggerScriptFieldDraft.FromContext(
                    _context, BuildTriggerRequestedChange(question, route));
                SetProgress("ProgressGeneratingChange");
                string proposedContent = null;
                await ExecuteModelWithFallbackAsync(
                    TriggerScriptFieldCodeGenerationService.BuildRequest(draft, route, _context),
                    null,
                    false,
                    token,
                    true,
                    content =>
                    {
                        SetProgress("ProgressValidatingCode");
                        proposedContent = TriggerScriptFieldCodeGenerationService.ParseAndValidate(content, draft);
                        return content;
                    },
                    true);
                // Trimmed ordinal comparison as in the repair path: an unchanged optimization ends
                // quietly with a message, while any other unchanged result becomes an error.
                if (string.Equals((draft.CurrentContent ?? "").Trim(), (proposedContent ?? "").Trim(), StringComparison.Ordinal))
                {
                    if (optimization)
                    {
                        ClearTriggerScriptFieldPreview();
                        AddAssistant(UiText("TriggerOptimizationUnchanged"));
                        return;
                    }
                    throw new InvalidOperationException("The generated Trigger field draft did not change the current code.");
                }
                draft.ProposedContent = proposedContent;
                token.ThrowIfCancellationRequested();
                SetProgress("ProgressBuildingPreview");
                // The fingerprint comes straight from the script editor, unlike the trigger paths,
                // which choose between editor and collection.
                string uiFingerprint = _context.TriggerScriptEditorTarget.CurrentFingerprint;
                _pendingTriggerScriptFieldDraft = draft;
                _pendingTriggerScriptFieldContext = _context;
                _pendingTriggerScriptFieldUiFingerprint = uiFingerprint;
                _pendingTriggerScriptFieldChangeSet = _triggerScriptFieldApplyCoordinator.Preview(draft, uiFingerprint);
                OnPropertyChanged("HasPendingCreateQueryChange");
                OnPropertyChanged("CreateQueryPreview");
                RaiseCommandState();
                AddAssistant(UiText("ReviewTriggerScriptFieldChanges"));
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                ClearTriggerScriptFieldPreview();
                AddAssistant(UiText("UnablePrepareTriggerScriptFieldPreview", AiRedactor.Redact(ex.Message)));
            }
        }

        private static string GetCreateTriggerUiFingerprint(AssistantContextInfo context)
        {
            return GetCreateTriggerUiFingerprint(context, false);
        }

        /// <summary>
        /// Prefers the trigger editor's fingerprint when the editor is available and either editing
        /// a new trigger or allowed to be an existing one; otherwise it uses an available trigger
        /// collection, else null. For example, a create with an existing trigger open in the editor
        /// falls back to the collection fingerprint.
        /// </summary>
        private static string GetCreateTriggerUiFingerprint(AssistantContextInfo context, bool allowExistingEditor)
        {
            if (context == null) return null;
            if (context.TriggerEditorTarget != null && context.TriggerEditorTarget.IsAvailable)
            {
                if (allowExistingEditor || context.TriggerEditorTarget.IsNewTrigger)
                    return context.TriggerEditorTarget.CurrentFingerprint;
            }
            if (context.TriggerCollectionTarget != null && context.TriggerCollectionTarget.IsAvailable) return context.TriggerCollectionTarget.CurrentFingerprint;
            return null;
        }

        private static bool IsCreateTriggerRoute(AssistantQuestionRoute route)
        {
            // Add and Create operations on the Trigger module; this never overlaps
            // IsTriggerRepairRoute, which covers Edit, Configure and Optimize.
            return route != null && route.Intent == "ModifyQuery" && route.Module == "Trigger"
                && (route.Operation == "Add" || route.Operation == "Create");
        }

        private static bool IsSupportedModifyQueryRoute(AssistantQuestionRoute route)
        {
            // Every ManageMapping route qualifies whatever its module; ModifyQuery qualifies for
            // the listed modules and for trigger repair operations.
            if (route == null) return false;
            if (route.Intent == "ManageMapping") return true;
            return route.Intent == "ModifyQuery"
                && (route.Module == "Query" || route.Module == "QuerySetting"
                    || route.Module == "Mapping"
                    || route.Module == "Converter" || route.Module == "InsertUpdate"
                    || IsTriggerRepairRoute(route));
        }

        private static bool IsGlobalFunctionMutationRoute(AssistantQuestionRoute route)
        {
            // The Delete operation is included, so previews for this module also cover removal.
            return route != null && route.Intent == "ModifyQuery" && route.Module == "GlobalFunction"
                && (route.Operation == "Create" || route.Operation == "Add" || route.Operation == "Edit"
                    || route.Operation == "Configure" || route.Operation == "Optimize"
                    || route.Operation == "Delete");
        }

        private static bool IsTriggerRepairRoute(AssistantQuestionRoute route)
        {
            return route != null && route.Intent == "ModifyQuery" && route.Module == "Trigger"
                && (route.Operation == "Edit" || route.Operation == "Configure"
                    || route.Operation == "Optimize");
        }

        /// <summary>
        /// Only Query, Module and Target are copied into the saved context, so trigger editor
        /// targets are not restored when the clarification resumes.
        /// </summary>
        private void BeginModifyClarification(
            string question,
            AssistantQuestionRoute route)
        {
            _pendingModifyClarificationQuestion = question;
            _pendingModifyClarificationRoute = route;
            _pendingModifyClarificationContext = _context == null ? null : new AssistantContextInfo
            {
                Query = _context.Query,
                Module = _context.Module,
                Target = _context.Target
            };
        }

        /// <summary>
        /// Copies the saved route's intent, module, operation and explicit query name onto the new
        /// route, so the user's reply, which may be only an interval, is treated as the original
        /// request. Missing information is cleared and the mode forced to Procedure.
        /// RequiredSources is copied so later changes do not alter the saved route.
        /// </summary>
        private void ApplyModifyClarificationContinuation(AssistantQuestionRoute route)
        {
            AssistantQuestionRoute savedRoute = _pendingModifyClarificationRoute;
            if (route == null || savedRoute == null) return;
            route.Intent = savedRoute.Intent;
            route.Module = savedRoute.Module;
            route.Operation = savedRoute.Operation;
            route.AnswerMode = "Procedure";
            route.ExplicitQueryName = savedRoute.ExplicitQueryName;
            route.RequiresQueryContext = true;
            route.RequiredSources = new List<string>(savedRoute.RequiredSources ?? new List<string>());
            route.MissingInformation.Clear();
            route.ContinuesActiveWorkflow = true;
        }

        private async Task AskForScheduleIntervalAsync(
            string question,
            AssistantQuestionRoute route,
            CancellationToken token)
        {
            // ScheduleInterval is added at most once, so repeated asks do not duplicate it.
            route.AnswerMode = "Clarification";
            if (!route.MissingInformation.Contains("ScheduleInterval"))
                route.MissingInformation.Add("ScheduleInterval");
            SetProgress("ProgressWaitingForAi");
            await AskModelAsync(question, null, false, route, null, token);
        }

        private void ClearModifyClarification()
        {
            _pendingModifyClarificationQuestion = null;
            _pendingModifyClarificationRoute = null;
            _pendingModifyClarificationContext = null;
        }

        private static bool RequiresImplementationConfirmation(AssistantQuestionRoute route)
        {
            // Requested and recommended values are compared without case, so "Trigger" against
            // "trigger" needs no confirmation; either being blank also skips it.
            return route != null
                && route.ImplementationDecision == "Pending"
                && !string.IsNullOrWhiteSpace(route.RequestedImplementation)
                && !string.IsNullOrWhiteSpace(route.RecommendedImplementation)
                && !string.Equals(
                    route.RequestedImplementation,
                    route.RecommendedImplementation,
                    StringComparison.OrdinalIgnoreCase);
        }

        private void BeginImplementationChoice(
            string question,
            AssistantQuestionRoute route,
            AssistantContextInfo context)
        {
            // The first pending choice is kept; a later confirmation request does not overwrite it
            // until the choice is cleared.
            if (_pendingImplementationRoute != null) return;
            _pendingImplementationQuestion = question;
            _pendingImplementationRoute = route;
            _pendingImplementationContext = context;
        }

        /// <summary>
        /// Resolves a pending implementation choice with the user's reply. A reply that does not
        /// continue the workflow abandons the choice. A Pending or None decision asks again using
        /// the saved values. Otherwise the saved context is returned and mutationQuestion is
        /// rewritten to carry the original request with the decision. The out context stays null in
        /// the first two cases.
        /// </summary>
        private AssistantQuestionRoute ApplyImplementationChoiceContinuation(
            AssistantQuestionRoute route,
            ref string mutationQuestion,
            out AssistantContextInfo context)
        {
            context = null;
            if (_pendingImplementationRoute == null || route == null) return route;
            if (!route.ContinuesActiveWorkflow)
            {
                ClearImplementationChoice();
                return route;
            }
            if (route.ImplementationDecision == "Pending" || route.ImplementationDecision == "None")
            {
                route.RequestedImplementation = _pendingImplementationRoute.RequestedImplementation;
                route.RecommendedImplementation = _pendingImplementationRoute.RecommendedImplementation;
                route.RecommendationReason = _pendingImplementationRoute.RecommendationReason;
                route.ImplementationDecision = "Pending";
                if (!route.MissingInformation.Contains("ImplementationConfirmation"))
                    route.MissingInformation.Add("ImplementationConfirmation");
                route.AnswerMode = "Clarification";
                return route;
            }
            AssistantQuestionRoute suggested = _pendingImplementationRoute;
            string original = _pendingImplementationQuestion;
            context = _pendingImplementationContext;
            if (route.ImplementationDecision == "UseRequested")
            {
                // The saved route is reused as is, but the current reply's language is kept so the
                // answer follows the language the user just wrote in.
                string language = route.Language;
                route = suggested;
                route.Language = language;
                route.ImplementationDecision = "UseRequested";
                route.MissingInformation.Remove("ImplementationConfirmation");
                route.ContinuesActiveWorkflow = true;
                route.AnswerMode = route.MissingInformation.Count == 0 ? "Procedure" : "Clarification";
                mutationQuestion = "The user explicitly confirmed the requested implementation " + route.RequestedImplementation
                    + ". Implement the original request without switching to " + route.RecommendedImplementation + "."
                    + "\nOriginal request: " + original;
            }
            else
            {
                // Any decision other than UseRequested reaches here and takes the recommended
                // implementation, reshaping the current route.
                ConfigureRecommendedImplementationRoute(route, suggested.RecommendedImplementation);
                // route.CodeCapabilities is used directly, so it must not be null here; the saved
                // list becomes empty when null. The union drops case-only duplicates, keeping the
                // first spelling: {"Logging"} with {"logging", "Http"} gives {"Logging", "Http"}.
                route.CodeCapabilities = route.CodeCapabilities.Union(
                        suggested.CodeCapabilities ?? new List<string>(),
                        StringComparer.OrdinalIgnoreCase).ToList();
                route.MissingInformation.Remove("ImplementationConfirmation");
                route.ContinuesActiveWorkflow = true;
                mutationQuestion = "The user accepted the recommended implementation "
                    + suggested.RecommendedImplementation + " instead of " + suggested.RequestedImplementation
                    + ". Implement the original business goal with the recommended CrossSync feature."
                    + "\nOriginal request: " + original;
            }
            // The choice is cleared only after both resolving branches, so a re-ask keeps it
            // pending.
            ClearImplementationChoice();
            return route;
        }

        /// <summary>
        /// Rewrites the route's identity for the chosen implementation: Converter, Mapping,
        /// QuerySetting and Trigger map to fixed intent, module and operation values, and any other
        /// name becomes a GenerateCode route whose module is that name. RequiredSources is cleared
        /// and exactly one source added.
        /// </summary>
        private static void ConfigureRecommendedImplementationRoute(
            AssistantQuestionRoute route,
            string implementation)
        {
            route.RecommendedImplementation = implementation;
            route.ImplementationDecision = "UseRecommended";
            // Only GlobalFunction runs without a query context.
            route.RequiresQueryContext = implementation != "GlobalFunction";
            route.RequiredSources.Clear();
            if (implementation == "Converter")
            {
                route.Intent = "ManageMapping";
                route.Module = "Converter";
                route.Operation = "Edit";
                route.AnswerMode = "Procedure";
                route.RequiredSources.Add("Mapping");
            }
            else if (implementation == "Mapping")
            {
                route.Intent = "ManageMapping";
                route.Module = "Mapping";
                route.Operation = "Edit";
                route.AnswerMode = "Procedure";
                route.RequiredSources.Add("Mapping");
            }
            else if (implementation == "QuerySetting")
            {
                route.Intent = "ModifyQuery";
                route.Module = "QuerySetting";
                route.Operation = "Configure";
                route.AnswerMode = "Procedure";
                route.RequiredSources.Add("QueryConfig");
            }
            else if (implementation == "Trigger")
            {
                route.Intent = "ModifyQuery";
                route.Module = "Trigger";
                // "Add" makes the rewritten route match IsCreateTriggerRoute, so HandleSend runs
                // the create-trigger workflow for it.
                route.Operation = "Add";
                route.AnswerMode = "Procedure";
                route.RequiredSources.Add("QueryConfig");
            }
            else
            {
                // For example, "GlobalFunction" yields Intent "GenerateCode", Module
                // "GlobalFunction", Operation "Create" and mode "Code". Because the intent is not
                // ModifyQuery, IsGlobalFunctionMutationRoute does not match it.
                route.Intent = "GenerateCode";
                route.Module = implementation;
                route.Operation = "Create";
                route.AnswerMode = "Code";
                route.RequiredSources.Add("CodeContext");
            }
        }
    }
}
