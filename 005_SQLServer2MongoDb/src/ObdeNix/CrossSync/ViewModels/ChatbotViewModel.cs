/*
 * Keeps the chat assistant's state for a WPF view: the message and profile lists, the bound
 * commands, the busy and cancellation lifecycle, progress text, and the checks run on a
 * create-query draft before it is offered. BeginOperation and EndOperation bracket each piece of
 * work, and IsBusy changes re-evaluate every command's enabled state. Five kinds of pending change
 * set feed HasPendingCreateQueryChange and CreateQueryPreview, which gate the Apply and Cancel
 * commands. The schema checks fill the draft's source column names and destination fields, which
 * FindUnmappedSourceColumns then compares without regard to case.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using ObdeNix.CrossSync.AI.Chat;
using ObdeNix.CrossSync.AI.Context;
using ObdeNix.CrossSync.AI.Models;
using ObdeNix.CrossSync.AI.Rag;
using ObdeNix.CrossSync.AI.Contracts;
using ObdeNix.CrossSync.AI.Discovery;
using ObdeNix.CrossSync.AI.Apply;
using SQLServer2MongoDb.Base;
using SQLServer2MongoDb.Models;
using SQLServer2MongoDb.Settings;
using SQLServer2MongoDb.ViewModels;

namespace ObdeNix.CrossSync.ViewModels
{
    public partial class ChatbotViewModel : BaseViewModel
    {
        /// <summary>
        /// Shown until SetContext runs, which then shows the context's DisplayText, or
        /// "Application" when the context is null.
        /// </summary>
        private string _contextDisplay = "No context";
        private string _inputText;
        private AiProviderProfileModel _selectedProfile;
        private bool _isBusy;
        private string _logAccessState = "Not requested";
        private bool _needsLogChoice;
        private string _pendingQuestion;
        private AssistantQuestionRoute _pendingRoute;
        private string _pendingDiscoveryEvidence;
        private AssistantContextInfo _context;
        /// <summary>
        /// Set by BeginOperation and cleared and disposed by EndOperation, so it is non-null only
        /// while an operation runs; the Stop command depends on that.
        /// </summary>
        private CancellationTokenSource _cancellation;
        private bool _cloudConsentGranted;
        private bool _cloudConsentDenied;
        private bool _isContextPinned;
        private string _lastDiscoveredPath;
        private string _lastDiscoveryEvidence;
        private string _destinationIndexEvidence;
        /// <summary>
        /// Holds the last key given to SetProgress, so ShowCurrentProgressForProfile can show the
        /// same step again under another profile's name.
        /// </summary>
        private string _progressKey;
        private readonly CreateQueryConversationState _createQueryState = new CreateQueryConversationState();
        private readonly CreateQueryApplyCoordinator _createQueryApplyCoordinator = new CreateQueryApplyCoordinator(new CrossSyncCreateQueryMutationGateway());
        private readonly ModifyQueryApplyCoordinator _modifyQueryApplyCoordinator = new ModifyQueryApplyCoordinator(new CrossSyncModifyQueryMutationGateway());
        private List<CreateQueryConnectionOption> _createQueryConnectionOptions;
        private AssistantChangeSet _pendingCreateQueryChangeSet;
        private CreateQueryDraft _pendingCreateQueryDraft;
        private AssistantChangeSet _pendingModifyQueryChangeSet;
        private ModifyQueryDraft _pendingModifyQueryDraft;
        private QueryViewModel _pendingModifyQueryTarget;
        private AssistantContextInfo _pendingModifyQueryContext;
        private string _pendingCodeEditorContent;
        private string _pendingModifyQueryModule;
        private readonly CreateTriggerConversationState _createTriggerState = new CreateTriggerConversationState();
        private readonly CreateTriggerApplyCoordinator _createTriggerApplyCoordinator = new CreateTriggerApplyCoordinator(new CrossSyncModifyQueryMutationGateway());
        private AssistantChangeSet _pendingCreateTriggerChangeSet;
        private CreateTriggerDraft _pendingCreateTriggerDraft;
        private QueryViewModel _pendingCreateTriggerTarget;
        private AssistantContextInfo _pendingCreateTriggerContext;
        private string _pendingCreateTriggerUiFingerprint;
        private readonly TriggerScriptFieldApplyCoordinator _triggerScriptFieldApplyCoordinator = new TriggerScriptFieldApplyCoordinator();
        private AssistantChangeSet _pendingTriggerScriptFieldChangeSet;
        private TriggerScriptFieldDraft _pendingTriggerScriptFieldDraft;
        private AssistantContextInfo _pendingTriggerScriptFieldContext;
        private string _pendingTriggerScriptFieldUiFingerprint;
        private readonly GlobalFunctionApplyCoordinator _globalFunctionApplyCoordinator = new GlobalFunctionApplyCoordinator();
        private AssistantChangeSet _pendingGlobalFunctionChangeSet;
        private GlobalFunctionDraft _pendingGlobalFunctionDraft;
        private AssistantContextInfo _pendingGlobalFunctionContext;
        private QueryViewModel _createTriggerTarget;
        private AssistantContextInfo _createTriggerContext;
        private AiProviderProfileModel _autoDiscoveredProfile;
        private bool _localDiscoveryAttempted;
        private AssistantQuestionRoute _activeDiagnosisRoute;
        private QueryViewModel _activeDiagnosisQuery;
        private string _activeDiagnosisQuestion;
        private string _activeDiagnosisAnswer;
        private string _activeDiagnosisTarget;
        private AssistantContextInfo _activeDiagnosisContext;
        private string _pendingModifyClarificationQuestion;
        private List<MappingColumnInfo> _pendingConverterCandidates;
        private string _pendingConverterQuestion;
        private AssistantQuestionRoute _pendingModifyClarificationRoute;
        private AssistantContextInfo _pendingModifyClarificationContext;
        private string _pendingImplementationQuestion;
        private AssistantQuestionRoute _pendingImplementationRoute;
        private AssistantContextInfo _pendingImplementationContext;
        private string _progressText;
        private readonly HashSet<string> _unavailableProfileIds = new HashSet<string>();
        /// <summary>
        /// Language used for every AssistantUiText lookup. BeginOperation resets it to "en", and
        /// SetNotificationLanguage changes it only through NormalizeNotificationLanguage.
        /// </summary>
        private string _notificationLanguage = "en";

        public ChatbotViewModel()
        {
            // Both collections must exist before RefreshProfiles runs, because that method clears
            // and refills ChatProfiles.
            Messages = new ObservableCollection<ChatMessageModel>();
            ChatProfiles = new ObservableCollection<AiProviderProfileModel>();
            SendCommand = new MyICommand(HandleSend, CanSend);
            // Stop is enabled only while an operation is running and its token source still
            // exists.
            StopCommand = new MyICommand(HandleStop, () => IsBusy && _cancellation != null);
            NewChatCommand = new MyICommand(NewChat);
            ReadLatestLogCommand = new MyICommand(ReadLatestLog);
            UsePastedLogCommand = new MyICommand(UsePastedLog);
            NoLogCommand = new MyICommand(ContinueWithoutLog);
            // Apply and Cancel use the same predicate. HasPendingCreateQueryChange covers all five
            // pending kinds, not just create-query changes.
            ApplyCreateQueryCommand = new MyICommand(ApplyCreateQuery, () => !IsBusy && HasPendingCreateQueryChange);
            CancelCreateQueryCommand = new MyICommand(CancelCreateQuery, () => !IsBusy && HasPendingCreateQueryChange);
            RefreshProfiles();
            AddAssistant("Hello! How can I help you?");
            WarnWhenKnowledgeIsMissing();
        }

        public ObservableCollection<ChatMessageModel> Messages { get; private set; }
        public ObservableCollection<AiProviderProfileModel> ChatProfiles { get; private set; }
        /// <summary>
        /// The setter raises command state so that Send re-checks CanSend each time the text
        /// changes.
        /// </summary>
        public string InputText { get { return _inputText; } set { _inputText = value; OnPropertyChanged("InputText"); RaiseCommandState(); } }
        public string ContextDisplay { get { return _contextDisplay; } set { _contextDisplay = value; OnPropertyChanged("ContextDisplay"); } }
        /// <summary>
        /// ProviderBadge is computed from SelectedProfile, so it is notified here as well.
        /// </summary>
        public AiProviderProfileModel SelectedProfile { get { return _selectedProfile; } set { _selectedProfile = value; OnPropertyChanged("SelectedProfile"); OnPropertyChanged("ProviderBadge"); } }
        public string ProviderBadge
        {
            get
            {
                if (SelectedProfile == null)
                    return "No chat model";
                // The comparison is exact and case-sensitive: a Provider of "Ollama" gives "Ollama
                // / local", and any other value, including a null one, gets " / cloud".
                return string.Concat(SelectedProfile.Provider, SelectedProfile.Provider == "Ollama" ? " / local" : " / cloud");
            }
        }
        public string RetrievalBadge
        {
            get
            {
                // The label depends only on whether the knowledge service's status text begins
                // with "Semantic".
                return AiKnowledgeService.Instance.Status.StartsWith("Semantic")
                    ? "Semantic + Keyword"
                    : "Keyword-only";
            }
        }
        /// <summary>
        /// The early return avoids repeat notifications. A real change raises command state, so
        /// Send, Stop, Apply and Cancel update together.
        /// </summary>
        public bool IsBusy { get { return _isBusy; } set { if (_isBusy == value) return; _isBusy = value; OnPropertyChanged("IsBusy"); RaiseCommandState(); } }
        public string ProgressText { get { return _progressText; } private set { _progressText = value; OnPropertyChanged("ProgressText"); } }
        public bool NeedsLogChoice { get { return _needsLogChoice; } set { _needsLogChoice = value; OnPropertyChanged("NeedsLogChoice"); } }
        public bool IsContextPinned { get { return _isContextPinned; } set { _isContextPinned = value; OnPropertyChanged("IsContextPinned"); } }
        public string LogAccessState { get { return _logAccessState; } set { _logAccessState = value; OnPropertyChanged("LogAccessState"); } }
        /// <summary>
        /// True when any of the five pending change sets exists. Only one kind is expected to be
        /// shown at a time, and CreateQueryPreview picks among them.
        /// </summary>
        public bool HasPendingCreateQueryChange { get { return _pendingCreateQueryChangeSet != null || _pendingModifyQueryChangeSet != null || _pendingCreateTriggerChangeSet != null || _pendingTriggerScriptFieldChangeSet != null || _pendingGlobalFunctionChangeSet != null; } }

        public string CreateQueryPreview
        {
            get
            {
                // Checks in a fixed priority order (modify, trigger script field, create trigger,
                // global function, create query), so the first non-null set wins. Returns an empty
                // string when none is pending.
                if (_pendingModifyQueryChangeSet != null)
                    return _pendingModifyQueryChangeSet.Preview;
                if (_pendingTriggerScriptFieldChangeSet != null)
                    return _pendingTriggerScriptFieldChangeSet.Preview;
                if (_pendingCreateTriggerChangeSet != null)
                    return _pendingCreateTriggerChangeSet.Preview;
                if (_pendingGlobalFunctionChangeSet != null)
                    return _pendingGlobalFunctionChangeSet.Preview;
                if (_pendingCreateQueryChangeSet != null)
                    return _pendingCreateQueryChangeSet.Preview;
                return "";
            }
        }

        public ICommand SendCommand { get; private set; }
        public ICommand StopCommand { get; private set; }
        public ICommand NewChatCommand { get; private set; }
        public ICommand ReadLatestLogCommand { get; private set; }
        public ICommand UsePastedLogCommand { get; private set; }
        public ICommand NoLogCommand { get; private set; }
        public ICommand ApplyCreateQueryCommand { get; private set; }
        public ICommand CancelCreateQueryCommand { get; private set; }

        /// <summary>
        /// Pinning keeps the current context only once one is stored, so the first context is still
        /// accepted while pinned. A null context shows as "Application".
        /// </summary>
        public void SetContext(AssistantContextInfo context)
        {
            if (IsContextPinned && _context != null)
                return;
            _context = context;
            ContextDisplay = context == null ? "Application" : context.DisplayText;
        }

        /// <summary>
        /// Rebuilds the list from settings, keeping only profiles that are Enabled and whose Type
        /// is exactly "Chat". A null profile list leaves it empty.
        /// </summary>
        public void RefreshProfiles()
        {
            ChatProfiles.Clear();
            var settings = GeneralSetting.Instance.SettingData;
            if (settings.AiProviderProfiles != null)
            {
                foreach (AiProviderProfileModel profile in settings.AiProviderProfiles.Where(x => x.Enabled && x.Type == "Chat"))
                    ChatProfiles.Add(profile);
            }
            // Picks the first default profile, falling back to the first profile. With no profiles
            // this gives null, and ProviderBadge then reads "No chat model".
            SelectedProfile = ChatProfiles.FirstOrDefault(x => x.IsDefault) ?? ChatProfiles.FirstOrDefault();
        }

        private bool CanSend() { return !IsBusy && !string.IsNullOrWhiteSpace(InputText); }
        /// <summary>
        /// Disposes any leftover token source before replacing it. IsBusy is set last so that, when
        /// command state is raised, _cancellation already exists and Stop's predicate can pass.
        /// </summary>
        private void BeginOperation()
        {
            if (_cancellation != null)
                _cancellation.Dispose();
            _cancellation = new CancellationTokenSource();
            _notificationLanguage = "en";
            ProgressText = AssistantUiText.Get("ProgressProcessing", _notificationLanguage);
            IsBusy = true;
        }

        private void EndOperation()
        {
            // The field is cleared before disposal so Stop's predicate sees null. IsBusy goes
            // false last, which re-enables Send and the Apply and Cancel commands.
            CancellationTokenSource cancellation = _cancellation;
            _cancellation = null;
            if (cancellation != null)
                cancellation.Dispose();
            ProgressText = "";
            IsBusy = false;
        }

        private void SetProgress(string key)
        {
            _progressKey = key;
            ShowProgress(AssistantUiText.Get(key, _notificationLanguage));
        }

        private void SetProgress(string key, AiProviderProfileModel profile)
        {
            _progressKey = key;
            string action = AssistantUiText.Get(key, _notificationLanguage);
            string model = DescribeProfile(profile);
            // With action text "A" and a profile whose ModelName is "M", this shows "A · M". With
            // a null profile or no name, only "A" is shown.
            ShowProgress(string.IsNullOrWhiteSpace(model) ? action : action + " · " + model);
        }

        private void ShowCurrentProgressForProfile(AiProviderProfileModel profile)
        {
            // Does nothing before any SetProgress call, because there is no step to show again.
            if (string.IsNullOrWhiteSpace(_progressKey))
                return;

            SetProgress(_progressKey, profile);
        }

        /// <summary>
        /// Uses ModelName when it is not blank, otherwise DisplayName, otherwise an empty string. A
        /// whitespace-only ModelName falls through to DisplayName.
        /// </summary>
        internal static string DescribeProfile(AiProviderProfileModel profile)
        {
            if (profile == null)
                return "";

            if (!string.IsNullOrWhiteSpace(profile.ModelName))
                return profile.ModelName;

            return profile.DisplayName ?? "";
        }

        private void ShowProgress(string text)
        {
            // When called off the UI thread, the update is queued with BeginInvoke and may appear
            // after this method returns. Without a current Application, the property is set
            // directly.
            if (Application.Current != null && !Application.Current.Dispatcher.CheckAccess())
            {
                Application.Current.Dispatcher.BeginInvoke(new Action(delegate()
                {
                    ProgressText = text;
                }));
                return;
            }

            ProgressText = text;
        }

        /// <summary>
        /// A null draft or a file-based source skips the check and passes. "MongoDB" (any case)
        /// uses the Mongo reader, and every other source type uses the SQL reader.
        /// </summary>
        private async Task<bool> SourceColumnsAreKnownAsync(CreateQueryDraft draft, CancellationToken token)
        {
            if (draft == null || IsFileDataType(draft.SourceType))
                return true;

            ISchemaReader reader = string.Equals(draft.SourceType, "MongoDB", StringComparison.OrdinalIgnoreCase)
                ? (ISchemaReader)new MongoSchemaReader()
                : new SqlSchemaReader();

            SetProgress("ProgressReadingSchema");
            var result = await reader.ListColumnsAsync(new SchemaConnectionInfo
            {
                ConnectionString = draft.SourceConnection,
                DatabaseName = draft.SourceDatabase,
                UserName = draft.SourceUser,
                Password = draft.SourcePassword,
                ServiceName = draft.SourceServiceName
            }, draft.SourceType, draft.SourceObject, token);
            // Zero columns counts as failure even with a Success status. On success, the draft's
            // Columns list is replaced with the names that were read.
            if (result.Status == SchemaReadStatus.Success && result.Columns.Count > 0)
            {
                draft.Columns = result.Columns.ConvertAll(delegate(SchemaColumnInfo column) { return column.Name; });
                return true;
            }

            // A failed check clears any shown preview and posts the reader's detail, so the caller
            // should stop building the change.
            ClearCreateQueryPreview();
            AddAssistant(UiText("SourceColumnsUnavailable", draft.SourceObject, result.Detail));
            return false;
        }

        /// <summary>
        /// Unlike the source check, this succeeds even with zero columns. A table reported as
        /// absent blocks only SQL Server and MySQL destinations. Any other failure gives a warning
        /// but still returns true.
        /// </summary>
        private async Task<bool> DestinationTableIsUsableAsync(CreateQueryDraft draft, CancellationToken token)
        {
            if (draft == null || IsFileDataType(draft.DestinationType))
                return true;

            ISchemaReader reader = string.Equals(draft.DestinationType, "MongoDB", StringComparison.OrdinalIgnoreCase)
                ? (ISchemaReader)new MongoSchemaReader()
                : new SqlSchemaReader();
            SetProgress("ProgressReadingSchema");
            var result = await reader.ListColumnsAsync(new SchemaConnectionInfo
            {
                ConnectionString = draft.DestinationConnection,
                DatabaseName = draft.DestinationDatabase,
                UserName = draft.DestinationUser,
                Password = draft.DestinationPassword
            }, draft.DestinationType, draft.DestinationObject, token);
            if (result.Status == SchemaReadStatus.Success)
            {
                // The read fields are stored for FindUnmappedSourceColumns. An empty list here
                // makes that method report nothing.
                draft.DestinationFields = result.Columns;
                return true;
            }

            if (DestinationTableIsDefinitelyMissing(result.Status))
            {
                // For destination types other than SQLServer or MySQL, an absent table is accepted
                // without a message.
                if (!DestinationTableNeedsExistenceCheck(draft.DestinationType))
                    return true;

                ClearCreateQueryPreview();
                AddAssistant(UiText("DestinationTableMissing", draft.DestinationObject, draft.DestinationDatabase));
                return false;
            }

            // The read could not confirm the table, so the user is warned but the draft still goes
            // ahead.
            AddAssistant(UiText("DestinationTableUnverified", draft.DestinationObject, result.Detail));
            return true;
        }

        /// <summary>
        /// Returns source column names that have no destination field of the same name, ignoring
        /// case. For example, source [Id, name, Extra] against destination [ID, Name] gives
        /// [Extra]. With no destination fields known, it returns an empty list, and repeated source
        /// names are listed again.
        /// </summary>
        private static List<string> FindUnmappedSourceColumns(CreateQueryDraft draft)
        {
            List<string> unmapped = new List<string>();
            if (draft == null || draft.Columns == null || draft.DestinationFields == null || draft.DestinationFields.Count == 0)
                return unmapped;

            HashSet<string> destinationColumns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (SchemaColumnInfo field in draft.DestinationFields)
            {
                if (field != null && !string.IsNullOrWhiteSpace(field.Name))
                    destinationColumns.Add(field.Name);
            }

            foreach (string sourceColumn in draft.Columns)
            {
                if (string.IsNullOrWhiteSpace(sourceColumn))
                    continue;

                if (!destinationColumns.Contains(sourceColumn))
                    unmapped.Add(sourceColumn);
            }

            return unmapped;
        }

        /// <summary>
        /// Only these two destination types, matched without regard to case, must already have
        /// their table.
        /// </summary>
        private static bool DestinationTableNeedsExistenceCheck(string destinationType)
        {
            return string.Equals(destinationType, "SQLServer", StringComparison.OrdinalIgnoreCase)
                || string.Equals(destinationType, "MySQL", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Only EmptyOrAbsent means missing. Other failure statuses are treated as unverified.
        /// </summary>
        private static bool DestinationTableIsDefinitelyMissing(SchemaReadStatus status)
        {
            return status == SchemaReadStatus.EmptyOrAbsent;
        }

        private void OfferDestinationConnections()
        {
            // Options are cleared outside this state so that a later reply is not matched against
            // a stale list.
            if (!_createQueryState.IsActive || !_createQueryState.MissingInformation.Contains("DestinationConnection"))
            {
                _createQueryConnectionOptions = null;
                return;
            }

            // Options come from the open query tabs, filtered by the DestinationType fact gathered
            // so far. A missing layout passes null tabs.
            _createQueryConnectionOptions = CreateQueryConnectionCatalog.ListDestinations(
                Global.LayoutViewModel == null ? null : Global.LayoutViewModel.QueryTabs,
                _createQueryState.GetFact("DestinationType"));
            string rendered = CreateQueryConnectionCatalog.Render(_createQueryConnectionOptions);
            // When nothing renders, no message is posted, but the options list is kept.
            if (string.IsNullOrWhiteSpace(rendered))
                return;

            AddAssistant(UiText("ChooseDestinationConnection", Environment.NewLine, rendered));
        }

        /// <summary>
        /// Does nothing when no options were offered or a destination connection is already known.
        /// On a match, the connection is applied and the options are cleared, so each offer is used
        /// at most once.
        /// </summary>
        private void ApplyOfferedConnectionChoice(string question)
        {
            if (_createQueryConnectionOptions == null || _createQueryConnectionOptions.Count == 0)
                return;

            if (!string.IsNullOrWhiteSpace(_createQueryState.GetFact("DestinationConnection")))
                return;

            CreateQueryConnectionOption match = CreateQueryConnectionCatalog.Match(_createQueryConnectionOptions, question);
            if (match == null)
                return;
            _createQueryState.ApplyDestinationConnection(match.ConnectionString, match.DatabaseName, match.UserName, match.Password);
            _createQueryConnectionOptions = null;
        }

        private string UiText(string key, params object[] arguments)
        {
            // The arguments are passed to the text lookup for the current notification language.
            // For example, ChooseDestinationConnection receives a newline and the rendered list.
            return AssistantUiText.Get(key, _notificationLanguage, arguments);
        }

        private void SetNotificationLanguage(string language)
        {
            _notificationLanguage = AssistantUiText.NormalizeNotificationLanguage(language);
        }

        private void RaiseCommandState()
        {
            // The properties are typed as ICommand, so each is cast back to MyICommand. A null
            // result skips that command instead of throwing.
            MyICommand send = SendCommand as MyICommand;
            MyICommand stop = StopCommand as MyICommand;
            MyICommand applyCreateQuery = ApplyCreateQueryCommand as MyICommand;
            MyICommand cancelCreateQuery = CancelCreateQueryCommand as MyICommand;
            if (send != null) send.RaiseCanExecuteChanged();
            if (stop != null) stop.RaiseCanExecuteChanged();
            if (applyCreateQuery != null) applyCreateQuery.RaiseCanExecuteChanged();
            if (cancelCreateQuery != null) cancelCreateQuery.RaiseCanExecuteChanged();
        }
    }
}
