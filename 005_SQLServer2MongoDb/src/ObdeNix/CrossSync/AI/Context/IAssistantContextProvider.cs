/*
 * Declares the source of the assistant's context and the editor targets it can fill: a global
 * function editor, a trigger editor and a trigger script field editor. Each target reports
 * IsAvailable and a fingerprint alongside its current content, and offers one apply method to
 * replace that content.
 */
using System;
using static ObdeNix.CrossSync.Models.TriggerModel;
using SQLServer2MongoDb.ViewModels;

namespace ObdeNix.CrossSync.AI.Context
{
    // Supplies assistant context.
    public interface IAssistantContextProvider
    {
        AssistantContextInfo GetAssistantContext();
    }

    // Global function editor the assistant reads or replaces.
    public interface IAssistantGlobalFunctionEditorTarget
    {
        bool IsAvailable { get; }
        bool IsNewFunction { get; }
        string CurrentFunctionId { get; }
        string CurrentName { get; }
        string CurrentCode { get; }
        string CurrentFingerprint { get; }
        void ApplyFunction(string name, string code);
    }

    // Trigger editor the assistant reads or replaces.
    public interface IAssistantTriggerEditorTarget
    {
        bool IsAvailable { get; }
        bool IsNewTrigger { get; }
        Guid CurrentTriggerId { get; }
        TriggerInfoModel CurrentTrigger { get; }
        string CurrentFingerprint { get; }
        void ApplyTrigger(TriggerInfoModel trigger);
    }

    /// <summary>
    /// This is the script field editor target. FieldKind says which trigger field is open, and
    /// ActionId is nullable, so a field may have no action id.
    /// </summary>
    public interface IAssistantTriggerScriptEditorTarget
    {
        bool IsAvailable { get; }
        TriggerScriptFieldKind FieldKind { get; }
        Nullable<short> ActionId { get; }
        string DisplayName { get; }
        string RequiredHeader { get; }
        string CurrentContent { get; }
        string CurrentFingerprint { get; }
        void ApplyContent(string content);
    }
}
