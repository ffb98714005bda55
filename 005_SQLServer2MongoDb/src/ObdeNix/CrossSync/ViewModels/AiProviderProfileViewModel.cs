/*
 * Edits an AI provider profile in a dialog and, on save, runs the shared validation before
 * signalling the host through OnYesClick; it persists nothing itself. The test command uses the
 * same validation in a stricter mode for keys. It then calls the OpenAI-compatible client with
 * either the typed key or the stored secret and reports the outcome through TestStatus and
 * IsTesting.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using ObdeNix.CrossSync.AI.Models;
using ObdeNix.CrossSync.AI.Providers;
using ObdeNix.CrossSync.AI.Security;
using SQLServer2MongoDb.Base;
using SQLServer2MongoDb.Interfaces;
using SQLServer2MongoDb.ViewModels;

namespace ObdeNix.CrossSync.ViewModels
{
    public class AiProviderProfileViewModel : BaseViewModel, IDialogContent
    {
        private string _apiKey;
        private string _testStatus;
        private bool _isTesting;
        private bool _clearApiKey;
        /// <summary>
        /// Whether a key is already stored for this profile; this lets a save skip the key
        /// requirement unless ClearApiKey is set.
        /// </summary>
        private readonly bool _hasSavedCredential;

        public AiProviderProfileModel Profile { get; private set; }
        public ObservableCollection<string> Providers { get; private set; }
        public ObservableCollection<string> Types { get; private set; }

        public string ApiKey { get { return _apiKey; } set { _apiKey = value; OnPropertyChanged("ApiKey"); } }
        public string TestStatus { get { return _testStatus; } set { _testStatus = value; OnPropertyChanged("TestStatus"); } }
        public bool IsTesting { get { return _isTesting; } set { _isTesting = value; OnPropertyChanged("IsTesting"); } }
        public bool ClearApiKey { get { return _clearApiKey; } set { _clearApiKey = value; OnPropertyChanged("ClearApiKey"); } }

        public ICommand SaveCommand { get; private set; }
        public ICommand CloseCommand { get; private set; }
        public ICommand TestCommand { get; private set; }

        public Action OnYesClick { get; set; }
        public Action OnCloseClick { get; set; }
        public bool ConfirmWhenClose { get { return false; } }

        public AiProviderProfileViewModel(AiProviderProfileModel profile, bool hasSavedCredential)
        {
            // A null profile starts the dialog on a new empty model.
            Profile = profile == null ? new AiProviderProfileModel() : profile.Clone();
            _hasSavedCredential = hasSavedCredential;
            Providers = new ObservableCollection<string>(new[] { "Ollama", "OpenAI", "OpenRouter" });
            Types = new ObservableCollection<string>(new[] { "Chat", "Code", "Embedding", "Vision" });
            SaveCommand = new MyICommand(HandleSave);
            // OnCloseClick is invoked directly, so the host must assign it before the command
            // runs.
            CloseCommand = new MyICommand(() => { OnCloseClick(); });
            TestCommand = new MyICommand(HandleTest);
        }

        /// <summary>
        /// Acts only when the provider actually changed, so an unchanged selection keeps a
        /// user-edited BaseUrl. Any provider other than OpenAI or OpenRouter, including Ollama,
        /// gets the local URL.
        /// </summary>
        public void SetProviderDefaults(string oldProvider)
        {
            if (oldProvider == Profile.Provider)
                return;
            if (Profile.Provider == "OpenAI")
                Profile.BaseUrl = "https://api.openai.com/v1";
            else if (Profile.Provider == "OpenRouter")
                Profile.BaseUrl = "https://openrouter.ai/api/v1";
            else
                Profile.BaseUrl = "http://localhost:11434/v1";
        }

        private void HandleSave()
        {
            var validationError = Validate(false);
            if (validationError != null)
            {
                // Save errors go to a message box and the dialog stays open; test errors go to
                // TestStatus instead.
                MessageBox.Show(validationError, "AI Provider", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Like OnCloseClick, this must be set by the host before saving.
            OnYesClick();
        }

        /// <summary>
        /// Being async void, it catches every exception itself so that failures become a status
        /// message rather than escaping the command.
        /// </summary>
        private async void HandleTest()
        {
            var validationError = Validate(true);
            if (validationError != null)
            {
                TestStatus = validationError;
                return;
            }
            try
            {
                IsTesting = true;
                TestStatus = "Testing...";
                var key = ApiKey;
                // A blank key field falls back to the stored secret, so a saved key can be tested
                // without retyping it.
                if (string.IsNullOrWhiteSpace(key))
                    key = AiSecretStore.Instance.GetSecret(Profile.CredentialId);
                await new OpenAiCompatibleClient().TestAsync(Profile, key, System.Threading.CancellationToken.None);
                TestStatus = "Connection successful";
            }
            catch (Exception ex)
            {
                TestStatus = "Connection failed: " + ex.Message;
            }
            finally
            {
                // Runs on success and failure alike, so IsTesting never stays stuck at true.
                IsTesting = false;
            }
        }

        private string Validate(bool isTest)
        {
            if (string.IsNullOrWhiteSpace(Profile.DisplayName)) return "Display name is required.";
            if (string.IsNullOrWhiteSpace(Profile.Provider)) return "Provider is required.";
            if (string.IsNullOrWhiteSpace(Profile.Type)) return "Model type is required.";
            if (string.IsNullOrWhiteSpace(Profile.BaseUrl)) return "Base URL is required.";
            Uri baseUri;
            if (!Uri.TryCreate(Profile.BaseUrl, UriKind.Absolute, out baseUri)) return "Base URL is invalid.";
            // Ollama is exempt, which lets a plain http localhost URL pass.
            if (Profile.Provider != "Ollama" && baseUri.Scheme != Uri.UriSchemeHttps) return "OpenAI/OpenRouter Base URL must use HTTPS.";
            if (string.IsNullOrWhiteSpace(Profile.ModelName)) return "Model name is required.";
            // With ClearApiKey checked, a test of a non-Ollama provider is refused whether or not
            // a key is typed.
            if (isTest && ClearApiKey && Profile.Provider != "Ollama") return "Enter an API key before testing.";
            // Trace for a save with a blank key. With a saved credential and ClearApiKey false,
            // the second clause is false and the save passes. With ClearApiKey true, the last
            // clause is false and the save passes. With no saved credential and ClearApiKey false,
            // all clauses hold and an error is returned.
            if (Profile.Provider != "Ollama" && (!_hasSavedCredential || ClearApiKey) && string.IsNullOrWhiteSpace(ApiKey) && (isTest || !ClearApiKey))
                return "API key is required for this provider.";
            return null;
        }
    }
}
