using SQLServer2MongoDb.ViewModels;

namespace ObdeNix.CrossSync.AI.Context
{
    /// <summary>
    /// What the assistant is looking at: the query, the module or editor open on it, and the live
    /// editor targets a change can be applied to. Windows register one through
    /// AssistantContextRegistry.
    /// </summary>
    public class AssistantContextInfo
    {
        public QueryViewModel Query { get; set; }
        public string Module { get; set; }
        public string Target { get; set; }
        /// <summary>
        /// Preformatted editor text passed to the prompt as is when no converter editor is open.
        /// </summary>
        public string EditorContext { get; set; }
        public string TriggerType { get; set; }
        public string TriggerTime { get; set; }
        public string DestinationDataType { get; set; }
        public bool? IsCustomColumn { get; set; }
        public IAssistantCodeEditorTarget CodeEditorTarget { get; set; }
        public IAssistantTriggerCollectionTarget TriggerCollectionTarget { get; set; }
        public IAssistantTriggerEditorTarget TriggerEditorTarget { get; set; }
        public IAssistantTriggerScriptEditorTarget TriggerScriptEditorTarget { get; set; }
        public IAssistantGlobalFunctionCollectionTarget GlobalFunctionCollectionTarget { get; set; }
        public IAssistantGlobalFunctionEditorTarget GlobalFunctionEditorTarget { get; set; }

        /// <summary>
        /// Shown in the chat header: the module, then the query name and the target when there
        /// are any, e.g. "Converter function · Orders · Id -> id".
        /// </summary>
        public string DisplayText
        {
            get
            {
                var text = string.IsNullOrWhiteSpace(Module) ? "Application" : Module;
                if (Query != null && Query.Query != null && !string.IsNullOrWhiteSpace(Query.Query.Name)) text += " · " + Query.Query.Name;
                if (!string.IsNullOrWhiteSpace(Target)) text += " · " + Target;
                return text;
            }
        }
    }
}
