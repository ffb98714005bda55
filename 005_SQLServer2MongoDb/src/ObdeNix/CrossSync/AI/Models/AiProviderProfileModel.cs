/*
 * Bindable description of one AI endpoint: each setter stores the value and raises
 * OnPropertyChanged with the property's name. A new profile points at a local Ollama endpoint with
 * Chat type and is enabled. It also gets fresh 32-digit hex GUIDs for Id and CredentialId.
 * CredentialStatus and Summary are marked JsonIgnore, so Newtonsoft serialization leaves them out.
 */
using Newtonsoft.Json;
using SQLServer2MongoDb.Models;
using System;

namespace ObdeNix.CrossSync.AI.Models
{
    public class AiProviderProfileModel : BaseModel
    {
        private string _id = Guid.NewGuid().ToString("N");
        private string _displayName = "";
        private string _provider = "Ollama";
        private string _type = "Chat";
        private string _baseUrl = "http://localhost:11434/v1";
        private string _modelName = "";
        private string _credentialId = Guid.NewGuid().ToString("N");
        private bool _isDefault;
        private bool _enabled = true;
        private string _credentialStatus;

        public string Id { get { return _id; } set { _id = value; OnPropertyChanged("Id"); } }
        public string DisplayName { get { return _displayName; } set { _displayName = value; OnPropertyChanged("DisplayName"); } }
        public string Provider { get { return _provider; } set { _provider = value; OnPropertyChanged("Provider"); } }
        public string Type { get { return _type; } set { _type = value; OnPropertyChanged("Type"); } }
        public string BaseUrl { get { return _baseUrl; } set { _baseUrl = value; OnPropertyChanged("BaseUrl"); } }
        public string ModelName { get { return _modelName; } set { _modelName = value; OnPropertyChanged("ModelName"); } }
        public string CredentialId { get { return _credentialId; } set { _credentialId = value; OnPropertyChanged("CredentialId"); } }
        public bool IsDefault { get { return _isDefault; } set { _isDefault = value; OnPropertyChanged("IsDefault"); } }
        public bool Enabled { get { return _enabled; } set { _enabled = value; OnPropertyChanged("Enabled"); } }
        [JsonIgnore] public string CredentialStatus { get { return _credentialStatus; } set { _credentialStatus = value; OnPropertyChanged("CredentialStatus"); } }
        /// <summary>
        /// Computed from three properties, and no change notification is raised for it when
        /// DisplayName, Provider or ModelName change; for example "Local (Ollama / m)".
        /// </summary>
        [JsonIgnore] public string Summary { get { return DisplayName + " (" + Provider + " / " + ModelName + ")"; } }

        /// <summary>
        /// Copies every settable property, Id and CredentialId included, so the copy refers to the
        /// same credential. The GUIDs made by the field initializers are overwritten.
        /// </summary>
        public AiProviderProfileModel Clone()
        {
            return new AiProviderProfileModel { Id = Id, DisplayName = DisplayName, Provider = Provider, Type = Type, BaseUrl = BaseUrl, ModelName = ModelName, CredentialId = CredentialId, IsDefault = IsDefault, Enabled = Enabled, CredentialStatus = CredentialStatus };
        }
    }
}
