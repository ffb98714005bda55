/*
 * Turns model output into reviewable previews for query, converter and global-function changes,
 * applies or cancels the one pending preview, resumes a deferred question once the user picks a
 * log source, and routes new questions through the model. Each preparation method fills its own
 * group of pending fields (draft, change set, context, fingerprint) and then raises
 * HasPendingCreateQueryChange, CreateQueryPreview and the command state. ApplyCreateQuery and
 * CancelCreateQuery then check those groups in a fixed order: trigger script field, global
 * function, create trigger, modify query, create query. The Clear methods reset a group and notify
 * only if a preview existed. ContinuePending takes the question and route saved before a log
 * choice was needed and clears them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ObdeNix.CrossSync.AI;
using ObdeNix.CrossSync.AI.Apply;
using ObdeNix.CrossSync.AI.Chat;
using ObdeNix.CrossSync.AI.Context;
using ObdeNix.CrossSync.AI.Contracts;
using ObdeNix.CrossSync.AI.Providers;
using SQLServer2MongoDb.ViewModels;

namespace ObdeNix.CrossSync.ViewModels
{
    public partial class ChatbotViewModel : BaseViewModel
    {
        /// <summary>
        /// Forgets the question, route and context saved for a pending implementation choice. The
        /// three fields are always reset together.
        /// </summary>
        private void ClearImplementationChoice()
        {
            _pendingImplementationQuestion = null;
            _pendingImplementationRoute = null;
            _pendingImplementationContext = null;
        }

        /// <summary>
        /// Builds a modify preview for the query in the current context. It picks the converter
        /// candidates, may stop to ask the user to choose among several, sends one model request,
        /// parses and validates the draft inside the model callback, and stores the result as the
        /// pending modify preview. Clarification, no-change, unsupported and general errors each
        /// clear any modify preview and reply with their own message. Cancellation is rethrown to
        /// the caller.
        /// </summary>
        private async Task PrepareModifyQueryPreviewAsync(string question, AssistantQuestionRoute route, CancellationToken token)
        {
            // A context query with a null inner Query cannot be edited, so the method replies and
            // stores nothing.
            if (_context?.Query?.Query == null)
            {
                AddAssistant(UiText("UnableIdentifyQueryUpdate"));
                return;
            }

            try
            {
                var target = _context.Query;
                ModifyQueryDraft draft = null;
                // Mapping and converter requests need the converter source. This flag picks the
                // progress text and is passed to the model call.
                var editorInputRequired = route.Intent == "ManageMapping" || route.Module == "Mapping" || route.Module == "Converter";
                var converterOptimization = ModifyQueryDraftService.IsConverterOptimizationRoute(route);
                // Diagnosis text is gathered only when the route continues an active diagnosis.
                // Otherwise it stays null, and converterAlteration below is false.
                var liveDiagnosis = IsActiveDiagnosisContinuation(route) ? BuildActiveDiagnosisContext(question) : null;
                SetProgress(editorInputRequired ? "ProgressReadingConverter" : "ProgressPreparingContext");
                var converterAlteration = !string.IsNullOrWhiteSpace(liveDiagnosis) && route.Module == "Converter";
                // Optimization takes priority over diagnosis-driven alteration. If neither
                // applies, the edit uses the editable converters that match the question.
                var converterCandidates = converterOptimization
                    ? ModifyQueryDraftService.FindConverterOptimizationCandidates(target, _context, question)
                    : converterAlteration
                    ? ModifyQueryDraftService.FindConverterCandidates(target, _context, liveDiagnosis)
                    : ModifyQueryDraftService.FindEditableConverterCandidates(target, _context, question);
                // Optimization and alteration need exactly one converter. With zero, or with two
                // or more, the reply may answer an earlier choice. If not, the user is either told
                // nothing matched, told the offered choice was not taken, or asked to pick.
                if ((converterAlteration || converterOptimization) && converterCandidates.Count != 1)
                {
                    var resolved = ResolvePendingConverterChoice(question);
                    if (resolved != null)
                    {
                        converterCandidates = resolved;
                        // The stored original request replaces the reply that only named the
                        // converter, so the model receives the real change request.
                        question = _pendingConverterQuestion;
                        ClearPendingConverterChoice();
                    }
                    else if (converterCandidates.Count == 0)
                    {
                        ClearPendingConverterChoice();
                        AddAssistant(UiText("UnableIdentifyConverter"));
                        return;
                    }
                    else if (_pendingConverterCandidates != null && _pendingConverterCandidates.Count > 0)
                    {
                        var previous = string.Join(", ", _pendingConverterCandidates.Select(GetMappingIdentity));
                        ClearPendingConverterChoice();
                        AddAssistant(UiText("ConverterChoiceNotOffered", previous));
                        return;
                    }
                    else
                    {
                        // Saves the candidates and question. On the next call,
                        // ResolvePendingConverterChoice can match the reply against them.
                        _pendingConverterCandidates = converterCandidates;
                        _pendingConverterQuestion = question;
                        AddAssistant(UiText("MultipleConverters", string.Join(", ", converterCandidates.Select(GetMappingIdentity))));
                        return;
                    }
                }
                else
                {
                    // When no choice is needed, any leftover pending choice is discarded so a
                    // later reply cannot resolve it by mistake.
                    ClearPendingConverterChoice();
                }

                // The sole candidate's identity fills the context target only when none was set.
                // An existing target is never overwritten.
                if (converterCandidates.Count == 1 && _context != null && string.IsNullOrWhiteSpace(_context.Target))
                {
                    _context.Target = GetMappingIdentity(converterCandidates[0]);
                }
                // For a plain edit, two or more matching converters give none to the request
                // rather than a guessed one. For example, three matches become an empty list.
                if (!converterAlteration && !converterOptimization && converterCandidates.Count != 1)
                {
                    converterCandidates.Clear();
                }

                // In optimization mode the first candidate is the target. Its current text comes
                // from the open code editor when the context has one, otherwise from the converter
                // function's stored content.
                var optimizationTarget = converterOptimization ? converterCandidates[0] : null;
                var optimizationCurrentContent = converterOptimization
                    ? _context?.CodeEditorTarget != null
                        ? _context.CodeEditorTarget.CurrentContent
                        : optimizationTarget.ConverterFunction.Content
                    : null;
                // For a non-optimization converter edit with an open editor and exactly one
                // candidate, validation checks the draft against the editor's live text instead of
                // stored content.
                var liveEditorTarget = !converterOptimization &&
                    route.Module == "Converter" &&
                    _context?.CodeEditorTarget != null &&
                    converterCandidates.Count == 1
                    ? converterCandidates[0]
                    : null;
                var liveEditorCurrentContent = liveEditorTarget == null
                    ? null
                    : _context.CodeEditorTarget.CurrentContent;
                // Only a route that continues an active workflow gets earlier conversation
                // context. The newest message is left out. Math.Max keeps the Take count at zero
                // when Messages is empty.
                var mutationContinuationContext = route != null && route.ContinuesActiveWorkflow
                    ? BuildMutationContinuationContext(Messages.Take(Math.Max(0, Messages.Count - 1)))
                    : null;

                SetProgress("ProgressGeneratingChange");
                // The question goes through RedactForProvider with a limit of 4000 before it
                // enters the request. The callback sets draft through the closure and returns the
                // content unchanged.
                await ExecuteModelWithFallbackAsync(
                    ModifyQueryDraftService.BuildRequest(
                        RedactForProvider(question, 4000),
                        target,
                        route,
                        _context,
                        liveDiagnosis,
                        converterCandidates,
                        mutationContinuationContext),
                    null,
                    false,
                    token,
                    editorInputRequired,
                    content =>
                    {
                        SetProgress("ProgressValidatingCode");
                        // Any exception thrown here or by the model call goes to the catch blocks
                        // below, so no pending field is set for a failed draft.
                        draft = ModifyQueryDraftService.ParseAndValidate(
                            content,
                            target,
                            route,
                            converterOptimization
                                ? optimizationTarget
                                : liveEditorTarget,
                            converterOptimization
                                ? optimizationCurrentContent
                                : liveEditorCurrentContent);
                        return content;
                    },
                    true);
                // A stop requested while the model ran ends the method here, before any preview
                // state is stored.
                token.ThrowIfCancellationRequested();

                SetProgress("ProgressBuildingPreview");
                // These fields together are what the modify branch of ApplyCreateQuery reads. The
                // editor content is saved now so the apply step can receive the text the preview
                // was built from.
                _pendingModifyQueryTarget = target;
                _pendingModifyQueryDraft = draft;
                _pendingModifyQueryContext = _context;
                _pendingCodeEditorContent = _context?.CodeEditorTarget != null ? _context.CodeEditorTarget.CurrentContent : null;
                _pendingModifyQueryModule = route.Module;
                // The code editor target is passed only for Converter module changes. Every other
                // module previews without it.
                _pendingModifyQueryChangeSet = _modifyQueryApplyCoordinator.Preview(
                    target,
                    draft,
                    route.Module == "Converter" && _context != null
                        ? _context.CodeEditorTarget
                        : null);
                // Every preview kind raises these two shared properties, so the view shows
                // whichever preview is now pending.
                OnPropertyChanged(nameof(HasPendingCreateQueryChange));
                OnPropertyChanged(nameof(CreateQueryPreview));
                RaiseCommandState();
                AddAssistant(UiText("ReviewChanges"));
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown unchanged so the caller's stop handling runs, not the
                // generic error branch below.
                throw;
            }
            catch (ModifyQueryClarificationRequiredException clarification)
            {
                // The preview is cleared before asking for clarification, so an old modify preview
                // cannot be applied with the unanswered question.
                ClearModifyQueryPreview();
                BeginModifyClarification(question, route);
                // The missing-information item is added only once, so repeated clarification
                // rounds do not duplicate it.
                if (!route.MissingInformation.Contains(clarification.MissingInformation))
                {
                    route.MissingInformation.Add(clarification.MissingInformation);
                }
                await AskForScheduleIntervalAsync(question, route, token);
            }
            catch (ConverterOptimizationNoChangeException)
            {
                ClearModifyQueryPreview();
                AddAssistant(UiText("ConverterOptimizationUnchanged"));
            }
            catch (NotSupportedException unsupported)
            {
                ClearModifyQueryPreview();
                AddAssistant(UiText("UnsupportedChangeRequest", AiRedactor.Redact(unsupported.Message)));
            }
            catch (Exception ex)
            {
                ClearModifyQueryPreview();
                // The full exception text goes to the chatbot log under ModifyQueryPreview. The
                // user sees only the redacted message.
                ChatbotLogWriter.Write("ModifyQueryPreview", ex.ToString());
                AddAssistant(UiText("UnablePrepareQueryPreview", AiRedactor.Redact(ex.Message)));
            }
        }

        /// <summary>
        /// Builds a create, update or delete preview for a global function. Delete drafts are built
        /// locally. Other operations are drafted by the model and validated against the function
        /// list. The preview is tied to a fingerprint of the UI or stored state it was built from.
        /// </summary>
        private async Task PrepareGlobalFunctionPreviewAsync(
            string question,
            AssistantQuestionRoute route,
            CancellationToken token)
        {
            try
            {
                // Without a current context, a new one with the "Global functions" module is used,
                // so the code below can read its targets without null checks on the context.
                var context = _context ?? new AssistantContextInfo { Module = "Global functions" };
                var collection = context.GlobalFunctionCollectionTarget;
                // Functions come from the open collection view when it is available, otherwise
                // from settings. A null list becomes empty, null entries are dropped, and the list
                // holds Clone() results rather than the listed instances.
                var functions = ((collection != null && collection.IsAvailable
                        ? collection.CurrentFunctions
                        : SQLServer2MongoDb.Settings.GeneralSetting.Instance.SettingData.GlobalFunctions)
                        ?? Enumerable.Empty<SQLServer2MongoDb.Models.GlobalFunctionModel>())
                    .Where(x => x != null)
                    .Select(x => x.Clone())
                    .ToList();
                var operation = GlobalFunctionDraftService.NormalizeOperation(route.Operation);
                var target = default(SQLServer2MongoDb.Models.GlobalFunctionModel);
                // Every operation except Create must resolve to exactly one existing function.
                // Zero or several matches stop with a message.
                if (operation != "Create")
                {
                    var candidates = GlobalFunctionDraftService.FindCandidates(functions, context, question);
                    if (candidates.Count != 1)
                    {
                        AddAssistant(UiText("UnableIdentifyGlobalFunction"));
                        return;
                    }

                    target = candidates[0];
                }

                GlobalFunctionDraft draft;
                // Delete needs no model call. The draft carries the target's own name and code as
                // both original and new values, plus where the function is used.
                if (operation == "Delete")
                {
                    draft = new GlobalFunctionDraft
                    {
                        Operation = "Delete",
                        TargetFunctionId = target.Id,
                        OriginalName = target.Name,
                        OriginalCode = target.Code,
                        Name = target.Name,
                        Code = target.Code,
                        UsageLocations = GlobalFunctionUsageInspector.Find(target)
                    };
                }
                else
                {
                    SetProgress("ProgressGeneratingChange");
                    draft = null;
                    // For Create, target is still null here, so the request and validation receive
                    // no existing function.
                    await ExecuteModelWithFallbackAsync(
                        GlobalFunctionDraftService.BuildRequest(
                            RedactForProvider(question, 4000),
                            route,
                            context,
                            functions,
                            target),
                        null,
                        false,
                        token,
                        true,
                        content =>
                        {
                            SetProgress("ProgressValidatingCode");
                            draft = GlobalFunctionDraftService.ParseAndValidate(
                                content,
                                operation,
                                target,
                                functions);
                            return content;
                        },
                        true);
                }
                token.ThrowIfCancellationRequested();

                SetProgress("ProgressBuildingPreview");
                var editor = context.GlobalFunctionEditorTarget;
                string uiFingerprint;
                // The editor fingerprint is used only when the editor shows the right kind of
                // function: a new one for Create, an existing one for update. For example, an
                // update while the editor holds an unsaved new function falls back to the
                // collection, or else to settings.
                if (operation != "Delete"
                    && editor != null
                    && editor.IsAvailable
                    && (operation == "Create"
                        ? editor.IsNewFunction
                        : !editor.IsNewFunction))
                {
                    uiFingerprint = editor.CurrentFingerprint;
                }
                else if (collection != null && collection.IsAvailable)
                {
                    uiFingerprint = collection.CurrentFingerprint;
                }
                else
                {
                    uiFingerprint = GlobalFunctionApplyCoordinator.Fingerprint(
                        SQLServer2MongoDb.Settings.GeneralSetting.Instance.SettingData.GlobalFunctions);
                }

                _pendingGlobalFunctionDraft = draft;
                _pendingGlobalFunctionContext = context;
                // The change set records the fingerprint. Apply later passes the same draft and
                // change set to the coordinator.
                _pendingGlobalFunctionChangeSet = _globalFunctionApplyCoordinator.Preview(draft, uiFingerprint);
                OnPropertyChanged(nameof(HasPendingCreateQueryChange));
                OnPropertyChanged(nameof(CreateQueryPreview));
                RaiseCommandState();
                AddAssistant(UiText("ReviewGlobalFunctionChanges"));
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Unlike the modify path, failures here are not written to the chatbot log. Only
                // the redacted message is shown.
                ClearGlobalFunctionPreview();
                AddAssistant(UiText("UnablePrepareGlobalFunctionPreview", AiRedactor.Redact(ex.Message)));
            }
        }

        /// <summary>
        /// Runs the apply command for whichever preview is pending, checking in a fixed order and
        /// stopping after the first match. In each branch the preview is cleared only after a
        /// successful apply. If the apply throws, the catch shows the redacted error and the
        /// preview stays pending for a retry or cancel.
        /// </summary>
        private void ApplyCreateQuery()
        {
            if (_pendingTriggerScriptFieldChangeSet != null && _pendingTriggerScriptFieldDraft != null)
            {
                try
                {
                    var editor = _pendingTriggerScriptFieldContext?.TriggerScriptEditorTarget;
                    _triggerScriptFieldApplyCoordinator.ApplyToEditor(
                        _pendingTriggerScriptFieldDraft,
                        _pendingTriggerScriptFieldChangeSet,
                        editor,
                        _pendingTriggerScriptFieldUiFingerprint,
                        CreateQueryApplyDecision.Confirm);
                    AddAssistant(UiText("TriggerScriptFieldEditorUpdated"));
                    ClearTriggerScriptFieldPreview();
                }
                catch (Exception ex)
                {
                    AddAssistant(UiText("UnableApplyTriggerScriptField", AiRedactor.Redact(ex.Message)));
                }

                return;
            }

            if (_pendingGlobalFunctionChangeSet != null && _pendingGlobalFunctionDraft != null)
            {
                try
                {
                    var editor = _pendingGlobalFunctionContext?.GlobalFunctionEditorTarget;
                    var collection = _pendingGlobalFunctionContext?.GlobalFunctionCollectionTarget;
                    // This repeats the editor test used for the fingerprint in
                    // PrepareGlobalFunctionPreviewAsync, so the draft goes to the same place the
                    // fingerprint came from.
                    var uiApplied = !_pendingGlobalFunctionDraft.IsDelete
                        && editor != null
                        && editor.IsAvailable
                        && (_pendingGlobalFunctionDraft.IsCreate
                            ? editor.IsNewFunction
                            : !editor.IsNewFunction);
                    if (uiApplied)
                    {
                        // The editor path only updates the open editor. Nothing is persisted here,
                        // unlike the two branches below.
                        _globalFunctionApplyCoordinator.ApplyToEditor(
                            _pendingGlobalFunctionDraft,
                            _pendingGlobalFunctionChangeSet,
                            editor);
                        AddAssistant(UiText("GlobalFunctionEditorUpdated"));
                    }
                    else if (collection != null && collection.IsAvailable)
                    {
                        // With a collection view open, the change is persisted first and then
                        // shown in the collection.
                        _globalFunctionApplyCoordinator.ApplyPersistent(
                            _pendingGlobalFunctionDraft,
                            _pendingGlobalFunctionChangeSet);
                        _globalFunctionApplyCoordinator.ApplyToCollection(
                            _pendingGlobalFunctionDraft,
                            _pendingGlobalFunctionChangeSet,
                            collection);
                        AddAssistant(UiText(
                            _pendingGlobalFunctionDraft.IsDelete
                                ? "GlobalFunctionDeleted"
                                : "GlobalFunctionSaved",
                            _pendingGlobalFunctionDraft.Name));
                    }
                    else
                    {
                        _globalFunctionApplyCoordinator.ApplyPersistent(_pendingGlobalFunctionDraft, _pendingGlobalFunctionChangeSet);
                        AddAssistant(UiText(_pendingGlobalFunctionDraft.IsDelete ? "GlobalFunctionDeleted" : "GlobalFunctionSaved", _pendingGlobalFunctionDraft.Name));
                    }
                    ClearGlobalFunctionPreview();
                }
                catch (Exception ex)
                {
                    AddAssistant(UiText("UnableApplyGlobalFunction", AiRedactor.Redact(ex.Message)));
                }

                return;
            }

            // A trigger preview also needs its target, since every apply path and message reads
            // it.
            if (_pendingCreateTriggerChangeSet != null && _pendingCreateTriggerDraft != null && _pendingCreateTriggerTarget != null)
            {
                try
                {
                    CreateQueryApplyResult result;
                    var editor = _pendingCreateTriggerContext?.TriggerEditorTarget;
                    var collection = _pendingCreateTriggerContext?.TriggerCollectionTarget;
                    // The editor takes the trigger when the draft is an update, or when the editor
                    // holds a new trigger, and a UI fingerprint was recorded.
                    if (editor != null &&
                        editor.IsAvailable &&
                        (_pendingCreateTriggerDraft.IsUpdate || editor.IsNewTrigger) &&
                        _pendingCreateTriggerUiFingerprint != null)
                    {
                        result = _createTriggerApplyCoordinator.ApplyToEditor(
                            _pendingCreateTriggerTarget,
                            _pendingCreateTriggerDraft,
                            _pendingCreateTriggerChangeSet,
                            editor,
                            _pendingCreateTriggerUiFingerprint,
                            CreateQueryApplyDecision.Confirm);
                        AddAssistant(UiText(
                            _pendingCreateTriggerDraft.IsUpdate
                                ? "ExistingTriggerEditorUpdated"
                                : "TriggerEditorUpdated"));
                    }
                    else if (collection != null && collection.IsAvailable && _pendingCreateTriggerUiFingerprint != null)
                    {
                        result = _createTriggerApplyCoordinator.ApplyToCollection(
                            _pendingCreateTriggerTarget,
                            _pendingCreateTriggerDraft,
                            _pendingCreateTriggerChangeSet,
                            collection,
                            _pendingCreateTriggerUiFingerprint,
                            CreateQueryApplyDecision.Confirm);
                        AddAssistant(UiText(
                            _pendingCreateTriggerDraft.IsUpdate ? "TriggerUpdated" : "TriggerCreated",
                            _pendingCreateTriggerTarget.Query.Name));
                    }
                    else if (_pendingCreateTriggerUiFingerprint == null)
                    {
                        result = _createTriggerApplyCoordinator.Apply(
                            _pendingCreateTriggerTarget,
                            _pendingCreateTriggerDraft,
                            _pendingCreateTriggerChangeSet,
                            CreateQueryApplyDecision.Confirm);
                        AddAssistant(UiText(
                            _pendingCreateTriggerTarget.IsUpdateMode ? "QuerySettingDraftUpdated" : _pendingCreateTriggerDraft.IsUpdate ? "TriggerUpdated" : "TriggerCreated",
                            _pendingCreateTriggerTarget.Query.Name));
                    }
                    else
                    {
                        // A fingerprint exists but neither the editor nor the collection is
                        // available. This throws into the catch below, so the preview is kept.
                        throw new InvalidOperationException("The Trigger editor used for the preview is no longer open.");
                    }

                    // The trigger workflow and active diagnosis are cleared only when something
                    // changed. The preview is cleared in either case.
                    if (result.Mutated)
                    {
                        ClearCreateTriggerWorkflow();
                        ClearActiveDiagnosis();
                    }
                    ClearCreateTriggerPreview();
                }
                catch (Exception ex)
                {
                    AddAssistant(UiText("UnableApplyTrigger", AiRedactor.Redact(ex.Message)));
                }

                return;
            }

            if (_pendingModifyQueryChangeSet != null && _pendingModifyQueryDraft != null && _pendingModifyQueryTarget != null)
            {
                try
                {
                    CreateQueryApplyResult result;
                    // Converter changes previewed with a code editor go back to that editor,
                    // together with the text saved at preview time. Update-mode targets are
                    // changed in memory, and all others through the coordinator's Apply.
                    if (_pendingModifyQueryContext?.CodeEditorTarget != null &&
                        _pendingModifyQueryModule == "Converter")
                    {
                        result = _modifyQueryApplyCoordinator.ApplyToCodeEditor(
                            _pendingModifyQueryTarget,
                            _pendingModifyQueryDraft,
                            _pendingModifyQueryChangeSet,
                            _pendingModifyQueryContext.CodeEditorTarget,
                            _pendingCodeEditorContent,
                            CreateQueryApplyDecision.Confirm);
                        AddAssistant(UiText("ConverterEditorUpdated"));
                    }
                    else if (_pendingModifyQueryTarget.IsUpdateMode)
                    {
                        result = _modifyQueryApplyCoordinator.ApplyInMemory(_pendingModifyQueryTarget, _pendingModifyQueryDraft, _pendingModifyQueryChangeSet, CreateQueryApplyDecision.Confirm);
                        AddAssistant(UiText("QuerySettingDraftUpdated"));
                    }
                    else
                    {
                        result = _modifyQueryApplyCoordinator.Apply(_pendingModifyQueryTarget, _pendingModifyQueryDraft, _pendingModifyQueryChangeSet, CreateQueryApplyDecision.Confirm);
                        // The success message uses the new name from the draft when it has a
                        // non-blank one, otherwise the query's current name.
                        AddAssistant(UiText("QueryUpdated", _pendingModifyQueryDraft.InformationChange != null && !string.IsNullOrWhiteSpace(_pendingModifyQueryDraft.InformationChange.Name)
                            ? _pendingModifyQueryDraft.InformationChange.Name
                            : _pendingModifyQueryTarget.Query.Name));
                    }
                    if (result.Mutated)
                    {
                        ClearActiveDiagnosis();
                    }
                    ClearModifyQueryPreview();
                }
                catch (Exception ex)
                {
                    AddAssistant(UiText("UnableApplyQuery", AiRedactor.Redact(ex.Message)));
                }

                return;
            }

            // Create query is checked last. With nothing pending at all, the command does nothing.
            if (_pendingCreateQueryChangeSet == null || _pendingCreateQueryDraft == null)
            {
                return;
            }

            try
            {
                var result = _createQueryApplyCoordinator.Apply(_pendingCreateQueryDraft, _pendingCreateQueryChangeSet, CreateQueryApplyDecision.Confirm);
                AddAssistant(UiText("QueryCreated", _pendingCreateQueryDraft.QueryName));
                if (result.Mutated)
                {
                    // The create-query conversation state is reset only when the apply changed
                    // something.
                    _createQueryState.Clear();
                }
                ClearCreateQueryPreview();
            }
            catch (Exception ex)
            {
                AddAssistant(UiText("UnableApplyCreateQuery", AiRedactor.Redact(ex.Message)));
            }
        }

        /// <summary>
        /// Cancels whichever preview is pending, in the same order ApplyCreateQuery uses. Modify
        /// and create previews also pass a Cancel decision to their coordinator. Trigger script
        /// field, global function and trigger previews are only cleared.
        /// </summary>
        private void CancelCreateQuery()
        {
            if (_pendingTriggerScriptFieldChangeSet != null)
            {
                ClearTriggerScriptFieldPreview();
                AddAssistant(UiText("TriggerScriptFieldChangesCancelled"));
                return;
            }

            if (_pendingGlobalFunctionChangeSet != null)
            {
                ClearGlobalFunctionPreview();
                AddAssistant(UiText("GlobalFunctionChangesCancelled"));
                return;
            }

            if (_pendingCreateTriggerChangeSet != null)
            {
                ClearCreateTriggerPreview();
                AddAssistant(UiText("CreateTriggerChangesCancelled"));
                return;
            }

            if (_pendingModifyQueryChangeSet != null)
            {
                // The Cancel decision goes through the same Apply entry point as Confirm, with the
                // same target, draft and change set.
                _modifyQueryApplyCoordinator.Apply(_pendingModifyQueryTarget, _pendingModifyQueryDraft, _pendingModifyQueryChangeSet, CreateQueryApplyDecision.Cancel);
                ClearModifyQueryPreview();
                AddAssistant(UiText("QueryChangesCancelled"));
                return;
            }

            if (_pendingCreateQueryChangeSet == null)
            {
                return;
            }

            _createQueryApplyCoordinator.Apply(_pendingCreateQueryDraft, _pendingCreateQueryChangeSet, CreateQueryApplyDecision.Cancel);
            ClearCreateQueryPreview();
            AddAssistant(UiText("CreateQueryChangesCancelled"));
        }

        /// <summary>
        /// Fields are always reset. The notifications fire only if a change set existed, so
        /// clearing with nothing pending raises no events.
        /// </summary>
        private void ClearCreateQueryPreview()
        {
            var hadPreview = _pendingCreateQueryChangeSet != null;
            _pendingCreateQueryChangeSet = null;
            _pendingCreateQueryDraft = null;
            if (!hadPreview)
            {
                return;
            }

            OnPropertyChanged(nameof(HasPendingCreateQueryChange));
            OnPropertyChanged(nameof(CreateQueryPreview));
            RaiseCommandState();
        }

        /// <summary>
        /// Resets every field the modify apply branch reads, including the saved editor content and
        /// module.
        /// </summary>
        private void ClearModifyQueryPreview()
        {
            var hadPreview = _pendingModifyQueryChangeSet != null;
            _pendingModifyQueryChangeSet = null;
            _pendingModifyQueryDraft = null;
            _pendingModifyQueryTarget = null;
            _pendingModifyQueryContext = null;
            _pendingCodeEditorContent = null;
            _pendingModifyQueryModule = null;
            if (!hadPreview)
            {
                return;
            }

            OnPropertyChanged(nameof(HasPendingCreateQueryChange));
            OnPropertyChanged(nameof(CreateQueryPreview));
            RaiseCommandState();
        }

        /// <summary>
        /// Also drops the UI fingerprint, so a later trigger preview cannot pick up an old one.
        /// </summary>
        private void ClearCreateTriggerPreview()
        {
            var hadPreview = _pendingCreateTriggerChangeSet != null;
            _pendingCreateTriggerChangeSet = null;
            _pendingCreateTriggerDraft = null;
            _pendingCreateTriggerTarget = null;
            _pendingCreateTriggerContext = null;
            _pendingCreateTriggerUiFingerprint = null;
            if (!hadPreview)
            {
                return;
            }

            OnPropertyChanged(nameof(HasPendingCreateQueryChange));
            OnPropertyChanged(nameof(CreateQueryPreview));
            RaiseCommandState();
        }

        /// <summary>
        /// Resets the trigger script field group, including its fingerprint, with the same
        /// notify-only-if-pending rule.
        /// </summary>
        private void ClearTriggerScriptFieldPreview()
        {
            var hadPreview = _pendingTriggerScriptFieldChangeSet != null;
            _pendingTriggerScriptFieldChangeSet = null;
            _pendingTriggerScriptFieldDraft = null;
            _pendingTriggerScriptFieldContext = null;
            _pendingTriggerScriptFieldUiFingerprint = null;
            if (!hadPreview)
            {
                return;
            }

            OnPropertyChanged(nameof(HasPendingCreateQueryChange));
            OnPropertyChanged(nameof(CreateQueryPreview));
            RaiseCommandState();
        }

        /// <summary>
        /// Global function previews keep no separate fingerprint field, so three fields make up the
        /// whole group.
        /// </summary>
        private void ClearGlobalFunctionPreview()
        {
            var hadPreview = _pendingGlobalFunctionChangeSet != null;
            _pendingGlobalFunctionChangeSet = null;
            _pendingGlobalFunctionDraft = null;
            _pendingGlobalFunctionContext = null;
            if (!hadPreview)
            {
                return;
            }

            OnPropertyChanged(nameof(HasPendingCreateQueryChange));
            OnPropertyChanged(nameof(CreateQueryPreview));
            RaiseCommandState();
        }

        /// <summary>
        /// Resets the trigger creation workflow itself, not its preview. ApplyCreateQuery calls it
        /// only after a trigger apply changed something.
        /// </summary>
        private void ClearCreateTriggerWorkflow()
        {
            _createTriggerState.Clear();
            _createTriggerTarget = null;
            _createTriggerContext = null;
        }

        /// <summary>
        /// Handles the choice to read the recent error log. It needs a deferred question and a
        /// query in the context. The snapshot call gets a limit of 12000 and its result is passed
        /// to ContinuePending. An empty log is reported and the question continues with a null log.
        /// </summary>
        private void ReadLatestLog()
        {
            if (string.IsNullOrWhiteSpace(_pendingQuestion))
            {
                return;
            }

            var target = _context?.Query;
            if (target == null)
            {
                AddAssistant(UiText("UnableIdentifyLogQuery"));
                return;
            }

            var log = target.GetRecentErrorLogSnapshot(12000);
            LogAccessState = "Read latest log: user approved";
            NeedsLogChoice = false;
            if (string.IsNullOrWhiteSpace(log))
            {
                AddAssistant(UiText("NoErrorLog"));
                ContinuePending(null);
                return;
            }
            ContinuePending(log);
        }

        /// <summary>
        /// Unlike the other two choices, this does not call ContinuePending. The deferred question
        /// stays stored until a pasted log arrives.
        /// </summary>
        private void UsePastedLog()
        {
            NeedsLogChoice = false;
            LogAccessState = "Waiting for pasted log";
            AddAssistant(UiText("PasteLog"));
        }

        /// <summary>
        /// The flag tells the model request that the user declined a log, rather than that no log
        /// was found.
        /// </summary>
        private void ContinueWithoutLog()
        {
            NeedsLogChoice = false;
            LogAccessState = "No log: user choice";
            ContinuePending(null, noLogByUser: true);
        }

        /// <summary>
        /// async void, so every exception must be handled inside. If busy, it returns with the
        /// deferred question untouched. Otherwise the question, route and evidence are taken and
        /// cleared first, so a blank question also discards the route and evidence.
        /// </summary>
        private async void ContinuePending(string log, bool noLogByUser = false)
        {
            if (IsBusy)
            {
                return;
            }

            var question = _pendingQuestion;
            var route = _pendingRoute;
            var discoveryEvidence = _pendingDiscoveryEvidence;
            _pendingQuestion = null;
            _pendingRoute = null;
            _pendingDiscoveryEvidence = null;
            if (string.IsNullOrWhiteSpace(question))
            {
                return;
            }

            BeginOperation();
            var token = _cancellation.Token;
            try
            {
                if (route != null)
                {
                    // The route language is set before any progress or reply text, so those
                    // messages use it.
                    SetNotificationLanguage(route.Language);
                }
                SetProgress("ProgressPreparingContext");
                await AskModelAsync(question, log, noLogByUser, route, discoveryEvidence, token);
            }
            catch (OperationCanceledException)
            {
                // A stop during the request ends with the Stopped message, not an error.
                AddAssistant(UiText("Stopped"));
            }
            catch (Exception ex)
            {
                ChatbotLogWriter.Write("Request", ex.ToString());
                AddAssistant(UiText("UnableProcess", AiRedactor.Redact(ex.Message)));
            }
            finally
            {
                // EndOperation runs on success, stop and failure, balancing the BeginOperation
                // above.
                EndOperation();
            }
        }

        /// <summary>
        /// Returns null when the assistant is disabled in settings or when routing fails. In both
        /// cases a message has already been added. Cancellation is rethrown.
        /// </summary>
        private async Task<AssistantQuestionRoute> RouteQuestionAsync(string question, CancellationToken token)
        {
            if (!SQLServer2MongoDb.Settings.GeneralSetting.Instance.SettingData.EnableAiAssistant)
            {
                AddAssistant(UiText("AiDisabled"));
                return null;
            }

            try
            {
                // Routing uses one system and one user message only, without conversation history.
                var request = new List<AiChatRequestMessage>
                {
                    new AiChatRequestMessage { Role = "system", Content = BuildRoutingSystemPrompt() },
                    new AiChatRequestMessage { Role = "user", Content = BuildRoutingInput(question) }
                };

                AssistantQuestionRoute route = null;
                // The callback parses the route and returns the content unchanged, so route is set
                // by the time the call returns.
                await ExecuteModelWithFallbackAsync(request, null, false, token, false, content =>
                {
                    route = ParseRoute(content);
                    return content;
                }, false);
                SetNotificationLanguage(route.Language);
                // The conversation route policy runs first. The local create-query facts are
                // applied to its result.
                return ApplyLocalCreateQueryFacts(question, ApplyConversationRoutePolicy(route));
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // The full exception goes to the chatbot log under Routing. The user sees only the
                // redacted message.
                ChatbotLogWriter.Write("Routing", ex.ToString());
                AddAssistant(UiText("UnableRoute", AiRedactor.Redact(ex.Message)));
                return null;
            }
        }
    }
}
